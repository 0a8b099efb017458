/*
 * Static helpers that build XElements carrying a Type attribute, used for leaf values and for
 * parent nodes.
 */
using System.Xml.Linq;

namespace PQRSUtil.Cat1.Utility
{
    internal class XmlElementBuilder
    {
        /// <summary>
        /// valueType is compared case-insensitively and must not be null. String values go into a
        /// CDATA section, with null or empty becoming an empty CDATA. Other types are written as
        /// plain text, and a null value leaves the element empty.
        /// </summary>
        public static XElement CreateElement(string name, string nodeType, string valueType, string value)
        {
            if (valueType.ToLower() == "string")
            {
                return new XElement(name,
                    new XAttribute("Type", nodeType),
                    !string.IsNullOrEmpty(value) ? new XCData(value) : new XCData(string.Empty));
            }
            return new XElement(name, new XAttribute("Type", nodeType), value);
        }

        /// <summary>
        /// IsReq is written as "Y" or "N" only when isRequired has a value. A null isRequired gives
        /// the same element as the two-argument overload.
        /// </summary>
        public static XElement CreateParent(string name, string nodeType, bool? isRequired)
        {
            if (isRequired == null)
                return new XElement(name, new XAttribute("Type", nodeType));
            return new XElement(name, new XAttribute("IsReq", isRequired.Value ? "Y" : "N"), new XAttribute("Type", nodeType));
        }

        public static XElement CreateParent(string name, string nodeType)
        {
            return new XElement(name, new XAttribute("Type", nodeType));
        }
    }
}
