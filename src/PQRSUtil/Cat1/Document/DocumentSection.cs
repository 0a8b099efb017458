/*
 * Builds the intermediate XML element for one field-mapping section. It creates the section's
 * parent element, then passes each child mapping element to a FieldMappingXmlWalker. The walker
 * writes into that element through an AssignValue that reports errors via the supplied event
 * aggregator. A section configured as not required still gets an element, but no content.
 */
namespace PQRSUtil.Cat1.Document
{
    using System;
    using System.Linq;
    using global::cyviRix.Framework.Interfaces;
    using global::cyviRix.Framework.Util;
    using global::Neo.Core;
    using Utility;
    using System.Xml.Linq;

    internal class DocumentSection
    {
        private readonly AssignValue assignValue;
        private readonly TrackedLists<Guid> processedObjects;
        private XElement eSection;
        private readonly string sectionType;

        public DocumentSection(IEventAggregator eventAggregator, string sectionType, bool codeSystemLookupEnabled = true)
        {
            this.assignValue = new AssignValue(eventAggregator, codeSystemLookupEnabled);
            this.processedObjects = new TrackedLists<Guid>(false);
            this.sectionType = sectionType;
        }

        public XElement SectionElement
        {
            get
            {
                return this.eSection;
            }
        }

        public TrackedLists<Guid> ProcessedObjects
        {
            get
            {
                return this.processedObjects;
            }
        }

        public void GenerateSectionIntermediateXml(ObjectContext objectContext, XElement xElement, XElement hint, bool? isRequired)
        {
            var walker = new FieldMappingXmlWalker(this.assignValue);
            // The element is created before the required check, so SectionElement is never null
            // after this call, even for a skipped section.
            this.eSection = XmlElementBuilder.CreateParent((string)xElement.Attribute("type"), "Component", isRequired);

            // Only an explicit false skips the content; null counts as required here.
            if (isRequired.HasValue && (isRequired.Value == false))
            {
                return;
            }

            foreach (XElement child in xElement.Elements().Where(child => string.Compare(child.Name.LocalName, "#comment", StringComparison.OrdinalIgnoreCase) != 0))
            {
                // Fresh parameter objects are made for each child, but every walk writes into the
                // same section element and shares one hint.
                var args = new XmlWalkerXmlParameters { Hint = hint, FieldMapping = child, Current = this.eSection, SectionName = this.sectionType };
                var parms = new XmlWalkerBusinessObjectParameters { ObjectContext = objectContext };

                walker.Walk(parms, args);
            }
        }
    }
}
