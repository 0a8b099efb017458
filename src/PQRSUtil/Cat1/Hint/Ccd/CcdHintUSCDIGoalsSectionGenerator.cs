/*
 * Builds a Goals XML element with one PatientCP_CarePlan child per care plan, each listing the
 * plan's goals that are not marked deleted. When hintConfiguration names a care plan, only that
 * plan is read; otherwise every plan from the service's list is read. For each plan, Generate
 * first stores the loaded CarePlanDto in the carePlanDto field and then calls CreateGoalElement,
 * which reads that field, so the two calls must stay in this order. A goal element carries its
 * values, dates and status, two priorities looked up from goal history, an optional observation
 * item, author entries and related health concern links.
 */
using cyviRix.FrameworkBO.CarePlan;
using cyviRix.FrameworkBO.Interfaces.CarePlan;
using cyviRix.Prm.BusinessObject;
using Neo.Core;
using System;
using System.Xml.Linq;

namespace PQRSUtil.Cat1.Hint.Ccd
{
    class CcdHintUSCDIGoalsSectionGenerator : IHintSectionGenerator
    {
        /// <summary>
        /// A new CarePlanService is created on each Generate call and is used for both the list and
        /// the per-plan lookups.
        /// </summary>
        private ICarePlanService pcpData;
        /// <summary>
        /// Holds the plan that CreateGoalElement is about to read; it is overwritten for each plan
        /// in turn.
        /// </summary>
        private AppService.Core.Models.CarePlan.CarePlanDto carePlanDto;
        public XElement Generate(IHintConfiguration hintConfiguration)
        {
            XElement eGoals = new XElement(XName.Get("Goals"));

            pcpData = new CarePlanService();

            // A non-empty CarePlanUid restricts the output to that single plan; Guid.Empty means
            // every plan the patient has.
            if (hintConfiguration.CarePlanUid != Guid.Empty)
            {
                carePlanDto = this.pcpData.GetCarePlan(hintConfiguration.ObjectContext,
                    hintConfiguration.PatientUid,
                    hintConfiguration.CarePlanUid);

                XElement eGoal = this.CreateGoalElement(hintConfiguration.ObjectContext,
                    hintConfiguration.PatientUid,
                    hintConfiguration.CarePlanUid);
                if (eGoal != null)
                {
                    eGoals.Add(eGoal);
                }
            }
            else
            {
                // A null list or null CarePlans falls back to a new empty list, so no plan is
                // read.
                var carePlans = this.pcpData.GetCarePlanList(hintConfiguration.ObjectContext,
                        hintConfiguration.PatientUid,
                        null)?.CarePlans ?? new();

                // If GetCarePlanList returns null, no plan is walked and Goals stays empty.
                foreach (var carePlan in carePlans)
                {
                    // The list entries are only used for their uid; the full plan, goals included,
                    // is loaded here.
                    carePlanDto = this.pcpData.GetCarePlan(hintConfiguration.ObjectContext,
                        hintConfiguration.PatientUid,
                        carePlan.PatientCarePlanUid);

                    XElement eGoal = this.CreateGoalElement(hintConfiguration.ObjectContext,
                        hintConfiguration.PatientUid,
                        carePlan.PatientCarePlanUid);
                    if (eGoal != null)
                    {
                        eGoals.Add(eGoal);
                    }
                }
            }
            return eGoals;
        }
        /// <summary>
        /// Always returns a PatientCP_CarePlan element, so a plan without live goals still shows up
        /// empty; its goals come from the carePlanDto field and not from the uids passed in.
        /// </summary>
        public XElement CreateGoalElement(ObjectContext objContext, Guid personUid, Guid carePlanUid)
        {
            XElement eCarePlan = new XElement(XName.Get("PatientCP_CarePlan"),
                    new XAttribute(XName.Get("Uid"), carePlanUid));

            foreach (var goal in carePlanDto.Goals)
            {
                // Deleted goals are left out; every other goal, whether active or completed, is
                // written.
                if (!goal.IsDelete)
                {
                    var GoalHistory = new PatientCP_GoalHistoryFactory(objContext);
                    // The goal history row supplies PatientPriority and ProviderPriority, which
                    // the goal DTO does not carry, and both are read straight from the returned
                    // row.
                    var vPatientCP_GoalHistory = GoalHistory.FindFirst("PatientCP_GoalHistoryUid = {0}", goal.PatientGoalHistoryUid, "ObservationItemUid != null");

                    // Missing text or numbers become "" and missing dates become
                    // DateTime.MinValue, so every attribute is present; an operator text of "none"
                    // is written as "", and any other has its underscores turned into spaces, so
                    // a_b becomes "a b".
                    XElement eGoal =
                        new XElement(XName.Get("PatientCP_GoalHistory"),
                        new XAttribute(XName.Get("Uid"), goal.PatientGoalHistoryUid),
                        new XAttribute(XName.Get("Name"), goal.Name != null ? goal.Name : ""),
                        new XAttribute(XName.Get("Value1"), goal.Values != null && goal.Values.Value1.HasValue ? goal.Values.Value1.ToString() : ""),
                        new XAttribute(XName.Get("Value2"), goal.Values != null && goal.Values.Value2.HasValue ? goal.Values.Value2.ToString() : ""),
                        new XAttribute(XName.Get("GoalValue"), goal.Values?.GoalValue != null ? goal.Values.GoalValue : ""),
                        new XAttribute(XName.Get("GoalValueOperator"), goal.Values != null && goal.Values.Operator != null && goal.Values.Operator.ToString() != "none" ? goal.Values.Operator.ToString().Replace('_', ' ') : ""),
                        new XAttribute(XName.Get("DateToAchieve"), goal.DateToAchieve.HasValue ? goal.DateToAchieve : DateTime.MinValue),
                        new XAttribute(XName.Get("Status"), goal.Inactive ? "Completed" : "Active"),
                        new XAttribute(XName.Get("ActiveDate"), goal.ActiveDate.HasValue ? goal.ActiveDate : DateTime.MinValue),
                        new XAttribute(XName.Get("AchievedDate"), goal.AchievedDate.HasValue ? goal.AchievedDate : DateTime.MinValue),
                        new XAttribute(XName.Get("PatientPriority"), vPatientCP_GoalHistory.PatientPriority),
                        new XAttribute(XName.Get("ProviderPriority"), vPatientCP_GoalHistory.ProviderPriority),
                        new XAttribute(XName.Get("IsAchieved"), goal.Achieved),
                        new XAttribute(XName.Get("Author"), goal.Author)
                        );

                    if (goal.Observation != null)
                    {
                        XElement eObservation = CreateGoal_ObservationItemElement(goal.Observation);
                        if (eObservation != null)
                        {
                            eGoal.Add(eObservation);
                        }
                    }

                    // Author
                    if (goal.Author == 1 || goal.Author == 3)
                    {
                        // For author codes 1 and 3, every care team member of the plan is added as
                        // a ViewAuthor child; for any other code, only the numeric Author
                        // attribute is written.
                        if (carePlanDto.CareTeamMembers != null)
                        {
                            foreach (var author in carePlanDto.CareTeamMembers)
                            {
                                XElement eAuthor = CreateGoal_AuthorElement(author);
                                if (eAuthor != null)
                                {
                                    eGoal.Add(eAuthor);
                                }
                            }
                        }
                    }

                    // Related Health Concerns
                    if (goal.RelatedHealthConcernGroupingUids != null)
                    {
                        // Each related health concern becomes its own child element that holds
                        // only its uid.
                        foreach (var relatedHealthConcernUid in goal.RelatedHealthConcernGroupingUids)
                        {
                            eGoal.Add(new XElement(XName.Get("RelatedHealthConcern"),
                                new XAttribute(XName.Get("Uid"), relatedHealthConcernUid)));
                        }
                    }

                    // The goal is attached only after all of its children have been built, so the
                    // plan lists goals in DTO order.
                    eCarePlan.Add(eGoal);
                }
            }

            return eCarePlan;
        }

        public XElement CreateGoal_ObservationItemElement(AppService.Core.Models.CarePlan.SearchResultObservationDto obsDto)
        {
            // codeSystemName names LOINC when a LOINC code is present, otherwise SNOMED CT when a
            // concept id is present, otherwise ""; so an item with both codes is labeled LOINC.
            return
                new XElement(XName.Get("ListObservationItem"),
                new XAttribute(XName.Get("Name"), obsDto.Name != null ? obsDto.Name : ""),
                    new XAttribute(XName.Get("snomedConceptId"), obsDto.SnomedConceptId != null ? obsDto.SnomedConceptId : ""),
                    new XAttribute(XName.Get("LOINCCode"), obsDto.LonicCode != null ? obsDto.LonicCode : ""),
                    new XAttribute(XName.Get("codeSystemName"), obsDto.LonicCode != null ? "LOINC" : obsDto.SnomedConceptId != null ? "SNOMED CT" : ""),
                    new XAttribute(XName.Get("oiUid"), obsDto.ObservationItemUid),
                new XAttribute(XName.Get("IsBloodPressure"), obsDto.IsBloodpressure),
                new XAttribute(XName.Get("units"), obsDto.UnitOfMeasure != null ? obsDto.UnitOfMeasure : "")
                );
        }

        /// <summary>
        /// Null names become "" so that both name attributes are always written next to the
        /// person's uid.
        /// </summary>
        public XElement CreateGoal_AuthorElement(AppService.Core.Models.CarePlan.CareTeamMemberDto author)
        {
            return
                new XElement(XName.Get("ViewAuthor"),
                new XAttribute(XName.Get("LastName"), author.LastName != null ? author.LastName : ""),
                new XAttribute(XName.Get("FirstName"), author.FirstName != null ? author.FirstName : ""),
                new XAttribute(XName.Get("uid"), author.PersonUid)
                );
        }
    }
}
