/*
 * Base class that narrows a patient's visits to a configured time span for the vitals section
 * generators. GetFilteredVisits loads the ListTimespan named by the filter and lets
 * TimespanCalculator derive start and end dates from its XML. It then queries completed visits of
 * the configuration's patient within those dates, excluding the refill, strike-out and private
 * visit types. The fetch loads related provider, observation, procedure, diagnosis, medication and
 * education data with the visits and sorts them by date ascending. When the time span or either
 * date is missing, it falls back to all visits of the configuration.
 */
using System;
using Neo.Core;


using cyviRix.Framework.Util;
using cyviRix.Prm.BusinessObject;

using Neo.Core.Qualifiers;

namespace PQRSUtil.Cat1.Hint.Ccd
{
    class CcdTimeSpanFilter
    {
        protected IEntityObjectList<Visit> GetFilteredVisits(IHintConfiguration hintConfiguration, Utility.CdaSections.Filter filter)
        {            
            ListTimespanFactory lsFactory = new ListTimespanFactory(hintConfiguration.ObjectContext);
            // The time span is loaded under the security load rule; a null result or empty DataXml
            // means no limit can be derived.
            var ls = hintConfiguration.ObjectContext.GetObjectFromTable<ListTimespan>(filter.FilterUid, ObjectContext.LoadRules.DoSecurity);
            if (ls != null && !string.IsNullOrEmpty(ls.DataXml))
            {
                TimespanCalculator timespanCalculator = new TimespanCalculator(ls.DataXml);
                NeoDate startDate = (NeoDate)timespanCalculator.StartDate;
                NeoDate endDate = (NeoDate)timespanCalculator.EndDate;
                VisitFactory visitFactory = new VisitFactory(hintConfiguration.ObjectContext);
                // Both bounds must be set; if either equals a NeoDate made from a null DateTime,
                // the unfiltered configuration visits are returned instead.
                if (startDate != (NeoDate)(DateTime?)null && endDate != (NeoDate)(DateTime?)null)
                {
                    DynamicQualifier dq = new DynamicQualifier();

                    // The patient condition limits the result to the configuration's own patient,
                    // and the IsCompleted condition below drops visits not marked completed.
                    dq.AppendCondition("PatientUid", hintConfiguration.PatientUid);
                    dq.BeginGroupCondition(DynamicQualifier.ConjunctorType.Or);
                    // Keeps visits whose type is null or is none of refill, strike-out and
                    // private, the group joined with And to the patient condition.
                    dq.AppendCondition("VisitTypeUid", null);
                    dq.BeginGroupCondition(DynamicQualifier.ConjunctorType.And);
                    dq.AppendCondition("VisitTypeUid", DynamicQualifier.ComparisonType.Not, SystemGuid.VisitType_Refill);
                    dq.AppendCondition("VisitTypeUid", DynamicQualifier.ComparisonType.Not, SystemGuid.VisitType_StrikeOut);
                    dq.AppendCondition("VisitTypeUid", DynamicQualifier.ComparisonType.Not, SystemGuid.VisitType_Private);
                    dq.EndGroupCondition();
                    dq.EndGroupCondition();
                    dq.AppendCondition("IsCompleted", true);
                    // Both bounds are inclusive, so visits on the start or end date itself are kept.
                    dq.AppendCondition("VisitDate", DynamicQualifier.ComparisonType.GreaterEqual, startDate.ToShortDateString());
                    dq.AppendCondition("VisitDate", DynamicQualifier.ComparisonType.LessEqual, endDate.ToShortDateString());
                    
                    var fs = this.CreateFetchSpecificationForVisits(hintConfiguration, dq);

                    return fs.GetObjects(false);
                }
                else
                {
                    return hintConfiguration.GetVisits();
                }
            }
            else
            {
                return hintConfiguration.GetVisits();
            }
        }

        /// <summary>
        /// Wraps the qualifier in a fetch for Visit objects, naming the related-object paths to
        /// load with each visit and ordering by VisitDate ascending; the Generate methods re-sort
        /// descending.
        /// </summary>
        private FetchSpecification<Visit> CreateFetchSpecificationForVisits(IHintConfiguration hintConfiguration, DynamicQualifier dq)
        {
            FetchSpecification<Visit> fs = new FetchSpecification<Visit>(hintConfiguration.ObjectContext);
            fs.Qualifier = dq.Qualifer;
            // Each path, such as "Provider.Person", names a relation chain from Visit whose
            // objects are loaded along with the visits.
            fs.Spans = new string[]
            {
                "Provider",
                "Provider.Person",
                "RenderingProvider",
                "RenderingProvider.Person",
                "SupervisingProvider",
                "SupervisingProvider.Person",
                "ObservationOrderResultingVisit",
                "ObservationOrderVisit",
                "ObservationOrderVisit.Observation",
                "ObservationOrderVisit.Observation.LOINC",
                "ObservationValueVisit",
                "VisitProcedureVisit",
                "VisitProcedureVisit.ViewVisitProcedureDpnVisitProcedure",
                "VisitProcedureVisit.Procedure",
                "VisitProcedureVisit.Procedure.ProcedureCodeType",
                "VisitProcedureVisit.Procedure.LOINC",
                "VisitProcedureVisit.ObservationOrderVisitProcedure",
                "VisitDiagnosisVisit",
                "RelVisitMedicationVisit",
                "RelVisitMedicationVisit.MedicationSIG",
                "RelVisitMedicationVisit.MedicationSIG.SIGDetailMedicationSIG",
                "RelVisitMedicationVisit.MedicationSIG.RelMedicationDiagnosisMedicationSIG",
                "VisitCCVisit",
                "VisitEduForm",
                "VisitEduForm.EduForm"
            };
            fs.SortOrderings = new PropertyComparer[] { new PropertyComparer("VisitDate", SortDirection.Ascending) };


            return fs;
        }// end CreateFetchSpecificationForVisits

    }
}//namespace
