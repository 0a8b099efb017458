/*
 * Builds a MedicationAdministered element holding one node per administered, non-deleted visit
 * medication, with its Uid, SIG name and RxNorm code and no child elements. Visits come from the
 * section filter when one is configured, and otherwise from the default visits.
 */
using System.Xml.Linq;
using cyviRix.Prm.BusinessObject;
using Neo.Core;
using Neo.Core.Qualifiers;
using static PQRSUtil.Cat1.Utility.CdaSections;

namespace PQRSUtil.Cat1.Hint.Ccd
{
    internal class CcdHintMedicationAdminsteredSectionGenerator : CcdTimeSpanFilter, IHintSectionGenerator
    {
        public XElement Generate(IHintConfiguration hintConfiguration)
        {
            // Get the node
            var ccdHintMedicationAdministered = new XElement("MedicationAdministered");

            IEntityObjectList<Visit> visitList;

            Filter filter = hintConfiguration.GetCdaSectionFilter("MedicationAdministered");
            // Any filter found is used, whatever its FilterUid, so a filter with Guid.Empty still
            // goes through GetFilteredVisits.
            if (filter != null)
            {
                // Get the visits based on who we should get it from
                visitList = GetFilteredVisits(hintConfiguration, filter);
            }
            else
            {
                // get the default visit information
                visitList = hintConfiguration.GetVisits();

            }

            foreach (var visit in visitList)
            {
                foreach (var rvm in visit.RelVisitMedicationVisit)
                {
                    // Medications that are deleted or not reported as administered are left out.
                    if (rvm.IsDelete || !rvm.IsAdministered()) continue;
                    var eRvm = new XElement(rvm.EntityMap.TableName);
                    ccdHintMedicationAdministered.Add(eRvm);
                    eRvm.SetAttributeValue("Uid", rvm.RelVisitMedicationUid);
                    eRvm.SetAttributeValue("Name", rvm.MedicationSIG.Name);
                    eRvm.SetAttributeValue("RXNorm", rvm.MedicationSIG.RXNORMCode);
                }
            }
            return ccdHintMedicationAdministered;
        }
    }
}
