/*
 * Builds a CCD-style Cat1 document on top of Cat1DocumentBase by supplying the HL7 v3 namespace, a
 * hint configuration built from the creation arguments, and the header elements of the
 * intermediate XML. GenerateHint serializes the business objects that the sections need into a
 * hint string, stores it on the request and marks the objects as loaded, but skips all of this
 * when a hint is already present. StartIntermediateDocument creates the intermediate element and
 * then adds the purpose, a fresh message uid, and a message name and timestamp chosen by document
 * type. Whether a section is included is decided by the request's CdaSections.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Neo.Core;
using PQRSUtil.Cat1.Hint;
using PQRSUtil.Cat1.Hint.Ccd;
using PQRSUtil.Cat1.Utility;
using cyviRix.Framework.Exceptions;
using cyviRix.Prm.BusinessObject;

namespace PQRSUtil.Cat1.Document.Ccd
{
    internal class Cat1CcdDocument: Cat1DocumentBase
    {
        /// <summary>
        /// Cache of the local names of the hint root's child elements, filled by
        /// GetSectionNamesFromHintXml; an empty list is treated as not yet parsed.
        /// </summary>
        private List<string> sectionNamesInHint = new List<string>();

        public Cat1CcdDocument(ObjectContext objectContext, Cat1DocumentCreationRequest creationRequest): base(objectContext, creationRequest)
        {
        }

        public override string XmlDocumentNamespace
        {
            get { return "urn:hl7-org:v3"; }
        }

        public override void GenerateHint()
        {
            // A hint that is already set is kept, and ObjectsAlreadyLoaded is left untouched.
            if (!string.IsNullOrEmpty(Cat1DocumentCreationRequest.Hint))
                return;

            // We are going to to create a hint (a serialized string of business objects) to re-hydrate
            // all of the business objects used by all sections of the document.
            HintGenerator hintGenerator = new HintGenerator();

            string hint = hintGenerator.Generate(ObjectContext, HintConfiguration);
            
            // An empty result leaves the request without a hint and does not mark the objects as
            // loaded.
            if (string.IsNullOrEmpty(hint))
                return;

            Cat1DocumentCreationRequest.Hint = hint;
            CreationArguments.ObjectsAlreadyLoaded = true;
        }

        /// <summary>
        /// Passes through the nullable answer from CdaSections.IncludeSection unchanged for the
        /// given section type.
        /// </summary>
        public override bool? SectionRequired(string sectionType)
        {
            return CreationRequest.CdaSections.IncludeSection(sectionType);
        }

        public override void StartIntermediateDocument()
        {
            // The Add calls below write into IntermediateXml, so the element has to exist first.
            CreateIntermediateXmlElement();
            IntermediateXml.Add(XmlElementBuilder.CreateElement("purpose", "Element", "string", CreationArguments.Purpose));
            // A new Guid is made on each call, so two runs for the same request give different
            // message uids.
            IntermediateXml.Add(XmlElementBuilder.CreateElement("messageuid", "Element", "string", Guid.NewGuid().ToString()));

            switch (CreationRequest.Cat1DocumentType)
            {
                case ListRuleMeasureBase.Cat1_DocumentTypes.CDA:
                    IntermediateXml.Add(XmlElementBuilder.CreateElement("messagename", "Element", "string", "CCD document using HITSP C32"));
                    IntermediateXml.Add(XmlElementBuilder.CreateElement("DocumentDateTime", "Element", "string", DateTime.Now.ToString(StandardDateFormat)));
                    break;

                case ListRuleMeasureBase.Cat1_DocumentTypes.CDA_R2:
                    IntermediateXml.Add(XmlElementBuilder.CreateElement("messagename", "Element", "string", "CCD document using C-CDA"));
                    IntermediateXml.Add(XmlElementBuilder.CreateElement("DocumentDateTime", "Element", "string", DateTime.Now.ToString(StandardDateFormat)));
                    break;

                // CCD differs from the other types: it stamps UTC time in a fixed hyphenated
                // format rather than local time in StandardDateFormat.
                case ListRuleMeasureBase.Cat1_DocumentTypes.CCD:
                    IntermediateXml.Add(XmlElementBuilder.CreateElement("messagename", "Element", "string", "CCD document"));
                    IntermediateXml.Add(XmlElementBuilder.CreateElement("DocumentDateTime", "Element", "string", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss")));
                    break;

                case ListRuleMeasureBase.Cat1_DocumentTypes.USCDI:
                        IntermediateXml.Add(XmlElementBuilder.CreateElement("messagename", "Element", "string", "CCD document using USCDI"));
                        IntermediateXml.Add(XmlElementBuilder.CreateElement("DocumentDateTime", "Element", "string", DateTime.Now.ToString(StandardDateFormat)));
                        break;

                default:
                    // For an unlisted type, purpose and messageuid have already been added when
                    // this throws.
                    throw new DeveloperException("Cat1CcdDocument Invalid Document Type = " + CreationRequest.Cat1DocumentType);
            }
        }

        protected override IHintConfiguration CreateHintConfiguration()
        {
            // ObjectsToInclude is parsed from the configured generator-methods XML string, so
            // malformed configuration throws here.
            return new CcdHintConfiguration(CreationArguments.UserUid, 
                    CreationArguments.PatientUid, 
                    CreationArguments.VisitUid, 
                    CreationRequest.CdaSections, 
                    CreationArguments.StartDate, CreationArguments.EndDate, CreationArguments.CarePlanUid,                                                                        
                    CreationArguments.RelAttachmentGroupUid)
                    {ObjectsToInclude = XDocument.Parse(DocumentConfiguration.Cat1HintSectionGeneratorMethods)};
        }

        /// <summary>
        /// Returns the local names of the hint root's children; for example, a hint of
        /// &lt;h&gt;&lt;Problems/&gt;&lt;Meds/&gt;&lt;/h&gt; gives Problems and Meds.
        /// </summary>
        private IList<string> GetSectionNamesFromHintXml()
        {
            // If the hint root has no child elements, the list stays empty and the hint is parsed
            // again on each call.
            if (sectionNamesInHint.Any())
                return sectionNamesInHint;

            XDocument hint = XDocument.Parse(Cat1DocumentCreationRequest.Hint);

            if (hint.Root != null)
            {
                List<string> names = hint.Root.Elements().Select(el => el.Name.LocalName).ToList();
                sectionNamesInHint = names;
            }

            return sectionNamesInHint;
        }
    }
}
