/*
 * Builds one "Procedure" XML element that lists a patient's procedures for a hint, drawn from two
 * sources. The first source is procedure history rows fetched by patient and date window. The
 * second is performed procedures on the configured visits. Generate fills the element with the
 * history entries first and the visit entries after them, and both paths share the same helpers.
 * Those helpers add SNOMED and CPT codes through one CcdHintCode instance, a Performer built from
 * the visit's provider, a VisitDxList of diagnosis uids, a comma-joined modifier list, additional
 * text from DPN path names, and a site code and name read from the procedure's DPN XML. All
 * lookups go through hintConfiguration.ObjectContext.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Linq;
using cyviRix.Prm.BusinessObject;
using Neo.Core;
using Neo.Core.Qualifiers;

namespace PQRSUtil.Cat1.Hint.Ccd
{
    internal class CcdHintUSCDIProceduresSectionGenerator : IHintSectionGenerator
    {
        /// <summary>
        /// One code helper serves both procedure sources, so history and visit entries get their
        /// SNOMED and CPT children added in the same way.
        /// </summary>
        private readonly CcdHintCode ccdHintCode = new CcdHintCode();

        /// <summary>
        /// Both builders append to the same root, so history entries always precede visit procedure
        /// entries. If neither source yields a match, an empty Procedure element is returned rather
        /// than null.
        /// </summary>
        public XElement Generate(IHintConfiguration hintConfiguration)
        {
            var eProcedures = new XElement("Procedure");

            CreateProcedureEntriesForPatientProcedureHistory(hintConfiguration, eProcedures);
            CreateProcedureEntriesForVisitProcedures(hintConfiguration, eProcedures);

            return eProcedures;
        }

        /// <summary>
        /// Appends one child element per history row that has a linked Procedure and is not marked
        /// deleted. Each row's children come from its linked perform procedure, or else its ordered
        /// procedure, or else its visit's diagnoses.
        /// </summary>
        private void CreateProcedureEntriesForPatientProcedureHistory(IHintConfiguration hintConfiguration, XElement eProcedures)
        {
            IEntityObjectList<PatientProcedureHistory> patientProcedureHistoryCollection =
             ObjectContext.EntityMapFactory.CreateEntityList<PatientProcedureHistory>();

            var qualifier = new DynamicQualifier();

            // Each date bound is added only when that end of the window is set, so with neither
            // date every row for the patient is fetched. With both set, the two tests form an
            // overlap check: for a window from day 10 to day 20, a row active from day 1 and
            // inactive on day 15 passes both tests, while one inactive on day 5 fails the
            // InactiveDate test.
            qualifier.AppendCondition("PatientUid", hintConfiguration.PatientUid);
            if (hintConfiguration.StartDate.HasValue)
            {
                // active date range: check inactive date
                qualifier.AppendConditionOrNull("InactiveDate", DynamicQualifier.ComparisonType.GreaterThanOrEqualTo, hintConfiguration.StartDate);
            }
            if (hintConfiguration.EndDate.HasValue)
            {
                // active date range: check active date
                qualifier.AppendConditionOrNull("ActiveDate", DynamicQualifier.ComparisonType.LessThanOrEqualTo, hintConfiguration.EndDate);
            }
            var patientProcedureHistoryCollectionFetchSpecification = new FetchSpecification(typeof(PatientProcedureHistory));
            patientProcedureHistoryCollectionFetchSpecification.Qualifier = qualifier.Qualifer;
            // GetObjects returns the rows matching the qualifier, and the cast gives the typed
            // list that the loop below walks.
            patientProcedureHistoryCollection = (IEntityObjectList<PatientProcedureHistory>)hintConfiguration.ObjectContext.GetObjects(patientProcedureHistoryCollectionFetchSpecification);

            if (patientProcedureHistoryCollection.Count >= 0)
            {
                // sort by current history row
                patientProcedureHistoryCollection.Sort(new PropertyComparer("IsCurrentHistoryRow", SortDirection.Ascending));

                // IsDelete != true also lets rows through when IsDelete is null, so only rows
                // explicitly flagged true are dropped.
                foreach (PatientProcedureHistory patientProcedureHistory in patientProcedureHistoryCollection)
                {
                    if (patientProcedureHistory.Procedure != null && patientProcedureHistory.IsDelete != true)
                    {
                        // The tag name comes from the entity map's table name rather than a fixed
                        // string. The element is attached before its attributes are set, and
                        // because XElement is a reference, later changes still show up in the
                        // tree.
                        XElement eProcedureHistory = new XElement(patientProcedureHistory.EntityMap.TableName);
                        eProcedures.Add(eProcedureHistory);

                        eProcedureHistory.SetAttributeValue("Uid", patientProcedureHistory.PatientProcedureHistoryUid);
                        // The Code attribute and the CPT code both come from the history row's own
                        // Code, while the SNOMED concept comes from the linked Procedure.
                        eProcedureHistory.SetAttributeValue("Code", patientProcedureHistory.Code);
                        eProcedureHistory.SetAttributeValue("OriginalText", patientProcedureHistory.ShortDescription);

                        ccdHintCode.AddSnomedCode(eProcedureHistory, patientProcedureHistory.Procedure.SnomedConceptID, patientProcedureHistory.ShortDescription);
                        ccdHintCode.AddCptCode(eProcedureHistory, patientProcedureHistory.Code, patientProcedureHistory.ShortDescription);

                        // A visit reached here must have Provider and Person set, because both
                        // this block and GeneratePerformer dereference them directly.
                        if (patientProcedureHistory.Visit != null)
                        {
                            // Address1 and a non-blank Address2 are joined with one space and
                            // parsed into street components. This is the same parse
                            // GeneratePerformer performs, but here the results land on the
                            // procedure element itself. SetAttributeValue with a null component
                            // removes that attribute instead of writing an empty one.
                            if (patientProcedureHistory.Visit.Provider.Person.Address1 != null &&
                                patientProcedureHistory.Visit.Provider.Person.Address1.Address1 != null)
                            {
                                // Address isnt always broken into components, so a best attempt has to be made at parsing it in the right DB fields
                                // Address1
                                string addressLine = patientProcedureHistory.Visit.Provider.Person.Address1.Address1.ToString();
                                
                                //Address2 (should be secondary3rd address components)
                                if (!string.IsNullOrWhiteSpace(patientProcedureHistory.Visit.Provider.Person.Address1.Address2))
                                {
                                    addressLine += " " + patientProcedureHistory.Visit.Provider.Person.Address1.Address2.ToString();
                                }

                                AddressComponents address = AddressParser.Parse(addressLine);

                                eProcedureHistory.SetAttributeValue("primaryAddressNumber", address.PrimaryAddressNumber);
                                eProcedureHistory.SetAttributeValue("predirectional", address.Predirectional);
                                eProcedureHistory.SetAttributeValue("streetName", address.StreetName);
                                eProcedureHistory.SetAttributeValue("suffix", address.Suffix);
                                eProcedureHistory.SetAttributeValue("postdirectional", address.Postdirectional);
                                eProcedureHistory.SetAttributeValue("secondaryAddressIdentifier", address.SecondaryAddressIdentifier);
                                eProcedureHistory.SetAttributeValue("secondaryAddress", address.SecondaryAddress);
                            }
                            // The Performer is appended before the author participant, and both
                            // are built from the same visit.
                            eProcedureHistory.Add(GeneratePerformer(patientProcedureHistory.Visit));
                            eProcedureHistory.Add(new CcdHintAuthorParticipant(patientProcedureHistory.Visit).Generate(hintConfiguration));
                        }

                        // Dpn Additional text

                        XmlDocument dpnDpnXMLDocument = new XmlDocument();
                        // Perform
                        if (patientProcedureHistory.PerformVisitProcedure != null)
                        {
                            // The perform procedure takes precedence. The ordered branch runs only
                            // when there is no perform procedure, and the visit-wide diagnosis
                            // list is used only when neither exists. A row with a perform
                            // procedure therefore never receives its visit's full diagnosis list.
                            VisitProcedure vp = patientProcedureHistory.PerformVisitProcedure;

                            // The list is built only when at least one link exists. Each VisitDx
                            // records the linked VisitDiagnosisUid, not the uid of the link row
                            // itself.
                            if (vp.VisitProcedureDiagnosisVisitProcedure != null && vp.VisitProcedureDiagnosisVisitProcedure.Count > 0)
                            {
                                XElement eVisitProcDiagnoses = new XElement("VisitDxList");
                                eProcedureHistory.Add(eVisitProcDiagnoses);

                                // Gets list of associated Diagnoses for each procedure
                                foreach (VisitProcedureDiagnosis visitProcedureDiagnosis in vp.VisitProcedureDiagnosisVisitProcedure)
                                {
                                    XElement eVisitProcDiagnosis = new XElement("VisitDx");
                                    eVisitProcDiagnoses.Add(eVisitProcDiagnosis);

                                    eVisitProcDiagnosis.SetAttributeValue("Uid", visitProcedureDiagnosis.VisitDiagnosisUid);
                                }
                            }

                            // Modifiers
                            if (vp.ProcedureModifierList != null && vp.ProcedureModifierList.Count > 0)
                            {
                                // The modifiers element is added only when the procedure's
                                // modifier list is non-empty.
                                eProcedureHistory.Add(AddProcedureModifiers(vp));
                            }

                            // Here additional text is looked up only when DpnXml is present.
                            // AddAdditionalTextElement may still return null, and XContainer.Add
                            // ignores null content, so no empty element appears.
                            if (patientProcedureHistory.PerformVisitProcedure.DpnXml != null)
                            {
                                eProcedureHistory.Add(AddAdditionalTextElement(hintConfiguration, patientProcedureHistory.PerformVisitProcedure));

                                // LoadXml throws an XmlException on malformed DpnXml, and nothing
                                // here catches it, so the exception leaves Generate.
                                dpnDpnXMLDocument.LoadXml(patientProcedureHistory.PerformVisitProcedure.DpnXml);

                                XmlElement root = dpnDpnXMLDocument.DocumentElement;

                                // The site is read only when a Dpn node with Id 'Site of
                                // procedure' exists, and both values come from its Level 1 child.
                                // If that child or its lookups are missing, ParseXMLValue returns
                                // "" and the siteCode and siteName attributes are written as empty
                                // strings. An empty string, unlike null, is not removed.
                                if (dpnDpnXMLDocument.SelectSingleNode("//Dpn/Node[@Id='Site of procedure']") != null)
                                {
                                    // Site code
                                    string siteCode = ParseXMLValue(hintConfiguration, dpnDpnXMLDocument, "//Dpn/Node[@Id='Site of procedure']/Node[@Level='1']", "Code");

                                    // Site name
                                    string siteName = ParseXMLValue(hintConfiguration, dpnDpnXMLDocument, "//Dpn/Node[@Id='Site of procedure']/Node[@Level='1']", "Name");
                                    eProcedureHistory.SetAttributeValue("siteCode", siteCode);
                                    eProcedureHistory.SetAttributeValue("siteName", siteName);
                                }
                            }
                        }
                        // Ordered
                        else if (patientProcedureHistory.OrderedVisitProcedure != null)
                        {
                            // The ordered procedure gets the same diagnosis, modifier, additional
                            // text and site steps as the perform branch.
                            VisitProcedure vp = patientProcedureHistory.OrderedVisitProcedure;

                            if (vp.VisitProcedureDiagnosisVisitProcedure != null && vp.VisitProcedureDiagnosisVisitProcedure.Count > 0)
                            {
                                XElement eVisitProcDiagnoses = new XElement("VisitDxList");
                                eProcedureHistory.Add(eVisitProcDiagnoses);

                                // Gets list of associated Diagnoses for each procedure
                                foreach (VisitProcedureDiagnosis visitProcedureDiagnosis in vp.VisitProcedureDiagnosisVisitProcedure)
                                {
                                    XElement eVisitProcDiagnosis = new XElement("VisitDx");
                                    eVisitProcDiagnoses.Add(eVisitProcDiagnosis);

                                    eVisitProcDiagnosis.SetAttributeValue("Uid", visitProcedureDiagnosis.VisitDiagnosisUid);
                                }
                            }

                            // Modifiers
                            if (vp.ProcedureModifierList != null && vp.ProcedureModifierList.Count > 0)
                            {
                                eProcedureHistory.Add(AddProcedureModifiers(vp));
                            }

                            if (patientProcedureHistory.OrderedVisitProcedure.DpnXml != null)
                            {
                                eProcedureHistory.Add(AddAdditionalTextElement(hintConfiguration, patientProcedureHistory.OrderedVisitProcedure));

                                dpnDpnXMLDocument.LoadXml(patientProcedureHistory.OrderedVisitProcedure.DpnXml);

                                XmlElement root = dpnDpnXMLDocument.DocumentElement;

                                if (dpnDpnXMLDocument.SelectSingleNode("//Dpn/Node[@Id='Site of procedure']") != null)
                                {
                                    // Site code
                                    string siteCode = ParseXMLValue(hintConfiguration, dpnDpnXMLDocument, "//Dpn/Node[@Id='Site of procedure']/Node[@Level='1']", "Code");

                                    // Site name
                                    string siteName = ParseXMLValue(hintConfiguration, dpnDpnXMLDocument, "//Dpn/Node[@Id='Site of procedure']/Node[@Level='1']", "Name");
                                    eProcedureHistory.SetAttributeValue("siteCode", siteCode);
                                    eProcedureHistory.SetAttributeValue("siteName", siteName);
                                }
                            }
                        }
                        else if (patientProcedureHistory.Visit != null && patientProcedureHistory.Visit.VisitDiagnosisVisit != null)
                        {
                            XElement eVisitDiagnoses = new XElement("VisitDxList");
                            eProcedureHistory.Add(eVisitDiagnoses);

                            // Gets list of Diagnoses associated with the patientProcedureHistory's visit
                            foreach (VisitDiagnosis visitDiagnosis in patientProcedureHistory.Visit.VisitDiagnosisVisit)
                            {
                                XElement eVisitDiagnosis = new XElement("VisitDx");
                                eVisitDiagnoses.Add(eVisitDiagnosis);

                                eVisitDiagnosis.SetAttributeValue("Uid", visitDiagnosis.VisitDiagnosisUid);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Appends one element per qualifying procedure on each visit returned by GetVisits. Within
        /// a visit, procedures are visited in ascending DisplayOrder, which sets their order in the
        /// output.
        /// </summary>
        private void CreateProcedureEntriesForVisitProcedures(IHintConfiguration hintConfiguration, XElement eProcedures)
        {
            var visits = hintConfiguration.GetVisits();

            foreach (var visit in visits)
            {
                foreach (VisitProcedure visitProcedure in visit.VisitProcedureVisit.GetSortedList("DisplayOrder", SortDirection.Ascending))
                {
                    // A procedure passes only if it is non-null, not flagged deleted, and linked
                    // to a Procedure whose code type is neither care plan nor referral. It must
                    // also be flagged performed with IsEM false, since the == true and == false
                    // comparisons both exclude a null flag.
                    if (visitProcedure != null
                        && visitProcedure.IsDelete != true
                        && visitProcedure.Procedure != null
                        && visitProcedure.Procedure.ProcedureCodeTypeUid != SystemGuid.ProcedureCodeType_CarePlan
                        && visitProcedure.Procedure.ProcedureCodeTypeUid != SystemGuid.ProcedureCodeType_Referral
                        && visitProcedure.IsPerformed == true
                        && visitProcedure.IsEM == false
                        )
                    {
                        XElement eProcedure = new XElement(visitProcedure.EntityMap.TableName);
                        eProcedures.Add(eProcedure);

                        eProcedure.SetAttributeValue("Uid", visitProcedure.VisitProcedureUid);
                        // Name comes from the visit procedure while the text and codes come from
                        // the linked Procedure. Unlike history entries, no Code attribute is
                        // written here.
                        eProcedure.SetAttributeValue("Name", visitProcedure.Name);
                        eProcedure.SetAttributeValue("OriginalText", visitProcedure.Procedure.ShortDescription);

                        ccdHintCode.AddSnomedCode(eProcedure, visitProcedure.Procedure.SnomedConceptID, visitProcedure.Procedure.ShortDescription);
                        ccdHintCode.AddCptCode(eProcedure, visitProcedure.Procedure.Code, visitProcedure.Procedure.ShortDescription);

                        // The performer comes from the procedure's own Visit property rather than
                        // the loop variable.
                        eProcedure.Add(GeneratePerformer(visitProcedure.Visit));

                        // Additional text
                        XElement additionalTextElement = AddAdditionalTextElement(hintConfiguration, visitProcedure);
                        // AddAdditionalTextElement returns null when the procedure has no DPN view
                        // rows, so the element is added only when there is text.
                        if (additionalTextElement != null) { eProcedure.Add(additionalTextElement); }

                        // Modifiers
                        if (visitProcedure.ProcedureModifierList != null && visitProcedure.ProcedureModifierList.Count > 0)
                        {
                            eProcedure.Add(AddProcedureModifiers(visitProcedure));
                        }

                        // Only the procedure's linked diagnoses are listed, so a procedure with no
                        // links gets no VisitDxList at all.
                        if (visitProcedure.VisitProcedureDiagnosisVisitProcedure != null && visitProcedure.VisitProcedureDiagnosisVisitProcedure.Count > 0)
                        {
                            XElement eVisitProcDiagnoses = new XElement("VisitDxList");
                            eProcedure.Add(eVisitProcDiagnoses);

                            // Gets list of associated Diagnoses for each procedure
                            foreach (VisitProcedureDiagnosis visitProcedureDiagnosis in visitProcedure.VisitProcedureDiagnosisVisitProcedure)
                            {
                                XElement eVisitProcDiagnosis = new XElement("VisitDx");
                                eVisitProcDiagnoses.Add(eVisitProcDiagnosis);

                                eVisitProcDiagnosis.SetAttributeValue("Uid", visitProcedureDiagnosis.VisitDiagnosisUid);
                            }
                        }

                        XmlDocument dpnDpnXMLDocument = new XmlDocument();

                        // The same site lookup as in the history path, and a malformed DpnXml
                        // throws from LoadXml here too.
                        if (visitProcedure.DpnXml != null)
                        {
                            dpnDpnXMLDocument.LoadXml(visitProcedure.DpnXml);

                            XmlElement root = dpnDpnXMLDocument.DocumentElement;

                            if (dpnDpnXMLDocument.SelectSingleNode("//Dpn/Node[@Id='Site of procedure']") != null)
                            {
                                // Site code
                                string siteCode = ParseXMLValue(hintConfiguration, dpnDpnXMLDocument, "//Dpn/Node[@Id='Site of procedure']/Node[@Level='1']", "Code");

                                // Site name
                                string siteName = ParseXMLValue(hintConfiguration, dpnDpnXMLDocument, "//Dpn/Node[@Id='Site of procedure']/Node[@Level='1']", "Name");
                                eProcedure.SetAttributeValue("siteCode", siteCode);
                                eProcedure.SetAttributeValue("siteName", siteName);

                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Fetches the ViewVisitProcedureDpn rows for this procedure and joins their DpnPathName
        /// values, in fetch order, into one OriginalText attribute. For rows named A, B and C, the
        /// result is "A, B, C". It returns null when no rows exist, and callers rely on that.
        /// </summary>
        private XElement AddAdditionalTextElement(IHintConfiguration hintConfiguration, VisitProcedure vp)
        {
            var qualifier = Qualifier.Format("VisitProcedureUid={0}", vp.VisitProcedureUid);
            var viewVisitProcedureDpn = new FetchSpecification(typeof(ViewVisitProcedureDpn));
            viewVisitProcedureDpn.Qualifier = qualifier;
            var visitProceduresDpn = (IEntityObjectList<ViewVisitProcedureDpn>)hintConfiguration.ObjectContext.GetObjects(viewVisitProcedureDpn);

            if (visitProceduresDpn.Count > 0)
            {
                XElement eViewVisitProcedureDpn = new XElement("ViewVisitProcedureDpn");

                string dpnPathValues = "";

                foreach (ViewVisitProcedureDpn vvpd in visitProceduresDpn)
                {
                    // Only the first name is added without a separator, so no leading comma
                    // appears. If the first name is empty, though, the next one is also added
                    // without a separator.
                    if (dpnPathValues != "")
                    {
                        dpnPathValues = dpnPathValues + ", " + vvpd.DpnPathName;
                    }
                    else { dpnPathValues += vvpd.DpnPathName; }
                }

                eViewVisitProcedureDpn.SetAttributeValue("OriginalText", dpnPathValues);

                return eViewVisitProcedureDpn;
            }
            else { return null; }
        }

        /// <summary>
        /// This function parses the XML document referenced (if corrently named and referenced). 
        /// Note: list pathing follows specified, service type format (IE: Dpn.Node[id='CPT])
        /// 
        /// ListFindTable / ListFTUserDefinedData Note: 
        /// 	Value called from FT = eg. xxxx-xxx-xxx (Uid)
        ///			If xxx-xxx-xxx.parentuid = "0" then list = list ListFindTable else ListFTUserDefinedData
        ///		Value called from FTUDD = eg. (LFT-SNOMED UIDs) where (xxx-xxx-xxx).ExternalID  --> 
        ///		     List = MasterSnomedDescription (sctid=ExternalID; term=Name) Ex: <Code nodecode="3452002" codeSystem="2.16.840.1.113883.6.96" displayName="Type B Viral Hepatitis"/>
        /// </summary>
        /// <param name="variable">Values: "Code" or "Name"</param>
        private string ParseXMLValue(IHintConfiguration hintConfiguration, XmlDocument dpnXMLDocument, string path, string variable)
        {
            var userDefinedNode = dpnXMLDocument.SelectSingleNode("//Dpn/Node[@Id='Site of procedure']");

            // Returns "" when the path matches no node, when the node has no FindTableUid, when
            // the find table is not found, when the referenced record is missing, or when variable
            // is neither "Code" nor "Name". A node that has FindTableUid must also carry FindUid,
            // because that attribute's Value is read without a check.
            if (dpnXMLDocument.SelectSingleNode(path) != null)
            {
                XmlNode node = dpnXMLDocument.SelectSingleNode(path);

                //List obtainer
                if (node.Attributes["FindTableUid"] != null)
                {

                    ListFindTable findTable = hintConfiguration.ObjectContext.GetObjectFromTable<ListFindTable>(node.Attributes["FindTableUid"].Value);

                    if (findTable != null)
                    {
                        // The find table's Name selects the source of the FindUid record. "SNOMED
                        // Description" reads from MasterSnomedDescription, and any other name
                        // reads from ListUserDefinedData.
                        switch (findTable.Name)
                        {
                            case "SNOMED Description":

                                MasterSnomedDescription snomedDescription = hintConfiguration.ObjectContext.GetObjectFromTable<MasterSnomedDescription>(node.Attributes["FindUid"].Value);

                                if (snomedDescription != null)
                                {
                                    switch (variable)
                                    {
                                        case "Code":
                                            // conceptId is converted with ToString, so Code is the
                                            // concept number as text, while Name is the
                                            // description term.
                                            return snomedDescription.conceptId.ToString();
                                        case "Name":
                                            return snomedDescription.term;
                                    }
                                }
                                break;
                            default:

                                ListUserDefinedData listUserDefinedData = hintConfiguration.ObjectContext.GetObjectFromTable<ListUserDefinedData>(node.Attributes["FindUid"].Value);

                                if (listUserDefinedData != null)
                                {
                                    switch (variable)
                                    {
                                        case "Code":
                                            // For user-defined list entries, Code is the
                                            // ExternalID and Name is the entry's display name.
                                            return listUserDefinedData.ExternalID;
                                        case "Name":
                                            return listUserDefinedData.Name;
                                    }
                                }
                                // Both break statements leave the switch and fall through to the
                                // final empty-string return.
                                break;
                        }
                    }
                    else { return ""; }
                }
            }

            return ""; // Default return value
        }

        // Performer -- read current provider on the visit.
        private XElement GeneratePerformer(Visit visit)
        {
            // Provider and Person must be non-null, because only Address1 and Phone1 are guarded.
            // The Uid comes from the visit's ProviderUid. Repeatable is stored as the text "true".
            XElement ePerformer = new XElement("Performer");
            // The Performer element copies the raw address fields. The ?. operators keep a missing
            // Address1 or Phone1 from throwing; those attributes are then simply omitted, because
            // SetAttributeValue with null removes the attribute.
            ePerformer.SetAttributeValue("Uid", visit.ProviderUid);
            ePerformer.SetAttributeValue("lastName", visit.Provider.Person.LastName);
            ePerformer.SetAttributeValue("firstName", visit.Provider.Person.FirstName);
            ePerformer.SetAttributeValue("Suffix", visit.Provider.Person.Suffix);
            ePerformer.SetAttributeValue("NPI", visit.Provider.NPI);
            ePerformer.SetAttributeValue("addressLine1", visit.Provider.Person.Address1?.Address1);
            ePerformer.SetAttributeValue("addressLine2", visit.Provider.Person.Address1?.Address2);
            ePerformer.SetAttributeValue("addressCity", visit.Provider.Person.Address1?.City);
            ePerformer.SetAttributeValue("addressState", visit.Provider.Person.Address1?.State);
            ePerformer.SetAttributeValue("addressZip", visit.Provider.Person.Address1?.Zip);
            ePerformer.SetAttributeValue("phone", visit.Provider.Person.Phone1?.PhoneNumber);
            ePerformer.SetAttributeValue("Repeatable", true);

            // The parsed street suffix goes into "suffix" while the person's name suffix goes into
            // "Suffix". XML attribute names are case-sensitive, so both attributes coexist on the
            // Performer.
            if (visit.Provider.Person.Address1 != null && visit.Provider.Person.Address1.Address1 != null)
            {
                // Address isnt always broken into components, so a best attempt has to be made at parsing it in the right DB fields
                // Address1
                string addressLine = visit.Provider.Person.Address1.Address1.ToString();

                //Address2 (should be secondary3rd address components)
                if (!string.IsNullOrWhiteSpace(visit.Provider.Person.Address1.Address2))
                {
                    addressLine += " " + visit.Provider.Person.Address1.Address2.ToString();
                }

                AddressComponents address = AddressParser.Parse(addressLine);

                ePerformer.SetAttributeValue("primaryAddressNumber", address.PrimaryAddressNumber);
                ePerformer.SetAttributeValue("predirectional", address.Predirectional);
                ePerformer.SetAttributeValue("streetName", address.StreetName);
                ePerformer.SetAttributeValue("suffix", address.Suffix);
                ePerformer.SetAttributeValue("postdirectional", address.Postdirectional);
                ePerformer.SetAttributeValue("secondaryAddressIdentifier", address.SecondaryAddressIdentifier);
                ePerformer.SetAttributeValue("secondaryAddress", address.SecondaryAddress);
            }

            return ePerformer;
        }

        /// <summary>
        /// Reads the four fixed modifier slots in order 1 to 4, skipping null slots, and joins
        /// their values with commas, with no spaces. For example, slots 1 and 3 holding X and Y
        /// give "X,Y". If all four slots are null, modifierList is an empty string and the
        /// attribute is still present.
        /// </summary>
        private XElement AddProcedureModifiers(VisitProcedure vp)
        {
            XElement eModList = new XElement("modifiers");
            List<String> modList = new List<string>();

            if (vp.ProcedureModifier1 != null) { modList.Add( vp.ProcedureModifier1.Modifier); }
            if (vp.ProcedureModifier2 != null) { modList.Add( vp.ProcedureModifier2.Modifier); }
            if (vp.ProcedureModifier3 != null) { modList.Add( vp.ProcedureModifier3.Modifier); }
            if (vp.ProcedureModifier4 != null) { modList.Add( vp.ProcedureModifier4.Modifier); }

            String ModifierList = string.Join(",", modList);

            eModList.SetAttributeValue("modifierList", ModifierList);

            return eModList;
        }
    }
}
