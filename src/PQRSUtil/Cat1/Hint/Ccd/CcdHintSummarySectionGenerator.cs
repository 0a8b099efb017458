/*
 * Builds a Summary XML element for a hint, adding the care plan's name when the configuration
 * names a care plan that can be found.
 */
namespace PQRSUtil.Cat1.Hint.Ccd
{
    using cyviRix.Prm.BusinessObject;
    using System.Xml.Linq;

    internal class CcdHintSummarySectionGenerator : IHintSectionGenerator
    {
        private XElement eSummary;

        public XElement Generate(IHintConfiguration hintConfiguration)
        {
            // A fresh element on each call keeps an earlier call's attribute out of this result.
            eSummary = new XElement("Summary");
            // An empty Guid skips the lookup, so an attribute-less Summary is returned.
            if (hintConfiguration.CarePlanUid != System.Guid.Empty)
            {
                var patientCP_CarePlan = new PatientCP_CarePlanFactory(hintConfiguration.ObjectContext).FindFirst("PatientCP_CarePlanUid = {0}", hintConfiguration.CarePlanUid);
                if (patientCP_CarePlan != null)
                {
                    eSummary.Add(new XAttribute("CarePlanName", patientCP_CarePlan.Name));
                }
            }

            return eSummary;
        }
    }
}
