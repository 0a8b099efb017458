// Stand-in for the host's business objects (cyviRix.Prm.BusinessObject) of visits: visits, their provider, site,
// appointment, complaints, HPI, review of systems, exam, procedures, diagnoses and comments, patient histories,
// observation orders, timespans, restricted visits, the attachment view, care plans and care teams, with their
// factories, the host's fixed system uids, and the sorted copy the host's relation lists give.
using System;
using System.Collections.Generic;
using System.Linq;
using Neo.Core;

namespace cyviRix.Prm.BusinessObject
{
    public static partial class SystemGuid
    {
        public static readonly Guid VisitType_Refill = new Guid("00000000-0000-0000-0001-000000000001");
        public static readonly Guid VisitType_StrikeOut = new Guid("00000000-0000-0000-0001-000000000002");
        public static readonly Guid VisitType_Private = new Guid("00000000-0000-0000-0001-000000000003");
    }

    public partial class Visit : EntityObject
    {
        public Guid VisitUid { get => Get<Guid>(); set => Set(value); }
        public Guid PatientUid { get => Get<Guid>(); set => Set(value); }
        public Guid? VisitTypeUid { get => Get<Guid?>(); set => Set(value); }
        public DateTime VisitDate { get => Get<DateTime>(); set => Set(value); }
        public bool IsCompleted { get => Get<bool>(); set => Set(value); }
        public Patient Patient => Parent<Patient>();
        public IEntityObjectList<VisitDiagnosis> VisitDiagnosisVisit => Children<VisitDiagnosis>();
    }

    public partial class VisitDiagnosis : EntityObject
    {
        public Guid VisitDiagnosisUid { get => Get<Guid>(); set => Set(value); }
        public Guid VisitUid { get => Get<Guid>(); set => Set(value); }
        public string Name { get => Get<string>(); set => Set(value); }
        public string Code9 { get => Get<string>(); set => Set(value); }
        public string Code10 { get => Get<string>(); set => Set(value); }
        public Visit Visit => Parent<Visit>();
    }

    public partial class VisitFactory : EntityFactory<Visit> { public VisitFactory(ObjectContext context) : base(context) { } }

    public partial class PatientHistory : EntityObject
    {
        public Guid PatientHistoryUid { get => Get<Guid>(); set => Set(value); }
        public Guid PatientUid { get => Get<Guid>(); set => Set(value); }
        public Guid? VisitUid { get => Get<Guid?>(); set => Set(value); }
        public DateTime? ActiveDate { get => Get<DateTime?>(); set => Set(value); }
        public DateTime? InactiveDate { get => Get<DateTime?>(); set => Set(value); }
        public DateTime? OriginCreateTime { get => Get<DateTime?>(); set => Set(value); }
        public Visit Visit => Parent<Visit>();
    }

    public partial class ObservationOrder : EntityObject
    {
        public Guid ObservationOrderUid { get => Get<Guid>(); set => Set(value); }
        public Guid PatientUid { get => Get<Guid>(); set => Set(value); }
        public Guid? VisitUid { get => Get<Guid?>(); set => Set(value); }
        public DateTime? OrderDate { get => Get<DateTime?>(); set => Set(value); }
        public DateTime? ResultDate { get => Get<DateTime?>(); set => Set(value); }
        public Visit Visit => Parent<Visit>();
    }

    public partial class ListTimespan : EntityObject
    {
        public Guid ListTimespanUid { get => Get<Guid>(); set => Set(value); }
        public string Name { get => Get<string>(); set => Set(value); }
        public string DataXml { get => Get<string>(); set => Set(value); }
    }

    public partial class ListTimespanFactory : EntityFactory<ListTimespan> { public ListTimespanFactory(ObjectContext context) : base(context) { } }
}

namespace cyviRix.Prm.BusinessObject
{
    /// <summary>A visit that one user may not see.</summary>
    public partial class RestrictedVisit : EntityObject
    {
        public Guid RestrictedVisitUid { get => Get<Guid>(); set => Set(value); }
        public Guid UserUid { get => Get<Guid>(); set => Set(value); }
        public Guid VisitUid { get => Get<Guid>(); set => Set(value); }
    }

    public partial class RestrictedVisitFactory : EntityFactory<RestrictedVisit> { public RestrictedVisitFactory(ObjectContext context) : base(context) { } }

    public static class EntityObjectListExtensions
    {
        /// <summary>A sorted copy of a relation list.</summary>
        public static IEntityObjectList<T> GetSortedList<T>(this IEntityObjectList<T> list, string propertyPath, SortDirection direction = SortDirection.Ascending)
        {
            var sorted = new EntityObjectList<T>(list);
            sorted.Sort(propertyPath, direction);
            return sorted;
        }
    }

    public partial class Visit
    {
        public Guid? ServiceSiteUid { get => Get<Guid?>(); set => Set(value); }
        public Guid? FinancialCenterUid { get => Get<Guid?>(); set => Set(value); }
        public Guid AppointmentUid { get => Get<Guid>(); set => Set(value); }
        public DateTime? CompletedDate { get => Get<DateTime?>(); set => Set(value); }
        public Provider Provider => Parent<Provider>();
        public ServiceSite ServiceSite => Parent<ServiceSite>();
        public FinancialCenter FinancialCenter => Parent<FinancialCenter>();
        public Appointment Appointment => Parent<Appointment>();
        public IEntityObjectList<VisitCC> VisitCCVisit => Children<VisitCC>();
        public IEntityObjectList<VisitHpi> VisitHpiVisit => Children<VisitHpi>();
        public IEntityObjectList<VisitRos> VisitRosVisit => Children<VisitRos>();
        public IEntityObjectList<VisitPE> VisitPEVisit => Children<VisitPE>();
        public IEntityObjectList<VisitProcedure> VisitProcedureVisit => Children<VisitProcedure>();
        public VisitCommentRelation VisitCommentVisit => new VisitCommentRelation(Children<VisitComment>());
    }

    public partial class Specialty : EntityObject
    {
        public Guid SpecialtyUid { get => Get<Guid>(); set => Set(value); }
        public string Name { get => Get<string>(); set => Set(value); }
    }

    public partial class ProviderCareType : EntityObject
    {
        public Guid ProviderCareTypeUid { get => Get<Guid>(); set => Set(value); }
        public string ExternalID { get => Get<string>(); set => Set(value); }
        public string Name { get => Get<string>(); set => Set(value); }
    }

    public partial class Provider
    {
        public Guid? SpecialtyUid { get => Get<Guid?>(); set => Set(value); }
        public Guid? DefaultProviderCareTypeUid { get => Get<Guid?>(); set => Set(value); }
        public Specialty Specialty => Parent<Specialty>();
        public ProviderCareType DefaultProviderCareType => Parent<ProviderCareType>();
    }

    public partial class Appointment : EntityObject
    {
        public Guid AppointmentUid { get => Get<Guid>(); set => Set(value); }
        public DateTime? StartDateTime { get => Get<DateTime?>(); set => Set(value); }
        public DateTime? EndDateTime { get => Get<DateTime?>(); set => Set(value); }
    }

    /// <summary>A site or financial center's code in the claim format.</summary>
    public partial class ClaimFormatValue
    {
        public Guid? ServiceSiteUid { get => Get<Guid?>(); set => Set(value); }
        public Guid? FinancialCenterUid { get => Get<Guid?>(); set => Set(value); }
    }

    public partial class ServiceSite : EntityObject
    {
        public Guid ServiceSiteUid { get => Get<Guid>(); set => Set(value); }
        public string Name { get => Get<string>(); set => Set(value); }
        public IEntityObjectList<ClaimFormatValue> ClaimFormatValueServiceSite => Children<ClaimFormatValue>();
    }

    public partial class FinancialCenter : EntityObject
    {
        public Guid FinancialCenterUid { get => Get<Guid>(); set => Set(value); }
        public string Name { get => Get<string>(); set => Set(value); }
        public IEntityObjectList<ClaimFormatValue> ClaimFormatValueFinancialCenter => Children<ClaimFormatValue>();
    }

    /// <summary>A chief complaint of a visit.</summary>
    public partial class VisitCC : EntityObject
    {
        public Guid VisitCCUid { get => Get<Guid>(); set => Set(value); }
        public Guid VisitUid { get => Get<Guid>(); set => Set(value); }
        public string CCSymptomName { get => Get<string>(); set => Set(value); }
        public int DisplayOrder { get => Get<int>(); set => Set(value); }
        public bool IsDelete { get => Get<bool>(); set => Set(value); }
    }

    public partial class VisitHpi : EntityObject
    {
        public Guid VisitHpiUid { get => Get<Guid>(); set => Set(value); }
        public Guid VisitUid { get => Get<Guid>(); set => Set(value); }
        public string HpiName { get => Get<string>(); set => Set(value); }
        public string HpiCategoryName { get => Get<string>(); set => Set(value); }
        public string CCSymptomName { get => Get<string>(); set => Set(value); }
        public bool IsDelete { get => Get<bool>(); set => Set(value); }
    }

    public partial class VisitRos : EntityObject
    {
        public Guid VisitRosUid { get => Get<Guid>(); set => Set(value); }
        public Guid VisitUid { get => Get<Guid>(); set => Set(value); }
        public string RosSystemName { get => Get<string>(); set => Set(value); }
        public string RosSymptomName { get => Get<string>(); set => Set(value); }
    }

    public partial class VisitPE : EntityObject
    {
        public Guid VisitPEUid { get => Get<Guid>(); set => Set(value); }
        public Guid VisitUid { get => Get<Guid>(); set => Set(value); }
        public string PEDescriptionName { get => Get<string>(); set => Set(value); }
        public string PESystemName { get => Get<string>(); set => Set(value); }
        public string PESymptomName { get => Get<string>(); set => Set(value); }
        public string PEParentSystemName { get => Get<string>(); set => Set(value); }
        public string PETemplateName { get => Get<string>(); set => Set(value); }
        public bool IsDelete { get => Get<bool>(); set => Set(value); }
    }

    public partial class VisitProcedure : EntityObject
    {
        public Guid VisitProcedureUid { get => Get<Guid>(); set => Set(value); }
        public Guid VisitUid { get => Get<Guid>(); set => Set(value); }
        public string Name { get => Get<string>(); set => Set(value); }
        public string Code { get => Get<string>(); set => Set(value); }
        public int DisplayOrder { get => Get<int>(); set => Set(value); }
        public bool IsEM { get => Get<bool>(); set => Set(value); }
        public bool IsDelete { get => Get<bool>(); set => Set(value); }
        public Visit Visit => Parent<Visit>();
        public IEntityObjectList<VisitProcedureDiagnosis> VisitProcedureDiagnosisVisitProcedure => Children<VisitProcedureDiagnosis>();
    }

    public partial class VisitProcedureDiagnosis : EntityObject
    {
        public Guid VisitProcedureDiagnosisUid { get => Get<Guid>(); set => Set(value); }
        public Guid VisitProcedureUid { get => Get<Guid>(); set => Set(value); }
        public Guid VisitDiagnosisUid { get => Get<Guid>(); set => Set(value); }
        public int DisplayOrder { get => Get<int>(); set => Set(value); }
        public VisitDiagnosis VisitDiagnosis => Parent<VisitDiagnosis>();
    }

    public partial class VisitDiagnosis
    {
        public bool IsDelete { get => Get<bool>(); set => Set(value); }
        public long SnomedCTConceptId { get => Get<long>(); set => Set(value); }
        public long? SnomedCTConceptIdNull { get => Get<long?>("SnomedCTConceptId"); set => Set(value); }
    }

    public partial class VisitComment : EntityObject
    {
        public Guid VisitCommentUid { get => Get<Guid>(); set => Set(value); }
        public Guid VisitUid { get => Get<Guid>(); set => Set(value); }
        public string Comment { get => Get<string>(); set => Set(value); }
        public int DisplayOrder { get => Get<int>(); set => Set(value); }
        public Visit Visit => Parent<Visit>();
    }

    /// <summary>The comments of a visit, as the host's typed relation list.</summary>
    public class VisitCommentRelation : EntityObjectList<VisitComment>
    {
        public VisitCommentRelation(IEnumerable<VisitComment> comments) : base(comments) { }
    }

    /// <summary>The attachment view: a person's filed documents with their type.</summary>
    [PrimaryKey("AttachmentUid")]
    public partial class ViewFindAttachments : EntityObject
    {
        public Guid AttachmentUid { get => Get<Guid>(); set => Set(value); }
        public Guid PersonUid { get => Get<Guid>(); set => Set(value); }
        public string Name { get => Get<string>(); set => Set(value); }
        public Guid AttachmentTypeUid { get => Get<Guid>(); set => Set(value); }
        public string AttachmentType { get => Get<string>(); set => Set(value); }
        public string FileName { get => Get<string>(); set => Set(value); }
        public string FileExtension { get => Get<string>(); set => Set(value); }
        public DateTime? Date { get => Get<DateTime?>(); set => Set(value); }
        public bool StrikeOut { get => Get<bool>(); set => Set(value); }
    }

    public partial class PatientCP_CarePlan : EntityObject
    {
        public Guid PatientCP_CarePlanUid { get => Get<Guid>(); set => Set(value); }
        public Guid PatientUid { get => Get<Guid>(); set => Set(value); }
        public string Name { get => Get<string>(); set => Set(value); }
        public DateTime? CreatedDate { get => Get<DateTime?>(); set => Set(value); }
        public DateTime? InactiveDate { get => Get<DateTime?>(); set => Set(value); }
    }

    public partial class PatientCP_CarePlanFactory : EntityFactory<PatientCP_CarePlan> { public PatientCP_CarePlanFactory(ObjectContext context) : base(context) { } }

    /// <summary>A member of a care plan's team: a provider and the provider's person.</summary>
    public partial class PatientCP_CareTeam : EntityObject
    {
        public Guid PatientCP_CareTeamUid { get => Get<Guid>(); set => Set(value); }
        public Guid PatientCP_CarePlanUid { get => Get<Guid>(); set => Set(value); }
        public Guid? ProviderUid { get => Get<Guid?>(); set => Set(value); }
        public Guid? PersonUid { get => Get<Guid?>(); set => Set(value); }
        public string Notes { get => Get<string>(); set => Set(value); }
        public Person Person => Parent<Person>();
        public Provider Provider => Parent<Provider>();
    }

    public partial class PatientCP_CareTeamFactory : EntityFactory<PatientCP_CareTeam> { public PatientCP_CareTeamFactory(ObjectContext context) : base(context) { } }
}
