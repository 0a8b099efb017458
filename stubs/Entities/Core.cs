// Stand-in for the host's business objects (cyviRix.Prm.BusinessObject): the configuration and patient
// entities of the document pipeline, with their factories.
using System;
using Neo.Core;

namespace cyviRix.Prm.BusinessObject
{
    public abstract partial class ListRuleMeasureBase : EntityObject
    {
        public enum Cat1_DocumentTypes { Cat3, CDA, CDA_R2, CCD, USCDI }
    }

    [PrimaryKey("RuleMeasureUid")]
    public partial class ListRuleMeasure : ListRuleMeasureBase
    {
        public Guid RuleMeasureUid { get => Get<Guid>(); set => Set(value); }
        public string Name { get => Get<string>(); set => Set(value); }
        public Cat1_DocumentTypes Cat1_DocumentType { get => Get<Cat1_DocumentTypes>(); set => Set(value); }
        public string Cat1_DocumentAQN { get => Get<string>(); set => Set(value); }
        public string Cat1_DocumentGeneratorAQN { get => Get<string>(); set => Set(value); }
        public string Cat1_FieldMapping { get => Get<string>(); set => Set(value); }
        public string Cat1_XSLT { get => Get<string>(); set => Set(value); }
        public string Cat1_XSL { get => Get<string>(); set => Set(value); }
        public string Cat1_LoadSpanXml { get => Get<string>(); set => Set(value); }
        public string Cat1_HintSectionGeneratorMethods { get => Get<string>(); set => Set(value); }
    }

    public partial class ListRuleMeasureFactory : EntityFactory<ListRuleMeasure> { public ListRuleMeasureFactory(ObjectContext context) : base(context) { } }

    public partial class Person : EntityObject
    {
        public Guid PersonUid { get => Get<Guid>(); set => Set(value); }
        public string FirstName { get => Get<string>(); set => Set(value); }
        public string LastName { get => Get<string>(); set => Set(value); }
        public string MiddleName { get => Get<string>(); set => Set(value); }
        public DateTime? Birthdate { get => Get<DateTime?>(); set => Set(value); }
        public Guid? GenderUid { get => Get<Guid?>(); set => Set(value); }
        public ListGender Gender => Parent<ListGender>();
        public string FullName => (FirstName + " " + LastName).Trim();
    }

    public partial class PersonFactory : EntityFactory<Person> { public PersonFactory(ObjectContext context) : base(context) { } }

    public partial class Patient : EntityObject
    {
        public Guid PatientUid { get => Get<Guid>(); set => Set(value); }
        public Guid PersonUid { get => Get<Guid>(); set => Set(value); }
        public Person Person => Parent<Person>();
    }

    public partial class PatientFactory : EntityFactory<Patient> { public PatientFactory(ObjectContext context) : base(context) { } }

    [PrimaryKey("CDASectionUid")]
    public partial class ListCDASection : EntityObject
    {
        public Guid CDASectionUid { get => Get<Guid>(); set => Set(value); }
        public string SectionsIncluded { get => Get<string>(); set => Set(value); }
    }

    /// <summary>The columns of the code mapping tables: a code of the practice (PRMCode) in a code system (Rootid).</summary>
    public abstract class CodeMapping : EntityObject
    {
        public string Rootid { get => Get<string>(); set => Set(value); }
        public string Name { get => Get<string>(); set => Set(value); }
        public string PRMCode { get => Get<string>(); set => Set(value); }
        public bool IsDefault { get => Get<bool>(); set => Set(value); }
        public string CCDCode { get => Get<string>(); set => Set(value); }
        public string CCDPrintName { get => Get<string>(); set => Set(value); }
    }

    public partial class InterfaceDataMapping : CodeMapping
    {
        public Guid InterfaceDataMappingUid { get => Get<Guid>(); set => Set(value); }
    }

    public partial class InterfaceDataMappingFactory : EntityFactory<InterfaceDataMapping> { public InterfaceDataMappingFactory(ObjectContext context) : base(context) { } }

    public partial class DocumentBatchPatient : EntityObject
    {
        public Guid DocumentBatchPatientUid { get => Get<Guid>(); set => Set(value); }
        public Guid DocumentBatchUid { get => Get<Guid>(); set => Set(value); }
        public Guid PatientUid { get => Get<Guid>(); set => Set(value); }
        public string FirstName { get => Get<string>(); set => Set(value); }
        public string LastName { get => Get<string>(); set => Set(value); }
        public string ReportDetailXml { get => Get<string>(); set => Set(value); }
        public string PatientReportIntermediateXml { get => Get<string>(); set => Set(value); }
        public string PatientReportXml { get => Get<string>(); set => Set(value); }
        public string Error { get => Get<string>(); set => Set(value); }
    }

    public partial class DocumentBatchPatientFactory : EntityFactory<DocumentBatchPatient> { public DocumentBatchPatientFactory(ObjectContext context) : base(context) { } }
}

namespace cyviRix.Prm.BusinessObject
{
    public partial class ListCDASectionFactory : EntityFactory<ListCDASection> { public ListCDASectionFactory(ObjectContext context) : base(context) { } }
}
