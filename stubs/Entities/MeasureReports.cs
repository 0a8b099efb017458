// Stand-in for the host's aggregate report data (cyviRix.Prm.BusinessObject): the measure engine's results per
// patient and the three aggregate report procedures that put a batch's patients in and count them; the MU II
// code mappings, user defined lists, CQM deciles and version rows; the code tables behind the Format look-ups.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Neo.Core;
using Neo.Database;

namespace cyviRix.Prm.BusinessObject
{
    public static partial class SystemGuid
    {
        public static readonly Guid ListRuleMeasure_HEDIS = new Guid("6a2c1d10-0000-4000-8000-000000000003");
    }

    public partial class ListCQM
    {
        public string CMS { get => Get<string>(); set => Set(value); }
        public bool Inactive { get => Get<bool>(); set => Set(value); }
    }

    public partial class MU2_InterfaceDataMapping : CodeMapping
    {
        public Guid MU2_InterfaceDataMappingUid { get => Get<Guid>(); set => Set(value); }
        public string QRDASection { get => Get<string>(); set => Set(value); }
        public string DisplayOrder { get => Get<string>(); set => Set(value); }
    }

    public partial class MU2_InterfaceDataMappingFactory : EntityFactory<MU2_InterfaceDataMapping> { public MU2_InterfaceDataMappingFactory(ObjectContext context) : base(context) { } }

    public partial class ListUserDefinedData : EntityObject
    {
        public Guid ListUserDefinedDataUid { get => Get<Guid>(); set => Set(value); }
        public string Name { get => Get<string>(); set => Set(value); }
    }

    public partial class ListUserDefinedDataFactory : EntityFactory<ListUserDefinedData> { public ListUserDefinedDataFactory(ObjectContext context) : base(context) { } }

    /// <summary>The performance rate ranges of a measure's ten deciles in one CQM year.</summary>
    public partial class ListDecileCQM : EntityObject
    {
        public Guid ListDecileCQMUid { get => Get<Guid>(); set => Set(value); }
        public Guid CQMUid { get => Get<Guid>(); set => Set(value); }
        public string CQMYear { get => Get<string>(); set => Set(value); }
        public decimal Decile1_Low { get => Get<decimal>(); set => Set(value); }
        public decimal? Decile1_LowNull { get => Get<decimal?>("Decile1_Low"); set => Set(value); }
        public decimal Decile1_High { get => Get<decimal>(); set => Set(value); }
        public decimal? Decile1_HighNull { get => Get<decimal?>("Decile1_High"); set => Set(value); }
        public decimal Decile2_Low { get => Get<decimal>(); set => Set(value); }
        public decimal? Decile2_LowNull { get => Get<decimal?>("Decile2_Low"); set => Set(value); }
        public decimal Decile2_High { get => Get<decimal>(); set => Set(value); }
        public decimal? Decile2_HighNull { get => Get<decimal?>("Decile2_High"); set => Set(value); }
        public decimal Decile3_Low { get => Get<decimal>(); set => Set(value); }
        public decimal? Decile3_LowNull { get => Get<decimal?>("Decile3_Low"); set => Set(value); }
        public decimal Decile3_High { get => Get<decimal>(); set => Set(value); }
        public decimal? Decile3_HighNull { get => Get<decimal?>("Decile3_High"); set => Set(value); }
        public decimal Decile4_Low { get => Get<decimal>(); set => Set(value); }
        public decimal? Decile4_LowNull { get => Get<decimal?>("Decile4_Low"); set => Set(value); }
        public decimal Decile4_High { get => Get<decimal>(); set => Set(value); }
        public decimal? Decile4_HighNull { get => Get<decimal?>("Decile4_High"); set => Set(value); }
        public decimal Decile5_Low { get => Get<decimal>(); set => Set(value); }
        public decimal? Decile5_LowNull { get => Get<decimal?>("Decile5_Low"); set => Set(value); }
        public decimal Decile5_High { get => Get<decimal>(); set => Set(value); }
        public decimal? Decile5_HighNull { get => Get<decimal?>("Decile5_High"); set => Set(value); }
        public decimal Decile6_Low { get => Get<decimal>(); set => Set(value); }
        public decimal? Decile6_LowNull { get => Get<decimal?>("Decile6_Low"); set => Set(value); }
        public decimal Decile6_High { get => Get<decimal>(); set => Set(value); }
        public decimal? Decile6_HighNull { get => Get<decimal?>("Decile6_High"); set => Set(value); }
        public decimal Decile7_Low { get => Get<decimal>(); set => Set(value); }
        public decimal? Decile7_LowNull { get => Get<decimal?>("Decile7_Low"); set => Set(value); }
        public decimal Decile7_High { get => Get<decimal>(); set => Set(value); }
        public decimal? Decile7_HighNull { get => Get<decimal?>("Decile7_High"); set => Set(value); }
        public decimal Decile8_Low { get => Get<decimal>(); set => Set(value); }
        public decimal? Decile8_LowNull { get => Get<decimal?>("Decile8_Low"); set => Set(value); }
        public decimal Decile8_High { get => Get<decimal>(); set => Set(value); }
        public decimal? Decile8_HighNull { get => Get<decimal?>("Decile8_High"); set => Set(value); }
        public decimal Decile9_Low { get => Get<decimal>(); set => Set(value); }
        public decimal? Decile9_LowNull { get => Get<decimal?>("Decile9_Low"); set => Set(value); }
        public decimal Decile9_High { get => Get<decimal>(); set => Set(value); }
        public decimal? Decile9_HighNull { get => Get<decimal?>("Decile9_High"); set => Set(value); }
        public decimal Decile10_Low { get => Get<decimal>(); set => Set(value); }
        public decimal? Decile10_LowNull { get => Get<decimal?>("Decile10_Low"); set => Set(value); }
        public decimal Decile10_High { get => Get<decimal>(); set => Set(value); }
        public decimal? Decile10_HighNull { get => Get<decimal?>("Decile10_High"); set => Set(value); }
    }

    public partial class ListDecileCQMFactory : EntityFactory<ListDecileCQM> { public ListDecileCQMFactory(ObjectContext context) : base(context) { } }

    /// <summary>A build of the product; the running one has Status 0.</summary>
    public partial class VersionPRM : EntityObject
    {
        public Guid VersionPRMUid { get => Get<Guid>(); set => Set(value); }
        public string PRMBuild { get => Get<string>(); set => Set(value); }
        public int Status { get => Get<int>(); set => Set(value); }

        public static void RegisterProcedures() =>
            DataStore.RegisterProcedure("SELECT PRMBuild FROM VersionPRM WHERE Status = 0", (store, args) => store.Rows<VersionPRM>().FirstOrDefault(v => v.Status == 0)?.PRMBuild);
    }

    /// <summary>A code from the host's code tables: of a Kind (SNOMED, DiseaseCode, DiseaseDescription, RxNorm, NDC), for a Value.</summary>
    public partial class CodeLookup : EntityObject
    {
        public Guid CodeLookupUid { get => Get<Guid>(); set => Set(value); }
        public string Kind { get => Get<string>(); set => Set(value); }
        public string Value { get => Get<string>(); set => Set(value); }
        public string Code { get => Get<string>(); set => Set(value); }

        public static void RegisterProcedures()
        {
            Register("GetSNOMEDValue", "icd9", "SNOMED");
            Register("GetDiseaseDiagnosisCode", "AnswerUid", "DiseaseCode");
            Register("GetDiseaseDiagnosisDesc", "AnswerUid", "DiseaseDescription");
            Register("GetNdc", "FDB_MEDID", "NDC");
        }

        private static void Register(string procedure, string parameter, string kind) =>
            DataStore.RegisterProcedure(procedure, (store, args) => Find(store, kind, args[parameter]));

        internal static string Find(DataStore store, string kind, object value) => store.Rows<CodeLookup>()
            .FirstOrDefault(c => c.Kind == kind && string.Equals(c.Value, Convert.ToString(value), StringComparison.OrdinalIgnoreCase))?.Code;
    }

    /// <summary>A smoking cessation medication or counselling printed for a patient.</summary>
    public partial class SmokingCessation : EntityObject
    {
        public Guid SmokingCessationUid { get => Get<Guid>(); set => Set(value); }
        public Guid PatientUid { get => Get<Guid>(); set => Set(value); }
        public DateTime Date { get => Get<DateTime>(); set => Set(value); }
        public string Description { get => Get<string>(); set => Set(value); }

        public static void RegisterProcedures() =>
            DataStore.RegisterProcedure("IsSmokingCessationPrinted", (store, args) => store.Rows<SmokingCessation>()
                .FirstOrDefault(s => s.PatientUid == (Guid)DataStore.ConvertTo(args["PatientUid"], typeof(Guid)) && InPeriod(s.Date, args))?.Description);

        internal static bool InPeriod(DateTime date, Dictionary<string, object> args) =>
            date >= (DateTime)DataStore.ConvertTo(args["StartDate"], typeof(DateTime)) && date <= (DateTime)DataStore.ConvertTo(args["EndDate"], typeof(DateTime));
    }

    /// <summary>The host's measure engine result: one patient's place in one measure population, at a visit of a provider (PersonUid).</summary>
    public partial class PatientMeasure : EntityObject
    {
        public Guid PatientMeasureUid { get => Get<Guid>(); set => Set(value); }
        public Guid PatientUid { get => Get<Guid>(); set => Set(value); }
        public Guid? VisitUid { get => Get<Guid?>(); set => Set(value); }
        public Guid ProviderUid { get => Get<Guid>(); set => Set(value); }
        public DateTime EncounterDate { get => Get<DateTime>(); set => Set(value); }
        public string RuleNumber { get => Get<string>(); set => Set(value); }
        public int PopulationNumber { get => Get<int>(); set => Set(value); }
        public int StratumNumber { get => Get<int>(); set => Set(value); }
        public int NumeratorNumber { get => Get<int>(); set => Set(value); }
        public int InNumerator { get => Get<int>(); set => Set(value); }
        public int InDenominator { get => Get<int>(); set => Set(value); }
        public int InException { get => Get<int>(); set => Set(value); }
        public int InExclusion { get => Get<int>(); set => Set(value); }
        public int InNumeratorExclusion { get => Get<int>(); set => Set(value); }

        /// <summary>The headings counted per population: title number, heading, population code, who is in it.</summary>
        private static readonly (string Title, string Heading, string Code, Func<ViewDocumentBatchPatientMeasure, bool> In)[] Headings =
        {
            ("1", "InitialPopulation", "IPOP", m => true),
            ("4", "Denominator", "DENOM", m => m.InDenominator > 0),
            ("5", "Numerator", "NUMER", m => m.InNumerator > 0),
            ("6", "DenominatorExclusions", "DENEX", m => m.InExclusion > 0),
            ("7", "DenominatorExceptions", "DENEXCEP", m => m.InException > 0),
            ("8", "NumeratorExclusions", "NUMEX", m => m.InNumeratorExclusion > 0),
        };

        /// <summary>The breakdowns of each heading: subtitle number, the value (SubHeading) and its ANSI code ("NA" where there is none); no zip counts as "-".</summary>
        private static readonly (string Subtitle, Func<ViewDocumentBatchPatientMeasure, string> Value, Func<ViewDocumentBatchPatientMeasure, string> Code)[] Breakdowns =
        {
            ("2", m => m.GenderName, m => m.GenderANSICode),
            ("3", m => m.RaceName, m => m.RaceANSICode),
            ("4", m => m.EthnicityName, m => m.EthnicityANSICode),
            ("5", m => m.PayerName, m => null),
            ("6", m => string.IsNullOrEmpty(m.Zip) ? "-" : m.Zip, m => null),
        };

        public static void RegisterProcedures()
        {
            DataStore.RegisterProcedure("MDOL_RPT2_PQRS_AggregateReport_New", (store, args) => Aggregate(store, args, "PQRS"));
            DataStore.RegisterProcedure("MDOL_RPT2_MU2_QRDAAggregateReport_New", (store, args) => Aggregate(store, args, "MU2"));
            DataStore.RegisterProcedure("HEDIS_AggregateReport", (store, args) => Aggregate(store, args, "HEDIS"));
        }

        /// <summary>
        /// Puts the batch's patients in (once) from the results of its measures, providers and period, then counts
        /// them per measure, population and heading, with the performance rate.
        /// </summary>
        private static DataTable Aggregate(DataStore store, Dictionary<string, object> args, string program)
        {
            var started = DateTime.Now;
            var batchUid = (Guid)DataStore.ConvertTo(args["DocumentBatchUid"], typeof(Guid));
            var measureUids = DataStore.Uids(args["MeasureUid"]);
            var measures = store.Rows<ListCQM>().Where(m => measureUids.Contains(m.CQMUid)).OrderBy(m => m.ExternalID).ToList();
            if (!store.Rows<ViewDocumentBatchPatientMeasure>().Any(v => v.DocumentBatchUid == batchUid))
                PutPatientsIn(store, batchUid, measures.Select(m => m.ExternalID).ToList(), DataStore.Uids(args["ProviderUid"]),
                    (DateTime)DataStore.ConvertTo(args[program + "_StartDate"], typeof(DateTime)), (DateTime)DataStore.ConvertTo(args[program + "_EndDate"], typeof(DateTime)),
                    (bool)DataStore.ConvertTo(args["includetestpatient"], typeof(bool)));

            var table = new DataTable();
            foreach (var column in new[] { "Rulenumber", "Title", "Subtitle", "Ansicode", "Heading", "SubHeading", "Totals", "sortorder", "NumeratorSlNo", "PQRIName", "PQRIGroup" })
                table.Columns.Add(column);
            var rows = store.Rows<ViewDocumentBatchPatientMeasure>().Where(v => v.DocumentBatchUid == batchUid).ToList();
            foreach (var measure in measures)
                foreach (var population in rows.Where(v => Convert.ToString(v.RuleNumber) == measure.ExternalID)
                             .GroupBy(v => new { v.PopulationNumber, v.NumeratorNumber }).OrderBy(g => g.Key.PopulationNumber).ThenBy(g => g.Key.NumeratorNumber))
                {
                    int Count(int heading) => population.Where(Headings[heading].In).Select(v => v.PatientUid).Distinct().Count();
                    foreach (var heading in Headings)
                        table.Rows.Add(measure.ExternalID, heading.Title, "1", heading.Code, heading.Heading, heading.Heading, Count(Array.IndexOf(Headings, heading)),
                            population.Key.PopulationNumber, population.Key.NumeratorNumber, measure.Name, program);
                    var eligible = Count(1) - Count(3) - Count(4);
                    table.Rows.Add(measure.ExternalID, "9", "1", "PR", "PerformanceRate", "PerformanceRate", eligible == 0 ? "0" : ((Count(2) - Count(5)) / (decimal)eligible).ToString("0.####", CultureInfo.InvariantCulture),
                        population.Key.PopulationNumber, population.Key.NumeratorNumber, measure.Name, program);
                    foreach (var heading in Headings)
                        foreach (var breakdown in Breakdowns)
                            foreach (var value in population.Where(heading.In).Where(v => !string.IsNullOrEmpty(breakdown.Value(v))).GroupBy(breakdown.Value).OrderBy(g => g.Key))
                                table.Rows.Add(measure.ExternalID, heading.Title, breakdown.Subtitle, breakdown.Code(value.First()) ?? "NA", heading.Heading, value.Key, value.Select(v => v.PatientUid).Distinct().Count(),
                                    population.Key.PopulationNumber, population.Key.NumeratorNumber, measure.Name, program);
                }

            // The batch's progress: all its patients counted, the last rule, and how long it took.
            var batch = store.Table(nameof(DocumentBatch)).First(r => Equals(r["DocumentBatchUid"], batchUid));
            batch["Aggregate_StartDateTime"] = started;
            batch["Aggregate_TotalPatientNumber"] = batch["Aggregate_PatientNumber"] = rows.Select(v => v.PatientUid).Distinct().Count();
            batch["Aggregate_RuleNumber"] = measures.LastOrDefault()?.ExternalID;
            batch["Aggregate_Duration"] = (int)(DateTime.Now - started).TotalSeconds;
            return table;
        }

        /// <summary>
        /// One DocumentBatchPatient per patient (its hint names the patient and the visits) and one measure view row per result,
        /// with the patient's demographics; test patients only when they are included.
        /// </summary>
        private static void PutPatientsIn(DataStore store, Guid batchUid, List<string> measureIds, List<Guid> providers, DateTime start, DateTime end, bool includeTestPatient)
        {
            var testPatients = store.Rows<Patient>().Where(p => p.IsTestPatient && !includeTestPatient).Select(p => p.PatientUid).ToList();
            var results = store.Rows<PatientMeasure>().Where(r => measureIds.Contains(r.RuleNumber) && (providers.Count == 0 || providers.Contains(r.ProviderUid))
                                                                  && r.EncounterDate >= start && r.EncounterDate <= end && !testPatients.Contains(r.PatientUid)).ToList();
            foreach (var patient in results.GroupBy(r => r.PatientUid))
            {
                var personUid = store.Rows<Patient>().FirstOrDefault(p => p.PatientUid == patient.Key)?.PersonUid;
                var person = store.Rows<Person>().FirstOrDefault(p => p.PersonUid == personUid);
                var batchPatientUid = Guid.NewGuid();
                var hint = new XElement("Hint", new XElement("Patient", new XAttribute("Uid", patient.Key)),
                    patient.Where(r => r.VisitUid != null).Select(r => r.VisitUid).Distinct().Select(v => new XElement("Visit", new XAttribute("Uid", v))));
                store.Table(nameof(DocumentBatchPatient)).Add(new Dictionary<string, object>
                {
                    ["DocumentBatchPatientUid"] = batchPatientUid, ["DocumentBatchUid"] = batchUid, ["PatientUid"] = patient.Key,
                    ["FirstName"] = person?.FirstName, ["LastName"] = person?.LastName, ["ReportDetailXml"] = hint.ToString(SaveOptions.DisableFormatting)
                });
                var demographics = Demographics(store, person, start, end);
                foreach (var result in patient)
                    store.Table(nameof(ViewDocumentBatchPatientMeasure)).Add(new Dictionary<string, object>(demographics)
                    {
                        ["DocumentBatchPatientMeasureUid"] = Guid.NewGuid(), ["DocumentBatchUid"] = batchUid, ["DocumentBatchPatientUid"] = batchPatientUid,
                        ["PatientUid"] = patient.Key, ["PatientFirstName"] = person?.FirstName, ["PatientLastName"] = person?.LastName,
                        ["RuleNumber"] = result.RuleNumber, ["PopulationNumber"] = result.PopulationNumber, ["StratumNumber"] = result.StratumNumber,
                        ["NumeratorNumber"] = result.NumeratorNumber, ["InNumerator"] = result.InNumerator, ["InDenominator"] = result.InDenominator,
                        ["InException"] = result.InException, ["InExclusion"] = result.InExclusion, ["InNumeratorExclusion"] = result.InNumeratorExclusion
                    });
            }
        }

        /// <summary>
        /// The view's demographic columns: the person's gender, first race and ethnicity (by display order), the zip of its first
        /// address, and as payer the first-ranked plan on its main account in force in the period (with its electronic payer id).
        /// </summary>
        private static Dictionary<string, object> Demographics(DataStore store, Person person, DateTime start, DateTime end)
        {
            var gender = store.Rows<ListGender>().FirstOrDefault(g => g.ListGenderUid == person?.GenderUid);
            var race = store.Rows<Race>().FirstOrDefault(r => r.RaceUid == store.Rows<RelPersonRace>().Where(x => x.PersonUid == person?.PersonUid).OrderBy(x => x.DisplayOrder).FirstOrDefault()?.RaceUid);
            var ethnicity = store.Rows<Ethnicity>().FirstOrDefault(e => e.EthnicityUid == store.Rows<RelPersonEthnicity>().Where(x => x.PersonUid == person?.PersonUid).OrderBy(x => x.DisplayOrder).FirstOrDefault()?.EthnicityUid);
            var account = store.Rows<Account>().FirstOrDefault(a => a.PersonUid == person?.PersonUid && a.IsMain);
            var plan = store.Rows<PersonInsurancePlan>().Where(p => p.AccountUid == account?.AccountUid && (p.EffectiveDate == null || p.EffectiveDate <= end) && (p.ExpirationDate == null || p.ExpirationDate >= start))
                .OrderBy(p => p.Rank).FirstOrDefault();
            var payer = store.Rows<InsurancePlan>().FirstOrDefault(i => i.InsurancePlanUid == plan?.InsurancePlanUid);
            var carrier = store.Rows<InsuranceCarrier>().FirstOrDefault(c => c.InsuranceCarrierUid == payer?.InsuranceCarrierUid);
            return new Dictionary<string, object>
            {
                ["GenderUid"] = gender?.ListGenderUid, ["GenderName"] = gender?.Name, ["GenderANSICode"] = gender?.ANSICode, ["GenderExternalID"] = gender?.ExternalID,
                ["RaceUid"] = race?.RaceUid, ["RaceName"] = race?.Name, ["RaceANSICode"] = race?.ANSICode, ["RaceExternalID"] = race?.ExternalID,
                ["EthnicityUid"] = ethnicity?.EthnicityUid, ["EthnicityName"] = ethnicity?.Name, ["EthnicityANSICode"] = ethnicity?.ANSICode, ["EthnicityExternalID"] = ethnicity?.ExternalID,
                ["PayerUid"] = payer?.InsurancePlanUid, ["PayerName"] = payer?.Name,
                ["PayerID"] = store.Rows<ElectronicPayer>().FirstOrDefault(e => e.ElectronicPayerUid == carrier?.ElectronicPayerUid)?.PayerOrgID,
                ["Zip"] = store.Rows<Address>().FirstOrDefault(a => a.AddressUid == person?.Address1Uid)?.Zip
            };
        }
    }

    /// <summary>A patient that the practice marks as a test patient; the aggregate reports count it only when asked to.</summary>
    public partial class Patient
    {
        public bool IsTestPatient { get => Get<bool>(); set => Set(value); }
    }

    public partial class ListGender
    {
        public string ExternalID { get => Get<string>(); set => Set(value); }
    }

    public partial class Race
    {
        public string ExternalID { get => Get<string>(); set => Set(value); }
    }

    public partial class Ethnicity
    {
        public string ExternalID { get => Get<string>(); set => Set(value); }
    }
}
