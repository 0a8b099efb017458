/*
 * Resolves one named attribute of a field-mapping element to a string by its prefix. "@" reads
 * that attribute from the hint element, gated by the mapping's optional XPath Condition. "!"
 * returns the rest of the text literally, and "##COALESCE##" goes to a coalesced object lookup.
 * Any other text is looked up as an object value. An absent or empty attribute, or a hint without
 * the named attribute, yields an empty string.
 */
using cyviRix.Framework.Interfaces;
using Neo.Core;
using System.Xml.Linq;
using System.Xml.XPath;

namespace PQRSUtil.Cat1.Document
{
    internal class AttributeValueLookup
    {
        private readonly IEventAggregator eventAggregator;
        private readonly ObjectContext objectContext;

        public AttributeValueLookup(ObjectContext objectContext, IEventAggregator eventAggregator)
        {
            this.eventAggregator = eventAggregator;
            this.objectContext = objectContext;
        }

        public string Lookup(string attributeName, XElement eFieldMapping, XElement eHint, string businessObjectName, IEntityObject entityObject)
        {
            // The explicit string cast yields null for a missing attribute, so missing and empty
            // attributes both end here.
            var attributeToLookup = (string)eFieldMapping.Attribute(attributeName);
            if (string.IsNullOrEmpty(attributeToLookup))
            {
                return string.Empty;
            }

            if (attributeToLookup.StartsWith("@"))
            {
                return GetValueFromHint(attributeToLookup.Substring(1), eFieldMapping, eHint);
            }

            if (attributeToLookup.StartsWith("!"))
            {
                return attributeToLookup.Substring(1);
            }

            // The attribute name, for example "Field1", is passed to LookupValue along with the
            // lookup.
            var lookup = new LookupValue(eventAggregator, attributeName);
            if (attributeToLookup.StartsWith("##COALESCE##"))
            {
                return lookup.GetCoalescedValue(objectContext, businessObjectName, attributeToLookup, entityObject);
            }

            return lookup.GetObjectValue(objectContext, businessObjectName, attributeToLookup, entityObject);
        }

        private string GetValueFromHint(string attributeToLookup, XElement fieldMappingElement, XElement hintElement)
        {
            var xAttributeToLookup = hintElement.Attribute(attributeToLookup);
            if (xAttributeToLookup == null)
            {
                return string.Empty;
            }
            var condition = fieldMappingElement.Attribute("Condition");
            // A failed condition returns an empty string rather than the hint value, so an unmet
            // condition looks the same as a missing hint attribute.
            return null == condition || ConditionIsSatisified(condition, hintElement)
                ? xAttributeToLookup.Value
                : string.Empty;
        }

        private bool ConditionIsSatisified(XAttribute condition, XElement element)
        {
            // The condition is evaluated with the hint element as context. An expression that
            // yields a node-set, number or string instead of a boolean makes this cast throw
            // InvalidCastException.
            return (bool)element.XPathEvaluate(condition.Value);
        }
    }
}
