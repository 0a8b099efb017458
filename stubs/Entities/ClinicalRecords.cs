// Stand-in for the host's business objects (cyviRix.Prm.BusinessObject) of a patient's clinical records:
// history questionnaires, problems and diagnoses, procedures, results and vitals, immunizations, medications and
// their SIGs, devices, family history, employment, cases, notes, trigger codes, the coded lists behind them and
// their code mappings; the patient's account and insurance periods; and the procedures GetRxNormValue,
// LoadPatientProblem, FindPatientCarePlans and the SIG count.
using System;
using System.Collections.Generic;
using System.Linq;
using Neo.Core;
using Neo.Database;

namespace cyviRix.Prm.BusinessObject
{
    public static partial class SystemGuid
    {
        /// <summary>
        /// Declares the clinical-record entities as partial classes whose properties read and write
        /// their values through the entity base's Get and Set, and whose related rows are reached
        /// through Parent and Children. Named procedures (GetRxNormValue, LoadPatientProblem,
        /// FindPatientCarePlans, GetSIGCount and GetVisitSIGCount) answer by filtering the store's
        /// rows in memory, but each one exists only after its RegisterProcedures method has been
        /// called on DataStore. Growth percentiles take two steps. ObservationValue works out the
        /// patient's age in whole calendar months, from the year and month difference with the day
        /// ignored. VitalPercentileReference then takes the nearest reference row at or below that
        /// age, turns the value into a z-score with the row's L, M and S, and passes it through a
        /// polynomial normal CDF.
        /// </summary>
        public static readonly Guid HistoryGroupDrugAllergy = new Guid("00000000-0000-0000-0002-000000000001");
        public static readonly Guid HistoryGroupFoodAllergy = new Guid("00000000-0000-0000-0002-000000000002");
        public static readonly Guid HistoryGroupEnvironmentAllergy = new Guid("00000000-0000-0000-0002-000000000003");
        public static readonly Guid HistoryGroupFunctionalAssessment = new Guid("00000000-0000-0000-0002-000000000004");
        public static readonly Guid HistoryGroupCognitiveAssessment = new Guid("00000000-0000-0000-0002-000000000005");
        public static readonly Guid HistoryGroupSocialHistory = new Guid("00000000-0000-0000-0002-000000000006");
        public static readonly Guid HistoryGroupPregnancyHistory = new Guid("00000000-0000-0000-0002-000000000007");
        public static readonly Guid HistoryGroupMenstrualHistory = new Guid("00000000-0000-0000-0002-000000000008");
        public static readonly Guid SocialHistory_TobaccoHistory = new Guid("00000000-0000-0000-0003-000000000001");
        public static readonly Guid ProcedureCodeType_CarePlan = new Guid("00000000-0000-0000-0004-000000000001");
        public static readonly Guid ProcedureCodeType_Referral = new Guid("00000000-0000-0000-0004-000000000002");
        public static readonly Guid OBCaseTypeUid = new Guid("00000000-0000-0000-0005-000000000001");
        public static readonly Guid Vital_MetricHeight = new Guid("00000000-0000-0000-0006-000000000001");
        public static readonly Guid Vital_MetricWeight = new Guid("00000000-0000-0000-0006-000000000002");
        public static readonly Guid Vital_BMI = new Guid("00000000-0000-0000-0006-000000000003");
        public static readonly Guid Vital_HeadCircumference = new Guid("00000000-0000-0000-0006-000000000004");
        public static readonly Guid Vital_Weight_For_Length = new Guid("00000000-0000-0000-0006-000000000005");
    }

    // ---- people, visits, providers ----

    public partial class Person
    {
        public Guid BirthGenderUid { get => Get<Guid>(); set => Set(value); }
        public ListGender BirthGender => Parent<ListGender>();
    }

    /// <summary>A gender with its ANSI code.</summary>
    public partial class ListGender : EntityObject
    {
        public Guid ListGenderUid { get => Get<Guid>(); set => Set(value); }
        public string Name { get => Get<string>(); set => Set(value); }
        public string ANSICode { get => Get<string>(); set => Set(value); }
    }

    public partial class Visit
    {
        public Guid? PatientCaseUid { get => Get<Guid?>(); set => Set(value); }
        public PatientCase PatientCase => Parent<PatientCase>();
        public IEntityObjectList<ObservationValue> ObservationValueVisit => Children<ObservationValue>();
        public IEntityObjectList<RelVisitMedication> RelVisitMedicationVisit => Children<RelVisitMedication>();

        /// <summary>The visit's diagnosis with the given ICD-9 and ICD-10 codes.</summary>
        public VisitDiagnosis FindVisitDiagnosis(string code9, string code10) =>
            VisitDiagnosisVisit.FirstOrDefault(d => d.Code9 == code9 && d.Code10 == code10);

        public new static class Key
        {
            public const string VisitTypeUid = "VisitTypeUid";
        }
    }

    public partial class VisitDiagnosis
    {
        public string DpnXml { get => Get<string>(); set => Set(value); }
    }

    // ---- coded lists ----

    public partial class LOINC : EntityObject
    {
        public Guid LOINCUid { get => Get<Guid>(); set => Set(value); }
        public string Name { get => Get<string>(); set => Set(value); }
    }

    public partial class MasterSnomedDescription : EntityObject
    {
        public Guid MasterSnomedDescriptionUid { get => Get<Guid>(); set => Set(value); }
        public long conceptId { get => Get<long>(); set => Set(value); }
        public string term { get => Get<string>(); set => Set(value); }
    }

    public partial class Disease : EntityObject
    {
        public Guid DiseaseUid { get => Get<Guid>(); set => Set(value); }
        public string Name { get => Get<string>(); set => Set(value); }
        public string SnomedConceptID { get => Get<string>(); set => Set(value); }
        public Guid? DescriptionUid { get => Get<Guid?>(); set => Set(value); }
        public MasterSnomedDescription Description => Parent<MasterSnomedDescription>();
    }

    public partial class ListFindTable : EntityObject
    {
        public Guid ListFindTableUid { get => Get<Guid>(); set => Set(value); }
        public string Name { get => Get<string>(); set => Set(value); }
    }

    public partial class ListUserDefinedData
    {
        public string ExternalID { get => Get<string>(); set => Set(value); }
    }

    public partial class DpnNode : EntityObject
    {
        public Guid DpnNodeUid { get => Get<Guid>(); set => Set(value); }
        public string Name { get => Get<string>(); set => Set(value); }
        public string ExternalID { get => Get<string>(); set => Set(value); }
    }

    public partial class RelDpnGroupDpnNode : EntityObject
    {
        public Guid RelDpnGroupDpnNodeUid { get => Get<Guid>(); set => Set(value); }
        public Guid? DpnNodeUid { get => Get<Guid?>(); set => Set(value); }
        public DpnNode DpnNode => Parent<DpnNode>();
    }

    /// <summary>Reportable-condition trigger codes; Notes holds JSON with ResourceId and TriggerCodes[].Version.</summary>
    public partial class eRSDTriggerCodes : EntityObject
    {
        public Guid eRSDTriggerCodesUid { get => Get<Guid>(); set => Set(value); }
        public string Code { get => Get<string>(); set => Set(value); }
        public string Notes { get => Get<string>(); set => Set(value); }
        public DateTime? LastModifiedDate { get => Get<DateTime?>(); set => Set(value); }
    }

    public partial class eRSDTriggerCodesFactory : EntityFactory<eRSDTriggerCodes> { public eRSDTriggerCodesFactory(ObjectContext context) : base(context) { } }

    // ---- history questionnaires ----

    public partial class PatientHistory
    {
        public string Name { get => Get<string>(); set => Set(value); }
        public Guid? HistoryGroupUid { get => Get<Guid?>(); set => Set(value); }
        public int QuestionDisplayOrder { get => Get<int>(); set => Set(value); }
        public string Notes { get => Get<string>(); set => Set(value); }
    }

    public partial class Question : EntityObject
    {
        public Guid QuestionUid { get => Get<Guid>(); set => Set(value); }
        public string Name { get => Get<string>(); set => Set(value); }
        public string ExternalID { get => Get<string>(); set => Set(value); }
        public string SnomedConceptID { get => Get<string>(); set => Set(value); }
        public string RxNormCode { get => Get<string>(); set => Set(value); }
        public Guid? LOINCUid { get => Get<Guid?>(); set => Set(value); }
        public LOINC LOINC => Parent<LOINC>();

        /// <summary>GetRxNormValue: the RxNorm code of a drug question (@questionUid, the allergy sections) or of a
        /// medication (@mnid, the Format look-ups: the RxNorm code table).</summary>
        public static void RegisterProcedures() =>
            DataStore.RegisterProcedure("GetRxNormValue", (store, args) => args.TryGetValue("questionUid", out var question)
                ? store.Rows<Question>().FirstOrDefault(q => q.QuestionUid == new Guid((string)question))?.RxNormCode
                : CodeLookup.Find(store, "RxNorm", args["mnid"]));
    }

    public partial class Answer : EntityObject
    {
        public Guid AnswerUid { get => Get<Guid>(); set => Set(value); }
        public string ExternalID { get => Get<string>(); set => Set(value); }
        public IEntityObjectList<RelQuestionAnswerSnomed> RelQuestionAnswerSnomedAnswer => Children<RelQuestionAnswerSnomed>();
    }

    public partial class RelQuestionAnswerSnomed : EntityObject
    {
        public Guid RelQuestionAnswerSnomedUid { get => Get<Guid>(); set => Set(value); }
        public Guid AnswerUid { get => Get<Guid>(); set => Set(value); }
        public string AnswerSnomedConceptID { get => Get<string>(); set => Set(value); }
        public Guid LOINCUid { get => Get<Guid>(); set => Set(value); }
        public LOINC LOINC => Parent<LOINC>();
    }

    public partial class PatientHistoryDetail
    {
        public string QuestionName { get => Get<string>(); set => Set(value); }
        public string AnswerName { get => Get<string>(); set => Set(value); }
        public DateTime? RecordDateTime { get => Get<DateTime?>(); set => Set(value); }
        public Question Question => Parent<Question>();
        public Answer Answer => Parent<Answer>();

        /// <summary>The SNOMED concept of the answer (its first SNOMED mapping).</summary>
        public string PatientHistoryDetail_AnswerSnomedConceptID => Answer?.RelQuestionAnswerSnomedAnswer.FirstOrDefault()?.AnswerSnomedConceptID;
    }

    // ---- problems ----

    public partial class ProblemStatus : EntityObject
    {
        public Guid ProblemStatusUid { get => Get<Guid>(); set => Set(value); }
        public string Name { get => Get<string>(); set => Set(value); }
    }

    public partial class PatientProblemDiagnosisHistory
    {
        public Guid ProviderUid { get => Get<Guid>(); set => Set(value); }
        public Guid ProblemStatusUid { get => Get<Guid>(); set => Set(value); }
        public Guid? DiseaseUid { get => Get<Guid?>(); set => Set(value); }
        public long SnomedCTConceptId { get => Get<long>(); set => Set(value); }
        public long? SnomedCTConceptIdNull { get => Get<long?>("SnomedCTConceptId"); set => Set(value); }
        public bool IsDelete { get => Get<bool>(); set => Set(value); }
        public bool IsCurrentHistoryRow { get => Get<bool>(); set => Set(value); }
        public DateTime? ActiveDate { get => Get<DateTime?>(); set => Set(value); }
        public ProblemStatus ProblemStatus => Parent<ProblemStatus>();
        public Disease Disease => Parent<Disease>();

        /// <summary>LoadPatientProblem(PatientUid): the patient's problem rows.</summary>
        public static void RegisterProcedures() =>
            DataStore.RegisterProcedure("LoadPatientProblem", (store, args) =>
                store.Rows<PatientProblemDiagnosisHistory>().Where(p => p.PatientUid == (Guid)args["PatientUid"]).ToList<EntityObject>());
    }

    public partial class PatientPersistentNoteHistory : EntityObject
    {
        public Guid PatientPersistentNoteHistoryUid { get => Get<Guid>(); set => Set(value); }
        public Guid PatientUid { get => Get<Guid>(); set => Set(value); }
        public Guid PPDHGroupingUid { get => Get<Guid>(); set => Set(value); }
        public bool IsCurrentHistoryRow { get => Get<bool>(); set => Set(value); }
        public string NotesHTML { get => Get<string>(); set => Set(value); }
    }

    /// <summary>A social-determinant health concern of a care plan, optionally tied to a problem.</summary>
    public partial class PatientCP_HealthConcernHistory : EntityObject
    {
        public Guid PatientCP_HealthConcernHistoryUid { get => Get<Guid>(); set => Set(value); }
        public Guid PatientUid { get => Get<Guid>(); set => Set(value); }
        public Guid? VisitUid { get => Get<Guid?>(); set => Set(value); }
        public Guid? PatientProblemDiagnosisHistoryUid { get => Get<Guid?>(); set => Set(value); }
        public Guid DiseaseUid { get => Get<Guid>(); set => Set(value); }
        public string Concern { get => Get<string>(); set => Set(value); }
        public string Notes { get => Get<string>(); set => Set(value); }
        public bool IsCurrentHistoryRow { get => Get<bool>(); set => Set(value); }
        public DateTime? ActiveDate { get => Get<DateTime?>(); set => Set(value); }
        public DateTime? InactiveDate { get => Get<DateTime?>(); set => Set(value); }
        public Disease Disease => Parent<Disease>();

        /// <summary>FindPatientCarePlans: the concerns of one problem (PatientProblemDiagnosisHistoryUid), or of a
        /// patient (PatientUid), of one visit when VisitUid is not empty.</summary>
        public static void RegisterProcedures() =>
            DataStore.RegisterProcedure("FindPatientCarePlans", (store, args) =>
            {
                var rows = store.Rows<PatientCP_HealthConcernHistory>();
                if (args.TryGetValue("PatientProblemDiagnosisHistoryUid", out var problem))
                    return rows.Where(c => c.PatientProblemDiagnosisHistoryUid == (Guid)problem).ToList<EntityObject>();
                var visitUid = args.TryGetValue("VisitUid", out var visit) ? (Guid)visit : Guid.Empty;
                return rows.Where(c => c.PatientUid == (Guid)args["PatientUid"] && (visitUid == Guid.Empty || c.VisitUid == visitUid)).ToList<EntityObject>();
            });
    }

    public partial class PatientCP_CarePlan
    {
        public Guid CP_CarePlanUid { get => Get<Guid>(); set => Set(value); }
        public CP_CarePlan CP_CarePlan => Parent<CP_CarePlan>();
    }

    public partial class CP_CarePlan : EntityObject
    {
        public Guid CP_CarePlanUid { get => Get<Guid>(); set => Set(value); }
        public Guid DescriptionUid { get => Get<Guid>(); set => Set(value); }
        public Guid LOINCUid { get => Get<Guid>(); set => Set(value); }
        public MasterSnomedDescription Description => Parent<MasterSnomedDescription>();
        public LOINC LOINC => Parent<LOINC>();
    }

    // ---- procedures ----

    public partial class ProcedureCodeType : EntityObject
    {
        public Guid ProcedureCodeTypeUid { get => Get<Guid>(); set => Set(value); }
        public string ExternalID { get => Get<string>(); set => Set(value); }
    }

    public partial class Procedure : EntityObject
    {
        public Guid ProcedureUid { get => Get<Guid>(); set => Set(value); }
        public string Code { get => Get<string>(); set => Set(value); }
        public string ShortDescription { get => Get<string>(); set => Set(value); }
        public string SnomedConceptID { get => Get<string>(); set => Set(value); }
        public string SnomedConceptID2 { get => Get<string>(); set => Set(value); }
        public Guid? ProcedureCodeTypeUid { get => Get<Guid?>(); set => Set(value); }
        public Guid? LOINCUid { get => Get<Guid?>(); set => Set(value); }
        public ProcedureCodeType ProcedureCodeType => Parent<ProcedureCodeType>();
        public LOINC LOINC => Parent<LOINC>();
    }

    public partial class ProcedureHistoryTerm : EntityObject
    {
        public Guid ProcedureHistoryTermUid { get => Get<Guid>(); set => Set(value); }
        public string SnomedConceptID { get => Get<string>(); set => Set(value); }
        public Guid? LOINCUid { get => Get<Guid?>(); set => Set(value); }
        public LOINC LOINC => Parent<LOINC>();
    }

    public partial class ProcedureModifier : EntityObject
    {
        public Guid ProcedureModifierUid { get => Get<Guid>(); set => Set(value); }
        public string Modifier { get => Get<string>(); set => Set(value); }
    }

    public partial class VisitProcedure
    {
        public Guid? ProcedureUid { get => Get<Guid?>(); set => Set(value); }
        public string DpnXml { get => Get<string>(); set => Set(value); }
        public Guid? ProcedureModifier1Uid { get => Get<Guid?>(); set => Set(value); }
        public Guid? ProcedureModifier2Uid { get => Get<Guid?>(); set => Set(value); }
        public Guid? ProcedureModifier3Uid { get => Get<Guid?>(); set => Set(value); }
        public Guid? ProcedureModifier4Uid { get => Get<Guid?>(); set => Set(value); }
        public Procedure Procedure => Parent<Procedure>();
        public ProcedureModifier ProcedureModifier1 => Parent<ProcedureModifier>();
        public ProcedureModifier ProcedureModifier2 => Parent<ProcedureModifier>();
        public ProcedureModifier ProcedureModifier3 => Parent<ProcedureModifier>();
        public ProcedureModifier ProcedureModifier4 => Parent<ProcedureModifier>();

        /// <summary>The modifiers set in the four slots.</summary>
        public List<ProcedureModifier> ProcedureModifierList =>
            new[] { ProcedureModifier1, ProcedureModifier2, ProcedureModifier3, ProcedureModifier4 }.Where(m => m != null).ToList();
    }

    /// <summary>The DPN (structured note) path names recorded for a visit procedure.</summary>
    public partial class ViewVisitProcedureDpn : EntityObject
    {
        public Guid ViewVisitProcedureDpnUid { get => Get<Guid>(); set => Set(value); }
        public Guid VisitProcedureUid { get => Get<Guid>(); set => Set(value); }
        public string DpnPathName { get => Get<string>(); set => Set(value); }
    }

    public partial class PatientProcedureHistory : EntityObject
    {
        public Guid PatientProcedureHistoryUid { get => Get<Guid>(); set => Set(value); }
        public Guid PatientUid { get => Get<Guid>(); set => Set(value); }
        public Guid? VisitUid { get => Get<Guid?>(); set => Set(value); }
        public Guid? ProcedureUid { get => Get<Guid?>(); set => Set(value); }
        public Guid? ProcedureHistoryTermUid { get => Get<Guid?>(); set => Set(value); }
        public Guid? PerformVisitProcedureUid { get => Get<Guid?>(); set => Set(value); }
        public Guid? OrderedVisitProcedureUid { get => Get<Guid?>(); set => Set(value); }
        public Guid GroupingUid { get => Get<Guid>(); set => Set(value); }
        public string Code { get => Get<string>(); set => Set(value); }
        public string ShortDescription { get => Get<string>(); set => Set(value); }
        public bool IsDelete { get => Get<bool>(); set => Set(value); }
        public bool IsCurrentHistoryRow { get => Get<bool>(); set => Set(value); }
        public DateTime? ActiveDate { get => Get<DateTime?>(); set => Set(value); }
        public DateTime? InactiveDate { get => Get<DateTime?>(); set => Set(value); }
        public Visit Visit => Parent<Visit>();
        public Procedure Procedure => Parent<Procedure>();
        public ProcedureHistoryTerm ProcedureHistoryTerm => Parent<ProcedureHistoryTerm>();
        public VisitProcedure PerformVisitProcedure => Parent<VisitProcedure>(foreignKey: "PerformVisitProcedureUid");
        public VisitProcedure OrderedVisitProcedure => Parent<VisitProcedure>(foreignKey: "OrderedVisitProcedureUid");
    }

    // ---- results and vitals ----

    public partial class Observation : EntityObject
    {
        public Guid ObservationUid { get => Get<Guid>(); set => Set(value); }
        public string Name { get => Get<string>(); set => Set(value); }
        public Guid? LOINCUid { get => Get<Guid?>(); set => Set(value); }
        public LOINC LOINC => Parent<LOINC>();
    }

    public partial class ObservationItem : EntityObject
    {
        public Guid ObservationItemUid { get => Get<Guid>(); set => Set(value); }
        public string Name { get => Get<string>(); set => Set(value); }
        public string SnomedConceptID { get => Get<string>(); set => Set(value); }
        public Guid? LOINCUid { get => Get<Guid?>(); set => Set(value); }
        public LOINC LOINC => Parent<LOINC>();
    }

    public partial class Laboratory : EntityObject
    {
        public Guid LaboratoryUid { get => Get<Guid>(); set => Set(value); }
        public string Name { get => Get<string>(); set => Set(value); }
        public IEntityObjectList<LaboratoryLocation> LaboratoryLocationLaboratory => Children<LaboratoryLocation>();
    }

    public partial class LaboratoryLocation : EntityObject
    {
        public Guid LaboratoryLocationUid { get => Get<Guid>(); set => Set(value); }
        public Guid LaboratoryUid { get => Get<Guid>(); set => Set(value); }
        public string Name { get => Get<string>(); set => Set(value); }
        public string OID { get => Get<string>(); set => Set(value); }
        public Guid? Phone1Uid { get => Get<Guid?>(); set => Set(value); }
        public Phone Phone1 => Parent<Phone>();
        public string LabDirector { get => Get<string>(); set => Set(value); }
        public Guid? Address1Uid { get => Get<Guid?>(); set => Set(value); }
        public Address Address1 => Parent<Address>();
    }

    public partial class ObservationOrder
    {
        public Guid? ResultingVisitUid { get => Get<Guid?>(); set => Set(value); }
        public Guid? LaboratoryUid { get => Get<Guid?>(); set => Set(value); }
        public Guid VisitProcedureUid { get => Get<Guid>(); set => Set(value); }
        public DateTime? OrderDateTime { get => Get<DateTime?>(); set => Set(value); }
        public DateTime? PerformDate { get => Get<DateTime?>(); set => Set(value); }
        public DateTime? PerformDateTime { get => Get<DateTime?>(); set => Set(value); }
        public Observation Observation => Parent<Observation>();
        public Laboratory Laboratory => Parent<Laboratory>();
        public VisitProcedure VisitProcedure => Parent<VisitProcedure>();
        public IEntityObjectList<ObservationValue> ObservationValueObservationOrder => Children<ObservationValue>();

        /// <summary>The order's value of one observation item.</summary>
        public ObservationValue GetObservationValue(Guid observationItemUid) =>
            ObservationValueObservationOrder.FirstOrDefault(v => v.ObservationItemUid == observationItemUid);
    }

    public partial class ObservationOrderFactory : EntityFactory<ObservationOrder> { public ObservationOrderFactory(ObjectContext context) : base(context) { } }

    public partial class ObservationValue
    {
        public int DisplayOrder { get => Get<int>(); set => Set(value); }
        public bool IsVitals { get => Get<bool>(); set => Set(value); }
        public double MetricValue1 { get => Get<double>(); set => Set(value); }
        public double? MetricValue1Null { get => Get<double?>("MetricValue1"); set => Set(value); }
        public double MetricValue2 { get => Get<double>(); set => Set(value); }
        public double? MetricValue2Null { get => Get<double?>("MetricValue2"); set => Set(value); }
        public ObservationItem ObservationItem => Parent<ObservationItem>();

        /// <summary>The percentile of this value for the patient's sex and age in months, from the
        /// VitalPercentileReference rows of its observation item; null without a reference row.</summary>
        public double? GetPercentileValue()
        {
            var order = ObservationOrder;
            var person = order?.Visit?.Patient?.Person;
            if (person?.Birthdate == null || !MetricValue1Null.HasValue) return null;
            var date = order.ResultDate ?? order.Visit.VisitDate;
            var months = (date.Year - person.Birthdate.Value.Year) * 12 + date.Month - person.Birthdate.Value.Month;
            return VitalPercentileReference.Percentile(ObservationItemUid ?? Guid.Empty, person.Gender?.Name, months, MetricValue1);
        }
    }

    /// <summary>A growth-chart row: the L, M and S parameters of one measure for one sex at one Age in months
    /// (for weight for length: at one length in cm).</summary>
    public partial class VitalPercentileReference : EntityObject
    {
        public Guid VitalPercentileReferenceUid { get => Get<Guid>(); set => Set(value); }
        public Guid ObservationItemUid { get => Get<Guid>(); set => Set(value); }
        public string Gender { get => Get<string>(); set => Set(value); }
        public double Age { get => Get<double>(); set => Set(value); }
        public double L { get => Get<double>(); set => Set(value); }
        public double M { get => Get<double>(); set => Set(value); }
        public double S { get => Get<double>(); set => Set(value); }

        /// <summary>The percentile (0-100, one decimal) of a value, from the nearest row at or below the age.</summary>
        public static double? Percentile(Guid measure, string gender, double age, double value)
        {
            var row = DataStore.Current.Rows<VitalPercentileReference>()
                .Where(r => r.ObservationItemUid == measure && string.Equals(r.Gender, gender, StringComparison.OrdinalIgnoreCase) && r.Age <= age)
                .OrderByDescending(r => r.Age).FirstOrDefault();
            if (row == null || value <= 0) return null;
            var z = row.L == 0 ? Math.Log(value / row.M) / row.S : (Math.Pow(value / row.M, row.L) - 1) / (row.L * row.S);
            return Math.Round(100 * NormalCdf(z), 1);
        }

        private static double NormalCdf(double z)
        {
            var t = 1 / (1 + 0.2316419 * Math.Abs(z));
            var d = 0.3989423 * Math.Exp(-z * z / 2);
            var p = d * t * (0.3193815 + t * (-0.3565638 + t * (1.781478 + t * (-1.821256 + t * 1.330274))));
            return z > 0 ? 1 - p : p;
        }
    }

    public partial class PatientCase
    {
        public Guid? CaseTypeUid { get => Get<Guid?>(); set => Set(value); }
        public string Name { get => Get<string>(); set => Set(value); }
        public DateTime? StartDate { get => Get<DateTime?>(); set => Set(value); }
        public DateTime? EndDate { get => Get<DateTime?>(); set => Set(value); }
        public IEntityObjectList<PatientCaseModuleData> PatientCaseModuleDataPatientCase => Children<PatientCaseModuleData>();
    }

    public partial class PatientCaseModuleData
    {
        public string ModuleData { get => Get<string>(); set => Set(value); }
        public DateTime? LastModifiedDate { get => Get<DateTime?>(); set => Set(value); }
    }

    // ---- immunizations ----

    public partial class ListImmunizationStatus : EntityObject
    {
        public Guid ListImmunizationStatusUid { get => Get<Guid>(); set => Set(value); }
        public string Name { get => Get<string>(); set => Set(value); }
    }

    public partial class ImmunizationHistory
    {
        public Guid? VisitUid { get => Get<Guid?>(); set => Set(value); }
        public Guid VisitProcedureUid { get => Get<Guid>(); set => Set(value); }
        public Guid? ImmzCompletionUid { get => Get<Guid?>(); set => Set(value); }
        public Guid? ImmzRefusalUid { get => Get<Guid?>(); set => Set(value); }
        public DateTime? AdministeredDateTime { get => Get<DateTime?>(); set => Set(value); }
        public DateTime? InactiveDate { get => Get<DateTime?>(); set => Set(value); }
        public Visit Visit => Parent<Visit>();
        public VisitProcedure VisitProcedure => Parent<VisitProcedure>();
        public ListImmunizationStatus ImmzCompletion => Parent<ListImmunizationStatus>(foreignKey: "ImmzCompletionUid");
        public ListImmunizationStatus ImmzRefusal => Parent<ListImmunizationStatus>(foreignKey: "ImmzRefusalUid");
        public string TypeofVaccineName => TypeofVaccine?.Name;
    }

    // ---- medications ----

    public partial class MedicationSIG
    {
        public IEntityObjectList<SIGDetail> SIGDetailMedicationSIG => Children<SIGDetail>();
        public IEntityObjectList<RelMedicationDiagnosis> RelMedicationDiagnosisMedicationSIG => Children<RelMedicationDiagnosis>();

        public new static class Key
        {
            public const string SIGDetailMedicationSIG = "SIGDetailMedicationSIG";
        }
    }

    public partial class SIGDetail
    {
        public string Direction { get => Get<string>(); set => Set(value); }

        public new static class Key
        {
            public const string SIGDetailUid = "SIGDetailUid";
        }
    }

    public partial class RelMedicationDiagnosis : EntityObject
    {
        public Guid RelMedicationDiagnosisUid { get => Get<Guid>(); set => Set(value); }
        public Guid MedicationSIGUid { get => Get<Guid>(); set => Set(value); }
        public string CodeDescription { get => Get<string>(); set => Set(value); }
        public string Code9 { get => Get<string>(); set => Set(value); }
        public string Code10 { get => Get<string>(); set => Set(value); }
    }

    public partial class eRxOutbound
    {
        public string eRxVendorName { get => Get<string>(); set => Set(value); }
    }

    public partial class RelVisitMedication
    {
        public Guid MedicationSIGUid { get => Get<Guid>(); set => Set(value); }
        public bool IsDelete { get => Get<bool>(); set => Set(value); }
        public DateTime? AdministeredDate { get => Get<DateTime?>(); set => Set(value); }
        public Visit Visit => Parent<Visit>();
        public MedicationSIG MedicationSIG => Parent<MedicationSIG>();
        public IEntityObjectList<eRxOutbound> eRxOutboundRelVisitMedication => Children<eRxOutbound>();

        /// <summary>Given in the office: an administration date is recorded.</summary>
        public bool IsAdministered() => AdministeredDate.HasValue;

        public new static class Key
        {
            public const string Visit = "Visit";
        }
    }

    public partial class RelPatientMedication
    {
        public bool IsMaintenance { get => Get<bool>(); set => Set(value); }
        public DateTime? ActiveDate { get => Get<DateTime?>(); set => Set(value); }
        public DateTime? InactiveDate { get => Get<DateTime?>(); set => Set(value); }
        public RelVisitMedication RelVisitMedication => Parent<RelVisitMedication>();

        public new static class Key
        {
            public const string MedicationSIG = "MedicationSIG";
            public const string RelVisitMedication = "RelVisitMedication";
            public const string RelVisitMedicationUid = "RelVisitMedicationUid";
            public const string ActiveDate = "ActiveDate";
            public const string InactiveDate = "InactiveDate";
        }
    }

    /// <summary>A saved medication-list view: how the list is grouped and which medications it shows.</summary>
    public partial class ListMedicationHxFilter : EntityObject
    {
        public Guid ListMedicationHxFilterUid { get => Get<Guid>(); set => Set(value); }
        public string SortGroup0 { get => Get<string>(); set => Set(value); }
        public string SortGroup1 { get => Get<string>(); set => Set(value); }
        public string SortGroup2 { get => Get<string>(); set => Set(value); }
        public bool FilterActive { get => Get<bool>(); set => Set(value); }
        public bool FilterMaintenance { get => Get<bool>(); set => Set(value); }
    }

    // ---- devices ----

    public partial class PatientMedicalDeviceHistory : EntityObject
    {
        public Guid PatientMedicalDeviceHistoryUid { get => Get<Guid>(); set => Set(value); }
        public Guid PatientUid { get => Get<Guid>(); set => Set(value); }
        public Guid VisitUid { get => Get<Guid>(); set => Set(value); }
        public Guid GroupingUid { get => Get<Guid>(); set => Set(value); }
        public string GmdnPTName { get => Get<string>(); set => Set(value); }
        public string DeviceXml { get => Get<string>(); set => Set(value); }
        public bool IsDelete { get => Get<bool>(); set => Set(value); }
        public DateTime? ActiveDate { get => Get<DateTime?>(); set => Set(value); }
        public Visit Visit => Parent<Visit>();
    }

    // ---- family history ----

    public partial class HxRelationship : EntityObject
    {
        public Guid HxRelationshipUid { get => Get<Guid>(); set => Set(value); }
        public string Name { get => Get<string>(); set => Set(value); }
        public string SnomedConceptID { get => Get<string>(); set => Set(value); }
    }

    public partial class PatientFamilyHistory : EntityObject
    {
        public Guid PatientFamilyHistoryUid { get => Get<Guid>(); set => Set(value); }
        public Guid PatientUid { get => Get<Guid>(); set => Set(value); }
        public Guid? VisitUid { get => Get<Guid?>(); set => Set(value); }
        public Guid HxRelationshipUid { get => Get<Guid>(); set => Set(value); }
        public DateTime? BirthDate { get => Get<DateTime?>(); set => Set(value); }
        public int DisplayOrder { get => Get<int>(); set => Set(value); }
        public DateTime? ActiveDate { get => Get<DateTime?>(); set => Set(value); }
        public DateTime? InactiveDate { get => Get<DateTime?>(); set => Set(value); }
        public DateTime? RecordDateTime { get => Get<DateTime?>(); set => Set(value); }
        public Visit Visit => Parent<Visit>();
        public HxRelationship HxRelationship => Parent<HxRelationship>();
        public IEntityObjectList<PatientFamilyHistoryDisease> PatientFamilyHistoryDiseasePatientFamilyHistory => Children<PatientFamilyHistoryDisease>();
    }

    public partial class PatientFamilyHistoryDisease : EntityObject
    {
        public Guid PatientFamilyHistoryDiseaseUid { get => Get<Guid>(); set => Set(value); }
        public Guid PatientFamilyHistoryUid { get => Get<Guid>(); set => Set(value); }
        public Guid DiseaseUid { get => Get<Guid>(); set => Set(value); }
        public DateTime? AgeAtOnsetDate { get => Get<DateTime?>(); set => Set(value); }
        public bool IsDelete { get => Get<bool>(); set => Set(value); }
        public PatientFamilyHistory PatientFamilyHistory => Parent<PatientFamilyHistory>();
        public Disease Disease => Parent<Disease>();
    }

    // ---- employment and home ----

    public partial class ListOccupation : EntityObject
    {
        public Guid ListOccupationUid { get => Get<Guid>(); set => Set(value); }
        public string Name { get => Get<string>(); set => Set(value); }
        public string OccupationCode { get => Get<string>(); set => Set(value); }
    }

    public partial class ListIndustry : EntityObject
    {
        public Guid ListIndustryUid { get => Get<Guid>(); set => Set(value); }
        public string Name { get => Get<string>(); set => Set(value); }
        public string IndustryCode { get => Get<string>(); set => Set(value); }
    }

    public partial class Employer : EntityObject
    {
        public Guid EmployerUid { get => Get<Guid>(); set => Set(value); }
        public Guid CorporationUid { get => Get<Guid>(); set => Set(value); }
        public Corporation Corporation => Parent<Corporation>();
    }

    public partial class PersonEmployer : EntityObject
    {
        public Guid PersonEmployerUid { get => Get<Guid>(); set => Set(value); }
        public Guid PersonUid { get => Get<Guid>(); set => Set(value); }
        public Guid OccupationUid { get => Get<Guid>(); set => Set(value); }
        public Guid IndustryUid { get => Get<Guid>(); set => Set(value); }
        public Guid EmployerUid { get => Get<Guid>(); set => Set(value); }
        public DateTime? StartDate { get => Get<DateTime?>(); set => Set(value); }
        public DateTime? EndDate { get => Get<DateTime?>(); set => Set(value); }
    }

    public partial class ChcPatient : EntityObject
    {
        public Guid ChcPatientUid { get => Get<Guid>(); set => Set(value); }
        public Guid PatientUid { get => Get<Guid>(); set => Set(value); }
        public bool Homeless { get => Get<bool>(); set => Set(value); }
        public Guid HomelessStatusUid { get => Get<Guid>(); set => Set(value); }
        public DateTime? HomelessEffectiveDate { get => Get<DateTime?>(); set => Set(value); }
        public DateTime? LastModifiedDate { get => Get<DateTime?>(); set => Set(value); }
    }

    [PrimaryKey("HomelessStatusUid")]
    public partial class ChcListHomelessStatus : EntityObject
    {
        public Guid HomelessStatusUid { get => Get<Guid>(); set => Set(value); }
        public string Name { get => Get<string>(); set => Set(value); }
    }

    public partial class Person
    {
        public Guid? MainAccountUid { get => Get<Guid?>(); set => Set(value); }
        public Account MainAccount => Parent<Account>(foreignKey: "MainAccountUid");
    }

    public partial class Account : EntityObject
    {
        public IEntityObjectList<AccountPeriod> AccountPeriodAccount => Children<AccountPeriod>();
    }

    public partial class AccountPeriod : EntityObject
    {
        public Guid AccountPeriodUid { get => Get<Guid>(); set => Set(value); }
        public Guid AccountUid { get => Get<Guid>(); set => Set(value); }
        public DateTime? ExpirationDate { get => Get<DateTime?>(); set => Set(value); }
    }

    public partial class AccountInsurance : EntityObject
    {
        public Guid AccountInsuranceUid { get => Get<Guid>(); set => Set(value); }
        public Guid AccountPeriodUid { get => Get<Guid>(); set => Set(value); }
        public int DisplayOrder { get => Get<int>(); set => Set(value); }
    }

    public partial class ObservationOrder
    {
        public Guid? ObservationUid { get => Get<Guid?>(); set => Set(value); }
        public short ResultStatusID { get => Get<short>(); set => Set(value); }
        public bool IsDelete { get => Get<bool>(); set => Set(value); }
        public bool Inactive { get => Get<bool>(); set => Set(value); }
        public DateTime? ResultDateTime { get => Get<DateTime?>(); set => Set(value); }
    }

    public abstract partial class ObservationValueBase : EntityObject
    {
        public string ObservationValue { get => Get<string>(); set => Set(value); }
    }

    public partial class ObservationValue : ObservationValueBase
    {
        public Guid ObservationValueUid { get => Get<Guid>(); set => Set(value); }
        public Guid? ObservationOrderUid { get => Get<Guid?>(); set => Set(value); }
        public Guid? VisitUid { get => Get<Guid?>(); set => Set(value); }
        public Guid? ObservationItemUid { get => Get<Guid?>(); set => Set(value); }
        public string Name { get => Get<string>(); set => Set(value); }
        public ObservationOrder ObservationOrder => Parent<ObservationOrder>();
        public Visit Visit => Parent<Visit>();
    }

    public partial class ObservationValueFactory : EntityFactory<ObservationValue> { public ObservationValueFactory(ObjectContext context) : base(context) { } }

    public partial class MedicationSIG : EntityObject
    {
        public Guid MedicationSIGUid { get => Get<Guid>(); set => Set(value); }
        public string Name { get => Get<string>(); set => Set(value); }
        public string RXNORMCode { get => Get<string>(); set => Set(value); }
        public Guid? DiscontinueReasonUid { get => Get<Guid?>(); set => Set(value); }
    }

    public partial class RelPatientMedication : EntityObject
    {
        public Guid RelPatientMedicationUid { get => Get<Guid>(); set => Set(value); }
        public Guid PatientUid { get => Get<Guid>(); set => Set(value); }
        public Guid MedicationSIGUid { get => Get<Guid>(); set => Set(value); }
        public Guid? RelVisitMedicationUid { get => Get<Guid?>(); set => Set(value); }
        public MedicationSIG MedicationSIG => Parent<MedicationSIG>();
    }

    public partial class RelPatientMedicationFactory : EntityFactory<RelPatientMedication> { public RelPatientMedicationFactory(ObjectContext context) : base(context) { } }

    public partial class SIGDetail : EntityObject
    {
        public Guid SIGDetailUid { get => Get<Guid>(); set => Set(value); }
        public Guid MedicationSIGUid { get => Get<Guid>(); set => Set(value); }
        public DateTime? ItemStartDate { get => Get<DateTime?>(); set => Set(value); }
    }

    public partial class SIGDetailFactory : EntityFactory<SIGDetail> { public SIGDetailFactory(ObjectContext context) : base(context) { } }

    public partial class RelVisitMedication : EntityObject
    {
        public Guid RelVisitMedicationUid { get => Get<Guid>(); set => Set(value); }
        public Guid VisitUid { get => Get<Guid>(); set => Set(value); }
    }

    public partial class RelVisitMedicationFactory : EntityFactory<RelVisitMedication> { public RelVisitMedicationFactory(ObjectContext context) : base(context) { } }

    public partial class eRxOutbound : EntityObject
    {
        public Guid eRxOutboundUid { get => Get<Guid>(); set => Set(value); }
        public Guid RelVisitMedicationUid { get => Get<Guid>(); set => Set(value); }
    }

    public partial class eRxOutboundFactory : EntityFactory<eRxOutbound> { public eRxOutboundFactory(ObjectContext context) : base(context) { } }

    public partial class PatientProblemDiagnosisHistory : EntityObject
    {
        public Guid PatientProblemDiagnosisHistoryUid { get => Get<Guid>(); set => Set(value); }
        public Guid PatientUid { get => Get<Guid>(); set => Set(value); }
        public Guid? VisitUid { get => Get<Guid?>(); set => Set(value); }
        public bool IsPatientProblem { get => Get<bool>(); set => Set(value); }
        public DateTime? InactiveDate { get => Get<DateTime?>(); set => Set(value); }
        public string Name { get => Get<string>(); set => Set(value); }
        public string Code { get => Get<string>(); set => Set(value); }
        public string Code9 { get => Get<string>(); set => Set(value); }
        public string Code10 { get => Get<string>(); set => Set(value); }
        public Visit Visit => Parent<Visit>();
    }

    public partial class PatientProblemDiagnosisHistoryFactory : EntityFactory<PatientProblemDiagnosisHistory> { public PatientProblemDiagnosisHistoryFactory(ObjectContext context) : base(context) { } }

    public partial class PatientHistoryDetail : EntityObject
    {
        public Guid PatientHistoryDetailUid { get => Get<Guid>(); set => Set(value); }
        public Guid PatientHistoryUid { get => Get<Guid>(); set => Set(value); }
        public Guid QuestionUid { get => Get<Guid>(); set => Set(value); }
        public Guid AnswerUid { get => Get<Guid>(); set => Set(value); }
        public PatientHistory PatientHistory => Parent<PatientHistory>();
    }

    public partial class PatientHistoryDetailFactory : EntityFactory<PatientHistoryDetail> { public PatientHistoryDetailFactory(ObjectContext context) : base(context) { } }

    public partial class PatientCase : EntityObject
    {
        public Guid PatientCaseUid { get => Get<Guid>(); set => Set(value); }
        public Guid PatientUid { get => Get<Guid>(); set => Set(value); }
    }

    public partial class PatientCaseModuleData : EntityObject
    {
        public Guid PatientCaseModuleDataUid { get => Get<Guid>(); set => Set(value); }
        public Guid PatientCaseUid { get => Get<Guid>(); set => Set(value); }
        public string Name { get => Get<string>(); set => Set(value); }
        public PatientCase PatientCase => Parent<PatientCase>();
    }

    public partial class VisitProcedure : EntityObject
    {
        public bool IsPerformed { get => Get<bool>(); set => Set(value); }
    }

    public partial class VisitEduForm : EntityObject
    {
        public Guid VisitEduFormUid { get => Get<Guid>(); set => Set(value); }
        public Guid VisitUid { get => Get<Guid>(); set => Set(value); }
        public bool IsDelete { get => Get<bool>(); set => Set(value); }
        public Visit Visit => Parent<Visit>();
    }

    public partial class ImmunizationHistory : EntityObject
    {
        public Guid ImmunizationHistoryUid { get => Get<Guid>(); set => Set(value); }
        public Guid PatientUid { get => Get<Guid>(); set => Set(value); }
        public bool IsDelete { get => Get<bool>(); set => Set(value); }
        public string VaccineName { get => Get<string>(); set => Set(value); }
        public Guid TypeofVaccineUid { get => Get<Guid>(); set => Set(value); }
        public ListTypeofVaccine TypeofVaccine => Parent<ListTypeofVaccine>(foreignKey: "TypeofVaccineUid");
    }

    public partial class AttachmentGroup : EntityObject
    {
        public Guid AttachmentGroupUid { get => Get<Guid>(); set => Set(value); }
        public Guid AttachmentTypeUid { get => Get<Guid>(); set => Set(value); }
    }

    public partial class RelAttachmentGroup : EntityObject
    {
        public Guid AttachmentGroupUid { get => Get<Guid>(); set => Set(value); }
        public AttachmentGroup AttachmentGroup => Parent<AttachmentGroup>();
    }

    public partial class ListUserDefinedData : EntityObject
    {
        public int DisplayOrder { get => Get<int>(); set => Set(value); }
    }

    public partial class MU2_InterfaceDataMapping
    {
        public string TopicIndicator { get => Get<string>(); set => Set(value); }
    }

    public static class SigCountProcedures
    {
        public static void RegisterProcedures()
        {
            // The number of SIG items of the patient's medications that start within the measure period.
            DataStore.RegisterProcedure("GetSIGCount", (store, args) =>
            {
                var patient = Guid.Parse(Convert.ToString(args["patientuid"]));
                var start = Convert.ToDateTime(args["StartDate"]);
                var end = Convert.ToDateTime(args["EndDate"]);
                var sigs = store.Rows<RelPatientMedication>().Where(m => m.PatientUid == patient).Select(m => m.MedicationSIGUid).ToList();
                return store.Rows<SIGDetail>().Count(d => sigs.Contains(d.MedicationSIGUid) && d.ItemStartDate >= start && d.ItemStartDate <= end);
            });
            // The number of SIG items of the medications prescribed at a visit.
            DataStore.RegisterProcedure("GetVisitSIGCount", (store, args) =>
            {
                var visit = Guid.Parse(Convert.ToString(args["visituid"]));
                var visitMedications = store.Rows<RelVisitMedication>().Where(v => v.VisitUid == visit).Select(v => (Guid?)v.RelVisitMedicationUid).ToList();
                var sigs = store.Rows<RelPatientMedication>().Where(m => visitMedications.Contains(m.RelVisitMedicationUid)).Select(m => m.MedicationSIGUid).ToList();
                return store.Rows<SIGDetail>().Count(d => sigs.Contains(d.MedicationSIGUid));
            });
        }
    }
}
