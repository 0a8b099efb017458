using System;
using System.Xml.Linq;
using AppService.Core.Models.CarePlan;
using cyviRix.Framework.Managers;
using cyviRix.FrameworkBO.CarePlan;
using cyviRix.FrameworkBO.Interfaces.CarePlan;
using cyviRix.Prm.BusinessObject;
using cyviRix.Prm.BusinessObject.UnitOfWork;
using Neo.Cca.ObjectContext;
using Neo.Core;
using Neo.Core.Qualifiers;
using Neo.Framework;
using Neo.Workflow;
using WorkflowResult = Neo.Framework.WorkflowResult;

namespace PQRSUtil.Cat1.Hint.Ccd
{
    /// <summary>
    /// Builds the Interventions hint section from one selected care plan, or from every care plan
    /// of the patient when no care plan uid is set.
    /// </summary>
    public class CcdHintInterventionsSectionGenerator : IHintSectionGenerator
    {
        /// <summary>
        /// This method will generate and the xml element for the interventions section
        /// </summary>
        /// <param name="hintConfiguration"></param>
        /// <returns></returns>
        public XElement Generate(IHintConfiguration hintConfiguration)
        {
            var interventions = new XElement("Interventions");
            // The service is created fresh on every call and kept in a field, so concurrent calls
            // on one instance share and overwrite it.
            pcpData = new CarePlanService();
            // An empty care plan uid means "all care plans"; any other value limits output to that
            // single plan.
            if (hintConfiguration.CarePlanUid != Guid.Empty)
            {
                //Get a single care plan
                var carePlanDto = pcpData.GetCarePlan(hintConfiguration.ObjectContext, hintConfiguration.PatientUid, hintConfiguration.CarePlanUid);
                var intElement = CreateInterventionElement(hintConfiguration.PatientUid, hintConfiguration.CarePlanUid, carePlanDto, hintConfiguration);
                if (intElement != null)
                {
                    interventions.Add(intElement);
                }
            }
            else
            {
                //Use care plan list
                var carePlanList = pcpData.GetCarePlanList(hintConfiguration.ObjectContext, hintConfiguration.PatientUid);
                // A null list or a list with null CarePlans yields an empty Interventions element
                // rather than an error.
                var carePlans = carePlanList?.CarePlans;

                if (carePlans != null)
                {
                    foreach (var carePlan in carePlans)
                    {
                        // Each plan is fetched again by uid because the list entries are only used
                        // for their PatientCarePlanUid.
                        var carePlanDto = pcpData.GetCarePlan(hintConfiguration.ObjectContext, hintConfiguration.PatientUid, carePlan.PatientCarePlanUid);
                        var intElement = CreateInterventionElement(hintConfiguration.PatientUid, carePlan.PatientCarePlanUid, carePlanDto, hintConfiguration);
                        if (intElement != null)
                        {
                            interventions.Add(intElement);
                        }
                    }
                }
            }

            return interventions;
        }

        /// <summary>
        /// This method is used to create the CarePlan element to nest inside the interventions sections
        /// </summary>
        /// <param name="personUid"></param>
        /// <param name="carePlanUid"></param>
        /// <param name="cp"></param>
        /// <param name="hintConfiguration"></param>
        /// <returns></returns>
        public XElement CreateInterventionElement(Guid personUid, Guid carePlanUid, CarePlanDto cp, IHintConfiguration hintConfiguration)
        {
            // The plan element is always returned, even when every intervention is deleted, so the
            // null checks in the caller never skip anything.
            var intervention = new XElement("PatientCP_CarePlan",
                new XAttribute("Uid", carePlanUid));
            //Loop through the list of patient interventions
            foreach (var patientIntervention in cp.Interventions)
            {
                // Deleted interventions are dropped entirely; a non-null CompletedDate alone
                // decides completed versus planned.
                if (!patientIntervention.IsDelete)
                {
                    if (patientIntervention.CompletedDate != null)
                    {
                        //Add a completed intervention node
                        var interventionElement = CreateCompletedInterventionElement(patientIntervention);

                        //Add related goal group elements
                        if (patientIntervention.RelatedGoalGroupingUids != null)
                        {
                            foreach (var groupId in patientIntervention.RelatedGoalGroupingUids)
                            {
                                interventionElement.Add(new XElement("RelatedGoal",
                                    new XAttribute("Uid", groupId)));
                            }
                        }
                        // Trigger codes are looked up by the plan being built.
                        AddTriggerCodes(patientIntervention, hintConfiguration, interventionElement, carePlanUid);
                        //Add it to the main intervention node
                        intervention.Add(interventionElement);
                    }
                    else
                    {
                        //Add a planned intervention node
                        var interventionElement = CreatePlannedInterventionElement(patientIntervention);
                        //Add related goal group elements
                        if (patientIntervention.RelatedGoalGroupingUids != null)
                        {
                            foreach (var groupId in patientIntervention.RelatedGoalGroupingUids)
                            {
                                interventionElement.Add(new XElement("RelatedGoal",
                                    new XAttribute("Uid", groupId)));
                            }
                        }
                        AddTriggerCodes(patientIntervention, hintConfiguration, interventionElement, carePlanUid);
                        //Add it to the main intervention node
                        intervention.Add(interventionElement);
                    }

                }

            }
            return intervention;
        }

        /// <summary>
        /// Gets an XML node for a completed intervention
        /// </summary>
        /// <param name="intervention"></param>
        /// <returns></returns>
        public XElement CreateCompletedInterventionElement(InterventionDto intervention)
        {
            var interventionElement = new XElement("PatientCP_CompletedInterventionHistory");
            interventionElement.SetAttributeValue("Uid", intervention.PatientInterventionHistoryUid);
            interventionElement.SetAttributeValue("Name", intervention.Description ?? "");
            // Status comes from Inactive, not from CompletedDate, so a completed node can still
            // read "Active".
            interventionElement.SetAttributeValue("Status", intervention.Inactive ? "Completed" : "Active");
            // A missing date is written as DateTime.MinValue so the attribute is always present.
            interventionElement.SetAttributeValue("CompleteDate", intervention.CompletedDate ?? DateTime.MinValue);
            return interventionElement;
        }

        /// <summary>
        /// Gets an XML node for a planned intervention
        /// </summary>
        /// <param name="intervention"></param>
        /// <returns></returns>
        public XElement CreatePlannedInterventionElement(InterventionDto intervention)
        {
            var interventionElement = new XElement("PatientCP_PlannedInterventionHistory");
            interventionElement.SetAttributeValue("Uid", intervention.PatientInterventionHistoryUid);
            interventionElement.SetAttributeValue("Name", intervention.Description ?? "");
            interventionElement.SetAttributeValue("Status", intervention.Inactive ? "Completed" : "Active");
            // Same rule as the completed node: a null ActiveDate becomes DateTime.MinValue.
            interventionElement.SetAttributeValue("ActiveDate", intervention.ActiveDate ?? DateTime.MinValue);
            return interventionElement;
        }


        /// <summary>
        /// Method to check if an intervention has the trigger code and add it to the xml
        /// </summary>
        /// <param name="intervention"></param>
        /// <param name="hintConfiguration"></param>
        /// <param name="interventionElement"></param>
        /// <param name="carePlanUid"></param>
        /// <returns></returns>

        private XElement AddTriggerCodes(InterventionDto intervention, IHintConfiguration hintConfiguration,
            XElement interventionElement, Guid carePlanUid)
        {
            // This query runs once per intervention, so a plan with 10 interventions repeats the
            // same lookup 10 times.
            var carePlan = new PatientCP_CarePlanFactory(hintConfiguration.ObjectContext).FindFirst("PatientCP_CarePlanUid = {0}", carePlanUid);
            if (carePlan != null && carePlan.CP_CarePlan != null)
            {
                var triggerCode = TriggerCodeIdentifier.TryGetTriggerCode(carePlan, hintConfiguration.ObjectContext);
                // Attributes are added only when a trigger code is found; otherwise the element is
                // left unchanged.
                if (triggerCode.Found)
                {
                    interventionElement.SetAttributeValue("containsTriggerCode", triggerCode.Code);
                    interventionElement.SetAttributeValue("triggerCodeSystemName", triggerCode.CodeSystemName);
                    interventionElement.SetAttributeValue("triggerCodeSystem", triggerCode.CodeSystemOid);
                    interventionElement.SetAttributeValue("triggerCodeValueSet", triggerCode.ResourceId);
                    interventionElement.SetAttributeValue("triggerCodeValueSetVersion", triggerCode.Version);
                }
            }

            return interventionElement;
        }


        /// <summary>
        /// Reference variable for care plan service
        /// </summary>
        private ICarePlanService pcpData;
    }
}
