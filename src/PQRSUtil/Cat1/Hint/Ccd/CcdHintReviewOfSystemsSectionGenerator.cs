/*
 * Builds the "ReviewOfSystems" XML section with one element per review-of-systems entry of every
 * configured visit. It applies no section filter, and entries appear in visit order and then in
 * each visit's own entry order. Each element carries the entry's Uid, its system name as "Name",
 * and its symptom name.
 */
using System.Xml.Linq;
using cyviRix.Prm.BusinessObject;
using Neo.Framework;

namespace PQRSUtil.Cat1.Hint.Ccd
{
    internal class CcdHintReviewOfSystemsSectionGenerator : IHintSectionGenerator
    {
        public XElement Generate(IHintConfiguration hintConfiguration)
        {
            var rosSection = new XElement("ReviewOfSystems");

            foreach (Visit visit in hintConfiguration.GetVisits())
            {
                foreach (VisitRos visitRos in visit.VisitRosVisit)
                {
                    var ros = CreateRosElement(visitRos);
                    rosSection.Add(ros);
                }
            }

            return rosSection;
        }

        private XElement CreateRosElement(VisitRos visitRos)
        {
            var rosXml = new XElement(visitRos.EntityMap.TableName);

            rosXml.SetAttributeValue("Uid", visitRos.VisitRosUid);
            // The system name goes into the "Name" attribute, while the symptom name keeps its own
            // property name as the attribute name.
            rosXml.SetAttributeValue("Name", visitRos.RosSystemName);
            rosXml.SetAttributeValue("RosSymptomName", visitRos.RosSymptomName);

            return rosXml;
        }
    }
}
