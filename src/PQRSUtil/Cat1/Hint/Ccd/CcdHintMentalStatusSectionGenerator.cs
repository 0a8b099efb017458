/*
 * Builds a MentalStatus XML element from the patient's cognitive-assessment history. The history
 * rows in that group are sorted by question display order. For each row, the answered details for
 * one fixed question are fetched and written as child elements carrying a SNOMED code, so the
 * output follows the rows' display order.
 */
using cyviRix.Prm.BusinessObject;
using Neo.Core;
using System.Xml.Linq;
using Neo.Framework;

namespace PQRSUtil.Cat1.Hint.Ccd
{
    class CcdHintMentalStatusSectionGenerator : IHintSectionGenerator
    {
        private readonly CcdHintCode ccdHintCode = new CcdHintCode();

        public XElement Generate(IHintConfiguration hintConfiguration)
        {
            XElement eMentalStatus = new XElement("MentalStatus");
            CreateMentalStatusEntriesFromPatientHistoryDetails(hintConfiguration, eMentalStatus);
            return eMentalStatus;
        }

        private void CreateMentalStatusEntriesFromPatientHistoryDetails(IHintConfiguration hintConfiguration, XElement eMentalStatus)
        {
            var phs = hintConfiguration.PatientHistory.Find("HistoryGroupUid={0}", SystemGuid.HistoryGroupCognitiveAssessment);
            // Sorting before the loop is what puts the output entries in display order.
            phs.Sort(new PropertyComparer(nameof(PatientHistory.QuestionDisplayOrder), SortDirection.Ascending));

            foreach (var ph in phs)
            {
                var phds = GetPatientHistoryDetails(hintConfiguration, ph.PatientHistoryUid);
                if (phds.Count == 0) continue;

                foreach (var phd in phds)
                {
                    XElement eMentalStatusEntry = CreatePatientHistoryDetailElement(phd);
                    eMentalStatus.Add(eMentalStatusEntry);
                }
            }
        }

        private IEntityObjectList<PatientHistoryDetail> GetPatientHistoryDetails(IHintConfiguration hintConfiguration, System.Guid patientHistoryUid)
        {
            // Fetches only details that belong to the given history, answer the question UID named
            // here, and have an answer. A detail with no answer produces no entry.
            FetchSpecification fs = new FetchSpecification(typeof(PatientHistoryDetail))
            {
                Qualifier = Qualifier.Format("PatientHistoryUid={0} AND QuestionUid={1} AND AnswerUid != null", patientHistoryUid, "9E76713F-3380-4A4D-B070-047703C7D873")
            };

            return (IEntityObjectList<PatientHistoryDetail>)hintConfiguration.ObjectContext
                .GetObjects(fs, false, GetObjectsRules.RegisteredCollection | GetObjectsRules.Default, -1);
        }

        private XElement CreatePatientHistoryDetailElement(PatientHistoryDetail phd)
        {
            // The element name comes from the entity's table name, and the PatientHistoryUid
            // attribute links the entry back to its history row.
            XElement eMentalStatusEntry = new XElement(phd.EntityMap.TableName);
            eMentalStatusEntry.SetAttributeValue("Uid", phd.PatientHistoryDetailUid);
            eMentalStatusEntry.SetAttributeValue("Name", phd.QuestionName);
            eMentalStatusEntry.SetAttributeValue("Value", phd.AnswerName);
            eMentalStatusEntry.SetAttributeValue("PatientHistoryUid", phd.PatientHistoryUid);

            // The answer's SNOMED concept ID is passed to the helper together with the question
            // name.
            string snomedCode = phd.PatientHistoryDetail_AnswerSnomedConceptID;
            ccdHintCode.AddSnomedCode(eMentalStatusEntry, snomedCode, phd.QuestionName);

            return eMentalStatusEntry;
        }
    }
}
