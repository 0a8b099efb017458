/*
 * Builds a "ReasonForVisit" element with one child per configured visit that has VisitCC rows,
 * carrying the visit uid, the patient's full name and the visit date. Each visit child holds its
 * non-deleted VisitCC entries in DisplayOrder, each with its uid and symptom name.
 */
using System.Xml.Linq;
using Neo.Core;
using Neo.Framework;
using cyviRix.Prm.BusinessObject;

namespace PQRSUtil.Cat1.Hint.Ccd
{
    class CcdHintReasonForVisitSectionGenerator : IHintSectionGenerator
    {
        public XElement Generate(IHintConfiguration hintConfiguration)
        {
            var eReasonForVisit = new XElement("ReasonForVisit");

            var visitList = hintConfiguration.GetVisits();
            foreach (Visit visit in visitList)
            {
                var ccList = visit.VisitCCVisit.GetSortedList("DisplayOrder", SortDirection.Ascending); //CC
                // A visit with no VisitCC rows is left out. Because this count includes deleted
                // rows, a visit whose rows are all deleted still gets an element with no children.
                if (ccList.Count == 0)
                    continue;

                var eVisit = new XElement(visit.EntityMap.TableName);
                eReasonForVisit.Add(eVisit);

                eVisit.SetAttributeValue("Uid", visit.VisitUid);
                eVisit.SetAttributeValue("Name", visit.Patient.Person.FullName);
                eVisit.SetAttributeValue("Date", visit.VisitDate);

                foreach (VisitCC cc in ccList)
                {
                    if (cc.IsDelete == false)
                    {
                        var eCC = new XElement(cc.EntityMap.TableName);
                        eVisit.Add(eCC);

                        eCC.SetAttributeValue("Uid", cc.VisitCCUid);
                        eCC.SetAttributeValue("Name", cc.CCSymptomName);
                    }
                }
            }

            return eReasonForVisit;
        }
    }
}
