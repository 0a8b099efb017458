// Stand-in for the host's services that the clinical CCD sections call: the current problem list, the
// sorted medication list, the weight-for-length percentile, and the user object they take.
using System;
using System.Collections.Generic;
using System.Linq;
using cyviRix.Prm.BusinessObject;
using Neo.Core;

namespace cyviRix.Prm.BusinessObject.NonEntityObjects.PatientHistory
{
    /// <summary>A medical-history filter: the period of the ListTimespan named by the filter uid, if any.</summary>
    public class PatientMedicalHxFilterCriteria
    {
        public PatientMedicalHxFilterCriteria(Guid filterUid, ObjectContext objectContext)
        {
            var timespan = objectContext.GetObjectFromTable<ListTimespan>(filterUid);
            if (timespan == null || string.IsNullOrEmpty(timespan.DataXml)) return;
            var period = new TimespanCalculator(timespan.DataXml);
            StartDate = period.StartDate;
            EndDate = period.EndDate;
        }

        public DateTime? StartDate { get; }
        public DateTime? EndDate { get; }
    }
}

namespace cyviRix.Prm.BusinessObject.NonEntityObjects.ProblemDiagnosis
{
    using cyviRix.Prm.BusinessObject.NonEntityObjects.PatientHistory;

    /// <summary>The patient's current problem list from the problems already loaded in the context.</summary>
    public class ProblemDiagnosisUtility
    {
        private readonly Guid patientUid;
        private readonly ObjectContext objectContext;
        private readonly List<Guid> restrictedVisitUids;

        public ProblemDiagnosisUtility(Guid patientUid, Guid visitUid, NeoDate date, ObjectContext objectContext, List<Guid> restrictedVisitUids, cyviRix.Framework.Context.CurrentUserDto user)
        {
            this.patientUid = patientUid;
            this.objectContext = objectContext;
            this.restrictedVisitUids = restrictedVisitUids ?? new List<Guid>();
        }

        /// <summary>Current rows active on the end date (or never inactivated when there is none), inside the
        /// filter's period, not on a restricted visit, by name.</summary>
        public IEntityObjectList<PatientProblemDiagnosisHistory> GetCurrentListWithFilter(PatientMedicalHxFilterCriteria criteria, NeoDate endDate)
        {
            var fs = new FetchSpecification(typeof(PatientProblemDiagnosisHistory)) { Qualifier = Qualifier.Format("PatientUid = {0} AND IsCurrentHistoryRow = true", patientUid) };
            var found = ((IEnumerable<PatientProblemDiagnosisHistory>)objectContext.GetLocalObjects(fs))
                .Where(p => endDate.HasValue ? (p.ActiveDate == null || p.ActiveDate <= endDate.Value) && (p.InactiveDate == null || p.InactiveDate > endDate.Value) : p.InactiveDate == null)
                .Where(p => (criteria.StartDate == null || p.InactiveDate == null || p.InactiveDate >= criteria.StartDate) && (criteria.EndDate == null || p.ActiveDate == null || p.ActiveDate <= criteria.EndDate))
                .Where(p => p.VisitUid == null || !restrictedVisitUids.Contains(p.VisitUid.Value))
                .OrderBy(p => p.Name);
            return new EntityObjectList<PatientProblemDiagnosisHistory>(found);
        }
    }
}

namespace cyviRix.FrameworkBO.Util
{
    /// <summary>How a medication list is grouped and filtered: the ListMedicationHxFilter row of the uid, or
    /// grouped by status and sorted by name.</summary>
    public class PatientMedicationHxSortCriteria
    {
        public PatientMedicationHxSortCriteria(Guid filterUid, ObjectContext objectContext)
        {
            var filter = objectContext.GetObjectFromTable<ListMedicationHxFilter>(filterUid);
            SortGroup0 = filter?.SortGroup0 ?? "Status";
            SortGroup1 = filter?.SortGroup1 ?? "MedicationSIG.Name";
            SortGroup2 = filter?.SortGroup2;
            FilterActive = filter?.FilterActive ?? false;
            FilterMaintenance = filter?.FilterMaintenance ?? false;
        }

        public string SortGroup0 { get; }
        public string SortGroup1 { get; }
        public string SortGroup2 { get; }
        public bool FilterActive { get; }
        public bool FilterMaintenance { get; }
    }

    /// <summary>One group of the medication list; as a comparer it orders groups by Order.</summary>
    public class PatientMedicationHxSortGroup : IComparer<PatientMedicationHxSortGroup>
    {
        public string Name { get; set; }
        public int Order { get; set; }
        public List<RelPatientMedication> patientMedicationList = new List<RelPatientMedication>();

        public int Compare(PatientMedicationHxSortGroup x, PatientMedicationHxSortGroup y) => x.Order.CompareTo(y.Order);
    }

    /// <summary>The medication list as of a date: grouped by SortGroup0 ("Status": active, then inactive;
    /// "Maintenance": maintenance, then other; else one group), each group sorted by the SortGroup1 and
    /// SortGroup2 property paths; FilterActive leaves out medications not active on the date, FilterMaintenance
    /// those that are not maintenance medications.</summary>
    public class PatientMedicationHxSortCollection
    {
        private readonly DateTime date;
        private readonly string groupBy;
        private readonly string[] sortPaths;
        private readonly bool filterActive;
        private readonly bool filterMaintenance;

        public List<PatientMedicationHxSortGroup> drugGroup = new List<PatientMedicationHxSortGroup>();

        public PatientMedicationHxSortCollection(DateTime date, string sortGroup0, string sortGroup1, string sortGroup2, bool filterActive, bool filterMaintenance)
        {
            this.date = date.Date;
            groupBy = sortGroup0;
            sortPaths = new[] { sortGroup1, sortGroup2 }.Where(p => !string.IsNullOrEmpty(p)).ToArray();
            this.filterActive = filterActive;
            this.filterMaintenance = filterMaintenance;
            var names = groupBy == "Status" ? new[] { "Inactive", "Active" } : groupBy == "Maintenance" ? new[] { "Other", "Maintenance" } : new[] { "All" };
            for (var i = 0; i < names.Length; i++) drugGroup.Add(new PatientMedicationHxSortGroup { Name = names[i], Order = names.Length - 1 - i });
        }

        public void Add(RelPatientMedication medication, bool sortNow)
        {
            var active = (medication.ActiveDate == null || medication.ActiveDate.Value.Date <= date) && (medication.InactiveDate == null || medication.InactiveDate.Value.Date > date);
            if (filterActive && !active) return;
            if (filterMaintenance && !medication.IsMaintenance) return;
            var name = groupBy == "Status" ? (active ? "Active" : "Inactive") : groupBy == "Maintenance" ? (medication.IsMaintenance ? "Maintenance" : "Other") : "All";
            var list = drugGroup.First(g => g.Name == name).patientMedicationList;
            list.Add(medication);
            list.Sort((a, b) => sortPaths.Select(path => new PropertyComparer(path).Compare(a, b)).FirstOrDefault(order => order != 0));
        }
    }
}

namespace cyviRix.Prm.BusinessObject
{
    public static class VitalInfoPercentiles
    {
        /// <summary>The weight-for-length percentile of a height and the weight of the same order, or -1.</summary>
        public static double PercentStature(this VitalInfo vitalInfo, ObservationValue height, ObservationValue weight)
        {
            var person = height.ObservationOrder?.Visit?.Patient?.Person;
            if (weight == null || person == null || !height.MetricValue1Null.HasValue || !weight.MetricValue1Null.HasValue) return -1;
            return VitalPercentileReference.Percentile(SystemGuid.Vital_Weight_For_Length, person.Gender?.Name, height.MetricValue1, weight.MetricValue1) ?? -1;
        }
    }
}

namespace cyviRix.Framework.Context
{
    /// <summary>The signed-in user as the host's services take it.</summary>
    public class CurrentUserDto
    {
    }
}
