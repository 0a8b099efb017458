/*
 * Builds a "HealthConcerns" XML element from a patient's care plans: either the one plan whose uid
 * the configuration carries, or every plan returned by the patient's care plan list. Each plan
 * becomes a PatientCP_CarePlan element holding one PatientCP_HealthConcernHistory child per
 * non-deleted health concern. Each concern nests its related diagnoses, patient-history answers
 * and observation items, built by the three CreateHealthConcern_ methods. Diagnosis elements also
 * receive ICD-10 and ICD-9 code content through the shared CcdHintCode helper. Null text fields
 * are written as empty attributes, and missing dates are written as DateTime.MinValue.
 */
using AppService.Core.Models.CarePlan;
using cyviRix.FrameworkBO.CarePlan;
using cyviRix.FrameworkBO.Interfaces.CarePlan;
using System;
using System.Xml.Linq;

namespace PQRSUtil.Cat1.Hint.Ccd
{
    public class CcdHintHealthConcernsSectionGenerator : IHintSectionGenerator
    {
        /// <summary>
        /// One helper instance is reused for every diagnosis element this generator builds, across
        /// plans and concerns.
        /// </summary>
        private readonly CcdHintCode ccdHintCode = new CcdHintCode();

        /// <summary>
        /// Replaced with a new CarePlanService on every Generate call; the Create methods do not
        /// read it.
        /// </summary>
        private ICarePlanService pcpData;

        /// <summary>
        /// Output depends only on the configuration: a set CarePlanUid restricts the section to
        /// that plan; otherwise one element is added for each listed plan, in list order.
        /// </summary>
        public XElement Generate(IHintConfiguration hintConfiguration)
        {
            XElement secElem = new XElement("HealthConcerns");
            pcpData = new CarePlanService();

            if (hintConfiguration.CarePlanUid != Guid.Empty)
            {
                // The plan is fetched in full by uid, since CreateHealthConcernElement reads its
                // HealthConcerns collection.
                var cp = pcpData.GetCarePlan(hintConfiguration.ObjectContext, hintConfiguration.PatientUid, hintConfiguration.CarePlanUid);
                XElement carePlanElement = CreateHealthConcernElement(hintConfiguration.PatientUid, hintConfiguration.CarePlanUid, cp);
                if (carePlanElement != null)
                {
                    secElem.Add(carePlanElement);
                }
            }
            else
            {
                // A null list or a list with null CarePlans yields an empty section.
                var carePlanList = pcpData.GetCarePlanList(hintConfiguration.ObjectContext, hintConfiguration.PatientUid, null)?.CarePlans ?? new();
                // Each list item supplies only the plan uid, so every plan costs a separate
                // GetCarePlan call before its element is built.
                foreach (CarePlanListItemDto carePlanList_Item in carePlanList)
                {
                    var cp = pcpData.GetCarePlan(hintConfiguration.ObjectContext, hintConfiguration.PatientUid, carePlanList_Item.PatientCarePlanUid);
                    XElement carePlanElement = CreateHealthConcernElement(hintConfiguration.PatientUid, carePlanList_Item.PatientCarePlanUid, cp);
                    if (carePlanElement != null)
                    {
                        secElem.Add(carePlanElement);
                    }
                }
            }

            return secElem;
        }

        /// <summary>
        /// Always returns an element carrying the plan uid, even when every concern is deleted; in
        /// that case the element has no children.
        /// </summary>
        public XElement CreateHealthConcernElement(Guid personUid, Guid carePlanUid, CarePlanDto cp)
        {

            XElement carePlanElement = new XElement("PatientCP_CarePlan",
                                            new XAttribute("Uid", carePlanUid));

            foreach (var healthConcern in cp.HealthConcerns)
            {
                // A deleted concern is dropped together with all of its related diagnoses, history
                // and observations.
                if (!healthConcern.IsDelete)
                {
                    // Inactive concerns are reported as "Completed" and all others as "Active";
                    // for example, Inactive = true gives Status="Completed".
                    XElement relHealthConcernElement = new XElement("PatientCP_HealthConcernHistory",
                        new XAttribute("Uid", healthConcern.PatientHealthConcernsHistoryUid),
                        new XAttribute("Concern", healthConcern.Concern),
                        new XAttribute("Status", healthConcern.Inactive ? "Completed" : "Active"),
                        new XAttribute("Date", healthConcern.ActiveDate));

                    // Children are appended in a fixed order: diagnoses first, then
                    // patient-history items, then observation items.
                    foreach (var diagnosis in healthConcern.RelatedPatientProblemDiagnoses)
                    {
                        XElement diagnosisElem = CreateHealthConcern_DiagnosisElement(diagnosis);
                        if (diagnosisElem != null)
                        {
                            relHealthConcernElement.Add(diagnosisElem);
                        }
                    }

                    foreach (var phd in healthConcern.RelatedPatientHistory)
                    {
                        XElement phdElement = CreateHealthConcern_PatientHistoryElement(phd);
                        if (phdElement != null)
                        {
                            relHealthConcernElement.Add(phdElement);
                        }
                    }

                    foreach (var ooDto in healthConcern.PatientObservationItems)
                    {
                        XElement ooElement = CreateHealthConcern_ObservationItemElement(ooDto);
                        if (ooElement != null)
                        {
                            relHealthConcernElement.Add(ooElement);
                        }
                    }

                    carePlanElement.Add(relHealthConcernElement);
                }
            }
            return carePlanElement;
        }

        /// <summary>
        /// A null Name becomes "" and a missing ActiveDate becomes DateTime.MinValue, because an
        /// XAttribute cannot hold a null value.
        /// </summary>
        public XElement CreateHealthConcern_DiagnosisElement(PatientProblemDiagnosisItemDto ppd)
        {
            XElement diagnosisElement = new XElement("RelPatientCP_HealthConcern_PatientProblemDiagnosis",
                new XAttribute("uid", ppd.PatientProblemDiagnosisHistoryUid),
                new XAttribute("name", ppd.Name != null ? ppd.Name : ""),
                new XAttribute("date", ppd.ActiveDate.HasValue ? ppd.ActiveDate : DateTime.MinValue));

            // ICD-10 content is added before ICD-9, so it appears first under the diagnosis
            // element; what each call adds is decided inside CcdHintCode.
            ccdHintCode.AddIcd10Code(diagnosisElement, ppd.Code10, null);
            ccdHintCode.AddIcd9Code(diagnosisElement, ppd.Code9, null);

            return diagnosisElement;
        }

        /// <summary>
        /// Null group name, question or answer are written as "", and a missing ActiveDate is
        /// written as DateTime.MinValue.
        /// </summary>
        public XElement CreateHealthConcern_PatientHistoryElement(PatientHistoryItemDto phid)
        {
            return new XElement("RelPatientCP_HealthConcern_PatientHistory",
                  new XAttribute("uid", phid.PatientHistoryId),
                  new XAttribute("historygroupname", phid.HistoryGroupName != null ? phid.HistoryGroupName : ""),
                  new XAttribute("question", phid.QuestionValue != null ? phid.QuestionValue : ""),
                  new XAttribute("answer", phid.AnswerValue != null ? phid.AnswerValue : ""),
                  new XAttribute("date", phid.ActiveDate.HasValue ? phid.ActiveDate : DateTime.MinValue));
        }

        /// <summary>
        /// Carries both the observation order uid and the item uid; the two boolean flags are
        /// written as "true" or "false".
        /// </summary>
        public XElement CreateHealthConcern_ObservationItemElement(SearchResultPatientObservationDto ooDto)
        {
            return new XElement("RelPatientCP_HealthConcern_ObservationItem",
                              new XAttribute("Name", ooDto.Name != null ? ooDto.Name : ""),
                              new XAttribute("ooUid", ooDto.ObservationOrderUid),
                              new XAttribute("oiUid", ooDto.ObservationItemUid),
                              new XAttribute("Value", ooDto.AssociatedValue != null ? ooDto.AssociatedValue : ""),
                              new XAttribute("Date", ooDto.AssociatedPerformDate.HasValue ? ooDto.AssociatedPerformDate : DateTime.MinValue),
                              new XAttribute("MetricValue1", ooDto.AssociatedValue1 != null ? ooDto.AssociatedValue1 : ""),
                              new XAttribute("MetricValue2", ooDto.AssociatedValue2 != null ? ooDto.AssociatedValue2 : ""),
                              new XAttribute("IsBloodPressure", ooDto.IsBloodPressure),
                              new XAttribute("IsVitals", ooDto.IsVitals),
                              new XAttribute("units", ooDto.UnitOfMeasure != null ? ooDto.UnitOfMeasure : ""));
        }

    }
}
