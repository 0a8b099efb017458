// Stand-in for the host's business objects (cyviRix.Prm.BusinessObject): visits, patient histories and
// observation orders, with their factories and the host's fixed system uids.
using System;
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
}
