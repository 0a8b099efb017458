/*
 * XML state carried down the walk: the mapping element being processed, the current hint element,
 * the output element being written, and the section name.
 */
namespace PQRSUtil.Cat1.Document
{
    using System.Xml.Linq;

    internal class XmlWalkerXmlParameters
    {
        /// <summary>
        /// Copying before overriding lets each recursive call change its target or hint without
        /// touching the caller's parameters.
        /// </summary>
        public XmlWalkerXmlParameters(XmlWalkerXmlParameters parameters)
        {
            this.FieldMapping = parameters.FieldMapping;
            this.Hint = parameters.Hint;
            this.Current = parameters.Current;
            this.SectionName = parameters.SectionName;
        }

        public XmlWalkerXmlParameters()
        {
        }

        public XElement Current { get; set; }

        public XElement FieldMapping { get; set; }

        public XElement Hint { get; set; }

        public string SectionName { get; set; }
    }
}
