/*
 * Builds the "Encounters" XML element from the configuration's visits, with one child per
 * procedure whose IsEM flag is set and, nested in it, one element per linked diagnosis. Generate
 * hands the empty root to CreateVisitProcedures. That method walks GetVisits in ascending
 * VisitDate order, each visit's procedures by DisplayOrder and each procedure's diagnosis links by
 * DisplayOrder. Element names come from each entity's table name. Attributes carry uids, names,
 * codes and, where present, the visit's location and financial center names and claim codes. The
 * configuration must already be configured, since GetVisits queries through its ObjectContext.
 */
using System.Xml.Linq;
using cyviRix.Prm.BusinessObject;
using Neo.Framework;

namespace PQRSUtil.Cat1.Hint.Ccd
{
    class CcdHintEncountersSectionGenerator : IHintSectionGenerator
    {
        /// <summary>
        /// One CcdHintCode instance serves every procedure element this generator creates.
        /// </summary>
        private readonly CcdHintCode ccdHintCode = new CcdHintCode();

        /// <summary>
        ///  Returns the XElement representing CCD encounters.
        /// </summary>
        /// <param name="hintConfiguration"></param>
        /// <returns></returns>
        public XElement Generate(IHintConfiguration hintConfiguration)
        {
            // Always returned, even with no child elements when there are no visits or no
            // procedure has IsEM set.
            XElement eEncounters = new XElement("Encounters");

            CreateVisitProcedures(hintConfiguration, eEncounters);

            return eEncounters;
        }

        /// <summary>
        /// Generates Diagnosis sections for visit procedures
        /// </summary>
        private void CreateVisitProcedures(IHintConfiguration hintConfiguration, XElement eEncounters)
        {
            // The first call to GetVisits runs the visit query; later generators that use the same
            // configuration reuse the cached list.
            foreach (
                Visit visit in
                    hintConfiguration.GetVisits())
            {
                // Procedure elements within a visit follow DisplayOrder, while visits themselves
                // follow VisitDate.
                foreach (VisitProcedure visitProcedure in
                    visit.VisitProcedureVisit.GetSortedList("DisplayOrder"))
                {
                    // Null and deleted procedures produce no element; of the rest, only those with
                    // IsEM true are emitted.
                    if (visitProcedure == null || visitProcedure.IsDelete)
                    {
                        continue;
                    }
                    if (!visitProcedure.IsEM)
                    {
                        continue;
                    }
                    XElement eVisitProcedure = CreateVisitProcedureElement(visitProcedure);

                    //CLAIM
                    foreach (
                        VisitProcedureDiagnosis visitProcedureDiagnosis in
                            visitProcedure.VisitProcedureDiagnosisVisitProcedure.GetSortedList(
                                "DisplayOrder"))
                    {
                        // A diagnosis link is skipped when it is null or its VisitDiagnosis is
                        // marked deleted.
                        if (visitProcedureDiagnosis == null || visitProcedureDiagnosis.VisitDiagnosis.IsDelete)
                        {
                            continue;
                        }
                        XElement eVisitProcedureDiagnosis = CreateVisitProcedureDiagnosisElement(visitProcedureDiagnosis);
                        eVisitProcedure.Add(eVisitProcedureDiagnosis);
                    }
                    // The procedure element is added to the root even when none of its diagnosis
                    // links survived the filter.
                    eEncounters.Add(eVisitProcedure);
                }
            }
        }

        /// <summary>
        /// SetAttributeValue omits an attribute whose value is null, so, for example, a null Name
        /// leaves no Name attribute.
        /// </summary>
        private XElement CreateVisitProcedureElement(VisitProcedure visitProcedure)
        {
            XElement eVisitProcedure = new XElement(visitProcedure.EntityMap.TableName);
            eVisitProcedure.SetAttributeValue("Uid", visitProcedure.VisitProcedureUid);
            eVisitProcedure.SetAttributeValue("Name", visitProcedure.Name);
            eVisitProcedure.SetAttributeValue("Cpt", visitProcedure.Code);
            // Without a Visit, no date, location or financial center attributes are written.
            if (visitProcedure.Visit != null)
            {
                eVisitProcedure.SetAttributeValue("VisitDate", visitProcedure.Visit.VisitDate);
                if (visitProcedure.Visit.ServiceSite != null) // case #8740
                {
                    eVisitProcedure.SetAttributeValue("VisitLocationName", visitProcedure.Visit.ServiceSite.Name);
                    if (visitProcedure.Visit.ServiceSite.ClaimFormatValueServiceSite != null)
                    {
                        // The claim code is the first ClaimFormatValue matching the site's own
                        // uid; if none matches, VisitLocationCode is left out.
                        ClaimFormatValue claimFormatValue =
                            visitProcedure.Visit.ServiceSite.ClaimFormatValueServiceSite.FindFirst(
                                "ServiceSiteUid = {0}",
                                visitProcedure.Visit.ServiceSite.ServiceSiteUid);
                        if (claimFormatValue != null)
                        {
                            eVisitProcedure.SetAttributeValue("VisitLocationCode", claimFormatValue.Value);
                        }
                    }
                }
                if (visitProcedure.Visit.FinancialCenter != null) // case #8740
                {
                    eVisitProcedure.SetAttributeValue("VisitFinancialCenterName", visitProcedure.Visit.FinancialCenter.Name);
                    if (visitProcedure.Visit.FinancialCenter.ClaimFormatValueFinancialCenter != null)
                    {
                        // Matched on the visit's FinancialCenterUid; when no value matches,
                        // VisitFinancialCenterCode is left out.
                        ClaimFormatValue claimFormatValue =
                            visitProcedure.Visit.FinancialCenter.ClaimFormatValueFinancialCenter.FindFirst(
                                "FinancialCenterUid = {0}",
                                visitProcedure.Visit.FinancialCenterUid);
                        if (claimFormatValue != null)
                        {
                            eVisitProcedure.SetAttributeValue("VisitFinancialCenterCode", claimFormatValue.Value);
                        }
                    }
                }
            }

            // The procedure's Code and Name are passed to AddCptCode only after all attributes are
            // set.
            ccdHintCode.AddCptCode(eVisitProcedure, visitProcedure.Code, visitProcedure.Name);
            return eVisitProcedure;
        }

        /// <summary>
        /// Generates XElement for VisitProcedureDiagnosis
        /// </summary>
        /// <returns></returns>
        private XElement CreateVisitProcedureDiagnosisElement(VisitProcedureDiagnosis visitProcedureDiagnosis)
        {
            // The link's uid is written twice, as Uid and VisitProcedureDiagnosisUid, next to the
            // uids of both linked records.
            XElement eVisitProcedureDiagnosis = new XElement(visitProcedureDiagnosis.EntityMap.TableName);
            eVisitProcedureDiagnosis.SetAttributeValue("Uid",
                                                       visitProcedureDiagnosis.
                                                           VisitProcedureDiagnosisUid);
            eVisitProcedureDiagnosis.SetAttributeValue("VisitProcedureDiagnosisUid",
                                                       visitProcedureDiagnosis.
                                                           VisitProcedureDiagnosisUid);
            eVisitProcedureDiagnosis.SetAttributeValue("VisitProcedureUid", visitProcedureDiagnosis.VisitProcedureUid);
            eVisitProcedureDiagnosis.SetAttributeValue("VisitDiagnosisUid", visitProcedureDiagnosis.VisitDiagnosisUid);

            // The diagnosis details are nested inside the link element instead of being written as
            // attributes on it.
            XElement eVisitDiagnosisData =
                CreateVisitDiagnosisElement(visitProcedureDiagnosis.VisitDiagnosis);
            eVisitProcedureDiagnosis.Add(eVisitDiagnosisData);

            return eVisitProcedureDiagnosis;
        }

        /// <summary>
        /// Generates XElement for VisitDiagnosis
        /// </summary>
        /// <returns></returns>
        private XElement CreateVisitDiagnosisElement(VisitDiagnosis visitDiagnosis)
        {
            XElement eVisitDiagnosis = new XElement(visitDiagnosis.EntityMap.TableName);
            eVisitDiagnosis.SetAttributeValue("Uid", visitDiagnosis.VisitDiagnosisUid);
            eVisitDiagnosis.SetAttributeValue("VisitDiagnosisUid", visitDiagnosis.VisitDiagnosisUid);
            eVisitDiagnosis.SetAttributeValue("Name", visitDiagnosis.Name);
            eVisitDiagnosis.SetAttributeValue("Code9", visitDiagnosis.Code9);
            eVisitDiagnosis.SetAttributeValue("Code10", visitDiagnosis.Code10);
            // A missing concept id is written as an empty string, so the attribute is always
            // present, unlike null values, which are omitted.
            eVisitDiagnosis.SetAttributeValue("SnomedCTConceptId",
                                              !visitDiagnosis.SnomedCTConceptIdNull.HasValue
                                                  ? ""
                                                  : visitDiagnosis.SnomedCTConceptId.ToString());
            // VisitDate is left out when the diagnosis has no Visit.
            if (visitDiagnosis.Visit != null) // case #8740
            {
                eVisitDiagnosis.SetAttributeValue("VisitDate", visitDiagnosis.Visit.VisitDate);
            }

            return eVisitDiagnosis;
        }
    }
}
