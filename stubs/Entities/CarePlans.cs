// Stand-in for the host's care plans: the care plan tables (business objects), the care plan service
// (cyviRix.FrameworkBO.CarePlan) and the DTOs it returns (AppService.Core.Models.CarePlan), computed from
// the tables. Relations between care plan items are kept as comma-separated grouping uids.
using System;
using System.Collections.Generic;
using System.Linq;
using AppService.Core.Models.CarePlan;
using cyviRix.FrameworkBO.Interfaces.CarePlan;
using cyviRix.Prm.BusinessObject;
using Neo.Core;
using Neo.Database;

namespace cyviRix.Prm.BusinessObject
{
    /// <summary>A care plan of a patient, made from a CP_CarePlan template.</summary>
    public partial class PatientCP_CarePlan
    {
        public bool IsDelete { get => Get<bool>(); set => Set(value); }
    }

    /// <summary>A goal of a care plan. Author: 1 care team, 2 patient, 3 both.</summary>
    public partial class PatientCP_GoalHistory : EntityObject
    {
        public Guid PatientCP_GoalHistoryUid { get => Get<Guid>(); set => Set(value); }
        public Guid PatientCP_CarePlanUid { get => Get<Guid>(); set => Set(value); }
        public Guid GroupingUid { get => Get<Guid>(); set => Set(value); }
        public string Name { get => Get<string>(); set => Set(value); }
        public decimal? Value1 { get => Get<decimal?>(); set => Set(value); }
        public decimal? Value2 { get => Get<decimal?>(); set => Set(value); }
        public string GoalValue { get => Get<string>(); set => Set(value); }
        public GoalValueOperator? Operator { get => Get<GoalValueOperator?>(); set => Set(value); }
        public DateTime? DateToAchieve { get => Get<DateTime?>(); set => Set(value); }
        public DateTime? ActiveDate { get => Get<DateTime?>(); set => Set(value); }
        public DateTime? AchievedDate { get => Get<DateTime?>(); set => Set(value); }
        public bool Achieved { get => Get<bool>(); set => Set(value); }
        public bool Inactive { get => Get<bool>(); set => Set(value); }
        public bool IsDelete { get => Get<bool>(); set => Set(value); }
        public int Author { get => Get<int>(); set => Set(value); }
        public Guid? ObservationItemUid { get => Get<Guid?>(); set => Set(value); }
        public int PatientPriority { get => Get<int>(); set => Set(value); }
        public int ProviderPriority { get => Get<int>(); set => Set(value); }
        public string RelatedHealthConcernUids { get => Get<string>(); set => Set(value); }
    }

    public partial class PatientCP_GoalHistoryFactory : EntityFactory<PatientCP_GoalHistory> { public PatientCP_GoalHistoryFactory(ObjectContext context) : base(context) { } }

    public partial class PatientCP_GoalReview : EntityObject
    {
        public Guid PatientCP_GoalReviewUid { get => Get<Guid>(); set => Set(value); }
        public Guid GoalGroupingUid { get => Get<Guid>(); set => Set(value); }
        public bool Achieved { get => Get<bool>(); set => Set(value); }
        public string Comments { get => Get<string>(); set => Set(value); }
        public DateTime CreatedDateTime { get => Get<DateTime>(); set => Set(value); }
    }

    /// <summary>A health concern of a care plan with the problems, history answers and observation items it rests on.</summary>
    public partial class PatientCP_HealthConcernHistory : EntityObject
    {
        public Guid PatientCP_CarePlanUid { get => Get<Guid>(); set => Set(value); }
        public Guid GroupingUid { get => Get<Guid>(); set => Set(value); }
        public bool Inactive { get => Get<bool>(); set => Set(value); }
        public bool IsDelete { get => Get<bool>(); set => Set(value); }
        public string RelatedProblemUids { get => Get<string>(); set => Set(value); }
        public string RelatedHistoryDetailUids { get => Get<string>(); set => Set(value); }
        public string RelatedObservationItemUids { get => Get<string>(); set => Set(value); }
    }

    public partial class PatientCP_InterventionHistory : EntityObject
    {
        public Guid PatientCP_InterventionHistoryUid { get => Get<Guid>(); set => Set(value); }
        public Guid PatientCP_CarePlanUid { get => Get<Guid>(); set => Set(value); }
        public string Description { get => Get<string>(); set => Set(value); }
        public DateTime? ActiveDate { get => Get<DateTime?>(); set => Set(value); }
        public DateTime? CompletedDate { get => Get<DateTime?>(); set => Set(value); }
        public bool Inactive { get => Get<bool>(); set => Set(value); }
        public bool IsDelete { get => Get<bool>(); set => Set(value); }
        public string RelatedGoalUids { get => Get<string>(); set => Set(value); }
    }

    [PrimaryKey("HistoryGroupUid")]
    public partial class ListHistoryGroup : EntityObject
    {
        public Guid HistoryGroupUid { get => Get<Guid>(); set => Set(value); }
        public string Name { get => Get<string>(); set => Set(value); }
    }

    public partial class ObservationItem : EntityObject
    {
        public string UnitOfMeasure { get => Get<string>(); set => Set(value); }
        public bool IsBloodPressure { get => Get<bool>(); set => Set(value); }
        public bool IsVitals { get => Get<bool>(); set => Set(value); }
    }

    public partial class ObservationValue
    {
        public string Notes { get => Get<string>(); set => Set(value); }
    }

    public enum GoalValueOperator { none, less_than, less_than_or_equal_to, equal_to, greater_than_or_equal_to, greater_than }
}

namespace cyviRix.FrameworkBO.Interfaces.CarePlan
{
    public interface ICarePlanService
    {
        CarePlanDto GetCarePlan(ObjectContext objectContext, Guid patientUid, Guid patientCarePlanUid, object options = null);
        CarePlanListDto GetCarePlanList(ObjectContext objectContext, Guid patientUid, object options = null);
        IEnumerable<PatientObservationValueDto> GetRecordedPatientObservationHistory(ObjectContext objectContext, Guid patientUid, Guid observationItemUid, object options);
    }
}

namespace cyviRix.FrameworkBO.CarePlan
{
    public class CarePlanService : ICarePlanService
    {
        /// <summary>The patient's care plans that are not deleted.</summary>
        public CarePlanListDto GetCarePlanList(ObjectContext objectContext, Guid patientUid, object options = null) => new CarePlanListDto
        {
            CarePlans = new PatientCP_CarePlanFactory(objectContext).Find("PatientUid = {0}", patientUid).Where(p => !p.IsDelete)
                .Select(p => new CarePlanListItemDto { PatientCarePlanUid = p.PatientCP_CarePlanUid }).ToList()
        };

        /// <summary>One care plan of the patient with its goals, concerns, interventions (deleted ones flagged) and the persons of its team; null when the patient has no such plan.</summary>
        public CarePlanDto GetCarePlan(ObjectContext objectContext, Guid patientUid, Guid patientCarePlanUid, object options = null)
        {
            var plan = new PatientCP_CarePlanFactory(objectContext).FindFirst("PatientCP_CarePlanUid = {0} AND PatientUid = {1}", patientCarePlanUid, patientUid);
            if (plan == null) return null;
            var ofPlan = Qualifier.Format("PatientCP_CarePlanUid = {0}", patientCarePlanUid);
            IEnumerable<T> Rows<T>() where T : EntityObject => objectContext.GetObjects<T>(new FetchSpecification(typeof(T)) { Qualifier = ofPlan });
            return new CarePlanDto
            {
                CareTeamMembers = Rows<PatientCP_CareTeam>().Where(m => m.PersonUid.HasValue)
                    .Select(m => new CareTeamMemberDto { PersonUid = m.PersonUid.Value, FirstName = m.Person?.FirstName, LastName = m.Person?.LastName }).ToList(),
                Goals = Rows<PatientCP_GoalHistory>().Select(g => Goal(objectContext, g)).ToList(),
                HealthConcerns = Rows<PatientCP_HealthConcernHistory>().Select(c => HealthConcern(objectContext, patientUid, c)).ToList(),
                Interventions = Rows<PatientCP_InterventionHistory>().Select(i => new InterventionDto
                {
                    PatientInterventionHistoryUid = i.PatientCP_InterventionHistoryUid,
                    Description = i.Description,
                    ActiveDate = i.ActiveDate,
                    CompletedDate = i.CompletedDate,
                    Inactive = i.Inactive,
                    IsDelete = i.IsDelete,
                    RelatedGoalGroupingUids = DataStore.Uids(i.RelatedGoalUids)
                }).ToList()
            };
        }

        /// <summary>The patient's recorded values of one observation item, oldest first; text members are null when the record has none.</summary>
        public IEnumerable<PatientObservationValueDto> GetRecordedPatientObservationHistory(ObjectContext objectContext, Guid patientUid, Guid observationItemUid, object options) =>
            Values(objectContext, patientUid, observationItemUid).Select(v => new PatientObservationValueDto
            {
                ObservationItemUid = v.ObservationItemUid.GetValueOrDefault(),
                ObservationOrderUid = v.ObservationOrderUid.GetValueOrDefault(),
                Name = v.Name ?? v.ObservationItem?.Name,
                PerformDate = v.ObservationOrder.PerformDateTime,
                Value = v.ObservationValue,
                Value1 = v.MetricValue1Null?.ToString(),
                Value2 = v.MetricValue2Null?.ToString(),
                UnitOfMeasure = v.ObservationItem?.UnitOfMeasure,
                IsBloodPressure = v.ObservationItem?.IsBloodPressure ?? false
            }).ToList();

        private static List<ObservationValue> Values(ObjectContext objectContext, Guid patientUid, Guid observationItemUid) =>
            objectContext.GetObjects<ObservationValue>(new FetchSpecification(typeof(ObservationValue)) { Qualifier = Qualifier.Format("ObservationItemUid = {0} AND ObservationOrder.PatientUid = {1}", observationItemUid, patientUid) })
                .OrderBy(v => v.ObservationOrder.PerformDateTime).ToList();

        private static GoalDto Goal(ObjectContext objectContext, PatientCP_GoalHistory g)
        {
            var item = g.ObservationItemUid.HasValue ? objectContext.GetObjectFromTable<ObservationItem>(g.ObservationItemUid.Value) : null;
            var grouping = Grouping(g.GroupingUid, g.PatientCP_GoalHistoryUid);
            return new GoalDto
            {
                PatientGoalHistoryUid = g.PatientCP_GoalHistoryUid,
                GroupingUid = grouping,
                Name = g.Name,
                Values = new GoalValuesDto { Value1 = g.Value1, Value2 = g.Value2, GoalValue = g.GoalValue, Operator = g.Operator },
                DateToAchieve = g.DateToAchieve,
                ActiveDate = g.ActiveDate,
                AchievedDate = g.AchievedDate,
                Achieved = g.Achieved,
                Inactive = g.Inactive,
                IsDelete = g.IsDelete,
                Author = g.Author,
                Observation = item == null ? null : new SearchResultObservationDto
                {
                    ObservationItemUid = item.ObservationItemUid,
                    Name = item.Name,
                    UnitOfMeasure = item.UnitOfMeasure,
                    IsBloodpressure = item.IsBloodPressure,
                    SnomedConceptId = item.SnomedConceptID,
                    LonicCode = item.LOINC?.Name
                },
                RelatedHealthConcernGroupingUids = DataStore.Uids(g.RelatedHealthConcernUids),
                Reviews = new EntityFactory<PatientCP_GoalReview>(objectContext).Find("GoalGroupingUid = {0}", grouping)
                    .Select(r => new GoalReviewDto { ReviewUid = r.PatientCP_GoalReviewUid, GoalGroupingUid = r.GoalGroupingUid, Achieved = r.Achieved, Comments = r.Comments, CreatedDateTime = r.CreatedDateTime }).ToList()
            };
        }

        private static HealthConcernDto HealthConcern(ObjectContext objectContext, Guid patientUid, PatientCP_HealthConcernHistory c) => new HealthConcernDto
        {
            PatientHealthConcernsHistoryUid = c.PatientCP_HealthConcernHistoryUid,
            Concern = c.Concern,
            ActiveDate = c.ActiveDate,
            Inactive = c.Inactive,
            IsDelete = c.IsDelete,
            RelatedPatientProblemDiagnoses = DataStore.Uids(c.RelatedProblemUids).Select(u => objectContext.GetObjectFromTable<PatientProblemDiagnosisHistory>(u)).Where(p => p != null)
                .Select(p => new PatientProblemDiagnosisItemDto { PatientProblemDiagnosisHistoryUid = p.PatientProblemDiagnosisHistoryUid, Name = p.Name, ActiveDate = p.ActiveDate, Code9 = p.Code9, Code10 = p.Code10 }).ToList(),
            RelatedPatientHistory = DataStore.Uids(c.RelatedHistoryDetailUids).Select(u => objectContext.GetObjectFromTable<PatientHistoryDetail>(u)).Where(d => d != null)
                .Select(d => new PatientHistoryItemDto
                {
                    PatientHistoryId = d.PatientHistoryUid,
                    HistoryGroupName = objectContext.GetObjectFromTable<ListHistoryGroup>(d.PatientHistory?.HistoryGroupUid)?.Name,
                    QuestionValue = d.QuestionName,
                    AnswerValue = d.AnswerName,
                    ActiveDate = d.PatientHistory?.ActiveDate
                }).ToList(),
            PatientObservationItems = DataStore.Uids(c.RelatedObservationItemUids).Select(u => objectContext.GetObjectFromTable<ObservationItem>(u)).Where(i => i != null).Select(i =>
            {
                var latest = Values(objectContext, patientUid, i.ObservationItemUid).LastOrDefault();
                return new SearchResultPatientObservationDto
                {
                    ObservationItemUid = i.ObservationItemUid,
                    ObservationOrderUid = latest?.ObservationOrderUid ?? Guid.Empty,
                    Name = i.Name,
                    AssociatedValue = latest?.ObservationValue,
                    AssociatedPerformDate = latest?.ObservationOrder.PerformDateTime,
                    AssociatedValue1 = latest?.MetricValue1Null?.ToString(),
                    AssociatedValue2 = latest?.MetricValue2Null?.ToString(),
                    IsBloodPressure = i.IsBloodPressure,
                    IsVitals = i.IsVitals,
                    UnitOfMeasure = i.UnitOfMeasure
                };
            }).ToList()
        };

        private static Guid Grouping(Guid groupingUid, Guid rowUid) => groupingUid == Guid.Empty ? rowUid : groupingUid;
    }
}

namespace AppService.Core.Models.CarePlan
{
    public class CarePlanListDto
    {
        public List<CarePlanListItemDto> CarePlans { get; set; }
    }

    public class CarePlanListItemDto
    {
        public Guid PatientCarePlanUid { get; set; }
    }

    public class CarePlanDto
    {
        public List<GoalDto> Goals { get; set; }
        public List<HealthConcernDto> HealthConcerns { get; set; }
        public List<InterventionDto> Interventions { get; set; }
        public List<CareTeamMemberDto> CareTeamMembers { get; set; }
    }

    public class CareTeamMemberDto
    {
        public Guid PersonUid { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
    }

    public class GoalDto
    {
        public Guid PatientGoalHistoryUid { get; set; }
        public Guid GroupingUid { get; set; }
        public string Name { get; set; }
        public GoalValuesDto Values { get; set; }
        public DateTime? DateToAchieve { get; set; }
        public DateTime? ActiveDate { get; set; }
        public DateTime? AchievedDate { get; set; }
        public bool Achieved { get; set; }
        public bool Inactive { get; set; }
        public bool IsDelete { get; set; }
        public int Author { get; set; }
        public SearchResultObservationDto Observation { get; set; }
        public List<Guid> RelatedHealthConcernGroupingUids { get; set; }
        public List<GoalReviewDto> Reviews { get; set; }
    }

    public class GoalValuesDto
    {
        public decimal? Value1 { get; set; }
        public decimal? Value2 { get; set; }
        public string GoalValue { get; set; }
        public GoalValueOperator? Operator { get; set; }
    }

    public class GoalReviewDto
    {
        public Guid ReviewUid { get; set; }
        public Guid GoalGroupingUid { get; set; }
        public bool Achieved { get; set; }
        public string Comments { get; set; }
        public DateTime CreatedDateTime { get; set; }
    }

    public class SearchResultObservationDto
    {
        public Guid ObservationItemUid { get; set; }
        public string Name { get; set; }
        public string UnitOfMeasure { get; set; }
        public bool IsBloodpressure { get; set; }
        public string SnomedConceptId { get; set; }
        public string LonicCode { get; set; }
    }

    public class HealthConcernDto
    {
        public Guid PatientHealthConcernsHistoryUid { get; set; }
        public string Concern { get; set; }
        public DateTime? ActiveDate { get; set; }
        public bool Inactive { get; set; }
        public bool IsDelete { get; set; }
        public List<PatientProblemDiagnosisItemDto> RelatedPatientProblemDiagnoses { get; set; }
        public List<PatientHistoryItemDto> RelatedPatientHistory { get; set; }
        public List<SearchResultPatientObservationDto> PatientObservationItems { get; set; }
    }

    public class PatientProblemDiagnosisItemDto
    {
        public Guid PatientProblemDiagnosisHistoryUid { get; set; }
        public string Name { get; set; }
        public DateTime? ActiveDate { get; set; }
        public string Code9 { get; set; }
        public string Code10 { get; set; }
    }

    public class PatientHistoryItemDto
    {
        public Guid PatientHistoryId { get; set; }
        public string HistoryGroupName { get; set; }
        public string QuestionValue { get; set; }
        public string AnswerValue { get; set; }
        public DateTime? ActiveDate { get; set; }
    }

    public class SearchResultPatientObservationDto
    {
        public Guid ObservationItemUid { get; set; }
        public Guid ObservationOrderUid { get; set; }
        public string Name { get; set; }
        public string AssociatedValue { get; set; }
        public DateTime? AssociatedPerformDate { get; set; }
        public string AssociatedValue1 { get; set; }
        public string AssociatedValue2 { get; set; }
        public bool IsBloodPressure { get; set; }
        public bool IsVitals { get; set; }
        public string UnitOfMeasure { get; set; }
    }

    public class PatientObservationValueDto
    {
        public Guid ObservationItemUid { get; set; }
        public Guid ObservationOrderUid { get; set; }
        public string Name { get; set; }
        public DateTime? PerformDate { get; set; }
        public string Value { get; set; }
        public string Value1 { get; set; }
        public string Value2 { get; set; }
        public string UnitOfMeasure { get; set; }
        public bool IsBloodPressure { get; set; }
    }

    public class InterventionDto
    {
        public Guid PatientInterventionHistoryUid { get; set; }
        public string Description { get; set; }
        public DateTime? ActiveDate { get; set; }
        public DateTime? CompletedDate { get; set; }
        public bool Inactive { get; set; }
        public bool IsDelete { get; set; }
        public List<Guid> RelatedGoalGroupingUids { get; set; }
    }
}
