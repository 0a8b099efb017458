/*
 * Gathers the patient, visit, user, date range and section filters used to build a CCD hint, and
 * loads on demand the visits, patient history and observation orders that section generators read.
 * Configure must run first: it stores the ObjectContext that every fetch uses and loads the
 * patient's restriction record for the user. Each list is fetched with a DynamicQualifier and
 * FetchSpecification on first request and then cached in a private field. The cache is never
 * cleared, so later changes to StartDate or EndDate do not affect a list that is already loaded.
 * Visit queries are further narrowed by the "Encounters" section filter's timespan, clipped to
 * StartDate and EndDate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using cyviRix.Framework.Util;
using cyviRix.FrameworkBO.Util.ChartAccess;
using cyviRix.Prm.BusinessObject;
using Neo.Core;
using Neo.Core.Qualifiers;
using PQRSUtil.Cat1.Utility;

namespace PQRSUtil.Cat1.Hint.Ccd
{
    /// <summary>
    /// Implementation of IHintConfiguration.
    /// </summary>
    class CcdHintConfiguration : IHintConfiguration
    {
        /// <summary>
        /// Only stores the values; nothing is queried here, and ObjectContext and RestrictedPatient
        /// stay null until Configure is called.
        /// </summary>
        public CcdHintConfiguration(Guid userUid, Guid patientUid, Guid visitUid, CdaSections cdaSections,
                                    NeoDate startDate, NeoDate endDate, Guid carePlanUid, Guid relAttachmentGroupUid)
        {
            UserUid = userUid;
            PatientUid = patientUid;
            VisitUid = visitUid;
            CdaSections = cdaSections;
            StartDate = startDate;
            EndDate = endDate;
            CarePlanUid = carePlanUid;
            RelAttachmentGroupUid = relAttachmentGroupUid;
        }

        public CdaSections CdaSections { get; private set; }

        public NeoDate StartDate { get; set; }

        public NeoDate EndDate { get; set; }

        /// <summary>
        /// Null until Configure; GetVisits, GetPatientHistory, GetObservationOrder, GetDateRange
        /// and GetRestrictedPatient all read it, so none of them may run before Configure.
        /// </summary>
        public ObjectContext ObjectContext { get; private set; }

        public System.Xml.Linq.XDocument ObjectsToInclude { get; set; }

        public Guid CarePlanUid { get; set; }

        public Guid RelAttachmentGroupUid { get; set; }

        /// <summary>
        /// Runs the patient history query on first read and returns the same cached list on every
        /// later read.
        /// </summary>
        public IEntityObjectList<PatientHistory> PatientHistory
        {
            get { return GetPatientHistory(); }
        }

        public Guid PatientUid { get; private set; }

        /// <summary>
        /// Stays null before Configure and whenever UserUid is Guid.Empty.
        /// </summary>
        public RestrictedPatient RestrictedPatient { get; private set; }

        public string RootId
        {
            get { return "CcdHint"; }
        }

        public IEntityObjectList<ObservationOrder> ObservationOrder
        {
            get { return GetObservationOrder(); }
        }

        public Guid UserUid { get; private set; }

        public Guid VisitUid { get; private set; }

        /// <summary>
        /// Assigns the ObjectContext to be used when using LOAD methods or when querrying objects.
        /// </summary>
        /// <param name="objectContext"></param>
        public void Configure(ObjectContext objectContext)
        {
            // ObjectContext must be set before GetRestrictedPatient because LoadRestrictions is
            // handed this context.
            ObjectContext = objectContext;
            GetRestrictedPatient(UserUid);
        }

        /// <summary>
        /// Gets the Filter object from CdaSections based on given section name.
        /// </summary>
        /// <param name="sectionName"></param>
        public CdaSections.Filter GetCdaSectionFilter(string sectionName)
        {
            // A null result is how callers such as ApplyFiltersIfRequired learn that no filter
            // exists for the section.
            if (CdaSections != null)
            {
                return CdaSections.GetFilter(sectionName);
            }
            return null;
        }

        /// <summary>
        /// Result caches: null means not yet loaded, and once assigned they are returned as-is for
        /// the life of the object.
        /// </summary>
        private IEntityObjectList<Visit> visits;
        private IEntityObjectList<PatientHistory> patientHistories;
        private IEntityObjectList<ObservationOrder> observationOrders;

        /// <summary>
        /// Gets the visit list. 
        /// </summary>
        public IEntityObjectList<Visit> GetVisits()
        {
            if (visits != null)
            {
                return visits;
            }
            // Order matters: the base visit conditions are built first, then date conditions are
            // appended to the same qualifier, and only then is it wrapped in the fetch
            // specification.
            DynamicQualifier dq = CreateDynamicQualifier();
            ApplyFiltersIfRequired(dq);
            FetchSpecification<Visit> fsp = CreateFetchSpecificationForVisits(dq);
            return visits = fsp.GetObjects();
        }

        /// <summary>
        /// Gets the list of visit uids and returns it
        /// </summary>
        public List<Guid> GetListOfVisitUids()
        {
            // Triggers the visit query if it has not run yet; the uids come out in the fetch's
            // ascending VisitDate order.
            return GetVisits().Cast<Visit>().Select(visit => visit.VisitUid).ToList();
        }

        /// <summary>
        /// Loads the restricted patient for the given user.
        /// </summary>
        /// <param name="userUid">The user uid.</param>
        protected void GetRestrictedPatient(Guid userUid)
        {
            // With no user, no restrictions are loaded and RestrictedPatient keeps its current
            // value.
            if (userUid == Guid.Empty)
            {
                return;
            }

            //Load patient restrictions.
            RestrictedPatientList restrictedPatientList = new RestrictedPatientList();
            // Restrictions are loaded only for this one patient, so the list holds at most that
            // patient's entry.
            restrictedPatientList.LoadRestrictions(ObjectContext, userUid, new Guid[] { PatientUid }, false, true, null, null);
            RestrictedPatient = restrictedPatientList.GetRestrictedPatient(PatientUid);
        }

        /// <summary>
        /// Builds the base visit filter: the patient or single visit, a visit type that is either
        /// null or none of Refill, StrikeOut and Private, and IsCompleted true.
        /// </summary>
        private DynamicQualifier CreateDynamicQualifier()
        {
            DynamicQualifier dq = new DynamicQualifier();

            // Guid.Empty VisitUid selects all of the patient's visits; any other value selects
            // just that visit, and PatientUid is then not used.
            if (VisitUid == Guid.Empty)
            {
                dq.AppendCondition("PatientUid", PatientUid);
            }
            else
            {
                dq.AppendCondition("VisitUid", VisitUid);
            }
            // Or group: a visit with no type passes, otherwise the nested And group requires the
            // type to differ from all three excluded types.
            dq.BeginGroupCondition(DynamicQualifier.ConjunctorType.Or);
            dq.AppendCondition("VisitTypeUid", null);
            dq.BeginGroupCondition(DynamicQualifier.ConjunctorType.And);
            {
                dq.AppendCondition("VisitTypeUid", DynamicQualifier.ComparisonType.NotEqual, SystemGuid.VisitType_Refill);
                dq.AppendCondition("VisitTypeUid", DynamicQualifier.ComparisonType.NotEqual, SystemGuid.VisitType_StrikeOut); // case #8299 [2]
                //case #8299 [1]
                dq.AppendCondition("VisitTypeUid", DynamicQualifier.ComparisonType.NotEqual, SystemGuid.VisitType_Private);
            }
            dq.EndGroupCondition();
            dq.EndGroupCondition();
            // With a single visit, IsCompleted and the VisitUid condition are grouped together, so
            // a visit that is not completed yields an empty list.
            if (VisitUid != Guid.Empty)
            {
                dq.BeginGroupCondition(DynamicQualifier.ConjunctorType.And);
                dq.AppendCondition("IsCompleted", true);
                dq.AppendCondition("VisitUid", VisitUid);
                dq.EndGroupCondition();
            }
            else
            {
                dq.AppendCondition("IsCompleted", true);
            }
            return dq;
        }

        private FetchSpecification<Visit> CreateFetchSpecificationForVisits(DynamicQualifier dq)
        {
            //JIRA 10085
            FetchSpecification<Visit> fsp = new FetchSpecification<Visit>(ObjectContext);
            fsp.Qualifier = dq.Qualifer;
            // Related paths requested with each visit, including VisitProcedureVisit and its
            // procedure diagnoses, which the encounters generator walks.
            fsp.Spans = new[]{"Provider", "Provider.Person", "RenderingProvider", "RenderingProvider.Person", "SupervisingProvider",
                "SupervisingProvider.Person", "ObservationOrderResultingVisit", "ObservationOrderVisit", "ObservationOrderVisit.Observation", "ObservationOrderVisit.Observation.LOINC", "ObservationValueVisit", "VisitProcedureVisit", "VisitProcedureVisit.ViewVisitProcedureDpnVisitProcedure", "VisitProcedureVisit.Procedure", "VisitProcedureVisit.Procedure.ProcedureCodeType", "VisitProcedureVisit.Procedure.LOINC", "VisitProcedureVisit.ObservationOrderVisitProcedure", "VisitDiagnosisVisit", "RelVisitMedicationVisit", "RelVisitMedicationVisit.MedicationSIG", "RelVisitMedicationVisit.MedicationSIG.SIGDetailMedicationSIG", "RelVisitMedicationVisit.MedicationSIG.RelMedicationDiagnosisMedicationSIG", "VisitCCVisit",
                "VisitEduForm", "VisitEduForm.EduForm" };
            // Ascending VisitDate, so every consumer of GetVisits sees the earliest visit first.
            fsp.SortOrderings = new PropertyComparer[] { new PropertyComparer("VisitDate", SortDirection.Ascending) };
            return fsp;
        }

        private void ApplyFiltersIfRequired(DynamicQualifier dq)
        {
            // Only the "Encounters" section filter narrows visits; without it no VisitDate
            // condition is added at all, even when StartDate and EndDate are set.
            CdaSections.Filter filter = GetCdaSectionFilter("Encounters");
            if (filter != null)
            {
                NeoDate startDate;
                NeoDate endDate;
                GetDateRange(filter, out startDate, out endDate);

                // A bound without a value leaves that side of the date range open.
                if (startDate.HasValue)
                {
                    dq.AppendCondition("VisitDate", DynamicQualifier.ComparisonType.GreaterThanOrEqual, startDate);
                }
                if (endDate.HasValue)
                {
                    dq.AppendCondition("VisitDate", DynamicQualifier.ComparisonType.LessThanOrEqual, endDate);
                }
            }
        }

        /// <summary>
        /// Uses the filter's FilterUid as a ListTimespan uid and takes the later of the two starts
        /// and the earlier of the two ends. Example: a timespan covering day 10 to day 100 with
        /// StartDate day 30 and EndDate day 200 gives day 30 to day 100.
        /// </summary>
        private void GetDateRange(CdaSections.Filter filter, out NeoDate startDate, out NeoDate endDate)
        {
            Guid timespanUid = filter.FilterUid;
            ListTimespan listTimespan = ObjectContext.GetObjectFromTable<ListTimespan>(timespanUid, ObjectContext.LoadRules.LoadByUid);

            // A missing ListTimespan or empty DataXml falls back to the configured StartDate and
            // EndDate unchanged.
            if (listTimespan != null && !string.IsNullOrEmpty(listTimespan.DataXml))
            {
                TimespanCalculator timespanCalculator = new TimespanCalculator(listTimespan.DataXml);
                startDate = (NeoDate)timespanCalculator.StartDate;
                endDate = (NeoDate)timespanCalculator.EndDate;

                //in addition to filter range, also limit by the configured start and end dates
                if (StartDate > startDate)
                {
                    startDate = StartDate;
                }
                if (EndDate < endDate)
                {
                    endDate = EndDate;
                }
            }
            else
            {
                startDate = StartDate;
                endDate = EndDate;
            }
        }

        /// <summary>
        /// Selects the patient's history entries that either have no visit or belong to a visit
        /// whose type is null or is neither Private nor StrikeOut; unlike the visit query, Refill
        /// visits are not excluded here.
        /// </summary>
        private IEntityObjectList<PatientHistory> GetPatientHistory()
        {
            if (patientHistories != null)
            {
                return patientHistories;
            }
            FetchSpecification<PatientHistory> fsp = new FetchSpecification<PatientHistory>(ObjectContext);
            DynamicQualifier dq = new DynamicQualifier();
            dq.AppendCondition("PatientUid", PatientUid);
            dq.BeginGroupCondition(DynamicQualifier.ConjunctorType.Or);
            {
                dq.AppendCondition("VisitUid", null);
                dq.BeginGroupCondition(DynamicQualifier.ConjunctorType.And);
                {
                    dq.AppendCondition("VisitUid", DynamicQualifier.ComparisonType.NotEqual, null);
                    dq.BeginGroupCondition(DynamicQualifier.ConjunctorType.Or);
                    {
                        dq.AppendCondition("Visit.VisitTypeUid", null);
                        dq.BeginGroupCondition(DynamicQualifier.ConjunctorType.And);
                        {
                            dq.AppendCondition("Visit.VisitTypeUid", DynamicQualifier.ComparisonType.NotEqual,
                                               SystemGuid.VisitType_Private);
                            dq.AppendCondition("Visit.VisitTypeUid", DynamicQualifier.ComparisonType.NotEqual,
                                               SystemGuid.VisitType_StrikeOut);
                        }
                        dq.EndGroupCondition();
                    }
                    dq.EndGroupCondition();
                }
                dq.EndGroupCondition();
            }
            dq.EndGroupCondition();

            // With an end date, an entry must be active by EndDate, created before the following
            // day and not inactivated by EndDate. Example: if EndDate is midnight of day D,
            // OriginCreateTime below midnight of D+1 includes anything created during day D.
            if (EndDate.HasValue)
            {
                DateTime endDateAdjusted = EndDate.AddDays(1);
                dq.AppendCondition("ActiveDate", DynamicQualifier.ComparisonType.LessThanOrEqual, EndDate);
                dq.AppendCondition("OriginCreateTime", DynamicQualifier.ComparisonType.LessThan, endDateAdjusted);
                dq.BeginGroupCondition(DynamicQualifier.ConjunctorType.Or);
                {
                    dq.AppendCondition("InactiveDate", DynamicQualifier.ComparisonType.GreaterThan, EndDate);
                    dq.AppendCondition("InactiveDate", null);
                }
                dq.EndGroupCondition();
            }
            else
            {
                // Without an end date, only entries with no InactiveDate are kept, and StartDate
                // is not used by this query.
                dq.AppendCondition("InactiveDate", null);
            }

            fsp.Qualifier = dq.Qualifer;
            // Each entry is fetched with its details and their questions and answers.
            fsp.Spans = new[] { "PatientHistoryDetail", "PatientHistoryDetail.Question", "PatientHistoryDetail.Answer" };
            patientHistories = fsp.GetObjects();
            return patientHistories;
        }

        /// <summary>
        /// Uses the same visit conditions as GetPatientHistory, so orders on Private or StrikeOut
        /// visits are left out while orders with no visit are kept.
        /// </summary>
        private IEntityObjectList<ObservationOrder> GetObservationOrder()
        {
            if (observationOrders != null)
            {
                return observationOrders;
            }
            FetchSpecification<ObservationOrder> fsp = new FetchSpecification<ObservationOrder>(ObjectContext);
            DynamicQualifier dq = new DynamicQualifier();
            dq.AppendCondition("PatientUid", PatientUid);
            dq.BeginGroupCondition(DynamicQualifier.ConjunctorType.Or);
            {
                dq.AppendCondition("VisitUid", null);
                dq.BeginGroupCondition(DynamicQualifier.ConjunctorType.And);
                {
                    dq.AppendCondition("VisitUid", DynamicQualifier.ComparisonType.NotEqual, null);
                    dq.BeginGroupCondition(DynamicQualifier.ConjunctorType.Or);
                    {
                        dq.AppendCondition("Visit.VisitTypeUid", null);
                        dq.BeginGroupCondition(DynamicQualifier.ConjunctorType.And);
                        {
                            dq.AppendCondition("Visit.VisitTypeUid", DynamicQualifier.ComparisonType.NotEqual,
                                               SystemGuid.VisitType_Private);
                            dq.AppendCondition("Visit.VisitTypeUid", DynamicQualifier.ComparisonType.NotEqual,
                                               SystemGuid.VisitType_StrikeOut);
                        }
                        dq.EndGroupCondition();
                    }
                    dq.EndGroupCondition();
                }
                dq.EndGroupCondition();
            }
            dq.EndGroupCondition();

            // With an end date, an order must have been placed by EndDate and resulted after it or
            // not yet, so orders still pending at that date are selected. Without an end date, no
            // date condition is applied.
            if (EndDate.HasValue)
            {
                dq.AppendCondition("OrderDate", DynamicQualifier.ComparisonType.LessThanOrEqual, EndDate);
                dq.AppendConditionOrNull("ResultDate", DynamicQualifier.ComparisonType.GreaterThan, EndDate);
            }

            fsp.Qualifier = dq.Qualifer;
            // Each order is fetched with its values and their observation items.
            fsp.Spans = new[] { "ObservationValue", "ObservationValue.ObservationItem" };
            observationOrders = fsp.GetObjects();
            return observationOrders;
        }
    }
}
