/*
 * Builds a "HealthOutcomes" XML element from either the configured care plan or every plan in the
 * patient's list. Each plan becomes a PatientCP_CarePlan element. Within it, each non-deleted goal
 * that has reviews or recorded observation values gets a PatientCP_HealthOutcomes child, holding
 * observation values first and review evaluations after. Generate stores the fetched plan in the
 * carePlanDto field and the service in pcpData before calling CreateHealthOutcomeElement. That
 * method reads the goals and the service from those fields rather than from parameters, so the
 * fields must be set before it is called.
 */
using AppService.Core.Models.CarePlan;
using cyviRix.FrameworkBO.CarePlan;
using cyviRix.FrameworkBO.Interfaces.CarePlan;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace PQRSUtil.Cat1.Hint.Ccd
{
    internal class CcdHintHealthOutcomesSectionGenerator : IHintSectionGenerator
    {
        private ICarePlanService pcpData;
        /// <summary>
        /// Shared with CreateHealthOutcomeElement and overwritten for each plan in the list loop,
        /// so it must be assigned before that method runs.
        /// </summary>
        private CarePlanDto carePlanDto;
        public XElement Generate(IHintConfiguration hintConfiguration)
        {
            XElement secElem = new XElement("HealthOutcomes");
            pcpData = new CarePlanService();

            if (hintConfiguration.CarePlanUid != Guid.Empty)
            {
                carePlanDto = pcpData.GetCarePlan(hintConfiguration.ObjectContext,
                                                                hintConfiguration.PatientUid, hintConfiguration.CarePlanUid);

                // Relies on carePlanDto having just been set on the line above; swapping these two
                // steps would build the element from the previous plan.
                XElement carePlanElement = CreateHealthOutcomeElement(hintConfiguration.ObjectContext,
                                                                                hintConfiguration.PatientUid, hintConfiguration.CarePlanUid);

                if (carePlanElement != null)
                {
                    secElem.Add(carePlanElement);
                }
            }
            else
            {
                var carePlanList = pcpData.GetCarePlanList(hintConfiguration.ObjectContext, hintConfiguration.PatientUid, null)?.CarePlans ?? new();
                foreach (CarePlanListItemDto carePlanList_Item in carePlanList)
                {
                    carePlanDto = pcpData.GetCarePlan(hintConfiguration.ObjectContext,
                                                                hintConfiguration.PatientUid, carePlanList_Item.PatientCarePlanUid);

                    XElement carePlanElement = CreateHealthOutcomeElement(hintConfiguration.ObjectContext, hintConfiguration.PatientUid,
                        carePlanList_Item.PatientCarePlanUid);

                    if (carePlanElement != null)
                    {
                        secElem.Add(carePlanElement);
                    }
                }
            }

            return secElem;
        }

        /// <summary>
        /// objContext and personUid are used only for the observation history lookup; the plan
        /// itself comes from the carePlanDto field.
        /// </summary>
        public XElement CreateHealthOutcomeElement(Neo.Core.ObjectContext objContext, Guid personUid, Guid carePlanUid)
        {
            XElement carePlanElement = new XElement("PatientCP_CarePlan",
                                            new XAttribute("Uid", carePlanUid));

            foreach (var goal in carePlanDto.Goals)
            {
                // Stays null when the goal links no observation, and the checks below treat that
                // as having no values.
                IEnumerable<PatientObservationValueDto> patientObsArray = null;

                if (goal.Observation != null)
                {
                    patientObsArray = pcpData.GetRecordedPatientObservationHistory(objContext, personUid, goal.Observation.ObservationItemUid, null);
                }

                if (!goal.IsDelete)
                {
                    // A goal is written only if it has at least one review or one recorded value;
                    // for example, a goal with 0 reviews and 2 observation values yields an
                    // element with 2 observation children.
                    if (goal.Reviews.Any() || (patientObsArray != null && patientObsArray.Any()))
                    {
                        XElement healthEvelutaionElem = new XElement("PatientCP_HealthOutcomes");
                        healthEvelutaionElem.SetAttributeValue("Uid", goal.PatientGoalHistoryUid);

                        if (patientObsArray != null)
                        {
                            foreach (PatientObservationValueDto obsValunit in patientObsArray)
                            {
                                if (!obsValunit.PerformDate.HasValue)
                                {
                                    // Fills a missing date in place on the fetched DTO, so the
                                    // attribute below is written as DateTime.MinValue instead of
                                    // failing on null.
                                    obsValunit.PerformDate = DateTime.MinValue;
                                }
                                // As in the concerns section, a null Name, value or units is
                                // written as "", since XAttribute does not take null.
                                XElement obsVal = new XElement("PatientCP_HealthOutcomeObservation",
                                    new XAttribute("obsUid", obsValunit.ObservationItemUid),
                                    new XAttribute("obsOUid", obsValunit.ObservationOrderUid),
                                    new XAttribute("goalUid", goal.GroupingUid),
                                    new XAttribute("Name", obsValunit.Name ?? ""),
                                    new XAttribute("PerformedDate", obsValunit.PerformDate),
                                    new XAttribute("value", obsValunit.Value ?? ""),
                                    new XAttribute("metricValue1", obsValunit.Value1 ?? ""),
                                    new XAttribute("metricValue2",obsValunit.Value2 ?? ""),
                                    new XAttribute("units", obsValunit.UnitOfMeasure ?? ""),
                                    new XAttribute("isBloodPressure", obsValunit.IsBloodPressure));
                                healthEvelutaionElem.Add(obsVal);
                            }
                        }

                        // Reviews are appended after all observation values, and each one repeats
                        // the goal name.
                        foreach (GoalReviewDto review in goal.Reviews)
                        {
                            XElement carePlanReview = new XElement("PatientCP_HealthEvaluation",
                                new XAttribute("reviewUid", review.ReviewUid),
                                new XAttribute("goalUid", review.GoalGroupingUid),
                                new XAttribute("goalName", goal.Name ?? ""),
                                new XAttribute("achieved", review.Achieved),
                                new XAttribute("description", review.Comments ?? ""),
                                new XAttribute("createdDate", review.CreatedDateTime));

                            healthEvelutaionElem.Add(carePlanReview);
                        }
                        // The outcomes element is added to the plan only after both child loops
                        // have finished filling it.
                        carePlanElement.Add(healthEvelutaionElem);
                    }
                }
            }

            return carePlanElement;
        }       
    }
}
