/*
 * Builds a "Procedure" XML element for a hint from two sources in a fixed order: first the
 * patient's procedure history rows, fetched by patient and date window, then the performed
 * procedures on the configured visits. Each entry gets a uid, SNOMED and CPT codes through the
 * shared CcdHintCode helper, and trigger-code attributes when one is identified. It also gets the
 * uids of its linked visit diagnoses and a site code and name read from the procedure's DPN XML.
 * ParseXMLValue resolves the site node's find-table reference to a user-defined list entry or a
 * SNOMED description. AddAdditionalTextElement joins the DPN path names from a view into one text
 * element.
 */
using System;
using System.Xml;
using System.Xml.Linq;
using Neo.Core;
using Neo.Core.Qualifiers;
using Neo.Framework;
using cyviRix.Prm.BusinessObject;

namespace PQRSUtil.Cat1.Hint.Ccd
{
    class CcdHintProceduresSectionGenerator : IHintSectionGenerator
    {
        /// <summary>
        /// One helper instance is shared by every entry this generator writes, across both sources
        /// and across repeated Generate calls.
        /// </summary>
        private readonly CcdHintCode ccdHintCode = new CcdHintCode();
        /// <summary>
        /// Both helpers append into the same element, so history entries always come before
        /// visit-procedure entries; if neither source yields anything, an empty "Procedure" element
        /// is returned.
        /// </summary>
        public XElement Generate(IHintConfiguration hintConfiguration)
        {
            var eProcedures = new XElement("Procedure");

            //Procedures
            CreateProcedureEntriesForPatientProcedureHistory(hintConfiguration, eProcedures);
            CreateProcedureEntriesForVisitProcedures(hintConfiguration, eProcedures);

            return eProcedures;
        }

        private void CreateProcedureEntriesForPatientProcedureHistory(IHintConfiguration hintConfiguration,
            XElement eProcedures)
        {
            //First, get all the matching PatientProcedureHistory records
            var ppHistoryList = ObjectContext.EntityMapFactory.CreateEntityList<PatientProcedureHistory>();
            // The patient condition is always applied; each date condition is added only when its
            // bound is set, so with no bounds every history row for the patient is fetched. With
            // both bounds set, a row passes when it went inactive on or after StartDate and became
            // active on or before EndDate, meaning its active span overlaps the window.
            var qualifiers = new DynamicQualifier();
            qualifiers.AppendCondition("PatientUid", hintConfiguration.PatientUid);
            if (hintConfiguration.StartDate != null)
                qualifiers.AppendConditionOrNull("InactiveDate", DynamicQualifier.ComparisonType.GreaterThanOrEqual, hintConfiguration.StartDate);
            if (hintConfiguration.EndDate != null)
                qualifiers.AppendConditionOrNull("ActiveDate", DynamicQualifier.ComparisonType.LessThanOrEqual, hintConfiguration.EndDate);
            var fsPPHistory = new FetchSpecification(typeof(PatientProcedureHistory));
            fsPPHistory.Qualifier = qualifiers.Qualifer;
            ppHistoryList = (IEntityObjectList<PatientProcedureHistory>)hintConfiguration.ObjectContext.GetObjects(fsPPHistory, false, GetObjectsRules.KeepExisting);
            if (ppHistoryList.Count >= 0)
            {
                // Sorting on the boolean IsCurrentHistoryRow ascending puts rows where it is false
                // ahead of current rows, assuming the comparer uses the natural boolean order.
                ppHistoryList.Sort(new PropertyComparer("IsCurrentHistoryRow", SortDirection.Ascending));
                foreach (var ppHistory in ppHistoryList)
                {
                    // Rows with no linked Procedure are skipped because the SNOMED lookup below
                    // reads Procedure.SnomedConceptID; deleted rows are skipped as well.
                    if (ppHistory.Procedure != null && ppHistory.IsDelete == false)
                    {
                        // The element is named after the entity's table, so history entries and
                        // visit-procedure entries can be told apart by element name inside the
                        // same parent.
                        var eProcedure = new XElement(ppHistory.EntityMap.TableName);
                        eProcedures.Add(eProcedure);

                        eProcedure.SetAttributeValue("Uid", ppHistory.PatientProcedureHistoryUid);
                        eProcedure.SetAttributeValue("Code", ppHistory.Code);
                        eProcedure.SetAttributeValue("OriginalText", ppHistory.ShortDescription);


                        // The five trigger attributes are written together and only when a trigger
                        // code is found; otherwise the entry carries none of them.
                        var triggerCode = TriggerCodeIdentifier.TryGetTriggerCode(ppHistory, hintConfiguration.ObjectContext);
                        if (triggerCode.Found)
                        {
                            eProcedure.SetAttributeValue("containsTriggerCode", triggerCode.Code);
                            eProcedure.SetAttributeValue("triggerCodeSystemName", triggerCode.CodeSystemName);
                            eProcedure.SetAttributeValue("triggerCodeSystem", triggerCode.CodeSystemOid);
                            eProcedure.SetAttributeValue("triggerCodeValueSet", triggerCode.ResourceId);
                            eProcedure.SetAttributeValue("triggerCodeValueSetVersion", triggerCode.Version);
                        }

                        // The SNOMED code comes from the linked master Procedure, while the CPT
                        // code uses the history row's own Code.
                        ccdHintCode.AddSnomedCode(eProcedure, ppHistory.Procedure.SnomedConceptID, ppHistory.ShortDescription);
                        ccdHintCode.AddCptCode(eProcedure, ppHistory.Code, ppHistory.ShortDescription);

                        // One document per history row, loaded by whichever branch below finds DPN
                        // text; the last branch never loads it.
                        var dpnXMLDocument = new XmlDocument();
                        // Diagnoses and DPN data come from the first source present, in order: the
                        // performing visit procedure, then the ordering visit procedure, then the
                        // row's visit. Only one of these is ever used for a row.
                        if (ppHistory.PerformVisitProcedure != null)
                        {
                            var vp = ppHistory.PerformVisitProcedure;
                            // The VisitDxList is added only when at least one diagnosis link
                            // exists, so an entry without links has no list rather than an empty
                            // one.
                            if (vp.VisitProcedureDiagnosisVisitProcedure != null && vp.VisitProcedureDiagnosisVisitProcedure.Count > 0)
                            {
                                var eDxList = new XElement("VisitDxList");
                                eProcedure.Add(eDxList);

                                foreach (VisitProcedureDiagnosis vpd in vp.VisitProcedureDiagnosisVisitProcedure)
                                {
                                    var eDx = new XElement("VisitDx");
                                    eDxList.Add(eDx);

                                    eDx.SetAttributeValue("Uid", vpd.VisitDiagnosisUid);
                                }
                            }

                            // Additional text and site attributes are produced only when the visit
                            // procedure has DpnXml; LoadXml throws on malformed text, which ends
                            // the whole Generate call.
                            if (ppHistory.PerformVisitProcedure.DpnXml != null)
                            {
                                eProcedure.Add(AddAdditionalTextElement(hintConfiguration, ppHistory.PerformVisitProcedure));

                                dpnXMLDocument.LoadXml(ppHistory.PerformVisitProcedure.DpnXml);

                                // Site attributes are written only when a "Site of procedure" node
                                // exists; its level-1 child supplies both values, and each
                                // ParseXMLValue call re-runs that query. If the child or its
                                // lookup is missing, the attributes are set to empty strings.
                                if (dpnXMLDocument.SelectSingleNode("//Dpn/Node[@Id='Site of procedure']") != null)
                                {
                                    var siteCode = this.ParseXMLValue(hintConfiguration, dpnXMLDocument, "//Dpn/Node[@Id='Site of procedure']/Node[@Level='1']", "Code");
                                    var siteName = this.ParseXMLValue(hintConfiguration, dpnXMLDocument, "//Dpn/Node[@Id='Site of procedure']/Node[@Level='1']", "Name");

                                    eProcedure.SetAttributeValue("siteCode", siteCode);
                                    eProcedure.SetAttributeValue("siteName", siteName);
                                }
                            }
                        }
                        else if (ppHistory.OrderedVisitProcedure != null)
                        {
                            // This branch repeats the performing branch step for step, using the
                            // ordering visit procedure as its source.
                            var vp = ppHistory.OrderedVisitProcedure;
                            if (vp.VisitProcedureDiagnosisVisitProcedure != null && vp.VisitProcedureDiagnosisVisitProcedure.Count > 0)
                            {
                                var eDxList = new XElement("VisitDxList");
                                eProcedure.Add(eDxList);

                                foreach (VisitProcedureDiagnosis vpd in vp.VisitProcedureDiagnosisVisitProcedure)
                                {
                                    var eDx = new XElement("VisitDx");
                                    eDxList.Add(eDx);

                                    eDx.SetAttributeValue("Uid", vpd.VisitDiagnosisUid);
                                }
                            }

                            if (ppHistory.OrderedVisitProcedure.DpnXml != null)
                            {
                                eProcedure.Add(AddAdditionalTextElement(hintConfiguration, ppHistory.OrderedVisitProcedure));

                                dpnXMLDocument.LoadXml(ppHistory.OrderedVisitProcedure.DpnXml);

                                if (dpnXMLDocument.SelectSingleNode("//Dpn/Node[@Id='Site of procedure']") != null)
                                {
                                    var siteCode = this.ParseXMLValue(hintConfiguration, dpnXMLDocument, "//Dpn/Node[@Id='Site of procedure']/Node[@Level='1']", "Code");
                                    var siteName = this.ParseXMLValue(hintConfiguration, dpnXMLDocument, "//Dpn/Node[@Id='Site of procedure']/Node[@Level='1']", "Name");

                                    eProcedure.SetAttributeValue("siteCode", siteCode);
                                    eProcedure.SetAttributeValue("siteName", siteName);
                                }
                            }
                        }
                        else if (ppHistory.Visit != null
                            && ppHistory.Visit.VisitDiagnosisVisit != null)
                        {
                            var eDxList = new XElement("VisitDxList");
                            eProcedure.Add(eDxList);

                            foreach (VisitDiagnosis vpd in ppHistory.Visit.VisitDiagnosisVisit)
                            {
                                var eDx = new XElement("VisitDx");
                                eDxList.Add(eDx);

                                eDx.SetAttributeValue("Uid", vpd.VisitDiagnosisUid);
                            }
                        }
                    }
                }
            }
        }

        private void CreateProcedureEntriesForVisitProcedures(IHintConfiguration hintConfiguration,
            XElement eProcedures)
        {
            // The visits come from the configuration, so which visits are covered is decided there
            // and not by the date window used for history rows.
            var visitList = hintConfiguration.GetVisits();

            foreach (Visit visit in visitList)
            {
                // Procedures are emitted per visit in DisplayOrder, with visits taken in the order
                // GetVisits returns them.
                var vpList = visit.VisitProcedureVisit.GetSortedList("DisplayOrder", SortDirection.Ascending);
                foreach (VisitProcedure vp in vpList)
                {
                    // Only a non-deleted, performed procedure that is not flagged IsEM qualifies.
                    // It must also have a linked Procedure whose code type is neither care plan
                    // nor referral; ordered-only procedures are left out of this source.
                    if (vp != null
                        && vp.IsDelete == false
                        && vp.Procedure != null
                        && vp.Procedure.ProcedureCodeTypeUid != SystemGuid.ProcedureCodeType_CarePlan
                        && vp.Procedure.ProcedureCodeTypeUid != SystemGuid.ProcedureCodeType_Referral
                        && vp.IsPerformed
                        && !vp.IsEM)
                    {
                        // Unlike history entries, these carry a Name attribute, and both codes
                        // below come from the master Procedure rather than from the row.
                        var eProcedure = new XElement(vp.EntityMap.TableName);
                        eProcedures.Add(eProcedure);

                        eProcedure.SetAttributeValue("Uid", vp.VisitProcedureUid);
                        eProcedure.SetAttributeValue("Name", vp.Name);
                        eProcedure.SetAttributeValue("OriginalText", vp.Procedure.ShortDescription);


                        var triggerCode = TriggerCodeIdentifier.TryGetTriggerCode(vp, hintConfiguration.ObjectContext);
                        if (triggerCode.Found)
                        {
                            eProcedure.SetAttributeValue("containsTriggerCode", triggerCode.Code);
                            eProcedure.SetAttributeValue("triggerCodeSystemName", triggerCode.CodeSystemName);
                            eProcedure.SetAttributeValue("triggerCodeSystem", triggerCode.CodeSystemOid);
                            eProcedure.SetAttributeValue("triggerCodeValueSet", triggerCode.ResourceId);
                            eProcedure.SetAttributeValue("triggerCodeValueSetVersion", triggerCode.Version);
                        }

                        ccdHintCode.AddSnomedCode(eProcedure, vp.Procedure.SnomedConceptID, vp.Procedure.ShortDescription);
                        ccdHintCode.AddCptCode(eProcedure, vp.Procedure.Code, vp.Procedure.ShortDescription);

                        // The view may return no rows for this procedure, in which case the helper
                        // returns null and nothing is added.
                        var procedureAdditionalText = this.AddAdditionalTextElement(hintConfiguration, vp);
                        if (procedureAdditionalText != null)
                            eProcedure.Add(procedureAdditionalText);

                        // Only this procedure's own diagnosis links are listed; there is no
                        // fallback to all of the visit's diagnoses here.
                        if (vp.VisitProcedureDiagnosisVisitProcedure != null && vp.VisitProcedureDiagnosisVisitProcedure.Count > 0)
                        {
                            var eDxList = new XElement("VisitDxList");
                            eProcedure.Add(eDxList);

                            foreach (VisitProcedureDiagnosis vpd in vp.VisitProcedureDiagnosisVisitProcedure)
                            {
                                var eDx = new XElement("VisitDx");
                                eDxList.Add(eDx);

                                eDx.SetAttributeValue("Uid", vpd.VisitDiagnosisUid);
                            }
                        }

                        var dpnXMLDocument = new XmlDocument();

                        // Site extraction follows the same rules as for history rows, but the
                        // additional text above is fetched whether or not DpnXml is present.
                        if (vp.DpnXml != null)
                        {
                            dpnXMLDocument.LoadXml(vp.DpnXml);

                            if (dpnXMLDocument.SelectSingleNode("//Dpn/Node[@Id='Site of procedure']") != null)
                            {
                                var siteCode = this.ParseXMLValue(hintConfiguration, dpnXMLDocument, "//Dpn/Node[@Id='Site of procedure']/Node[@Level='1']", "Code");
                                var siteName = this.ParseXMLValue(hintConfiguration, dpnXMLDocument, "//Dpn/Node[@Id='Site of procedure']/Node[@Level='1']", "Name");

                                eProcedure.SetAttributeValue("siteCode", siteCode);
                                eProcedure.SetAttributeValue("siteName", siteName);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Fetches the DPN view rows for one visit procedure and joins their DpnPathName values
        /// with ", " in the order returned, e.g. "A" and "B" give OriginalText "A, B". Returns null
        /// when the view has no rows, so callers must decide whether to add the result.
        /// </summary>
        private XElement AddAdditionalTextElement(IHintConfiguration hintConfiguration, VisitProcedure vp)
        {
            var fs = new FetchSpecification(typeof(ViewVisitProcedureDpn));
            fs.Qualifier = Qualifier.Format("VisitProcedureUid={0}", vp.VisitProcedureUid);
            var viewVisitProcedureDpns = (IEntityObjectList<ViewVisitProcedureDpn>)hintConfiguration.ObjectContext.GetObjects(fs, false, GetObjectsRules.KeepExisting);

            if (viewVisitProcedureDpns.Count > 0)
            {
                var eNote = new XElement("ViewVisitProcedureDpn");
                var DpnPathName = "";
                foreach (ViewVisitProcedureDpn dpn in viewVisitProcedureDpns)
                {
                    // The separator depends on the accumulated text rather than on position: if
                    // the first path is empty and the second is "B", the result is "B" with no
                    // leading comma.
                    if (DpnPathName != "")
                    {
                        DpnPathName = DpnPathName + ", " + dpn.DpnPathName;
                    }
                    else
                    {
                        DpnPathName = DpnPathName + dpn.DpnPathName;
                    }
                }
                eNote.SetAttributeValue("OriginalText", DpnPathName);

                return eNote;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Resolves the first node matching path to a display value. Code yields ExternalID or the
        /// SNOMED conceptId, and Name yields Name or the SNOMED term. An empty string is returned
        /// when the node, its FindTableUid attribute, the find table or the target record is
        /// missing, or when variable is anything other than "Code" or "Name".
        /// </summary>
        private string ParseXMLValue(IHintConfiguration hintConfiguration, XmlDocument dpnXMLDocument, string path, string variable)
        {
            if (dpnXMLDocument.SelectSingleNode(path) != null)
            {
                var dpnXMLNodeLocal = dpnXMLDocument.SelectSingleNode(path);
                if (dpnXMLNodeLocal.Attributes["FindTableUid"] != null)
                {
                    // FindTableUid names the lookup table, and FindUid on the same node names the
                    // record within it; both are read from the selected node.
                    var findTable =
                        hintConfiguration.ObjectContext.GetObjectFromTable<ListFindTable>(
                            dpnXMLNodeLocal.Attributes["FindTableUid"].Value, ObjectContext.LoadRules.KeepExisting);

                    if (findTable != null)
                    {
                        // The find table's name picks the record type: SNOMED descriptions are
                        // read from MasterSnomedDescription, and every other table is read as
                        // user-defined list data.
                        if (findTable.Name != "SNOMED Description")
                        {
                            var listUserDefinedData =
                                hintConfiguration.ObjectContext.GetObjectFromTable<ListUserDefinedData>(
                                    dpnXMLNodeLocal.Attributes["FindUid"].Value, ObjectContext.LoadRules.KeepExisting);

                            if (listUserDefinedData != null)
                            {
                                switch (variable)
                                {
                                    case "Code":
                                        return listUserDefinedData.ExternalID;
                                    case "Name":
                                        return listUserDefinedData.Name;
                                    default:
                                        break;
                                }
                            }
                        }
                        else
                        {
                            var snomedDescription = hintConfiguration.ObjectContext.GetObjectFromTable<MasterSnomedDescription>(
                                        dpnXMLNodeLocal.Attributes["FindUid"].Value, ObjectContext.LoadRules.KeepExisting);

                            if (snomedDescription != null)
                            {
                                switch (variable)
                                {
                                    case "Code":
                                        // The numeric concept id is converted to text so both
                                        // lookup kinds return strings.
                                        return snomedDescription.conceptId.ToString();
                                    case "Name":
                                        return snomedDescription.term;
                                    default:
                                        break;
                                }
                            }
                        }
                    }
                    else
                    {
                        // A missing find table gives the same empty result as every other failed
                        // lookup that falls through to the end.
                        return "";
                    }
                }
            }
            return "";
        }
    }
}
