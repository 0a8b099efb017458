// Stand-in for the host's services that the documents call: unit conversions of vitals, timespans,
// chart restrictions, coded values.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Neo.Core;

namespace cyviRix.Prm.BusinessObject
{
    public class VitalInfo
    {
        public double HeightCms { get; set; }
        public double WeightKgs { get; set; }

        public void Height(out int feet, out int inches)
        {
            var totalInches = (int)Math.Round(HeightCms / 2.54);
            feet = totalInches / 12;
            inches = totalInches % 12;
        }

        public void Weight(out int pounds, out int ounces)
        {
            var totalPounds = WeightKgs * 2.20462262;
            pounds = (int)Math.Floor(totalPounds);
            ounces = (int)Math.Round((totalPounds - pounds) * 16);
        }
    }

    /// <summary>Works out a period from a ListTimespan's DataXml: &lt;Timespan StartDate=".." EndDate=".."/&gt;,
    /// or &lt;Timespan Days="n"/&gt; for the last n days up to today.</summary>
    public class TimespanCalculator
    {
        public TimespanCalculator(string dataXml)
        {
            var root = XDocument.Parse(dataXml).Root;
            var days = (int?)root.Attribute("Days");
            StartDate = days.HasValue ? DateTime.Today.AddDays(-days.Value) : (DateTime?)root.Attribute("StartDate");
            EndDate = days.HasValue ? DateTime.Today : (DateTime?)root.Attribute("EndDate");
        }

        public DateTime? StartDate { get; }
        public DateTime? EndDate { get; }
    }
}

namespace cyviRix.FrameworkBO.Util.ChartAccess
{
    using cyviRix.Prm.BusinessObject;

    /// <summary>The visits of one patient that a user may not see (RestrictedVisit rows), and the private ones.</summary>
    public class RestrictedPatient
    {
        public Guid PatientUid { get; set; }
        public List<Guid> RestrictedVisitUids { get; } = new List<Guid>();
        public List<Guid> PrivateVisitUids { get; } = new List<Guid>();

        public bool IsRestrictedVisitUid(Guid visitUid) => RestrictedVisitUids.Contains(visitUid);
        public bool IsPrivateVisitUid(Guid visitUid) => PrivateVisitUids.Contains(visitUid);
    }

    public class RestrictedPatientList
    {
        private readonly List<RestrictedPatient> patients = new List<RestrictedPatient>();

        public void LoadRestrictions(ObjectContext objectContext, Guid userUid, Guid[] patientUids, bool a, bool b, object c, object d)
        {
            foreach (var patientUid in patientUids)
            {
                var patient = new RestrictedPatient { PatientUid = patientUid };
                foreach (var visit in new VisitFactory(objectContext).Find("PatientUid = {0}", patientUid))
                {
                    if (visit.VisitTypeUid == SystemGuid.VisitType_Private) patient.PrivateVisitUids.Add(visit.VisitUid);
                    if (new RestrictedVisitFactory(objectContext).FindFirst("UserUid = {0} AND VisitUid = {1}", userUid, visit.VisitUid) != null)
                        patient.RestrictedVisitUids.Add(visit.VisitUid);
                }
                patients.Add(patient);
            }
        }

        public RestrictedPatient GetRestrictedPatient(Guid patientUid) => patients.FirstOrDefault(p => p.PatientUid == patientUid);
    }
}

namespace Neo.Framework
{
    /// <summary>A coded value (named by the project's IHintCode contract, which nothing implements).</summary>
    public class Coding { }
}
