/*
 * Reads, from a load-span XML, the related-object span names for one business object. It takes the
 * first businessobject element at any depth whose name attribute matches, then collects the text
 * of each of its relatedobject children. These names become fetch spans.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace PQRSUtil.Cat1.Utility
{
    /// <summary>
    /// Load the objects required by the measure.
    /// </summary>
    class LoadObjectsFromSpanXml
    {
        private readonly XDocument loadSpanXml;

        public LoadObjectsFromSpanXml(XDocument loadSpanXml)
        {
            this.loadSpanXml = loadSpanXml;
        }

        public IList<string> RelatedObjectsToFetch(string businessObjectName)
        {
            // get the business object element which matches the business object name
            var businessObject = this.loadSpanXml.Descendants("businessobject")
                .Where(row => (string)row.Attribute("name") == businessObjectName)
                .FirstOrDefault();

            // A name with no match yields an empty list rather than null, so a caller needs only a
            // count check.
            var spans = new List<string>();
            if (businessObject == null)
            {
                return spans;
            }

            // Keeps document order; XElement.Value joins all nested text of the element.
            spans.AddRange(businessObject.Elements("relatedobject").Select(element => element != null ? element.Value : string.Empty));

            return spans;
        }
    }
}
