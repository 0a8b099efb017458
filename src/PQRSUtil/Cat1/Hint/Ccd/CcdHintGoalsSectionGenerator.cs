/*
 * Builds a "Goals" XML element from a patient's care plan goals for a hint section. Generate loads
 * either the one configured care plan or every plan in the patient's plan list, and for each plan
 * calls CreateGoalElement to turn its non-deleted goals into PatientCP_GoalHistory elements. Each
 * goal element can carry observation, care team author and related health concern children. The
 * loaded plan is passed through the carePlanDto field, so CreateGoalElement reads whichever plan
 * Generate stored last.
 */
using AppService.Core.Models.CarePlan;
using cyviRix.FrameworkBO.CarePlan;
using cyviRix.FrameworkBO.Interfaces.CarePlan;
using cyviRix.Prm.BusinessObject;
using System.Xml.Linq;

namespace PQRSUtil.Cat1.Hint.Ccd
{
    public class CcdHintGoalsSectionGenerator : IHintSectionGenerator
    {

        ICarePlanService pcpData;
        /// <summary>
        /// Holds the plan most recently loaded by Generate. Each loop iteration overwrites it, and
        /// CreateGoalElement needs it set before being called.
        /// </summary>
        CarePlanDto carePlanDto;
        public XElement Generate(IHintConfiguration hintConfiguration)
        {
            var patGoalsElement = new XElement("Goals");
            pcpData = new CarePlanService();
            // An empty Guid means no specific plan was configured, so goals from all of the
            // patient's care plans are exported instead.
            if(hintConfiguration.CarePlanUid != System.Guid.Empty)
            {
                carePlanDto = pcpData.GetCarePlan(hintConfiguration.ObjectContext, hintConfiguration.PatientUid, hintConfiguration.CarePlanUid);
                var planGoalElement = CreateGoalElement(hintConfiguration.ObjectContext, hintConfiguration.PatientUid, hintConfiguration.CarePlanUid);
                if (planGoalElement != null)
                {
                    patGoalsElement.Add(planGoalElement);
                }
            }
            else
            {
                // A null list result or null CarePlans becomes an empty list, so Generate then
                // returns a Goals element with no children.
                var carePlans = pcpData.GetCarePlanList(hintConfiguration.ObjectContext, hintConfiguration.PatientUid)?.CarePlans ?? new();
                foreach (var carePlan in carePlans)
                {
                    carePlanDto = pcpData.GetCarePlan(hintConfiguration.ObjectContext, hintConfiguration.PatientUid, carePlan.PatientCarePlanUid);
                    var planGoalElement = CreateGoalElement(hintConfiguration.ObjectContext, hintConfiguration.PatientUid, carePlan.PatientCarePlanUid);
                    // CreateGoalElement never returns null, so this always adds one
                    // PatientCP_CarePlan element per plan, even one without goals.
                    if (planGoalElement != null)
                    {
                        patGoalsElement.Add(planGoalElement);
                    }
                }
            }
            return patGoalsElement;
        }

        public XElement CreateGoalElement(Neo.Core.ObjectContext objContext, System.Guid personUid, System.Guid carePlanUid)
        {
            // The carePlanUid argument only labels this element. The goals themselves come from
            // the carePlanDto field, not from the parameters.
            var carePlanGoalsElement = new XElement("PatientCP_CarePlan",
                new XAttribute("Uid", carePlanUid));
            foreach (GoalDto GoalOuter in carePlanDto.Goals)
            {              
                // Deleted goals produce no element. A plan whose goals are all deleted gives an
                // empty PatientCP_CarePlan.
                if (!GoalOuter.IsDelete)
                {
                    // Missing names and values become empty strings and missing dates become
                    // DateTime.MinValue, so every attribute is always written. An operator printed
                    // as "none" gives an empty string. Otherwise underscores turn into spaces, so
                    // an operator printed as greater_than becomes "greater than". Inactive goals
                    // are reported as Completed.
                    var goalElement = new XElement("PatientCP_GoalHistory",
                        new XAttribute("Uid", GoalOuter.PatientGoalHistoryUid),
                         new XAttribute("Name", GoalOuter.Name != null ? GoalOuter.Name : ""),
                         new XAttribute("Value1", GoalOuter.Values?.Value1 != null ? GoalOuter.Values.Value1.ToString() : string.Empty),
                         new XAttribute("Value2", GoalOuter.Values?.Value2 != null ? GoalOuter.Values.Value2.ToString() : string.Empty),
                         new XAttribute("GoalValue", GoalOuter.Values?.GoalValue != null ? GoalOuter.Values.GoalValue : ""),
                         new XAttribute("GoalValueOperator", GoalOuter.Values?.Operator != null && GoalOuter.Values.Operator.ToString() != "none" ? GoalOuter.Values.Operator.ToString().Replace('_', ' ') : ""),
                         new XAttribute("DateToAchieve", GoalOuter.DateToAchieve != null ? GoalOuter.DateToAchieve : System.DateTime.MinValue),
                         new XAttribute("Status", GoalOuter.Inactive? "Completed" : "Active"),
                         new XAttribute("ActiveDate", GoalOuter.ActiveDate != null ? GoalOuter.ActiveDate : System.DateTime.MinValue),
                         new XAttribute("AchievedDate", GoalOuter.AchievedDate != null ? GoalOuter.AchievedDate : System.DateTime.MinValue),
                         new XAttribute("IsAchieved", GoalOuter.Achieved),
                         new XAttribute("Author", GoalOuter.Author));

                    //Add Observation
                    if (GoalOuter.Observation != null)
                    {
                        var goalObsElement = CreateGoal_ObservationItemElement(GoalOuter.Observation);
                        if (goalObsElement != null)
                        {
                            goalElement.Add(goalObsElement);
                        }
                    }
                    // Only author values 1 and 3 attach authors. In those cases every care team
                    // member of the plan is added, not a single matching person.
                    if (GoalOuter.Author == 1 || GoalOuter.Author == 3)
                    {
                        if (carePlanDto.CareTeamMembers != null)
                        {
                            foreach (var author in carePlanDto.CareTeamMembers)
                            {
                                var goalAuthorElement = CreateGoal_AuthorElement(author);
                                if (goalAuthorElement != null)
                                {
                                    goalElement.Add(goalAuthorElement);
                                }
                            }
                        }
                    }
                    //Add Related Health Concern
                    if (GoalOuter.RelatedHealthConcernGroupingUids != null)
                    {
                        // Adds one RelatedHealthConcern child per grouping Uid, in list order,
                        // with duplicates kept.
                        foreach (var relatedHealthConcernUid in GoalOuter.RelatedHealthConcernGroupingUids)
                        {
                            goalElement.Add(new XElement("RelatedHealthConcern",
                                new XAttribute("Uid", relatedHealthConcernUid)));
                        }
                    }

                    // The goal is appended only after all its children are added, so children keep
                    // the order observation, authors, then health concerns.
                    carePlanGoalsElement.Add(goalElement);
                }
            }

            return carePlanGoalsElement;
        }

        public XElement CreateGoal_ObservationItemElement(SearchResultObservationDto obsDto)
        {
            // A null name or unit becomes an empty string, while the Uid and blood pressure flag
            // are written as they are.
            return new XElement("ListObservationItem",
                         new XAttribute("Name", obsDto.Name != null ? obsDto.Name : ""),
                         new XAttribute("oiUid", obsDto.ObservationItemUid),
                         new XAttribute("IsBloodPressure", obsDto.IsBloodpressure),
                         new XAttribute("units", obsDto.UnitOfMeasure != null ? obsDto.UnitOfMeasure : ""));
        }

        public XElement CreateGoal_AuthorElement(CareTeamMemberDto author)
        {
            // Null first and last names become empty strings, and the person Uid is written under
            // a lowercase "uid" attribute.
            return new XElement("ViewAuthor",
                         new XAttribute("LastName", author.LastName != null ? author.LastName : ""),
                         new XAttribute("FirstName", author.FirstName != null ? author.FirstName : ""),
                         new XAttribute("uid", author.PersonUid));
        }
    }
}
