// Stand-in for the host's business objects (cyviRix.Prm.BusinessObject) that the aggregate reports read:
// quality measures, providers, practice settings, the batch patients' measure view, code mappings.
using System;
using System.Linq;
using Neo.Core;
using Neo.Database;

namespace cyviRix.Prm.BusinessObject
{
    public abstract partial class ListRuleMeasureBase
    {
        public string Cat3_GeneratorAQN { get => Get<string>(); set => Set(value); }
        public string Cat3_FieldMapping { get => Get<string>(); set => Set(value); }
        public string Cat3_Configuration { get => Get<string>(); set => Set(value); }
        public string Cat3_XSLT { get => Get<string>(); set => Set(value); }
        public string Cat3_XSL { get => Get<string>(); set => Set(value); }
        public string Cat3_Final_XSLT { get => Get<string>(); set => Set(value); }
        public string Cat3_PatientDetail_FieldMapping { get => Get<string>(); set => Set(value); }
        public string Cat3_PatientDetail_XSLT { get => Get<string>(); set => Set(value); }
        public string Cat3_PatientDetail_XSL { get => Get<string>(); set => Set(value); }
        public string Version { get => Get<string>(); set => Set(value); }
    }

    [PrimaryKey("CQMUid")]
    public partial class ListCQM : EntityObject
    {
        public Guid CQMUid { get => Get<Guid>(); set => Set(value); }
        public string ExternalID { get => Get<string>(); set => Set(value); }
        public string Name { get => Get<string>(); set => Set(value); }

        public static void RegisterProcedures()
        {
            foreach (var program in new[] { "PQRS", "HEDIS", "CQM" })
            {
                DataStore.RegisterProcedure(program + "GetMeasureIDs", (store, args) => Measures(store, args, m => m.ExternalID));
                DataStore.RegisterProcedure(program + "GetMeasureNames", (store, args) => Measures(store, args, m => m.Name));
            }
        }

        /// <summary>The ExternalIDs (or names) of the ListCQM rows whose uids are in the CSV @MeasureUid, as CSV.</summary>
        private static object Measures(DataStore store, System.Collections.Generic.Dictionary<string, object> args, Func<ListCQM, string> value)
        {
            var uids = DataStore.Uids(args["MeasureUid"]);
            return string.Join(",", store.Rows<ListCQM>().Where(m => uids.Contains(m.CQMUid)).Select(value));
        }
    }

    public partial class ListCQMFactory : EntityFactory<ListCQM> { public ListCQMFactory(ObjectContext context) : base(context) { } }

    public partial class Provider : EntityObject
    {
        public Guid ProviderUid { get => Get<Guid>(); set => Set(value); }
        public Guid PersonUid { get => Get<Guid>(); set => Set(value); }
        public string NPI { get => Get<string>(); set => Set(value); }
        public string TaxID { get => Get<string>(); set => Set(value); }
        public Person Person => Parent<Person>();
    }

    public partial class ProviderFactory : EntityFactory<Provider> { public ProviderFactory(ObjectContext context) : base(context) { } }

    public partial class PracticeSettings : EntityObject
    {
        public Guid PracticeSettingsUid { get => Get<Guid>(); set => Set(value); }
        public string Name { get => Get<string>(); set => Set(value); }
        public string Address1 { get => Get<string>(); set => Set(value); }
        public string City { get => Get<string>(); set => Set(value); }
        public string State { get => Get<string>(); set => Set(value); }
        public string Zip { get => Get<string>(); set => Set(value); }
        public string Phone1 { get => Get<string>(); set => Set(value); }
    }

    public partial class PracticeSettingsFactory : EntityFactory<PracticeSettings> { public PracticeSettingsFactory(ObjectContext context) : base(context) { } }

    /// <summary>A claim format setting of the practice (name and value).</summary>
    public partial class ClaimFormatValue : EntityObject
    {
        public Guid ClaimFormatValueUid { get => Get<Guid>(); set => Set(value); }
        public string Name { get => Get<string>(); set => Set(value); }
        public string Value { get => Get<string>(); set => Set(value); }
    }

    public partial class PQRS_InterfaceDataMapping : CodeMapping
    {
        public Guid PQRS_InterfaceDataMappingUid { get => Get<Guid>(); set => Set(value); }
        public string QRDASection { get => Get<string>(); set => Set(value); }
        public string ExternalID { get => Get<string>(); set => Set(value); }
        public string DisplayOrder { get => Get<string>(); set => Set(value); }
    }

    public partial class PQRS_InterfaceDataMappingFactory : EntityFactory<PQRS_InterfaceDataMapping> { public PQRS_InterfaceDataMappingFactory(ObjectContext context) : base(context) { } }

    public partial class ListTypeofVaccine : EntityObject
    {
        public Guid ListTypeofVaccineUid { get => Get<Guid>(); set => Set(value); }
        public string Name { get => Get<string>(); set => Set(value); }
        public Guid CVXCodeUid { get => Get<Guid>(); set => Set(value); }
        public ListCVXCode CVXCode => Parent<ListCVXCode>();
    }

    public partial class ListTypeofVaccineFactory : EntityFactory<ListTypeofVaccine> { public ListTypeofVaccineFactory(ObjectContext context) : base(context) { } }

    [PrimaryKey("CVXCodeUid")]
    public partial class ListCVXCode : EntityObject
    {
        public Guid CVXCodeUid { get => Get<Guid>(); set => Set(value); }
        public string Name { get => Get<string>(); set => Set(value); }
        public string CVXShortDesc { get => Get<string>(); set => Set(value); }
    }

    /// <summary>The host's view of one batch patient in one measure population, with the patient's demographics.</summary>
    [PrimaryKey("DocumentBatchPatientMeasureUid")]
    public partial class ViewDocumentBatchPatientMeasure : EntityObject
    {
        public Guid DocumentBatchPatientMeasureUid { get => Get<Guid>(); set => Set(value); }
        public Guid DocumentBatchUid { get => Get<Guid>(); set => Set(value); }
        public Guid DocumentBatchPatientUid { get => Get<Guid>(); set => Set(value); }
        public Guid PatientUid { get => Get<Guid>(); set => Set(value); }
        public string PatientFirstName { get => Get<string>(); set => Set(value); }
        public string PatientLastName { get => Get<string>(); set => Set(value); }
        public Guid GenderUid { get => Get<Guid>(); set => Set(value); }
        public string GenderName { get => Get<string>(); set => Set(value); }
        public string GenderANSICode { get => Get<string>(); set => Set(value); }
        public string GenderExternalID { get => Get<string>(); set => Set(value); }
        public Guid RaceUid { get => Get<Guid>(); set => Set(value); }
        public string RaceName { get => Get<string>(); set => Set(value); }
        public string RaceANSICode { get => Get<string>(); set => Set(value); }
        public string RaceExternalID { get => Get<string>(); set => Set(value); }
        public Guid EthnicityUid { get => Get<Guid>(); set => Set(value); }
        public string EthnicityName { get => Get<string>(); set => Set(value); }
        public string EthnicityANSICode { get => Get<string>(); set => Set(value); }
        public string EthnicityExternalID { get => Get<string>(); set => Set(value); }
        public Guid PayerUid { get => Get<Guid>(); set => Set(value); }
        public string PayerName { get => Get<string>(); set => Set(value); }
        public string PayerID { get => Get<string>(); set => Set(value); }
        public string Zip { get => Get<string>(); set => Set(value); }
        public int RuleNumber { get => Get<int>(); set => Set(value); }
        public int PopulationNumber { get => Get<int>(); set => Set(value); }
        public int StratumNumber { get => Get<int>(); set => Set(value); }
        public int NumeratorNumber { get => Get<int>(); set => Set(value); }
        public int InNumerator { get => Get<int>(); set => Set(value); }
        public int InDenominator { get => Get<int>(); set => Set(value); }
        public int InException { get => Get<int>(); set => Set(value); }
        public int InExclusion { get => Get<int>(); set => Set(value); }
        public DocumentBatchPatient DocumentBatchPatient => Parent<DocumentBatchPatient>();

        /// <summary>Computed by the view from the batch patient's row: its error, or whether it has a report.</summary>
        public string PatientReportStatus
        {
            get
            {
                var patient = DocumentBatchPatient;
                if (!string.IsNullOrEmpty(patient?.Error)) return patient.Error;
                return string.IsNullOrEmpty(patient?.PatientReportXml) ? "Not Generated" : "Generated Successfully";
            }
        }
    }

    public partial class ViewDocumentBatchPatientMeasureFactory : EntityFactory<ViewDocumentBatchPatientMeasure> { public ViewDocumentBatchPatientMeasureFactory(ObjectContext context) : base(context) { } }
}
