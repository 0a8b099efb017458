/*
 * Builds the MedicationAdministered element from the medications recorded as administered during
 * the patient's visits. The visits come from the section filter when one with a non-empty
 * FilterUid is configured, and otherwise from the configuration's default visits. Each
 * administered, non-deleted visit medication becomes an element carrying its SIG name and RxNorm
 * code. It then gets child elements for the SIG's direction lines and for the diagnoses linked to
 * that SIG, each diagnosis flagged by whether it matches a visit diagnosis.
 */
using System;
using System.Xml.Linq;
using cyviRix.Prm.BusinessObject;
using Neo.Core;
using Neo.Core.Qualifiers;
using static PQRSUtil.Cat1.Utility.CdaSections;

namespace PQRSUtil.Cat1.Hint.Ccd
{
    internal class CcdHintMedicationAdministeredSectionGenerator : CcdTimeSpanFilter, IHintSectionGenerator
    {
        public XElement Generate(IHintConfiguration hintConfiguration)
        {
            // Get the node
            var ccdHintMedicationAdministered = new XElement("MedicationAdministered");

            IEntityObjectList<Visit> visitList;

            // The filter is looked up by this section's name; a filter whose FilterUid is
            // Guid.Empty is treated like no filter.
            Filter filter = hintConfiguration.GetCdaSectionFilter("MedicationAdministered");
            // Was a filter uid specified
            if (filter != null && filter.FilterUid != Guid.Empty)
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
                    // Only medications that are not deleted and that IsAdministered reports as
                    // given are written.
                    if (rvm.IsDelete || !rvm.IsAdministered()) continue;

                    // The medication node is added to the section before its children are built.
                    // The children are looked up by MedicationSIGUid, so two visit medications
                    // sharing one SIG get the same SIG detail and diagnosis children.
                    var eRvm = CreateRvmElement(rvm);
                    ccdHintMedicationAdministered.Add(eRvm);
                    CreateSigDetailChildElement(hintConfiguration, rvm.MedicationSIGUid, eRvm);
                    CreateRelMedicationDiagnosisChildElement(hintConfiguration, rvm.MedicationSIGUid, eRvm);
                }
            }
            return ccdHintMedicationAdministered;
        }

        private XElement CreateRvmElement(RelVisitMedication rvm)
        {
            var eRvm = new XElement(rvm.EntityMap.TableName);
            eRvm.SetAttributeValue("Uid", rvm.RelVisitMedicationUid);
            eRvm.SetAttributeValue("Name", rvm.MedicationSIG.Name);
            eRvm.SetAttributeValue("RXNorm", rvm.MedicationSIG.RXNORMCode);
            return eRvm;
        }

        /// <summary>
        /// Adds one child per SIGDetail row of the given SIG, carrying its Direction text as Name;
        /// a SIG with no detail rows adds nothing.
        /// </summary>
        private void CreateSigDetailChildElement(IHintConfiguration hintConfiguration, Guid medicationSigUid, XElement eRvm)
        {
            var sigDetailFs = new FetchSpecification<SIGDetail>(hintConfiguration.ObjectContext);
            sigDetailFs.Qualifier = Qualifier.Format("MedicationSIGUid={0}", medicationSigUid);

            var sigDetails = sigDetailFs.GetObjects(false);

            foreach (var sigDetail in sigDetails)
            {
                var eSigDetail = new XElement(sigDetail.EntityMap.TableName);
                eRvm.Add(eSigDetail);
                eSigDetail.SetAttributeValue("Uid", sigDetail.SIGDetailUid);
                eSigDetail.SetAttributeValue("Name", sigDetail.Direction);
            }
        }

        private void CreateRelMedicationDiagnosisChildElement(IHintConfiguration hintConfiguration, Guid medicationSigUid, XElement eRvm)
        {
            // The candidate visit diagnoses come from the configuration's default visits, not from
            // the filtered visits used by Generate, and only those with non-empty DpnXml are kept.
            // The list is rebuilt on each call, once per medication written.
            var visitDiagList = ObjectContext.EntityMapFactory.CreateEntityList<VisitDiagnosis>();
            foreach (var visit in hintConfiguration.GetVisits())
            {
                foreach (var visitDiagnosis in visit.VisitDiagnosisVisit)
                {
                    if (!string.IsNullOrEmpty(visitDiagnosis.DpnXml))
                    {
                        visitDiagList.Add(visitDiagnosis);
                    }
                }
            }

            var relMedDiagFs = new FetchSpecification<RelMedicationDiagnosis>(hintConfiguration.ObjectContext);
            relMedDiagFs.Qualifier = Qualifier.Format("MedicationSIGUid={0}", medicationSigUid);

            var relMedDiags = relMedDiagFs.GetObjects(false);

            foreach (var relMedDiag in relMedDiags)
            {
                var eRelMedDiag = new XElement(relMedDiag.EntityMap.TableName);
                eRvm.Add(eRelMedDiag);
                eRelMedDiag.SetAttributeValue("Uid", relMedDiag.RelMedicationDiagnosisUid);
                eRelMedDiag.SetAttributeValue("Name", relMedDiag.CodeDescription);
                eRelMedDiag.SetAttributeValue("Code9", relMedDiag.Code9);
                eRelMedDiag.SetAttributeValue("Code10", relMedDiag.Code10);

                // A match needs the diagnosis Name to equal the link's CodeDescription and Code10
                // to be the same; Code9 plays no part. For example, a link with description X and
                // Code10 C matches a kept visit diagnosis named X with Code10 C, but not one named
                // X with a different Code10.
                var visitDx = visitDiagList.FindFirst("Name = {0} AND Code10 = {1}", relMedDiag.CodeDescription, relMedDiag.Code10);

                if (visitDx != null)
                {
                    // Only a match gets AssociatedVisitDxUid; without one the flag is false and
                    // that attribute is absent.
                    eRelMedDiag.SetAttributeValue("IsCancerMedication", true);
                    eRelMedDiag.SetAttributeValue("AssociatedVisitDxUid", visitDx.VisitDiagnosisUid);
                }
                else
                    eRelMedDiag.SetAttributeValue("IsCancerMedication", false);
            }
        }
    }
}
