/*
 * Gathers history-of-present-illness entries from every visit the configuration returns into a
 * "HistoryPresentIllness" element, one child per usable VisitHpi. CreateHpiElement returns null to
 * drop an entry, and Generate skips those nulls.
 */
using cyviRix.Prm.BusinessObject;
using System.Collections.Generic;
using System.Xml.Linq;

namespace PQRSUtil.Cat1.Hint.Ccd
{
    public class CcdHintHistoryPresentIllnessSectionGenerator : IHintSectionGenerator
    {
        public XElement Generate(IHintConfiguration hintConfiguration)
        {
            XElement secElem = new XElement("HistoryPresentIllness");
            IEnumerable<Visit> visits = hintConfiguration.GetVisits();

            foreach (Visit visit in visits)
            {
                foreach (VisitHpi visitHpi in visit.VisitHpiVisit)
                {
                    XElement hpiElement = CreateHpiElement(visitHpi);
                    if (hpiElement != null)
                    {
                        secElem.Add(hpiElement);
                    }
                }
            }

            return secElem;
        }

        /// <summary>
        /// Entries that are deleted or lack a name or category yield null. The element name is
        /// taken from the entity's mapped table name. A null CCSymptomName leaves that attribute
        /// out, because SetAttributeValue removes an attribute when given null.
        /// </summary>
        public XElement CreateHpiElement(VisitHpi visitHpi)
        {
            if (visitHpi.IsDelete || string.IsNullOrEmpty(visitHpi.HpiName) || string.IsNullOrEmpty(visitHpi.HpiCategoryName))
            {
                return null;
            }

            XElement hpiElement = new XElement(visitHpi.EntityMap.TableName);
            hpiElement.SetAttributeValue("Uid", visitHpi.VisitHpiUid);
            hpiElement.SetAttributeValue("Name", visitHpi.HpiName);
            hpiElement.SetAttributeValue("HpiCategoryName", visitHpi.HpiCategoryName);
            hpiElement.SetAttributeValue("CCSymptomName", visitHpi.CCSymptomName);

            return hpiElement;
        }
    }
}
