/*
 * Builds the FunctionalStatus XML section of a hint from two data sources: patient histories in
 * the functional and cognitive assessment groups, and orders for one fixed observation. Generate
 * runs the history builder first and the observation builder second, so history detail elements
 * always come before observation order elements. Each answered history detail becomes an element
 * with its answer, question text and one SNOMED or LOINC code, added through the shared
 * CcdHintCode helper. When a detail's answer matches guidTextAnswer, social history details from a
 * fixed question list are nested inside it. Each observation order becomes an element with dates,
 * child value elements and a FinalScore that sums the per-value scores.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using cyviRix.Prm.BusinessObject;
using Neo.Core;
using Neo.Framework;

namespace PQRSUtil.Cat1.Hint.Ccd
{
	/// <summary>
	/// Stateless apart from the shared code helper, so one instance can serve repeated Generate
	/// calls; every query goes through the passed configuration.
	/// </summary>
	class CcdHintFunctionalStatusSectionGenerator : IHintSectionGenerator
	{
		/// <summary>
		/// One helper shared by every element builder below; it attaches SNOMED or LOINC code data
		/// to whichever element it is given.
		/// </summary>
		private readonly CcdHintCode ccdHintCode = new CcdHintCode();
		/// <summary>
		/// Always returns a FunctionalStatus element, which is empty when neither query finds
		/// records.
		/// </summary>
		public XElement Generate(IHintConfiguration hintConfiguration)
		{
			var eFunctionalStatuses = new XElement("FunctionalStatus");

			CreateFunctionalStatusesFromPatientHistoryDetails(hintConfiguration, eFunctionalStatuses);
			CreateAssessmentScaleFromObservationOrder(hintConfiguration, eFunctionalStatuses);

			return eFunctionalStatuses;
		}

		/// <summary>
		/// Walks histories in QuestionDisplayOrder and appends one element per answered detail
		/// directly under the section element.
		/// </summary>
		private void CreateFunctionalStatusesFromPatientHistoryDetails(IHintConfiguration hintConfiguration, XElement eFunctionalStatuses)
        {
            var ePatientHistories = GetPatientHistories(hintConfiguration)
                                    .Cast<PatientHistory>();

            foreach(var ph in ePatientHistories) 
            {
                var phdEntityList = GetPatientHistoryDetailsForPatientHistory(hintConfiguration, ph);
                if(phdEntityList.Count > 0)        // Don't add if there is no records
                {
                    // Select is deferred, so each detail element, including any nested social
                    // history lookups, is built only as the foreach below enumerates it.
                    var eElements = phdEntityList
                                    .Cast<PatientHistoryDetail>()
                                    .Select(phd => CreatePatientHistoryDetailElement(hintConfiguration, phd));
                    
                    foreach(var eElement in eElements)
                    {
                        eFunctionalStatuses.Add(eElement);
                    }
                }
            }
        }

        /// <summary>
        /// Every matching order yields an element, even one with no observation values; its
        /// FinalScore is then 0.
        /// </summary>
        private void CreateAssessmentScaleFromObservationOrder(IHintConfiguration hintConfiguration, XElement eFunctionalStatuses)
        {
            var eObservationOrders = GetObservationOrders(hintConfiguration)
                                     .Cast<ObservationOrder>();
            var eElements = eObservationOrders.Select(oo => CreateObservationOrderElement(hintConfiguration, oo));
            
            foreach (var eElement in eElements)
            {
                eFunctionalStatuses.Add(eElement);
            }
        }

        /// <summary>
        /// Matches either group in one Find call, then sorts the list in place ascending so output
        /// follows question display order.
        /// </summary>
        private IEntityObjectList<PatientHistory> GetPatientHistories(IHintConfiguration hintConfiguration)
        {
            var answerObjectList = hintConfiguration.PatientHistory.Find("HistoryGroupUid={0} OR HistoryGroupUid={1}", SystemGuid.HistoryGroupFunctionalAssessment,
                                                        SystemGuid.HistoryGroupCognitiveAssessment);
            answerObjectList.Sort(new PropertyComparer("QuestionDisplayOrder", SortDirection.Ascending));

            return answerObjectList;
        }

        /// <summary>
        /// Orders are restricted to one fixed observation GUID and sorted oldest PerformDate first.
        /// </summary>
        private IEntityObjectList<ObservationOrder> GetObservationOrders(IHintConfiguration hintConfiguration)
        {
            var answerObjectList = hintConfiguration.ObservationOrder.Find("ObservationUid={0}", "BCD748DE-2DA8-453F-B154-325CBC671957");
            answerObjectList.Sort(new PropertyComparer("PerformDate", SortDirection.Ascending));

            return answerObjectList;
        }

        /// <summary>
        /// Details with a null AnswerUid are excluded by the qualifier, so unanswered questions
        /// never produce elements.
        /// </summary>
        private IEntityObjectList<PatientHistoryDetail> GetPatientHistoryDetailsForPatientHistory(IHintConfiguration hintConfiguration, PatientHistory ph)
        {
            var fs = new FetchSpecification(typeof(PatientHistoryDetail));
            fs.Qualifier = Qualifier.Format("PatientHistoryUid={0} AND AnswerUid != null", ph.PatientHistoryUid);

            return (IEntityObjectList<PatientHistoryDetail>)hintConfiguration.ObjectContext.GetObjects(fs, false, GetObjectsRules.All, -1);
        }

        /// <summary>
        /// Only values for the two fixed observation item GUIDs are fetched, so the FinalScore
        /// counts at most those items per order.
        /// </summary>
        private IEntityObjectList<ObservationValue> GetObservationValuesForObservationOrder(IHintConfiguration hintConfiguration, ObservationOrder oo)
        {
            var fs = new FetchSpecification(typeof(ObservationValue));
            fs.Qualifier = Qualifier.Format("ObservationOrderUid={0} AND (ObservationItemUid={1} OR ObservationItemUid={2})",
                                            oo.ObservationOrderUid,
                                            "75A4AA84-3648-42F4-BFAE-98B0A0DD02C3",
                                            "3EA467FE-2AAA-486C-A716-E330E6D03E00");

            return (IEntityObjectList<ObservationValue>)hintConfiguration.ObjectContext.GetObjects(fs, false, GetObjectsRules.All, -1);
        }

        private XElement CreatePatientHistoryDetailElement(IHintConfiguration hintConfiguration, PatientHistoryDetail phd)
        {
            // Compared with AnswerUid below to decide whether social history details are nested
            // into this element.
            var guidTextAnswer = new Guid("27C7754F-C90D-44A4-9126-3695E191CDF5");

            // The element name comes from the entity's table mapping, not a fixed string.
            var ePatientHistoryDetail = new XElement(phd.EntityMap.TableName);
            ePatientHistoryDetail.SetAttributeValue("Uid", phd.PatientHistoryDetailUid);
            ePatientHistoryDetail.SetAttributeValue("Name", phd.AnswerName);
            // Checks for a null list, an empty list and a missing LOINC on the first entry; only
            // entry 0 is ever used for the answer code.
            if(phd.Answer.RelQuestionAnswerSnomedAnswer != null && phd.Answer.RelQuestionAnswerSnomedAnswer.Count > 0 
                && phd.Answer.RelQuestionAnswerSnomedAnswer[0].LOINC != null)
            {
                ePatientHistoryDetail.SetAttributeValue("AnswerCode", phd.Answer.RelQuestionAnswerSnomedAnswer[0].LOINC.Name);
                ePatientHistoryDetail.SetAttributeValue("AnswerCodeSystem", "2.16.840.1.113883.6.1");
                ePatientHistoryDetail.SetAttributeValue("AnswerCodeSystemName", "LOINC");
            }
            
            // SetAttributeValue omits the attribute when the value is null, so a missing question
            // name leaves no OriginalText.
            ePatientHistoryDetail.SetAttributeValue("OriginalText", phd.Question.Name);

            // SNOMED takes precedence; the LOINC branch below runs only when no SNOMED concept
            // exists, so at most one question code is added.
            if(phd.Question.SnomedConceptID != null)
            {
                ccdHintCode.AddSnomedCode(ePatientHistoryDetail, phd.Question.SnomedConceptID, phd.Question.Name);
            }

            if(phd.Question.LOINC != null && phd.Question.SnomedConceptID == null)
            {
                ccdHintCode.AddLoincCode(ePatientHistoryDetail, phd.Question.LOINC.Name, phd.Question.Name);
            }
            
            // The nested lookup is not filtered by this detail's history: every social history
            // group record in the configuration is queried, and all its answered details are
            // appended as children.
            if (phd.AnswerUid == guidTextAnswer)
            {
                var ephEntityList = GetEntryRelationshipPatientHistories(hintConfiguration);

                foreach (var eph in ephEntityList)
                {
                    var erphdEntityList = GetEntryRelationshipPatientHistoryDetailsForPatientHistory(hintConfiguration, eph);
                    if (erphdEntityList.Count > 0)
                    {   
                        var eleResultList = erphdEntityList
                                        .Cast<PatientHistoryDetail>()
                                        .Select(erphd => CreateEntryRelationshipPatientHistoryDetailElement(hintConfiguration, erphd));

                        foreach (var eRes in eleResultList)
                        {
                            ePatientHistoryDetail.Add(eRes);
                        }
                    }
                }
            }

            return ePatientHistoryDetail;
        }

        /// <summary>
        /// Builds the order element, then folds its value children into a score total that is
        /// written as FinalScore.
        /// </summary>
        private XElement CreateObservationOrderElement(IHintConfiguration hintConfiguration, ObservationOrder oo)
        {
            var eObservationOrder = new XElement(oo.EntityMap.TableName);
            int finalScore = 0;

            eObservationOrder.SetAttributeValue("Uid", oo.ObservationOrderUid);
            eObservationOrder.SetAttributeValue("Name", oo.Observation.Name);
            eObservationOrder.SetAttributeValue("OriginalText", oo.Observation.Name);
            // Null dates leave their attribute off, because SetAttributeValue with null adds
            // nothing.
            eObservationOrder.SetAttributeValue("OrderDate", oo.OrderDate);
            eObservationOrder.SetAttributeValue("OrderDateTime", oo.OrderDateTime);
            eObservationOrder.SetAttributeValue("ResultDate", oo.ResultDate);
            eObservationOrder.SetAttributeValue("ResultDateTime", oo.ResultDateTime);
            
            // Unlike the other builders, orders only ever get a LOINC code, never SNOMED.
            if (oo.Observation.LOINC != null)
            {
                ccdHintCode.AddLoincCode(eObservationOrder, oo.Observation.LOINC.Name, oo.Observation.Name);
            }

            // Each projected item is a pair of value element and score; enumeration happens in the
            // foreach.
            var eovElements = GetObservationValuesForObservationOrder(hintConfiguration, oo)
                .Cast<ObservationValue>()
                .Select(ov => CreateObservationValueElement(hintConfiguration, ov));

            foreach(var eov in eovElements)
            {
                eObservationOrder.Add(eov.Item1);
                // Example: two values, "Often True" and "Never True", score 1 and 0, giving
                // FinalScore 1.
                finalScore += eov.Item2;
            }

            eObservationOrder.SetAttributeValue("FinalScore", finalScore);

            return eObservationOrder;
        }

        /// <summary>
        /// Returns the element together with its score so the caller can total scores without
        /// reading attributes back.
        /// </summary>
        private (XElement, int) CreateObservationValueElement(IHintConfiguration hintConfiguration, ObservationValue ov)
        {
            var eObservationValue = new XElement(ov.EntityMap.TableName);
            int score = 0;

            eObservationValue.SetAttributeValue("Uid", ov.ObservationValueUid);
            eObservationValue.SetAttributeValue("Name", ov.ObservationItem.Name);
            eObservationValue.SetAttributeValue("OriginalText", ov.ObservationItem.Name);
            eObservationValue.SetAttributeValue("ObservationValue", ov.ObservationValue);

            // Exact, case-sensitive string match; any other text, including null, leaves the score
            // at 0.
            if (ov.ObservationValue == "Often True" || ov.ObservationValue == "Sometimes True")
            {
                score = 1;
            }

            eObservationValue.SetAttributeValue("Score", score);

            if(ov.ObservationItem.SnomedConceptID != null)
            {
                ccdHintCode.AddSnomedCode(eObservationValue, ov.ObservationItem.SnomedConceptID, ov.ObservationItem.Name);
            }

            // Same SNOMED-over-LOINC precedence as the history detail element.
            if (ov.ObservationItem.LOINC != null && ov.ObservationItem.SnomedConceptID == null)
            {
                ccdHintCode.AddLoincCode(eObservationValue, ov.ObservationItem.LOINC.Name, ov.ObservationItem.Name);
            }

            return (eObservationValue, score);
        }

        /// <summary>
        /// Used only for nesting; returns social history group records sorted by
        /// QuestionDisplayOrder.
        /// </summary>
        private IEntityObjectList<PatientHistory> GetEntryRelationshipPatientHistories(IHintConfiguration hintConfiguration)
        {
            var answerObjectList = hintConfiguration.PatientHistory.Find("HistoryGroupUid={0}", SystemGuid.HistoryGroupSocialHistory);
            answerObjectList.Sort(new PropertyComparer("QuestionDisplayOrder", SortDirection.Ascending));

            return answerObjectList;
        }

        private IEntityObjectList<PatientHistoryDetail> GetEntryRelationshipPatientHistoryDetailsForPatientHistory(IHintConfiguration hintConfiguration, PatientHistory ph)
        {
            var fs = new FetchSpecification(typeof(PatientHistoryDetail));
            fs.Qualifier = Qualifier.Format("PatientHistoryUid={0} AND AnswerUid != null", ph.PatientHistoryUid);

            return (IEntityObjectList<PatientHistoryDetail>)hintConfiguration.ObjectContext.GetObjects(fs, false, GetObjectsRules.All, -1);
        }

        private XElement CreateEntryRelationshipPatientHistoryDetailElement(IHintConfiguration hintConfiguration, PatientHistoryDetail erphd)
        {
            // Six fixed question GUIDs; only details answering one of these receive attributes.
            // The array is rebuilt on every call.
            var selectQuestionsArray 
                = new[]
                {
                    new PatientHistoryDetailQuestionDto(new Guid("787088D3-4C4A-47E9-A34D-4A1F51109FC3")),
                    new PatientHistoryDetailQuestionDto(new Guid("9862F13D-663B-4AC9-83DF-81916600F99A")),
                    new PatientHistoryDetailQuestionDto(new Guid("05D952AC-CBA9-4BBE-A0FA-E1197C595824")),
                    new PatientHistoryDetailQuestionDto(new Guid("313D7869-DB70-467F-81FC-F1593C777A8E")),
                    new PatientHistoryDetailQuestionDto(new Guid("2B5D5AAA-AA79-427A-A684-035D921BEB35")),
                    new PatientHistoryDetailQuestionDto(new Guid("B9D5025B-9E02-46EB-937D-2E4CE71979D5")),
                };

            // Created before the filter, so a detail whose question is not listed still returns a
            // bare element with no attributes, and the caller nests it anyway.
            var eErpHistoryDetail = new XElement(erphd.EntityMap.TableName);

            if (selectQuestionsArray.Any(dto => dto.QuestionUid == erphd.QuestionUid))
            {
                eErpHistoryDetail.SetAttributeValue("Uid", erphd.PatientHistoryDetailUid);
                eErpHistoryDetail.SetAttributeValue("Name", erphd.AnswerName);
                eErpHistoryDetail.SetAttributeValue("OriginalText", erphd.Question.Name);
                eErpHistoryDetail.SetAttributeValue("RecordDateTime", erphd.RecordDateTime);
                // Carries the parent history's name so the nested entry shows which group it came
                // from.
                eErpHistoryDetail.SetAttributeValue("HistoryGroupName", erphd.PatientHistory.Name);

                if (erphd.Question.SnomedConceptID != null)
                {
                    ccdHintCode.AddSnomedCode(eErpHistoryDetail, erphd.Question.SnomedConceptID, erphd.Question.Name);
                }

                if (erphd.Question.LOINC != null && erphd.Question.SnomedConceptID == null)
                {
                    ccdHintCode.AddLoincCode(eErpHistoryDetail, erphd.Question.LOINC.Name, erphd.Question.Name);
                }

            }
            return eErpHistoryDetail;
        }
    }

    /// <summary>
    /// Wraps a single read-only question GUID that is set once in the constructor and used for
    /// membership checks above.
    /// </summary>
    public class PatientHistoryDetailQuestionDto
    {
        public Guid QuestionUid { get; }

        public PatientHistoryDetailQuestionDto(Guid questionUid)
        {
            QuestionUid = questionUid;
        }
    }
}
