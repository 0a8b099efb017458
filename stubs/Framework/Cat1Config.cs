// Stand-in for the host's Cat1 document configuration (FrameworkBO.Util.Cat1Config): the creation
// arguments, the generated document, the configuration read from a ListRuleMeasure row, and the two
// document-creator contracts that the project implements.
using System;
using System.Xml.Linq;
using cyviRix.Framework.Interfaces;
using cyviRix.Prm.BusinessObject;
using Neo.Core;

namespace FrameworkBO.Util.Cat1Config
{
    [Serializable]
    public class Cat1DocumentCreationArguments
    {
        public Cat1DocumentCreationArguments(Guid ruleMeasureUid, string purpose, bool codeSystemLookupEnabled, bool returnErrorsAsHtml)
        {
            RuleMeasureUid = ruleMeasureUid;
            Purpose = purpose;
            CodeSystemLookupEnabled = codeSystemLookupEnabled;
            ReturnErrorsAsHtml = returnErrorsAsHtml;
        }

        public Guid RuleMeasureUid { get; set; }
        public string Purpose { get; set; }
        public Guid PatientUid { get; set; }
        public NeoDate StartDate { get; set; } = new NeoDate();
        public NeoDate EndDate { get; set; } = new NeoDate();
        public Guid UserUid { get; set; }
        public Guid VisitUid { get; set; }
        public Guid CarePlanUid { get; set; }
        public Guid RelAttachmentGroupUid { get; set; }
        public Guid CdaSectionUid { get; set; }
        public bool ObjectsAlreadyLoaded { get; set; }
        public bool CodeSystemLookupEnabled { get; set; }
        public bool IgnoreErrors { get; set; }
        public bool ReturnErrorsAsHtml { get; set; }
    }

    [Serializable]
    public class Cat1GeneratedDocument
    {
        public Cat1GeneratedDocument(string errors, XDocument document, XElement intermediateXml, string hint)
        {
            Errors = errors;
            Document = document?.ToString();
            IntermediateXml = intermediateXml?.ToString();
            Hint = hint;
        }

        public string Errors { get; }
        public string Document { get; }
        public string IntermediateXml { get; }
        public string Hint { get; }
    }

    public class Cat1DocumentConfiguration
    {
        public string DocumentName { get; set; }
        public ListRuleMeasureBase.Cat1_DocumentTypes Cat1DocumentType { get; set; }
        public string Cat1DocumentAqn { get; set; }
        public string Cat1DocumentGeneratorAqn { get; set; }
        public string Cat1FieldMapping { get; set; }
        public string Cat1Xslt { get; set; }
        public string Cat1LoadSpanXml { get; set; }
        public string Cat1HintSectionGeneratorMethods { get; set; }
    }

    public class Cat1DocumentConfigurationLookup
    {
        /// <summary>The configuration of the ListRuleMeasure row with this uid, or null.</summary>
        public Cat1DocumentConfiguration Lookup(ObjectContext objectContext, Guid ruleMeasureUid)
        {
            var rule = new ListRuleMeasureFactory(objectContext).FindObject(ruleMeasureUid);
            if (rule == null) return null;
            return new Cat1DocumentConfiguration
            {
                DocumentName = rule.Name,
                Cat1DocumentType = rule.Cat1_DocumentType,
                Cat1DocumentAqn = rule.Cat1_DocumentAQN,
                Cat1DocumentGeneratorAqn = rule.Cat1_DocumentGeneratorAQN,
                Cat1FieldMapping = rule.Cat1_FieldMapping,
                Cat1Xslt = rule.Cat1_XSLT,
                Cat1LoadSpanXml = rule.Cat1_LoadSpanXml,
                Cat1HintSectionGeneratorMethods = rule.Cat1_HintSectionGeneratorMethods
            };
        }
    }

    public interface ICat1DocumentCreator
    {
        Cat1GeneratedDocument GenerateCat1Document(ObjectContext objectContext, Cat1DocumentCreationArguments creationArguments, string hint);
    }

    public interface ICat1DocumentCreatorUsingIdbContext
    {
        Cat1GeneratedDocument GenerateCat1Document(IDBContext dbContext, Cat1DocumentCreationArguments creationArguments, string hint);
    }
}
