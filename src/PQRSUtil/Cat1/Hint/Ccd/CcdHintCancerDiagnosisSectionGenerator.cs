/*
 * Builds a CancerDiagnosisEntry XML element holding one VisitDiagnosis child for each distinct
 * diagnosis found on the configuration's visits. Generate walks every visit and its diagnoses and
 * drops several kinds: deleted ones, ones whose visit falls outside the optional start and end
 * dates, duplicates by Code9 and Code10, and ones without DPN XML. It hands each remaining
 * diagnosis to CreateVisitDiagnosisElement. That method copies the diagnosis codes and flattens
 * the fields of any cancer diagnosis, clinical TNM or pathologic TNM group found in the stored XML
 * into attributes. ParseXMLValue resolves each field through records fetched from the
 * configuration's ObjectContext, falling back to the XML node's own attributes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Neo.Core;
using Neo.Core.BusinessFramework;
using Neo.Framework.Core;
using cyviRix.Prm.BusinessObject;
using System.Xml;
using System.Xml.Linq;
using Neo.ApplicationFramework.Common;

namespace PQRSUtil.Cat1.Hint.Ccd
{
    internal class CcdHintCancerDiagnosisSectionGenerator : IHintSectionGenerator
    {
        /// <summary>
        /// Returns the container even when nothing qualifies, so callers always get an element,
        /// possibly with no children. The container also serves as the duplicate register: each
        /// check searches the children already added. The first qualifying occurrence of a code
        /// pair, in visit order and then diagnosis order, is the one kept.
        /// </summary>
        public XElement Generate(IHintConfiguration hintConfiguration)
        {
            XElement eCancerDiagnosis = new XElement("CancerDiagnosisEntry");
            foreach (Visit visit in hintConfiguration.GetVisits())
            {
                foreach (VisitDiagnosis visitDiagnosis in visit.VisitDiagnosisVisit)
                {
                    // Deleted diagnoses are skipped before any other test, so they never register
                    // a code pair and cannot block a later live copy.
                    if (visitDiagnosis.IsDelete) { continue; }

                    // Both bounds are inclusive. A visit whose VisitDate equals StartDate gives
                    // VisitDate < StartDate as false, so its diagnosis is kept. An absent bound
                    // filters nothing.
                    if (hintConfiguration.StartDate.HasValue)
                    {
                        if (visit.VisitDate < hintConfiguration.StartDate)
                        {
                            continue;
                        }
                    }

                    if (hintConfiguration.EndDate.HasValue)
                    {
                        if (visit.VisitDate > hintConfiguration.EndDate)
                        {
                            continue;
                        }
                    }

                    // This check runs before the DpnXml test, but only added elements are
                    // searched, so a diagnosis without DPN XML never claims its code pair.
                    // Example: visit A has Code9 'X1' with Code10 null, and visit B has Code9 'X1'
                    // with Code10 empty. B's diagnosis is skipped because both Code10 values
                    // compare as empty.
                    if (WasVisitDiaganosisAlreadyAdded(eCancerDiagnosis, visitDiagnosis))
                    {
                        continue;
                    }

                    // Diagnoses without stored DPN XML produce no element at all. Every child
                    // written here had XML to parse, even if none of its groups are present in it.
                    if (visitDiagnosis.DpnXml == null) { continue; }

                    XElement e = CreateVisitDiagnosisElement(hintConfiguration, visitDiagnosis, visit);
                    eCancerDiagnosis.Add(e);
                }
            }
            return eCancerDiagnosis;
        }
        /// <summary>
        /// Two diagnoses count as the same when both Code9 and Code10 match. A missing Code10
        /// attribute stands for an empty or null code and matches either.
        /// </summary>
        private bool WasVisitDiaganosisAlreadyAdded(XElement eCancerDiagnosis, VisitDiagnosis visitDiagnosis)
        {
            // Code9 is compared through the attribute cast. A null Code9 writes no attribute, and
            // a missing attribute casts to null, so two null Code9 values also match. String
            // equality here is ordinal and case-sensitive.
            var diagnosesAdded = from v in eCancerDiagnosis.Elements("VisitDiagnosis")
                                 where (string)v.Attribute("Code9") == visitDiagnosis.Code9
                                 && ((string)v.Attribute("Code10") ?? "") == (visitDiagnosis.Code10 ?? "")
                                 select v;
            return diagnosesAdded.Any();
        }
        /// <summary>
        /// Starts with the identity and code attributes that every child carries, then adds one
        /// attribute block per DPN group found in the XML. The groups are independent: the XML may
        /// hold any mix of the cancer diagnosis, clinical TNM and pathologic TNM groups, and only
        /// those present contribute attributes.
        /// </summary>
        private XElement CreateVisitDiagnosisElement(IHintConfiguration hintConfiguration, VisitDiagnosis visitDiagnosis, Visit visit)
        {
            XElement e = new XElement("VisitDiagnosis");
            e.SetAttributeValue("Uid", visitDiagnosis.VisitDiagnosisUid);
            e.SetAttributeValue("Name", visitDiagnosis.Name);
            e.SetAttributeValue("Code9", visitDiagnosis.Code9);
            // Code10 is written only when non-empty, which is why a missing Code10 attribute means
            // empty in the duplicate check.
            if (!String.IsNullOrEmpty(visitDiagnosis.Code10))
            {
                e.SetAttributeValue("Code10", visitDiagnosis.Code10);
            }
            // The nullable companion property decides whether a concept id exists;
            // SnomedCTConceptId is read only after that check passes.
            if (visitDiagnosis.SnomedCTConceptIdNull.HasValue)
            {
                e.SetAttributeValue("SnomedCTConceptId", visitDiagnosis.SnomedCTConceptId);
            }

            XmlDocument dpnXMLDocument = new XmlDocument();
            if (visitDiagnosis.DpnXml != null)
            {
                // LoadXml throws XmlException on malformed XML, and nothing here catches it, so
                // the exception propagates out of Generate.
                dpnXMLDocument.LoadXml(visitDiagnosis.DpnXml);
                XmlElement dpnXMLRootElement = dpnXMLDocument.DocumentElement;

                // Each group test uses the same root path as its field paths, so fields are read
                // only when their parent group exists. A field node missing from a present group
                // yields an empty string from ParseXMLValue, which is written as an empty
                // attribute.
                if (dpnXMLDocument.SelectSingleNode("//Dpn/Node[@Id='Cancer Diagnosis Entry']") != null)
                {
                    //DIAGNOSIS DATE
                    string diagnosisDate = ParseXMLValue(hintConfiguration, dpnXMLDocument, "//Dpn/Node[@Id='Cancer Diagnosis Entry']/Node[@Id='Diagnosis Date']", "Name");

                    //BEHAVIOR
                    string behaviorCode = ParseXMLValue(hintConfiguration, dpnXMLDocument, "//Dpn/Node[@Id='Cancer Diagnosis Entry']/Node[@Id='Behavior']", "Code");
                    string behaviorName = ParseXMLValue(hintConfiguration, dpnXMLDocument, "//Dpn/Node[@Id='Cancer Diagnosis Entry']/Node[@Id='Behavior']", "Name");

                    //PRIMARY SITE
                    string primarySiteCode = ParseXMLValue(hintConfiguration, dpnXMLDocument, "//Dpn/Node[@Id='Cancer Diagnosis Entry']/Node[@Id='Primary Site']", "Code");
                    string primarySiteName = ParseXMLValue(hintConfiguration, dpnXMLDocument, "//Dpn/Node[@Id='Cancer Diagnosis Entry']/Node[@Id='Primary Site']", "Name");

                    //DIAGNOSTIC CONFIRMATION
                    string diagnosticConfirmationCode = ParseXMLValue(hintConfiguration, dpnXMLDocument, "//Dpn/Node[@Id='Cancer Diagnosis Entry']/Node[@Id='Diagnostic Confirmation']", "Code");
                    string diagnosticConfirmationName = ParseXMLValue(hintConfiguration, dpnXMLDocument, "//Dpn/Node[@Id='Cancer Diagnosis Entry']/Node[@Id='Diagnostic Confirmation']", "Name");

                    //DIAGNOSTIC HISTOLOGIC TYPE
                    string histologicTypeCode = ParseXMLValue(hintConfiguration, dpnXMLDocument, "//Dpn/Node[@Id='Cancer Diagnosis Entry']/Node[@Id='Histologic Type']", "Code");
                    string histologicTypeName = ParseXMLValue(hintConfiguration, dpnXMLDocument, "//Dpn/Node[@Id='Cancer Diagnosis Entry']/Node[@Id='Histologic Type']", "Name");

                    //LATERALITY
                    string lateralityCode = ParseXMLValue(hintConfiguration, dpnXMLDocument, "//Dpn/Node[@Id='Cancer Diagnosis Entry']/Node[@Id='Laterality']", "Code");
                    string lateralityName = ParseXMLValue(hintConfiguration, dpnXMLDocument, "//Dpn/Node[@Id='Cancer Diagnosis Entry']/Node[@Id='Laterality']", "Name");

                    //PATIENT GRADE GROUP
                    string patientGradeCode = ParseXMLValue(hintConfiguration, dpnXMLDocument, "//Dpn/Node[@Id='Cancer Diagnosis Entry']/Node[@Id='Grade']", "Code");
                    string patientGradeName = ParseXMLValue(hintConfiguration, dpnXMLDocument, "//Dpn/Node[@Id='Cancer Diagnosis Entry']/Node[@Id='Grade']", "Name");

                    // VisitDate is written only inside this group, so children without a cancer
                    // diagnosis group carry no VisitDate attribute.
                    e.SetAttributeValue("VisitDate", visit.VisitDate);
                    e.SetAttributeValue("DiagnosisDate", diagnosisDate);
                    e.SetAttributeValue("BehaviorCode", behaviorCode);
                    e.SetAttributeValue("BehaviorName", behaviorName);
                    e.SetAttributeValue("DiagnosticConfirmationCode", diagnosticConfirmationCode);
                    e.SetAttributeValue("DiagnosticConfirmationName", diagnosticConfirmationName);
                    e.SetAttributeValue("HistologicTypeCode", histologicTypeCode);
                    e.SetAttributeValue("HistologicTypeName", histologicTypeName);
                    e.SetAttributeValue("LateralityCode", lateralityCode);
                    e.SetAttributeValue("LateralityName", lateralityName);
                    e.SetAttributeValue("PrimarySiteCode", primarySiteCode);
                    e.SetAttributeValue("PrimarySiteName", primarySiteName);
                    e.SetAttributeValue("GradeCode", patientGradeCode);
                    e.SetAttributeValue("GradeName", patientGradeName);
                }

                // The clinical group is read independently of the cancer diagnosis group and can
                // add its attributes to the same child even when that group is absent.
                if (dpnXMLDocument.SelectSingleNode("//Dpn/Node[@Id='TNM Clinical Stage Entry']") != null)
                {
                    // The group node itself must carry a RelDpnGroupDpnNodeUid attribute, read
                    // here without a null check. Its text is copied verbatim into tnmClinicalUid
                    // without any lookup.
                    string tnmClinicalUid = dpnXMLDocument.SelectSingleNode("//Dpn/Node[@Id='TNM Clinical Stage Entry']").Attributes["RelDpnGroupDpnNodeUid"].InnerText;

                    //TNM CLINICAL STAGE GROUP
                    string clinicalstageGroupCode = ParseXMLValue(hintConfiguration, dpnXMLDocument, "//Dpn/Node[@Id='TNM Clinical Stage Entry']/Node[@Id='TNM Clinical Stage Group']", "Code");
                    string clinicalstageGroupName = ParseXMLValue(hintConfiguration, dpnXMLDocument, "//Dpn/Node[@Id='TNM Clinical Stage Entry']/Node[@Id='TNM Clinical Stage Group']", "Name");

                    //TNM CLINICAL STAGE DESCRIPTOR
                    string clinicalstageDescriptorCode = ParseXMLValue(hintConfiguration, dpnXMLDocument, "//Dpn/Node[@Id='TNM Clinical Stage Entry']/Node[@Id='TNM Clinical Stage Descriptor']", "Code");
                    string clinicalstageDescriptorName = ParseXMLValue(hintConfiguration, dpnXMLDocument, "//Dpn/Node[@Id='TNM Clinical Stage Entry']/Node[@Id='TNM Clinical Stage Descriptor']", "Name");

                    //TNM CLINICAL EDITION
                    string clinicaleditionCode = ParseXMLValue(hintConfiguration, dpnXMLDocument, "//Dpn/Node[@Id='TNM Clinical Stage Entry']/Node[@Id='TNM Edition']", "Code");
                    string clinicaleditionName = ParseXMLValue(hintConfiguration, dpnXMLDocument, "//Dpn/Node[@Id='TNM Clinical Stage Entry']/Node[@Id='TNM Edition']", "Name");

                    //TNM CLINICAL STAGED BY
                    string clinicalstagedByCode = ParseXMLValue(hintConfiguration, dpnXMLDocument, "//Dpn/Node[@Id='TNM Clinical Stage Entry']/Node[@Id='TNM Clinical Staged By']", "Code");
                    string clinicalstagedByName = ParseXMLValue(hintConfiguration, dpnXMLDocument, "//Dpn/Node[@Id='TNM Clinical Stage Entry']/Node[@Id='TNM Clinical Staged By']", "Name");

                    //TNM CLINICAL T
                    string clinicalT_Code = ParseXMLValue(hintConfiguration, dpnXMLDocument, "//Dpn/Node[@Id='TNM Clinical Stage Entry']/Node[@Id='TNM Clinical T']", "Code");
                    string clinicalT_Name = ParseXMLValue(hintConfiguration, dpnXMLDocument, "//Dpn/Node[@Id='TNM Clinical Stage Entry']/Node[@Id='TNM Clinical T']", "Name");
                    // The T, N and M date nodes are read only for their Name. ParseXMLValue
                    // resolves that Name through its RelDpnGroupDpnNode branch when the node
                    // references one.
                    string clinicalT_DateName = ParseXMLValue(hintConfiguration, dpnXMLDocument, "//Dpn/Node[@Id='TNM Clinical Stage Entry']/Node[@Id='TNM Clinical T Date']", "Name");

                    //TNM CLINICAL N
                    string clinicalN_Code = ParseXMLValue(hintConfiguration, dpnXMLDocument, "//Dpn/Node[@Id='TNM Clinical Stage Entry']/Node[@Id='TNM Clinical N']", "Code");
                    string clinicalN_Name = ParseXMLValue(hintConfiguration, dpnXMLDocument, "//Dpn/Node[@Id='TNM Clinical Stage Entry']/Node[@Id='TNM Clinical N']", "Name");
                    string clinicalN_DateName = ParseXMLValue(hintConfiguration, dpnXMLDocument, "//Dpn/Node[@Id='TNM Clinical Stage Entry']/Node[@Id='TNM Clinical N Date']", "Name");

                    //TNM CLINICAL M
                    string clinicalM_Code = ParseXMLValue(hintConfiguration, dpnXMLDocument, "//Dpn/Node[@Id='TNM Clinical Stage Entry']/Node[@Id='TNM Clinical M']", "Code");
                    string clinicalM_Name = ParseXMLValue(hintConfiguration, dpnXMLDocument, "//Dpn/Node[@Id='TNM Clinical Stage Entry']/Node[@Id='TNM Clinical M']", "Name");
                    string clinicalM_DateName = ParseXMLValue(hintConfiguration, dpnXMLDocument, "//Dpn/Node[@Id='TNM Clinical Stage Entry']/Node[@Id='TNM Clinical M Date']", "Name");

                    e.SetAttributeValue("tnmClinicalUid", tnmClinicalUid);

                    // The TNM attribute names start lower-case, unlike the cancer diagnosis ones.
                    // XML attribute names are case-sensitive, so anything reading this element
                    // depends on the casing exactly as written.
                    e.SetAttributeValue("clinicalstageGroupCode", clinicalstageGroupCode);
                    e.SetAttributeValue("clinicalstageGroupName", clinicalstageGroupName);
                    e.SetAttributeValue("clinicalstageDescriptorCode", clinicalstageDescriptorCode);
                    e.SetAttributeValue("clinicalstageDescriptorName", clinicalstageDescriptorName);
                    e.SetAttributeValue("clinicaleditionCode", clinicaleditionCode);
                    e.SetAttributeValue("clinicaleditionName", clinicaleditionName);
                    e.SetAttributeValue("clinicalstagedByCode", clinicalstagedByCode);
                    e.SetAttributeValue("clinicalstagedByName", clinicalstagedByName);
                    e.SetAttributeValue("clinicalT_Code", clinicalT_Code);
                    e.SetAttributeValue("clinicalT_Name", clinicalT_Name);
                    e.SetAttributeValue("clinicalT_DateName", clinicalT_DateName);
                    e.SetAttributeValue("clinicalN_Code", clinicalN_Code);
                    e.SetAttributeValue("clinicalN_Name", clinicalN_Name);
                    e.SetAttributeValue("clinicalN_DateName", clinicalN_DateName);
                    e.SetAttributeValue("clinicalM_Code", clinicalM_Code);
                    e.SetAttributeValue("clinicalM_Name", clinicalM_Name);
                    e.SetAttributeValue("clinicalM_DateName", clinicalM_DateName);
                }

                // Mirrors the clinical group field for field under the pathologic group's own node
                // names. It needs the same RelDpnGroupDpnNodeUid attribute on the group node.
                if (dpnXMLDocument.SelectSingleNode("//Dpn/Node[@Id='TNM Pathologic Stage Observation']") != null)
                {
                    string tnmPathologicUid = dpnXMLDocument.SelectSingleNode("//Dpn/Node[@Id='TNM Pathologic Stage Observation']").Attributes["RelDpnGroupDpnNodeUid"].InnerText;

                    //TNM PATHOLOGIC STAGE GROUP
                    string pathologicstageGroupCode = ParseXMLValue(hintConfiguration, dpnXMLDocument, "//Dpn/Node[@Id='TNM Pathologic Stage Observation']/Node[@Id='TNM Pathologic Stage Group']", "Code");
                    string pathologicstageGroupName = ParseXMLValue(hintConfiguration, dpnXMLDocument, "//Dpn/Node[@Id='TNM Pathologic Stage Observation']/Node[@Id='TNM Pathologic Stage Group']", "Name");

                    //TNM PATHOLOGIC STAGE DESCRIPTOR
                    string pathologicstageDescriptorCode = ParseXMLValue(hintConfiguration, dpnXMLDocument, "//Dpn/Node[@Id='TNM Pathologic Stage Observation']/Node[@Id='TNM Pathologic Stage Descriptor']", "Code");
                    string pathologicstageDescriptorName = ParseXMLValue(hintConfiguration, dpnXMLDocument, "//Dpn/Node[@Id='TNM Pathologic Stage Observation']/Node[@Id='TNM Pathologic Stage Descriptor']", "Name");

                    //TNM PATHOLOGIC EDITION
                    string pathologiceditionCode = ParseXMLValue(hintConfiguration, dpnXMLDocument, "//Dpn/Node[@Id='TNM Pathologic Stage Observation']/Node[@Id='TNM Edition']", "Code");
                    string pathologiceditionName = ParseXMLValue(hintConfiguration, dpnXMLDocument, "//Dpn/Node[@Id='TNM Pathologic Stage Observation']/Node[@Id='TNM Edition']", "Name");

                    //TNM PATHOLOGIC STAGED BY
                    string pathologicstagedByCode = ParseXMLValue(hintConfiguration, dpnXMLDocument, "//Dpn/Node[@Id='TNM Pathologic Stage Observation']/Node[@Id='TNM Pathologic Staged By']", "Code");
                    string pathologicstagedByName = ParseXMLValue(hintConfiguration, dpnXMLDocument, "//Dpn/Node[@Id='TNM Pathologic Stage Observation']/Node[@Id='TNM Pathologic Staged By']", "Name");

                    //TNM PATHOLOGIC T
                    string pathologicT_Code = ParseXMLValue(hintConfiguration, dpnXMLDocument, "//Dpn/Node[@Id='TNM Pathologic Stage Observation']/Node[@Id='TNM Pathologic T']", "Code");
                    string pathologicT_Name = ParseXMLValue(hintConfiguration, dpnXMLDocument, "//Dpn/Node[@Id='TNM Pathologic Stage Observation']/Node[@Id='TNM Pathologic T']", "Name");
                    string pathologicT_DateName = ParseXMLValue(hintConfiguration, dpnXMLDocument, "//Dpn/Node[@Id='TNM Pathologic Stage Observation']/Node[@Id='TNM Pathologic T Date']", "Name");

                    //TNM PATHOLOGIC N
                    string pathologicN_Code = ParseXMLValue(hintConfiguration, dpnXMLDocument, "//Dpn/Node[@Id='TNM Pathologic Stage Observation']/Node[@Id='TNM Pathologic N']", "Code");
                    string pathologicN_Name = ParseXMLValue(hintConfiguration, dpnXMLDocument, "//Dpn/Node[@Id='TNM Pathologic Stage Observation']/Node[@Id='TNM Pathologic N']", "Name");
                    string pathologicN_DateName = ParseXMLValue(hintConfiguration, dpnXMLDocument, "//Dpn/Node[@Id='TNM Pathologic Stage Observation']/Node[@Id='TNM Pathologic N Date']", "Name");

                    //TNM PATHOLOGIC M
                    string pathologicM_Code = ParseXMLValue(hintConfiguration, dpnXMLDocument, "//Dpn/Node[@Id='TNM Pathologic Stage Observation']/Node[@Id='TNM Pathologic M']", "Code");
                    string pathologicM_Name = ParseXMLValue(hintConfiguration, dpnXMLDocument, "//Dpn/Node[@Id='TNM Pathologic Stage Observation']/Node[@Id='TNM Pathologic M']", "Name");
                    string pathologicM_DateName = ParseXMLValue(hintConfiguration, dpnXMLDocument, "//Dpn/Node[@Id='TNM Pathologic Stage Observation']/Node[@Id='TNM Pathologic M Date']", "Name");

                    e.SetAttributeValue("tnmPathologicUid", tnmPathologicUid);

                    e.SetAttributeValue("pathologicstageGroupCode", pathologicstageGroupCode);
                    e.SetAttributeValue("pathologicstageGroupName", pathologicstageGroupName);
                    e.SetAttributeValue("pathologicstageDescriptorCode", pathologicstageDescriptorCode);
                    e.SetAttributeValue("pathologicstageDescriptorName", pathologicstageDescriptorName);
                    e.SetAttributeValue("pathologiceditionCode", pathologiceditionCode);
                    e.SetAttributeValue("pathologiceditionName", pathologiceditionName);
                    e.SetAttributeValue("pathologicstagedByCode", pathologicstagedByCode);
                    e.SetAttributeValue("pathologicstagedByName", pathologicstagedByName);
                    e.SetAttributeValue("pathologicT_Code", pathologicT_Code);
                    e.SetAttributeValue("pathologicT_Name", pathologicT_Name);
                    e.SetAttributeValue("pathologicT_DateName", pathologicT_DateName);
                    e.SetAttributeValue("pathologicN_Code", pathologicN_Code);
                    e.SetAttributeValue("pathologicN_Name", pathologicN_Name);
                    e.SetAttributeValue("pathologicN_DateName", pathologicN_DateName);
                    e.SetAttributeValue("pathologicM_Code", pathologicM_Code);
                    e.SetAttributeValue("pathologicM_Name", pathologicM_Name);
                    e.SetAttributeValue("pathologicM_DateName", pathologicM_DateName);
                }
            }

            // A child is returned even when no group matched, carrying only the identity and code
            // attributes.
            return e;

        }

        /// <summary>
        /// Resolves one field, Code or Name, from the first child of the node at path. It tries
        /// three sources in order: a find-table reference, then a plain FindUid reference, then a
        /// RelDpnGroupDpnNode reference, with the child's own Id and Name attributes as the last
        /// fallback. A source whose lookup returns null lets the next one run. Reference attributes
        /// equal to the string form of Guid.Empty count as unset. If no source answers, the result
        /// is an empty string.
        /// </summary>
        private string ParseXMLValue(IHintConfiguration hintConfiguration, XmlDocument dpnXMLDocument, string path, string variable)
        {
            XmlNode mainXMLNode;
            if (path.Contains("TNM Clinical Stage Entry")) //This is necessary because they are another node level for Clinical and Pathologic
            {
                mainXMLNode = dpnXMLDocument.SelectSingleNode("//Dpn/Node[@Id='TNM Clinical Stage Entry']");
            }
            else
            {
                mainXMLNode = dpnXMLDocument.SelectSingleNode("//Dpn/Node[@Id='Cancer Diagnosis Entry']");
            }


            // A field node absent from a present group ends here with an empty string rather than
            // an exception.
            if (dpnXMLDocument.SelectSingleNode(path) != null)
            {
                XmlNode xmlNode = dpnXMLDocument.SelectSingleNode(path);
                // Only the first child node is examined, and later children are ignored. A field
                // node with no children yields null from the indexer, and the method returns an
                // empty string.
                if (xmlNode.ChildNodes[0] != null)
                {
                    //Find table
                    if (xmlNode.ChildNodes[0].Attributes["FindTableUid"] != null && xmlNode.ChildNodes[0].Attributes["FindTableUid"].Value != Guid.Empty.ToString())
                    {
                        // The table record decides how FindUid is interpreted. On this path the
                        // child must also carry a FindUid attribute, which is read without a null
                        // check.
                        ListFindTable listFindTable = hintConfiguration.ObjectContext.GetObjectFromTable<ListFindTable>(xmlNode.ChildNodes[0].Attributes["FindTableUid"].Value, ObjectContext.LoadRules.None);

                        if (listFindTable != null)
                        {
                            // Only a table named exactly 'SNOMED Description' sends FindUid to the
                            // SNOMED description records. Every other table name resolves it as
                            // user-defined list data.
                            if (listFindTable.Name != "SNOMED Description")
                            {
                                ListUserDefinedData userDefinedData = hintConfiguration.ObjectContext.GetObjectFromTable<ListUserDefinedData>(xmlNode.ChildNodes[0].Attributes["FindUid"].Value, ObjectContext.LoadRules.None);

                                if (userDefinedData != null)
                                {
                                    switch (variable)
                                    {
                                        case "Code":
                                            // An empty ExternalID gives an empty Code, not the
                                            // Name. For example, an entry with ExternalID null and
                                            // Name 'Left' yields Code '' and Name 'Left'.
                                            if (!String.IsNullOrEmpty(userDefinedData.ExternalID))
                                            {
                                                return userDefinedData.ExternalID;
                                            }
                                            return "";
                                        case "Name":
                                            return userDefinedData.Name;
                                    }
                                }
                            }
                            else
                            {
                                // For SNOMED entries the Code is the concept id as text and the
                                // Name is the term, so both come from one record.
                                MasterSnomedDescription snomedDescription = hintConfiguration.ObjectContext.GetObjectFromTable<MasterSnomedDescription>(xmlNode.ChildNodes[0].Attributes["FindUid"].Value, ObjectContext.LoadRules.None);

                                if (snomedDescription != null)
                                {
                                    switch (variable)
                                    {
                                        case "Code":
                                            return snomedDescription.conceptId.ToString();
                                        case "Name":
                                            return snomedDescription.term;
                                    }
                                }
                            }
                        }
                    }

                    //Dropdown and Checkbox and List control
                    if (xmlNode.ChildNodes[0].Attributes["FindUid"] != null && xmlNode.ChildNodes[0].Attributes["FindUid"].Value != Guid.Empty.ToString())
                    {
                        // Reached when the find-table path returned nothing, either because
                        // FindTableUid is unset or because a lookup returned null. FindUid is then
                        // resolved directly as user-defined list data, with the same empty-Code
                        // rule as above.
                        ListUserDefinedData userDefinedData = hintConfiguration.ObjectContext.GetObjectFromTable<ListUserDefinedData>(xmlNode.ChildNodes[0].Attributes["FindUid"].Value, ObjectContext.LoadRules.None);
                        if (userDefinedData != null)
                        {
                            switch (variable)
                            {
                                case "Code":
                                    if (!String.IsNullOrEmpty(userDefinedData.ExternalID))
                                    {
                                        return userDefinedData.ExternalID;
                                    }
                                    return "";
                                case "Name":
                                    return userDefinedData.Name;
                            }
                        }
                    }

                    //Datefield and Timefield
                    if (xmlNode.ChildNodes[0].Attributes["RelDpnGroupDpnNodeUid"] != null && xmlNode.ChildNodes[0].Attributes["RelDpnGroupDpnNodeUid"].Value != Guid.Empty.ToString())
                    {
                        // Date and time controls point at a RelDpnGroupDpnNode, whose DpnNode
                        // supplies the field value through its Name and ExternalID.
                        RelDpnGroupDpnNode relDpnGroupDpnNode = hintConfiguration.ObjectContext.GetObjectFromTable<RelDpnGroupDpnNode>(xmlNode.ChildNodes[0].Attributes["RelDpnGroupDpnNodeUid"].Value, ObjectContext.LoadRules.None);
                        // A DpnNode named with the placeholder '__/__/____' is treated like a
                        // missing record, and the XML attributes below supply the value instead.
                        if (relDpnGroupDpnNode != null && relDpnGroupDpnNode.DpnNode != null && relDpnGroupDpnNode.DpnNode.Name != "__/__/____")
                        {
                            switch (variable)
                            {
                                case "Code":
                                    if (!String.IsNullOrEmpty(relDpnGroupDpnNode.DpnNode.ExternalID))
                                    {
                                        return relDpnGroupDpnNode.DpnNode.ExternalID;
                                    }
                                    // Unlike the list branches, an empty ExternalID here does not
                                    // give an empty Code. The break leads to the return below, so
                                    // Code falls back to the DpnNode Name. Example: ExternalID ''
                                    // and Name 'Stage A' yield Code 'Stage A'.
                                    break;
                                case "Name":
                                    return relDpnGroupDpnNode.DpnNode.Name;
                                default:
                                    return "";
                            }
                            return relDpnGroupDpnNode.DpnNode.Name;
                        }
                        else
                        {
                            // With neither attribute present the field is empty. Otherwise the
                            // child's own attributes supply the value.
                            if (xmlNode.ChildNodes[0].Attributes["Name"] == null && xmlNode.ChildNodes[0].Attributes["Id"] == null)
                            {
                                return "";
                            }

                            switch (variable)
                            {
                                case "Code":
                                    // Code prefers the Id attribute text. When that text is empty,
                                    // the break leads to the final return, which gives the Name
                                    // attribute text instead.
                                    if (!String.IsNullOrEmpty(xmlNode.ChildNodes[0].Attributes["Id"].InnerText))
                                    {
                                        return xmlNode.ChildNodes[0].Attributes["Id"].InnerText;
                                    }
                                    break;
                                case "Name":
                                    if (!String.IsNullOrEmpty(xmlNode.ChildNodes[0].Attributes["Name"].InnerText))
                                    {
                                        return xmlNode.ChildNodes[0].Attributes["Name"].InnerText;
                                    }
                                    // An empty Name attribute falls back to the Id attribute text,
                                    // mirroring the Code fallback.
                                    return xmlNode.ChildNodes[0].Attributes["Id"].InnerText;
                                default:
                                    return "";
                            }
                            return xmlNode.ChildNodes[0].Attributes["Name"].InnerText;
                        }
                    }

                }
            }

            // Reached when the path matched nothing, the first child is null, no reference
            // attribute is set, or every lookup returned null.
            return "";

        }
    }

}
