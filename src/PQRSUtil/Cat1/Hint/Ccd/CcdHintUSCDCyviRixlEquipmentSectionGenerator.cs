/*
 * Builds the PatientMedicalDeviceHistories element for one patient from two fetches: the patient's
 * medical device history rows, and procedure history rows whose procedure code type is MEDDEV.
 * Both fetches are narrowed by the optional date window and sorted by grouping, then newest first.
 * Generate walks the device rows and keeps at most one row per grouping. It hands each kept row,
 * with the whole procedure list, to CreateHintElementForPatientMedicalDeviceHistory. That helper
 * builds the device element, reads an issuing agency from the device XML, and nests each procedure
 * matched by visit or active date.
 */
using System;
using System.Xml.Linq;
using Neo.Core;
using cyviRix.Prm.BusinessObject;
using Neo.Framework;
using System.Xml;

namespace PQRSUtil.Cat1.Hint.Ccd
{
    /// <summary>
    /// A CCD HINT Medical Equipment Section Document Generator.
    /// </summary>
    public class CcdHintUSCDCyviRixlEquipmentSectionGenerator : IHintSectionGenerator
    {
        /// <summary>
        /// Code helper that attaches SNOMED codes to procedure elements; one instance is created
        /// with the generator and reused on every call.
        /// </summary>
        private readonly CcdHintCode ccdHintCode = new CcdHintCode();

        #region IHintSectionGenerator Members

        /// <summary>
        /// Generates the CCD HINT Document medical equipment section.
        /// </summary>
        /// <param name="hintConfiguration">The HINT configuration to use
        /// when generating the section.</param>
        public XElement Generate(IHintConfiguration hintConfiguration)
        {
            // Create the root element.
            XElement rootElement = new XElement("PatientMedicalDeviceHistories");

            Neo.Core.Qualifiers.DynamicQualifier MedDevqualifier = new Neo.Core.Qualifiers.DynamicQualifier();

            MedDevqualifier.AppendCondition("PatientUid", hintConfiguration.PatientUid);

            if (hintConfiguration.StartDate.HasValue)
            {
                // The start bound is exclusive: a device whose ActiveDate equals StartDate fails
                // GreaterThan and is left out.
                MedDevqualifier.AppendConditionOrNull("ActiveDate", Neo.Core.Qualifiers.DynamicQualifier.ComparisonType.GreaterThan, hintConfiguration.StartDate);
            }

            if (hintConfiguration.EndDate.HasValue)
            {
                // The end bound is exclusive as well, so the window is the open interval between
                // StartDate and EndDate.
                MedDevqualifier.AppendConditionOrNull("ActiveDate", Neo.Core.Qualifiers.DynamicQualifier.ComparisonType.LesserThan, hintConfiguration.EndDate);

            }

            FetchSpecification medDevFS = new FetchSpecification(typeof(PatientMedicalDeviceHistory));
            medDevFS.Qualifier = MedDevqualifier.Qualifer;
            // Sorting by GroupingUid and then by newest ActiveDate keeps each grouping's rows
            // together, newest first; the skip logic in the loop below depends on this order.
            medDevFS.SortOrderings = new PropertyComparer[] { new PropertyComparer("GroupingUid", SortDirection.Ascending), new PropertyComparer("ActiveDate", SortDirection.Descending) };
            IEntityObjectList<PatientMedicalDeviceHistory> medDevLst = hintConfiguration.ObjectContext.GetObjects<PatientMedicalDeviceHistory>(medDevFS);

            Neo.Core.Qualifiers.DynamicQualifier ProcHistQualifier = new Neo.Core.Qualifiers.DynamicQualifier();
            ProcHistQualifier.AppendCondition("PatientUid", hintConfiguration.PatientUid);
            // Procedures have no direct link to a device here; only the MEDDEV code type narrows
            // them, and the helper pairs them with devices later.
            ProcHistQualifier.AppendCondition("Procedure.ProcedureCodeType.ExternalID", "MEDDEV");

            if (hintConfiguration.StartDate.HasValue)
            {
                ProcHistQualifier.AppendConditionOrNull("ActiveDate", Neo.Core.Qualifiers.DynamicQualifier.ComparisonType.GreaterThan, hintConfiguration.StartDate);
            }

            if (hintConfiguration.EndDate.HasValue)
            {
                ProcHistQualifier.AppendConditionOrNull("ActiveDate", Neo.Core.Qualifiers.DynamicQualifier.ComparisonType.LesserThan, hintConfiguration.EndDate);

            }

            FetchSpecification procHisFS = new FetchSpecification(typeof(PatientProcedureHistory));
            procHisFS.Qualifier = ProcHistQualifier.Qualifer;


            procHisFS.SortOrderings = new PropertyComparer[] { new PropertyComparer("GroupingUid", SortDirection.Ascending), new PropertyComparer("ActiveDate", SortDirection.Descending) };

            // This list is fetched once and scanned in full for each kept device, so the work
            // grows with devices times procedures.
            IEntityObjectList<PatientProcedureHistory> medProcLst = hintConfiguration.ObjectContext.GetObjects<PatientProcedureHistory>(procHisFS);

            //Condition for fetching Medical Device but not Multiple Medical Device Under One Medical Device history table
            if (medDevLst != null)
            {
                // Holds the grouping of the last row that was emitted or found deleted; later rows
                // from that grouping are skipped.
                Guid GroupngUid = Guid.Empty;
                foreach (PatientMedicalDeviceHistory patientMedDevice in medDevLst)
                {
                    // Example: grouping G has rows dated March (not deleted) and January
                    // (deleted); March is emitted and January skipped. If March is deleted
                    // instead, G is marked and January is skipped, so G produces nothing.
                    if(patientMedDevice.IsDelete)
                    {
                        GroupngUid = patientMedDevice.GroupingUid;
                        continue;
                    }
                   
                    else
                    {
                        if (GroupngUid == patientMedDevice.GroupingUid)
                            continue;
                    }
                    

                    // The full procedure list is passed, not a filtered one; the helper decides
                    // which procedures belong to this device.
                    XElement patientMedicalDeviceElement = CreateHintElementForPatientMedicalDeviceHistory(hintConfiguration, patientMedDevice, medProcLst);
                    rootElement.Add(patientMedicalDeviceElement);
                    GroupngUid = patientMedDevice.GroupingUid;
                }
                
            }
            return rootElement;
        }

        /// <summary>
        /// When medProcList is null the device element gets no procedure children.
        /// </summary>
        private XElement CreateHintElementForPatientMedicalDeviceHistory(IHintConfiguration hintConfiguration, PatientMedicalDeviceHistory patientMedicalDevice, IEntityObjectList<PatientProcedureHistory> medProcList = null)
        {            
            // The element is named after the entity's table name, not a fixed tag.
            XElement patMedDevHistElement = new XElement(patientMedicalDevice.EntityMap.TableName);

            patMedDevHistElement.SetAttributeValue("Uid", patientMedicalDevice.PatientMedicalDeviceHistoryUid);
            
            patMedDevHistElement.SetAttributeValue("Name", patientMedicalDevice.GmdnPTName);
            patMedDevHistElement.SetAttributeValue("ActiveDate", patientMedicalDevice.ActiveDate);

            if (patientMedicalDevice.DeviceXml != null)
            {
                var xmlDoc = new XmlDocument();
                // With no resolver, LoadXml does not fetch external DTDs or entities. Malformed
                // DeviceXml throws XmlException, and the exception escapes Generate.
                xmlDoc.XmlResolver = null;
                xmlDoc.LoadXml(patientMedicalDevice.DeviceXml);

                var namespaceManager = new XmlNamespaceManager(xmlDoc.NameTable);
                // XPath only matches namespaced elements through a prefix, so the device XML's
                // namespace is bound to "ns".
                namespaceManager.AddNamespace("ns", "http://www.fda.gov/cdrh/gudid");

                // "//" takes the first matching node anywhere in the document; when none is found,
                // the attribute is not written.
                var node = xmlDoc.SelectSingleNode("//ns:deviceIdIssuingAgency", namespaceManager);
                if (node != null)
                {
                    string deviceIdIssuingAgency = node.InnerText;
                    patMedDevHistElement.SetAttributeValue("deviceIdIssuingAgency", deviceIdIssuingAgency);
                }
            }

            Guid visitUid = Guid.Empty;
            // The visit id is used only when the Visit navigation resolves; otherwise matching
            // falls back to active dates alone.
            if (patientMedicalDevice.Visit != null)
            {
                visitUid = patientMedicalDevice.VisitUid;
            }
            if (medProcList != null)
            {
                foreach (PatientProcedureHistory medProc in medProcList)
                {
                    bool isAddEntry = false;

                    // A procedure matches when its VisitUid equals the device's visit, or when its
                    // ActiveDate equals the device's. For example, a device with no visit at 10:00
                    // matches only procedures active at exactly 10:00.
                    if (visitUid != Guid.Empty)
                    {
                        if (visitUid == medProc.VisitUid)
                        {
                            isAddEntry = true;
                        }
                        else
                        {
                            if (patientMedicalDevice.ActiveDate == medProc.ActiveDate)
                            {
                                isAddEntry = true;
                            }
                        }
                    }
                    else
                    {
                        if (patientMedicalDevice.ActiveDate == medProc.ActiveDate)
                        {
                            isAddEntry = true;
                        }
                    }

                    if (isAddEntry)
                    {
                        // One child per matching procedure; the same procedure can appear under
                        // several devices.
                        XElement patMedDevProcElement = new XElement(medProc.EntityMap.TableName);
                        patMedDevHistElement.Add(patMedDevProcElement);
                        patMedDevProcElement.SetAttributeValue("Uid", medProc.PatientProcedureHistoryUid);
                        patMedDevProcElement.SetAttributeValue("Code", medProc.Code);
                        patMedDevProcElement.SetAttributeValue("OriginalText", medProc.ShortDescription);
                        if (medProc.Procedure != null && !string.IsNullOrEmpty(medProc.Procedure.SnomedConceptID))
                        {
                            // A SNOMED code is added only when the procedure has a non-empty
                            // concept ID.
                            ccdHintCode.AddSnomedCode(patMedDevProcElement, medProc.Procedure.SnomedConceptID, medProc.Procedure.ShortDescription);
                        }

                        if (medProc.Visit != null && medProc.Visit.Provider.Person.Address1 != null
                            && medProc.Visit.Provider.Person.Address1.Address1 != null)
                        {
                            // The two address lines are joined with a space before parsing; for
                            // example, "12 Main St" and "Apt 4" become "12 Main St Apt 4".
                            string streetAddress = medProc.Visit.Provider.Person.Address1.Address1.ToString();
                            if (!string.IsNullOrWhiteSpace(medProc.Visit.Provider.Person.Address1.Address2))
                            {
                                streetAddress += " " + medProc.Visit.Provider.Person.Address1.Address2.ToString();
                            }

                            AddressComponents ac = AddressParser.Parse(streetAddress);
                            //If we can create an address out it, we will break it into the different node parts.
                            patMedDevProcElement.SetAttributeValue("primaryAddressNumber", ac.PrimaryAddressNumber);
                            patMedDevProcElement.SetAttributeValue("predirectional", ac.Predirectional);
                            patMedDevProcElement.SetAttributeValue("streetName", ac.StreetName);
                            patMedDevProcElement.SetAttributeValue("suffix", ac.Suffix);
                            patMedDevProcElement.SetAttributeValue("postdirectional", ac.Postdirectional);
                            patMedDevProcElement.SetAttributeValue("secondaryAddressIdentifier", ac.SecondaryAddressIdentifier);
                            patMedDevProcElement.SetAttributeValue("secondaryAddress", ac.SecondaryAddress);
                        }
                    }
                }
            }
            return patMedDevHistElement;
        }

        #endregion
    }
}
