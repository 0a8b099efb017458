// Stand-in for the host's business objects (cyviRix.Prm.BusinessObject) that the intermediate patient reports
// load: medications and their SIGs, observations, problems and diagnoses, procedures, immunizations, histories,
// the patient's account and insurance, code mappings; and the SIG count procedure.
using System;
using System.Linq;
using Neo.Core;
using Neo.Database;

namespace cyviRix.Prm.BusinessObject
{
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

    public static class PatientMiscProcedures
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
