/*
 * Builds one patient's "SocialHistory" XML element from records loaded through the configuration's
 * object context. Generate appends four groups of children to a single root in a fixed order:
 * answered social-history questions, pregnancy data, employment records and birth sex. Pregnancy
 * data has two sources: case module data found per visit, and menstrual-history answers limited to
 * one question. Both history-question paths turn each answer into an element through
 * CreatePatientHistoryDetailElement. The shared ccdHintCode helper attaches the SNOMED or LOINC
 * code child to history and pregnancy entries.
 */
using System;
using System.Xml.Linq;
using cyviRix.Prm.BusinessObject;
using Neo.Core;
using Neo.Core.Qualifiers;

namespace PQRSUtil.Cat1.Hint.Ccd
{
    internal class CcdHintUSCDISocialHistorySectionGenerator : IHintSectionGenerator
    {
        /// <summary>
        /// Shared by CreatePatientHistoryDetailElement and CreatePatientCaseModuleDataElement to
        /// add the code child to an entry element.
        /// </summary>
        private readonly CcdHintCode ccdHintCode = new CcdHintCode();

        /// <summary>
        /// The root is returned even when every source yields nothing. The order of the four calls
        /// fixes the order of the children in the output.
        /// </summary>
        public XElement Generate(IHintConfiguration hintConfiguration)
        {
            var eSocialHistories = new XElement("SocialHistory");
            CreateSocialEntriesFromPatientHistoryDetails(hintConfiguration, eSocialHistories);
            CreateSocialEntriesForPregnancies(hintConfiguration, eSocialHistories);
            CreateSocialEntriesForEmploymentHistory(hintConfiguration, eSocialHistories);
            CreatePatientBirthSexElement(hintConfiguration, eSocialHistories);
            return eSocialHistories;
        }

        private void CreateSocialEntriesForEmploymentHistory(IHintConfiguration hintConfiguration,
            XElement eSocialHistories)
        {
            // Each employer record returned by the query becomes one child element. No records
            // means no employment children.
            var personEmployers = GetPersonEmployerEntries(hintConfiguration);            

            foreach (var pe in personEmployers)
            {             
                CreatePersonEmployerEntry(pe, hintConfiguration, eSocialHistories);
            }
        }

        private IEntityObjectList<PersonEmployer> GetPersonEmployerEntries(IHintConfiguration hintConfiguration)
        {
            // The query is limited to the patient. A date bound is added only when the
            // configuration sets it. The start bound is tested against the record's StartDate and
            // the end bound against its EndDate, separately, rather than as a range-overlap test.
            var fsPersonEmployers = new FetchSpecification<PersonEmployer>(hintConfiguration.ObjectContext);
            var q = new DynamicQualifier();
            q.AppendCondition("PersonUid", hintConfiguration.PatientUid);
            if (hintConfiguration.StartDate != null)
            {
                q.AppendConditionOrNull("StartDate", DynamicQualifier.ComparisonType.GreaterThanEquals, hintConfiguration.StartDate);
            }
            if (hintConfiguration.EndDate != null)
            {
                q.AppendConditionOrNull("EndDate", DynamicQualifier.ComparisonType.LessThanEquals, hintConfiguration.EndDate);
            }
            fsPersonEmployers.Qualifier = q.Qualifer;
            return fsPersonEmployers.GetObjects(false);
        }

        private void CreatePersonEmployerEntry(PersonEmployer pe, IHintConfiguration hintConfiguration, XElement eSocialHistories)
        {
            // The element name comes from the entity's table name, not from a literal. Occupation
            // and industry are each looked up by Uid only when their Uid is not Guid.Empty, so an
            // unset one adds neither its name nor its code attribute.
            var eEmployment = new XElement(pe.EntityMap.TableName);
            eEmployment.SetAttributeValue("Uid", pe.PersonEmployerUid);
            
            if (pe.OccupationUid != Guid.Empty)
            {
                var occupation = hintConfiguration.ObjectContext.GetObjectFromTable<ListOccupation>(pe.OccupationUid);
                eEmployment.SetAttributeValue("OccupationName", occupation.Name);
                eEmployment.SetAttributeValue("OccupationCode", occupation.OccupationCode);
            }
            if (pe.IndustryUid != Guid.Empty)
            {
                var industry = hintConfiguration.ObjectContext.GetObjectFromTable<ListIndustry>(pe.IndustryUid);
                eEmployment.SetAttributeValue("IndustryName", industry.Name);
                eEmployment.SetAttributeValue("IndustryCode", industry.IndustryCode);
            }
            // SetAttributeValue omits an attribute whose value is null, so an open-ended
            // employment has no EndDate attribute.
            eEmployment.SetAttributeValue("StartDate", pe.StartDate);
            eEmployment.SetAttributeValue("EndDate", pe.EndDate);
            eSocialHistories.Add(eEmployment);
        }

        private void CreateSocialEntriesFromPatientHistoryDetails(IHintConfiguration hintConfiguration,
            XElement eSocialHistories)
        {
            // Selects the patient's history rows in the social-history group. Related objects are
            // not preloaded, which is why each row's details are fetched separately below.
            var q = new DynamicQualifier();
            q.AppendCondition("PatientUid", hintConfiguration.PatientUid);
            q.AppendCondition("HistoryGroupUid", SystemGuid.HistoryGroupSocialHistory);            
            var fs = new FetchSpecification(typeof(PatientHistory));
            fs.Qualifier = q.Qualifer;
            var personPatientHistory = (IEntityObjectList<PatientHistory>)hintConfiguration.ObjectContext.GetObjects(fs, false,
                relationshipDepth: GetObjectsRules.None, maxObjectCount: -1);
            // Sorting by QuestionDisplayOrder ascending makes the output follow the
            // questionnaire's question order rather than the order in which the store returns
            // rows.
            personPatientHistory.Sort(new PropertyComparer("QuestionDisplayOrder", SortDirection.Ascending));

            foreach (var history in personPatientHistory)
            {
                // The loaded mark for PatientHistoryDetail is cleared inside the loop, so each
                // history row's detail query runs after its own clear.
                hintConfiguration.ObjectContext.UnMarkAsLoaded(typeof(PatientHistoryDetail));
                var phdCollection = GetPatientHistoryDetails(hintConfiguration, history.PatientHistoryUid);
                if (phdCollection.Count > 0)
                {
                    foreach (var phd in phdCollection)
                    {
                        var eSocialEntries = CreatePatientHistoryDetailElement(phd);
                        // Only histories tied to a visit get an author child. Every detail element
                        // of such a history receives its own copy.
                        if (history.Visit != null)
                        {
                            eSocialEntries.Add(new CcdHintAuthorParticipant(history.Visit).Generate(hintConfiguration));
                        }
                        eSocialHistories.Add(eSocialEntries);
                    }
                }
            }
        }

        private IEntityObjectList<PatientHistoryDetail> GetPatientHistoryDetails(IHintConfiguration hintConfiguration,
            Guid patientHistoryUid)
        {
            // Only details with a non-null AnswerUid are returned, so unanswered questions produce
            // no element.
            var fs = new FetchSpecification(typeof (PatientHistoryDetail))
            {
                Qualifier =
                    Qualifier.Format("PatientHistoryUid={0} AND AnswerUid != null",
                        patientHistoryUid)
            };

            return
                (IEntityObjectList<PatientHistoryDetail>)hintConfiguration.ObjectContext.GetObjects(fs, false,
                    relationshipDepth: GetObjectsRules.None, maxObjectCount: -1);
        }

        private XElement CreatePatientHistoryDetailElement(PatientHistoryDetail phd)
        {
            // Reads through the PatientHistory, Question and Answer navigations of the detail.
            // Both the social and the menstrual paths depend on this method.
            var eSocialEntry = new XElement(phd.EntityMap.TableName);
            eSocialEntry.SetAttributeValue("Uid", phd.PatientHistoryDetailUid);
            eSocialEntry.SetAttributeValue("PatientHistoryUid", phd.PatientHistoryUid);
            eSocialEntry.SetAttributeValue("QuestionUid", phd.QuestionUid);
            eSocialEntry.SetAttributeValue("HistoryGroupUid", phd.PatientHistory.HistoryGroupUid);
            eSocialEntry.SetAttributeValue("QuestionName", phd.QuestionName);
            eSocialEntry.SetAttributeValue("QuestionId", phd.Question.ExternalID);
            eSocialEntry.SetAttributeValue("AnswerName", phd.AnswerName);
            eSocialEntry.SetAttributeValue("AnswerId", phd.Answer.ExternalID);
            eSocialEntry.SetAttributeValue("QuestionSnomed", phd.Question.SnomedConceptID);
            // QuestionLOINC is written whenever the question has a LOINC, independent of which
            // code the chain below picks.
            if (phd.Question.LOINC != null)
                eSocialEntry.SetAttributeValue("QuestionLOINC", phd.Question.LOINC.Name);
            eSocialEntry.SetAttributeValue("Notes", phd.PatientHistory.Notes);
            eSocialEntry.SetAttributeValue("RecordDateTime", phd.RecordDateTime);
            eSocialEntry.SetAttributeValue("ActiveDate", phd.PatientHistory.ActiveDate);
            // InactiveDate is written only for histories that have one.
            if (phd.PatientHistory.InactiveDate != null)
            {
                eSocialEntry.SetAttributeValue("InactiveDate", phd.PatientHistory.InactiveDate);
            }

            var answerSnomed = phd.PatientHistoryDetail_AnswerSnomedConceptID;
            // At most one code is added, chosen by the first matching branch. For the tobacco
            // question with a non-empty answer name, the answer's SNOMED value is passed as it
            // stands and the question's codes are not considered. Example: a non-tobacco question
            // with both a question SNOMED and an answer SNOMED gets the question SNOMED, and the
            // answer's is ignored.
            if (!string.IsNullOrEmpty(phd.AnswerName) && phd.QuestionUid == SystemGuid.SocialHistory_TobaccoHistory)
            {
                ccdHintCode.AddSnomedCode(eSocialEntry, answerSnomed, phd.AnswerName);
            }
            else if (phd.Question.SnomedConceptID != null)
            {
                ccdHintCode.AddSnomedCode(eSocialEntry, phd.Question.SnomedConceptID, phd.Question.Name);
            }
            else if ((phd.Question.LOINC != null) && (phd.Question.SnomedConceptID == null))
            {
                ccdHintCode.AddLoincCode(eSocialEntry, phd.Question.LOINC.Name, phd.Question.Name);
            }
            else if (answerSnomed != null)
            {
                ccdHintCode.AddSnomedCode(eSocialEntry, answerSnomed, phd.AnswerName);
            }

            return eSocialEntry;
        }

        private void CreateSocialEntriesForPregnancies(IHintConfiguration hintConfiguration, XElement eSocialHistories)
        {
            // Each visit from the configuration contributes at most one case-module element. After
            // the loop, the menstrual-history answers are appended.
            foreach (var visit in hintConfiguration.GetVisits())
            {
                var pcmd = GetMostCurrenPatientCaseModuleData(visit);
                if (pcmd != null)
                {
                    var ePcmd = CreatePatientCaseModuleDataElement(pcmd, visit.VisitDate);
                    eSocialHistories.Add(ePcmd);
                }
            }

            //Treatment Pregnancy Data

            CreatePregEntriesFromPatientHistoryDetails(hintConfiguration, eSocialHistories);
        }

        /// <summary>
        /// Returns null when the visit has no case or no row named "Estimated Delivery Date".
        /// Otherwise it sorts by LastModifiedDate descending and takes the first row. Example: rows
        /// modified at T1 and T2 with T1 &lt; T2 yield the T2 row.
        /// </summary>
        private PatientCaseModuleData GetMostCurrenPatientCaseModuleData(Visit visit)
        {
            PatientCaseModuleData pcmd = null;
            if (visit.PatientCase == null)
                return null;

            var pcmdCollection = visit.PatientCase.PatientCaseModuleDataPatientCase.Find("Name = {0}", "Estimated Delivery Date");
            pcmdCollection.Sort("LastModifiedDate", SortDirection.Descending);
            if (pcmdCollection.Count > 0)
                pcmd = pcmdCollection[0];

            return pcmd;
        }

        private XElement CreatePatientCaseModuleDataElement(PatientCaseModuleData pcmd, DateTime visitDate)
        {
            // Name and dates come from the row's PatientCase, not from the row itself.
            var eSocialEntry = new XElement(pcmd.EntityMap.TableName);
            eSocialEntry.SetAttributeValue("Uid", pcmd.PatientCaseModuleDataUid);
            eSocialEntry.SetAttributeValue("Name", pcmd.PatientCase.Name);
            eSocialEntry.SetAttributeValue("StartDate", pcmd.PatientCase.StartDate);

            if (pcmd.PatientCase.EndDate != null)
            {
                eSocialEntry.SetAttributeValue("EndDate", pcmd.PatientCase.EndDate);
            }

            // Compares the visit date to the case period, and the first match returns. Example
            // with a case from day 10 to day 20: a visit on day 15 gets the first code. A visit on
            // day 25 gets the second. A visit on day 5, before the start, falls through to the
            // third. With no end date, any visit on or after the start gets the first code.
            if ((pcmd.PatientCase.StartDate <= visitDate) && (pcmd.PatientCase.EndDate == null ||
                                                             visitDate <= pcmd.PatientCase.EndDate))
            {
                ccdHintCode.AddSnomedCode(eSocialEntry, "77386006", pcmd.PatientCase.Name);
                return eSocialEntry;
            }
            if ((pcmd.PatientCase.StartDate <= visitDate) && (pcmd.PatientCase.EndDate != null && visitDate > pcmd.PatientCase.EndDate))
            {
                ccdHintCode.AddSnomedCode(eSocialEntry, "60001007", pcmd.PatientCase.Name);
                return eSocialEntry;
            }

            // Reached only when the visit date precedes the case StartDate.
            ccdHintCode.AddSnomedCode(eSocialEntry, "102874004", pcmd.PatientCase.Name);
            return eSocialEntry;
        }

        private void CreatePregEntriesFromPatientHistoryDetails(IHintConfiguration hintConfiguration,
            XElement eSocialHistories)
        {
            // Same flow as the social-history path but for the menstrual-history group. Details
            // are restricted by GetPregPatientHistoryDetails, and the elements are built by the
            // shared detail method.
            var q = new DynamicQualifier();
            q.AppendCondition("PatientUid", hintConfiguration.PatientUid);
            q.AppendCondition("HistoryGroupUid", SystemGuid.HistoryGroupMenstrualHistory);            
            var fs = new FetchSpecification(typeof(PatientHistory));
            fs.Qualifier = q.Qualifer;
            var personPatientHistory = (IEntityObjectList<PatientHistory>)hintConfiguration.ObjectContext.GetObjects(fs, false,
                relationshipDepth: GetObjectsRules.None, maxObjectCount: -1);
            personPatientHistory.Sort(new PropertyComparer("QuestionDisplayOrder",SortDirection.Ascending));

            foreach (var history in personPatientHistory)
            {
                hintConfiguration.ObjectContext.UnMarkAsLoaded(typeof (PatientHistoryDetail));
                var phdCollection = GetPregPatientHistoryDetails(hintConfiguration, history.PatientHistoryUid);
                if (phdCollection.Count > 0)
                {
                    foreach (var phd in phdCollection)
                    {
                        var eSocialEntries = CreatePatientHistoryDetailElement(phd);
                        if (history.Visit != null)
                        {
                            eSocialEntries.Add(new CcdHintAuthorParticipant(history.Visit).Generate(hintConfiguration));
                        }
                        eSocialHistories.Add(eSocialEntries);
                    }
                }
            }
        }

        private IEntityObjectList<PatientHistoryDetail> GetPregPatientHistoryDetails(IHintConfiguration hintConfiguration,
            Guid patientHistoryUid)
        {
            // A fixed question Uid. Only answers to this question are emitted from the
            // menstrual-history rows.
            var EDGuid = new Guid("3D1DC411-B0F7-4333-BE08-3ED8F615DC4B");
            // All three conditions must hold: the detail belongs to the history, answers the fixed
            // question, and has an answer.
            var fs = new FetchSpecification(typeof(PatientHistoryDetail))
            {
                Qualifier =
                    Qualifier.Format("PatientHistoryUid={0} AND QuestionUid={1} AND AnswerUid != null",                     
                        patientHistoryUid,EDGuid)
            };

            return
                (IEntityObjectList<PatientHistoryDetail>)hintConfiguration.ObjectContext.GetObjects(fs, false,
                    relationshipDepth: GetObjectsRules.None, maxObjectCount: -1);
        }

        private void CreatePatientBirthSexElement(IHintConfiguration hintConfiguration, XElement eSocialHistories)
        {
            var eBirthSex = new XElement("BirthSex");

            var fPerson = new PersonFactory(hintConfiguration.ObjectContext);
            // The person is found by the patient Uid from the configuration.
            var person = fPerson.FindUnique("PersonUid", hintConfiguration.PatientUid);

            // The BirthSex element is added only when a birth gender is set. Otherwise it is built
            // but discarded, and no child is added.
            if (person.BirthGenderUid != Guid.Empty)
            {
                eBirthSex.SetAttributeValue("PatientUid", person.PersonUid);
                eBirthSex.SetAttributeValue("BirthSexName", person.BirthGender.Name);                
                // The code attribute takes the birth gender's ANSICode, alongside its display
                // name.
                eBirthSex.SetAttributeValue("BirthSexCode", person.BirthGender.ANSICode);
                eBirthSex.SetAttributeValue("Repeatable", true);

                eSocialHistories.Add(eBirthSex);
            }
        }
    }
}
