/*
 * Builds one patient's Cat1 document from a field-mapping configuration. GenerateDocument loads
 * the hint objects and the patient, turns every mapped section into intermediate XML, and
 * transforms that into final XML only if no recorded error blocks it. Section builders report
 * format, lookup and missing-value problems through an event aggregator created in the
 * constructor. The subscribed callbacks gather those problems in a shared error collector that
 * OkToTransformDocument reads afterwards. Depending on the creation arguments, errors are ignored,
 * thrown as an exception, or returned as HTML with no document.
 */
namespace PQRSUtil.Cat1.Document
{
    using System;
    using System.Linq;
    using global::cyviRix.Framework.Exceptions;
    using global::cyviRix.Framework.Interfaces;
    using global::cyviRix.Framework.Xml;
    using global::cyviRix.Prm.BusinessObject;
    using global::Neo.Core;
    using global::FrameworkBO.Util.Cat1Config;
    using global::PQRSUtil.Cat1.Utility;
    using Hint;
    using System.Text;
    using System.Collections.Generic;
    using System.Xml.Linq;
    using cyviRix.Framework.EventAggregator;
    using System.Xml.XPath;

    internal class Cat1DocumentGenerator : ICat1DocumentGenerator
    {
        private readonly ICat1Document cat1Document;
        /// <summary>
        /// Filled only by the three event callbacks while sections are generated; read afterwards
        /// by OkToTransformDocument and both error formatters.
        /// </summary>
        private readonly Cat1DocumentErrors cat1DocumentErrors;
        private bool disposed;
        /// <summary>
        /// Stays empty unless errors block the transform while ReturnErrorsAsHtml is set; it then
        /// holds the HTML report returned to the caller.
        /// </summary>
        private string documentErrors;
        private IEventAggregator eventAggregator;
        /// <summary>
        /// Stays null when the transform is skipped, so the returned Cat1GeneratedDocument then
        /// carries only the error text.
        /// </summary>
        private XDocument generatedDocument;
        /// <summary>
        /// Set by PrepareForDocumentGeneration; both error formatters read the person's full name
        /// from it, so they rely on that lookup having found the patient.
        /// </summary>
        private Patient patient;

        public Cat1DocumentGenerator(ICat1Document cat1Document)
        {
            this.documentErrors = "";
            this.cat1Document = cat1Document;
            // The error collector is built from the document's configuration and creation
            // arguments, so cat1Document must be assigned before this line.
            this.cat1DocumentErrors = new Cat1DocumentErrors(this.DocumentConfiguration.DocumentName, this.CreationArguments.ReturnErrorsAsHtml);
            // Subscribing here means the aggregator exists before any DocumentSection receives it
            // in CreateSections.
            this.SubscribeToEventHandlers();
        }

        public ICat1Document Cat1Document
        {
            get
            {
                return this.cat1Document;
            }
        }

        public Cat1DocumentCreationArguments CreationArguments
        {
            get
            {
                return this.cat1Document.CreationArguments;
            }
        }

        public Cat1DocumentCreationRequest CreationRequest
        {
            get
            {
                return this.cat1Document.CreationRequest;
            }
        }

        public Cat1DocumentConfiguration DocumentConfiguration
        {
            get
            {
                return this.cat1Document.DocumentConfiguration;
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Runs preparation, intermediate XML creation and the error check in that order. If the
        /// check fails with HTML errors enabled, the result holds the error text and null documents
        /// instead of throwing.
        /// </summary>
        public Cat1GeneratedDocument GenerateDocument(ObjectContext objectContext)
        {
            XElement intermediateXmlDocument = null;

            // Must run first, because the patient found here is needed by the error formatters if
            // any section reports a problem.
            this.PrepareForDocumentGeneration(objectContext, this.CreationArguments.PatientUid);
            this.CreateIntermediateXmlDocument(objectContext);

            // May throw instead of returning false when errors exist and HTML error reporting is
            // off.
            if (this.OkToTransformDocument())
            {
                this.generatedDocument = this.cat1Document.GenerateFinalXml();
                intermediateXmlDocument = this.cat1Document.IntermediateXml;
            }

            return new Cat1GeneratedDocument(this.documentErrors, this.generatedDocument, intermediateXmlDocument, this.cat1Document.CreationRequest.Hint);
        }

        /// <summary>
        /// The disposed flag makes repeated calls do nothing; the aggregator is released only on
        /// the managed path (disposing true).
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (this.disposed)
            {
                return;
            }

            if (disposing && this.eventAggregator != null)
            {
                ((IDisposable)this.eventAggregator).Dispose();
                this.eventAggregator = null;
            }

            this.disposed = true;
        }

        private void PrepareForDocumentGeneration(ObjectContext objectContext, Guid patientUid)
        {
            this.cat1Document.LoadBusinessObjectsFromHint();
            PatientFactory patientFactory = new PatientFactory(objectContext);
            this.patient = patientFactory.FindObject(patientUid);
        }

        private void CreateIntermediateXmlDocument(ObjectContext objectContext)
        {
            this.cat1Document.StartIntermediateDocument();
            this.CreateSections(objectContext);
            this.cat1Document.CompleteIntermediateXmlDocument();
        }

        private void CreateSections(ObjectContext objectContext)
        {
            // The hint is parsed once per call and shared by every section; a malformed hint
            // string makes XElement.Parse throw before any section is built.
            var hintElement = XElement.Parse(this.CreationRequest.Hint);
            foreach (XElement fieldMapping in this.FieldMappingSections())
            {
                string sectionType = this.SectionType(fieldMapping);

                // An inactive section is skipped completely, so no element for it is added to the
                // intermediate document.
                if (this.IsHintSectionMarkedInactive(this.cat1Document.HintConfiguration, sectionType))
                {
                    continue;
                }

                // Null means no requirement is configured. False still adds an element for the
                // section, but DocumentSection leaves it empty.
                bool? isRequired = this.cat1Document.SectionRequired(sectionType);

                // Every section gets its own DocumentSection, but all of them share this
                // generator's aggregator, so their errors reach the same collector.
                var generator = new DocumentSection(this.eventAggregator, sectionType, this.CreationArguments.CodeSystemLookupEnabled);
                generator.GenerateSectionIntermediateXml(objectContext, fieldMapping, hintElement, isRequired);
                this.cat1Document.AddSectionToIntermediateXmlDocument(generator.SectionElement);
            }
        }

        private bool IsHintSectionMarkedInactive(IHintConfiguration hintConfiguration, string sectionType)
        {
            // With no include list, or one whose text form is empty, no section counts as
            // inactive.
            if ((hintConfiguration.ObjectsToInclude == null) || string.IsNullOrEmpty(hintConfiguration.ObjectsToInclude.ToString()))
            {
                return false;
            }

            // Matches section elements at any depth. For sectionType "Problems", an element with
            // name "Problems" and inactive "true" makes this true. An inactive value of "True", or
            // no inactive attribute, leaves the section active.
            return (from el in hintConfiguration.ObjectsToInclude.Descendants("section")
                                      where (string)el.Attribute("name") == sectionType && (string)el.Attribute("inactive") == "true"
                                      select el).Any();
        }

        private IEnumerable<XElement> FieldMappingSections()
        {
            // The "//section" path selects every section element anywhere in the mapping, nested
            // ones included, in document order.
            return this.cat1Document.FieldMappingDocument.XPathSelectElements("//section");
        }

        private bool OkToTransformDocument()
        {
            // IgnoreErrors allows the transform regardless of errors; otherwise all three error
            // lists must be empty.
            if (this.CreationArguments.IgnoreErrors || (string.IsNullOrEmpty(this.cat1DocumentErrors.MissingRequiredFields) && string.IsNullOrEmpty(this.cat1DocumentErrors.FormatErrors) && string.IsNullOrEmpty(this.cat1DocumentErrors.LookupErrors)))
            {
                return true;
            }

            if (!this.CreationArguments.ReturnErrorsAsHtml)
            {
                // With HTML reporting off, collected errors end generation with an exception
                // carrying the plain-text report.
                throw new DeveloperException("Could not generate " + this.DocumentConfiguration.DocumentName + " document: " + this.FormatDocumentErrors());
            }

            this.documentErrors = this.FormatDocumentErrorsAsHtml();
            return false;
        }

        private string FormatDocumentErrorsAsHtml()
        {
            // Categories are appended in a fixed order: missing fields, then lookup errors, then
            // format errors. An empty category is left out.
            var errors = new StringBuilder(string.Format("<b>Error while creating {0} for Patient {1}</b>", this.DocumentConfiguration.DocumentName, this.patient.Person.FullName));
            if (!string.IsNullOrEmpty(this.cat1DocumentErrors.MissingRequiredFields))
            {
                errors.Append(string.Format("<br /><br />Value for the below required fields are missing:<br /><br /><table>{0}</table> ", this.cat1DocumentErrors.MissingRequiredFields));
            }

            if (!string.IsNullOrEmpty(this.cat1DocumentErrors.LookupErrors))
            {
                errors.Append(string.Format("<br /><br />Lookup failed for the following fields:<br /><br />{0} ", this.cat1DocumentErrors.LookupErrors));
            }

            if (!string.IsNullOrEmpty(this.cat1DocumentErrors.FormatErrors))
            {
                errors.Append(string.Format("<br /><br />Invalid data found for the following fields:<br /><br />{0} ", this.cat1DocumentErrors.FormatErrors));
            }

            return errors.ToString();
        }

        private string FormatDocumentErrors()
        {
            // This is the plain-text counterpart of the HTML report, using the same category order
            // and "\n" line breaks.
            var errors = new StringBuilder(string.Format("Error while creating {0} for the Patient {1}.\n", this.DocumentConfiguration.DocumentName, this.patient.Person.FullName));
            if (!string.IsNullOrEmpty(this.cat1DocumentErrors.MissingRequiredFields))
            {
                errors.Append(string.Format("Value for the {0} required fields are missing.\n", this.cat1DocumentErrors.MissingRequiredFields));
            }

            if (!string.IsNullOrEmpty(this.cat1DocumentErrors.LookupErrors))
            {
                errors.Append(string.Format("Lookup failed for the following {0} fields.\n", this.cat1DocumentErrors.LookupErrors));
            }

            if (!string.IsNullOrEmpty(this.cat1DocumentErrors.FormatErrors))
            {
                errors.Append(string.Format("Invalid data found for the {0} fields.\n", this.cat1DocumentErrors.FormatErrors));
            }

            return errors.ToString();
        }

        /// <summary>
        /// The three callbacks only forward aggregator messages to the collector; they add nothing
        /// to the generated XML.
        /// </summary>
        private void OnFormatErrorEventCallback(FormatErrorEventMessage e)
        {
            this.cat1DocumentErrors.FormatError(e);
        }

        private void OnLookupErrorEventCallback(LookupErrorEventMessage e)
        {
            this.cat1DocumentErrors.LookupError(e);
        }

        private void OnMissingRequiredValueEventCallback(MissingRequiredValueEventMessage e)
        {
            this.cat1DocumentErrors.MissingRequiredFieldError(e);
        }

        private string SectionType(XElement section)
        {
            // A section without a type attribute throws here, which ends the whole generation
            // rather than skipping that section.
            string sectionType = section.Attribute("type") != null ? XUtil.GetAttributeValue<string>(section, "type") : null;

            if (sectionType != null)
            {
                return sectionType;
            }

            throw new DeveloperException("Field Mapping Section missing type attribute.");
        }

        private void SubscribeToEventHandlers()
        {
            // Every generator creates its own aggregator, so errors from one document never reach
            // another generator's collector.
            this.eventAggregator = new EventAggregator();
            this.eventAggregator.Subscribe<FormatErrorEventMessage>(this.OnFormatErrorEventCallback);
            this.eventAggregator.Subscribe<MissingRequiredValueEventMessage>(this.OnMissingRequiredValueEventCallback);
            this.eventAggregator.Subscribe<LookupErrorEventMessage>(this.OnLookupErrorEventCallback);
        }

        private void UnsubscribeToEventHandlers()
        {
            if (this.eventAggregator == null)
            {
                return;
            }

            this.eventAggregator.UnSubscribe<FormatErrorEventMessage>(this.OnFormatErrorEventCallback);
            this.eventAggregator.UnSubscribe<MissingRequiredValueEventMessage>(this.OnMissingRequiredValueEventCallback);
            this.eventAggregator.UnSubscribe<LookupErrorEventMessage>(this.OnLookupErrorEventCallback);
        }
    }
}
