/*
 * Builds a HealthConcerns XML element with one PatientCP_CarePlan child per care plan, each
 * listing the plan's health concerns that are not marked deleted. Plan selection mirrors the goals
 * section: the single configured plan, or every listed plan when CarePlanUid is empty. Here each
 * loaded CarePlanDto is passed straight into CreateHealthConcernElement, so no plan state is
 * shared between calls. Each concern gets child elements for related diagnoses, patient history
 * answers and observation items, and a diagnosis gets its ICD-10 and ICD-9 codes through the
 * shared CcdHintCode helper.
 */
using System;
using System.Xml.Linq;
using cyviRix.FrameworkBO.Interfaces.CarePlan;
using Neo.Core;
using cyviRix.FrameworkBO.CarePlan;
using AppService.Core.Models.CarePlan;

namespace PQRSUtil.Cat1.Hint.Ccd
{
    public class CcdHintUSCDIHealthConcernsSectionGenerator : IHintSectionGenerator
    {
        /// <summary>
        /// As in the goals section, the service is created fresh in each Generate call.
        /// </summary>
        private ICarePlanService pcpData;
        /// <summary>
        /// One helper instance serves every diagnosis this generator writes.
        /// </summary>
        private readonly CcdHintCode ccdHintCode = new CcdHintCode();

        public XElement Generate(IHintConfiguration hintConfiguration)
        {
            XElement eHealthConcerns = new XElement(XName.Get("HealthConcerns"));
            pcpData = new CarePlanService();

            // Guid.Empty is the sign to walk all plans rather than one.
            if (hintConfiguration.CarePlanUid != Guid.Empty)
            {
                var carePlanDto = this.pcpData.GetCarePlan(hintConfiguration.ObjectContext,
                                    hintConfiguration.PatientUid,
                                    hintConfiguration.CarePlanUid);
                XElement eHealthConcern = this.CreateHealthConcernElement(hintConfiguration.PatientUid,
                                    hintConfiguration.CarePlanUid, carePlanDto);

                if (eHealthConcern != null)
                {
                    eHealthConcerns.Add(eHealthConcern);
                }
            }
            else
            {
                // A null list result is walked as an empty list, so the HealthConcerns element is
                // returned with no children.
                var carePlans = this.pcpData.GetCarePlanList(hintConfiguration.ObjectContext,
                                    hintConfiguration.PatientUid,
                                    null)?.CarePlans ?? new();

                // As in the goals section, a null plan list is walked as an empty one.
                foreach (var carePlan in carePlans)
                {
                    // Each listed plan is reloaded by uid to get its health concerns.
                    var carePlanDto = this.pcpData.GetCarePlan(hintConfiguration.ObjectContext,
                                        hintConfiguration.PatientUid,
                                        carePlan.PatientCarePlanUid);
                    XElement eHealthConcern = this.CreateHealthConcernElement(hintConfiguration.PatientUid,
                                        carePlan.PatientCarePlanUid, carePlanDto);
                    if (eHealthConcern != null)
                    {
                        eHealthConcerns.Add(eHealthConcern);
                    }
                }
            }

            return eHealthConcerns;
        }

        /// <summary>
        /// Always returns a PatientCP_CarePlan element, even when every concern is deleted or none
        /// exist; personUid plays no part in what is built.
        /// </summary>
        public XElement CreateHealthConcernElement(Guid personUid, Guid carePlanUid, CarePlanDto cp)
        {
            XElement eCarePlan = new XElement(XName.Get("PatientCP_CarePlan"),
                                    new XAttribute(XName.Get("Uid"), carePlanUid));
            foreach (var healthconcern in cp.HealthConcerns)
            {
                // Deleted concerns are skipped; inactive ones are kept and marked Completed.
                if (!healthconcern.IsDelete)
                {
                    // Concern and Date get no "" or MinValue fallback, unlike the optional fields
                    // in the child elements.
                    XElement eHealthConcern = new XElement(XName.Get("PatientCP_HealthConcernHistory"),
                               new XAttribute(XName.Get("Uid"), healthconcern.PatientHealthConcernsHistoryUid),
                               new XAttribute(XName.Get("Concern"), healthconcern.Concern),
                               new XAttribute(XName.Get("Status"), healthconcern.Inactive ? "Completed" : "Active"),
                               new XAttribute(XName.Get("Date"), healthconcern.ActiveDate));

                    // Diagnosis
                    foreach (var rpphc in healthconcern.RelatedPatientProblemDiagnoses)
                    {
                        // The three related collections are walked without null checks, so the DTO
                        // must supply them, even if empty; children appear as diagnoses, then
                        // history, then observation items.
                        XElement eRPPDHC = CreateHealthConcern_DiagnosisElement(rpphc);
                        if (eRPPDHC != null)
                        {
                            eHealthConcern.Add(eRPPDHC);
                        }
                    }

                    //  History Information 
                    foreach (var rph in healthconcern.RelatedPatientHistory)
                    {
                        XElement eRPHHC = this.CreateHealthConcern_PatientHistoryElement(rph);
                        if (eRPHHC != null)
                        {
                            eHealthConcern.Add(eRPHHC);
                        }
                    }

                    //  Observation Items 
                    foreach (var observationItem in healthconcern.PatientObservationItems)
                    {
                        XElement eObservationItem = this.CreateHealthConcern_ObservationItemElement(observationItem);
                        if (eObservationItem != null)
                        {
                            eHealthConcern.Add(eObservationItem);
                        }
                    }

                    /* add all instance to CarePlan */
                    eCarePlan.Add(eHealthConcern);
                }
            }

            return eCarePlan;
        }
        /// <summary>
        /// A missing active date becomes DateTime.MinValue and a missing name becomes "", so all
        /// three attributes are always present.
        /// </summary>
        public XElement CreateHealthConcern_DiagnosisElement(PatientProblemDiagnosisItemDto ppd)
        {
            XElement eRPPDHC =
                new XElement(XName.Get("RelPatientCP_HealthConcern_PatientProblemDiagnosis"),
                    new XAttribute(XName.Get("uid"), ppd.PatientProblemDiagnosisHistoryUid),
                    new XAttribute(XName.Get("name"), ppd.Name != null ? ppd.Name : ""),
                    new XAttribute(XName.Get("date"), ppd.ActiveDate.HasValue ? ppd.ActiveDate : DateTime.MinValue)
                );

            // The ICD-10 code is handed to the helper before the ICD-9 code, and that call order
            // is the order in which the helper works on the element.
            ccdHintCode.AddIcd10Code(eRPPDHC, ppd.Code10);
            ccdHintCode.AddIcd9Code(eRPPDHC, ppd.Code9);

            return eRPPDHC;
        }

        /// <summary>
        /// Null group names, questions or answers become "" so that each history row writes the
        /// same set of attributes.
        /// </summary>
        public XElement CreateHealthConcern_PatientHistoryElement(PatientHistoryItemDto phid)
        {
            XElement eRPHHC =
                new XElement(XName.Get("RelPatientCP_HealthConcern_PatientHistory"),
                    new XAttribute(XName.Get("uid"), phid.PatientHistoryId),
                new XAttribute(XName.Get("historygroupname"), phid.HistoryGroupName != null ? phid.HistoryGroupName : ""),
                new XAttribute(XName.Get("question"), phid.QuestionValue != null ? phid.QuestionValue : ""),
                new XAttribute(XName.Get("answer"), phid.AnswerValue != null ? phid.AnswerValue : ""),
                new XAttribute(XName.Get("date"), phid.ActiveDate.HasValue ? phid.ActiveDate : DateTime.MinValue)
                );

            return eRPHHC;
        }

        /// <summary>
        /// Both the observation order uid and the item uid are written, along with the associated
        /// value, the two metric values and the perform date, with "" or MinValue in place of
        /// nulls.
        /// </summary>
        public XElement CreateHealthConcern_ObservationItemElement(SearchResultPatientObservationDto ooDto)
        {
            return
                new XElement(XName.Get("RelPatientCP_HealthConcern_ObservationItem"),
                    new XAttribute(XName.Get("Name"), ooDto.Name != null ? ooDto.Name : ""),
                    new XAttribute(XName.Get("ooUid"), ooDto.ObservationOrderUid),
                    new XAttribute(XName.Get("oiUid"), ooDto.ObservationItemUid),
                    new XAttribute(XName.Get("Value"), ooDto.AssociatedValue != null ? ooDto.AssociatedValue : ""),
                    new XAttribute(XName.Get("Date"), ooDto.AssociatedPerformDate.HasValue ? ooDto.AssociatedPerformDate : DateTime.MinValue),
                    new XAttribute(XName.Get("MetricValue1"), ooDto.AssociatedValue1 != null ? ooDto.AssociatedValue1 : ""),
                    new XAttribute(XName.Get("MetricValue2"), ooDto.AssociatedValue2 != null ? ooDto.AssociatedValue2 : ""),
                    new XAttribute(XName.Get("IsBloodPressure"), ooDto.IsBloodPressure),
                    new XAttribute(XName.Get("IsVitals"), ooDto.IsVitals),
                    new XAttribute(XName.Get("units"), ooDto.UnitOfMeasure != null ? ooDto.UnitOfMeasure : "")
                );
        }
    }
}
