// Stand-in for the host's business objects (cyviRix.Prm.BusinessObject) of the plan of care: referrals and
// the patient's providers, visit procedures and their orders, education forms, appointments, plan
// diagnoses; the attachment types of results.
using System;
using System.Linq;
using Neo.Core;

namespace cyviRix.Prm.BusinessObject
{
    public static partial class SystemGuid
    {
        public static readonly Guid AttachmentTypeLabResults = new Guid("00000000-0000-0000-0003-000000000011");
        public static readonly Guid AttachmentTypePathologyResults = new Guid("00000000-0000-0000-0003-000000000012");
        public static readonly Guid AttachmentTypeRadiologyResults = new Guid("00000000-0000-0000-0003-000000000013");
    }

    public partial class Person
    {
        public UserPRM UserPRMPerson => Children<UserPRM>().FirstOrDefault();
    }

    public partial class Visit
    {
        public Guid ClinicalNoteTypeUid { get => Get<Guid>(); set => Set(value); }
        public Provider RenderingProvider => Parent<Provider>(foreignKey: "RenderingProviderUid");
        public ListClinicalNoteType ClinicalNoteType => Parent<ListClinicalNoteType>(foreignKey: "ClinicalNoteTypeUid");
        public IEntityObjectList<VisitEduForm> VisitEduFormVisit => Children<VisitEduForm>();
        public IEntityObjectList<VisitPlanDiagnosis> VisitPlanDiagnosisVisit => Children<VisitPlanDiagnosis>();
        public IEntityObjectList<ObservationOrder> ObservationOrderVisit => Children<ObservationOrder>();
    }

    public partial class ObservationOrder
    {
        public short? ResultStatusIDNull { get => Get<short?>("ResultStatusID"); set => Set(value); }
        public Guid AttachmentTypeUid { get => Get<Guid>(); set => Set(value); }
        public string Notes { get => Get<string>(); set => Set(value); }
    }

    public partial class PatientProviderRelationship : EntityObject
    {
        public Guid PatientProviderRelationshipUid { get => Get<Guid>(); set => Set(value); }
        public Guid PatientUid { get => Get<Guid>(); set => Set(value); }
        public Guid ProviderUid { get => Get<Guid>(); set => Set(value); }
        public Guid MedicalServicesProviderUid { get => Get<Guid>(); set => Set(value); }
        public Guid ProviderCareTypeUid { get => Get<Guid>(); set => Set(value); }
        public Provider Provider => Parent<Provider>();
        public MedicalServicesProvider MedicalServicesProvider => Parent<MedicalServicesProvider>();
        public ProviderCareType ProviderCareType => Parent<ProviderCareType>();
    }

    public partial class MedicalServicesProvider : EntityObject
    {
        public Guid MedicalServicesProviderUid { get => Get<Guid>(); set => Set(value); }
        public Guid CorporationUid { get => Get<Guid>(); set => Set(value); }
        public Corporation Corporation => Parent<Corporation>();
    }

    /// <summary>A referral of the patient to a provider, a medical services provider or a care type.</summary>
    public partial class PatientReferral : EntityObject
    {
        public Guid PatientReferralUid { get => Get<Guid>(); set => Set(value); }
        public Guid PatientProviderRelationshipUid { get => Get<Guid>(); set => Set(value); }
        public Guid? VisitProcedureUid { get => Get<Guid?>(); set => Set(value); }
        public Guid? ReferredToProviderAddressUid { get => Get<Guid?>(); set => Set(value); }
        public PatientProviderRelationship PatientProviderRelationship => Parent<PatientProviderRelationship>();
        public Address ReferredToProviderAddress => Parent<Address>(foreignKey: "ReferredToProviderAddressUid");
    }

    public partial class ProcedureCodeType : EntityObject
    {
        public string Name { get => Get<string>(); set => Set(value); }
    }

    /// <summary>A procedure ordered or done in a visit; its rendering provider falls back to the visit's.</summary>
    public partial class VisitProcedure
    {
        public Guid? RenderingProviderUid { get => Get<Guid?>(); set => Set(value); }
        public Provider RenderingProvider => Parent<Provider>(foreignKey: "RenderingProviderUid");
        public IEntityObjectList<PatientReferral> PatientReferralVisitProcedure => Children<PatientReferral>();
        public IEntityObjectList<ObservationOrder> ObservationOrderVisitProcedure => Children<ObservationOrder>();
        public Address CoalescedRenderingProviderAddress => (RenderingProvider ?? Visit?.RenderingProvider)?.Person?.Address1;
    }

    [PrimaryKey("EduFormUid")]
    public partial class ListEduForm : EntityObject
    {
        public Guid EduFormUid { get => Get<Guid>(); set => Set(value); }
        public string Name { get => Get<string>(); set => Set(value); }
    }

    [PrimaryKey("ReportUid")]
    public partial class ListReport : EntityObject
    {
        public Guid ReportUid { get => Get<Guid>(); set => Set(value); }
        public string Name { get => Get<string>(); set => Set(value); }
    }

    /// <summary>Education material handed out in a visit: a form, a report or a medication leaflet.</summary>
    public partial class VisitEduForm
    {
        public string Name { get => Get<string>(); set => Set(value); }
        public Guid EduFormUid { get => Get<Guid>(); set => Set(value); }
        public Guid ReportUid { get => Get<Guid>(); set => Set(value); }
        public Guid MedicationSIGUid { get => Get<Guid>(); set => Set(value); }
        public ListEduForm EduForm => Parent<ListEduForm>();
        public ListReport Report => Parent<ListReport>();
        public MedicationSIG MedicationSIG => Parent<MedicationSIG>();
    }

    public partial class Appointment
    {
        public Guid PatientUid { get => Get<Guid>(); set => Set(value); }
        public Guid? ProviderUid { get => Get<Guid?>(); set => Set(value); }
        public Provider Provider => Parent<Provider>();
    }

    /// <summary>A plan entry of a visit; DataXML holds the plan tree (Node elements with Level, Name, Notes).</summary>
    public partial class VisitPlanDiagnosis : EntityObject
    {
        public Guid VisitPlanDiagnosisUid { get => Get<Guid>(); set => Set(value); }
        public Guid VisitUid { get => Get<Guid>(); set => Set(value); }
        public Guid VisitDiagnosisUid { get => Get<Guid>(); set => Set(value); }
        public bool IsDelete { get => Get<bool>(); set => Set(value); }
        public bool Exclude { get => Get<bool>(); set => Set(value); }
        public string DataXML { get => Get<string>(); set => Set(value); }
        public Visit Visit => Parent<Visit>();
        public VisitDiagnosis VisitDiagnosis => Parent<VisitDiagnosis>();
    }
}
