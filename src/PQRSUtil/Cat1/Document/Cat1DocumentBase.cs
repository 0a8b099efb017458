/*
 * Base ICat1Document that holds the object context and creation request and parses the field
 * mapping configuration at construction. It builds an intermediate XML tree that starts with
 * header elements, accepts sections, and turns it into the final document with the configured
 * XSLT. When the request lists CDA sections, the XSLT's structuredBody content is cut down to the
 * listed sections' templates and reordered by displayOrder before transforming.
 * StartIntermediateDocument must run before sections are added or GenerateFinalXml is called,
 * because the intermediate element is null until then. The hint configuration is built lazily, and
 * several hooks are empty virtual methods for subclasses.
 */
using FrameworkBO.Util.Cat1Config;
using cyviRix.Framework.Exceptions;
using cyviRix.Framework.Util;
using cyviRix.Framework.Xml;
using cyviRix.Prm.BusinessObject;
using Neo.Core;
using PQRSUtil.Cat1.Hint;
using PQRSUtil.Cat1.Hint.Ccd;
using PQRSUtil.Cat1.Utility;
using System;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;

namespace PQRSUtil.Cat1.Document
{
    internal class Cat1DocumentBase : ICat1Document
    {
        protected const string StandardDateFormat = "yyyyMMddHHmmss";

        private XElement eIntermediateXml;
        private IHintConfiguration hintConfiguration;

        protected Cat1DocumentBase(ObjectContext objectContext, Cat1DocumentCreationRequest creationRequest)
        {
            ObjectContext = objectContext;
            Cat1DocumentCreationRequest = creationRequest;

            FieldMapping = new XmlDocument();
            // Must follow the assignment of the creation request, because DocumentConfiguration
            // reads through it.
            LoadFieldMapping();
        }

        public Cat1DocumentCreationArguments CreationArguments
        {
            get { return Cat1DocumentCreationRequest.CreationArguments; }
        }

        public Cat1DocumentCreationRequest CreationRequest
        {
            get { return Cat1DocumentCreationRequest; }
        }

        public Cat1DocumentConfiguration DocumentConfiguration
        {
            get { return Cat1DocumentCreationRequest.DocumentConfiguration; }
        }

        public virtual XDocument FieldMappingDocument
        {
            get { return FieldMappingXDocument; }
        }

        public virtual IHintConfiguration HintConfiguration
        {
            // Built on first access through the virtual CreateHintConfiguration, then reused.
            get { return hintConfiguration ?? (hintConfiguration = CreateHintConfiguration()); }
        }

        public virtual XElement IntermediateXml
        {
            get { return eIntermediateXml; }
        }

        public virtual string XmlDocumentNamespace
        {
            // The empty default namespace is what XmlInMemoryTransformer receives unless a
            // subclass overrides it.
            get { return string.Empty; }
        }

        protected Cat1DocumentCreationRequest Cat1DocumentCreationRequest { get; private set; }

        protected XmlDocument FieldMapping { get; private set; }

        protected XDocument FieldMappingXDocument { get; private set; }
        protected ObjectContext ObjectContext { get; private set; }

        public virtual void AddSectionToIntermediateXmlDocument(XElement eSection)
        {
            // Throws NullReferenceException if StartIntermediateDocument has not created the root
            // element.
            eIntermediateXml.Add(eSection);
        }

        public virtual void CompleteIntermediateXmlDocument()
        {
        }

        public virtual void GeneneratePostProcessingSectionNarrative(string sectionType)
        {
        }

        public virtual XDocument GenerateFinalXml()
        {
            XmlInMemoryTransformer xit = null;
            // The tree is serialized before the XSLT is prepared, so the transform sees its state
            // at this point.
            var xmltoBeProcessed = eIntermediateXml.ToString();
            if (Cat1DocumentCreationRequest.CdaSections.CDASections != null)
            {
                var xCat1XSLT = XDocument.Parse(DocumentConfiguration.Cat1Xslt);
                TupleList<string, string> xsltNamespaces = new TupleList<string, string>
                {
                    { "xsl", "http://www.w3.org/1999/XSL/Transform" },
                    { "hl7", "urn:hl7-org:v3" }
                };
                var xslnsManager = XUtil.CreateXmlNameSpaceManager(xCat1XSLT, xsltNamespaces);

                // Selects the structuredBody of the template that matches CCD, whose children are
                // reordered below.
                var xTemplates = xCat1XSLT.XPathSelectElement(@"//xsl:stylesheet/xsl:template[@match='CCD']/hl7:ClinicalDocument/hl7:component/hl7:structuredBody", xslnsManager);

                // Pairs each listed section's name with template descendants whose select
                // attribute matches it, ordered by displayOrder with 0 as the default. For
                // example, Problems at 2 and Allergies at 1 yield the Allergies template, then
                // Problems. Unlisted templates are dropped, and sections without a template are
                // ignored.
                var xIncludeAndTemplates = Cat1DocumentCreationRequest.CdaSections.CDASections.Root.Elements().Join(xTemplates.Descendants(),
                    includeSection => includeSection.GetAttributeValue("name"),
                    template => template.GetAttributeValue("select"),
                                            (includeSection, template) => new { includeSection, template }).OrderBy(d => d.includeSection.GetAttributeValue("displayOrder", 0));

                // Materialized before RemoveNodes, because the deferred join would otherwise read
                // the emptied structuredBody and find nothing.
                var xTemplatesInCorrectOrderList = xIncludeAndTemplates.Select(d => d.template).ToList();

                xTemplates.RemoveNodes();

                foreach (var xTemplate in xTemplatesInCorrectOrderList)
                {
                    xTemplates.Add(xTemplate);
                }

                // The edited stylesheet is reserialized, so the configured XSLT text itself is
                // left unchanged.
                xit = new XmlInMemoryTransformer(XmlDocumentNamespace, xCat1XSLT.ToString());
            }
            else
            {
                xit = new XmlInMemoryTransformer(XmlDocumentNamespace, DocumentConfiguration.Cat1Xslt);
            }
            return xit.Transform(xmltoBeProcessed);
        }

        public virtual void GenerateHint()
        {
            // The base class only checks that the request already carries a hint and throws
            // DeveloperException when it doesn't.
            if (!string.IsNullOrEmpty(Cat1DocumentCreationRequest.Hint))
            {
                return;
            }
            throw new DeveloperException("GenerateHint: Hint file missing.");
        }

        public virtual void LoadBusinessObjectsFromHint()
        {
            // Skipped when the caller has already loaded the objects or when there is no hint to
            // read them from.
            if (CreationArguments.ObjectsAlreadyLoaded || string.IsNullOrEmpty(Cat1DocumentCreationRequest.Hint))
            {
                return;
            }

            var eLoadSpnXml = XDocument.Parse(DocumentConfiguration.Cat1LoadSpanXml);
            var loadBusinessObjectsFromHint = new LoadBusinessObjectsFromHint(ObjectContext, eLoadSpnXml);
            loadBusinessObjectsFromHint.Load(Cat1DocumentCreationRequest.Hint);
        }
        public virtual XDocument ReplacePostProcessingGeneratedNarratives(XDocument document)
        {
            return document;
        }

        /// <summary>
        /// Base this decision on hint and CDA section Type that is supplied
        /// esspecially for product areas of Apex, Precedence and Override.
        /// a section decision should be true or false.
        /// returning null simply means this factory did not make a decision,
        /// therefore the "default" code should be use if it exists.
        /// throwing error means that the factory in fact did make a decision,
        /// but there is a problem with the parameters not adequate to answet
        /// those cat1 document types
        /// </summary>
        /// <param name="sectionType"></param>
        /// <returns></returns>
        public virtual bool? SectionRequired(string sectionType)
        {
            return null;
        }

        public virtual void StartIntermediateDocument()
        {
            // Creates the root first and then adds the header elements in this order.
            // DocumentDateTime uses local time in 14 digits, and the start and end dates use 8
            // digits.
            CreateIntermediateXmlElement();
            eIntermediateXml.Add(XmlElementBuilder.CreateElement("purpose", "Element", "string", ""));
            eIntermediateXml.Add(XmlElementBuilder.CreateElement("messageuid", "Element", "string", Guid.NewGuid().ToString()));
            eIntermediateXml.Add(XmlElementBuilder.CreateElement("messagename", "Element", "string", "HITSP C32 document using CCD R2"));
            eIntermediateXml.Add(XmlElementBuilder.CreateElement("DocumentDateTime", "Element", "string", DateTime.Now.ToString(StandardDateFormat)));
            eIntermediateXml.Add(XmlElementBuilder.CreateElement("messageStartDate", "Element", "string", CreationArguments.StartDate.ToString("yyyyMMdd")));
            eIntermediateXml.Add(XmlElementBuilder.CreateElement("messageEndDate", "Element", "string", CreationArguments.EndDate.ToString("yyyyMMdd")));
        }

        protected virtual IHintConfiguration CreateHintConfiguration()
        {
            // Passes the creation arguments and the requested CDA sections, so overriding
            // subclasses can supply a different configuration type.
            return new CcdHintConfiguration(CreationArguments.UserUid, CreationArguments.PatientUid, CreationArguments.VisitUid,
                                            CreationRequest.CdaSections, CreationArguments.StartDate, CreationArguments.EndDate, CreationArguments.CarePlanUid,CreationArguments.RelAttachmentGroupUid);
        }

        protected void CreateIntermediateXmlElement()
        {
            eIntermediateXml = new XElement(DocumentTypeForIntermediateFile());
        }

        protected string DocumentTypeForIntermediateFile()
        {
            // Cat3 requests get a "CCR" root, and every other document type gets "CCD".
            return (CreationRequest.Cat1DocumentType != ListRuleMeasureBase.Cat1_DocumentTypes.Cat3 ? "CCD" : "CCR");
        }

        protected void LoadFieldMapping()
        {
            // Reparses the configured mapping text on each call and replaces the previous
            // document.
            FieldMappingXDocument = XDocument.Parse(DocumentConfiguration.Cat1FieldMapping);
        }
    }
}
