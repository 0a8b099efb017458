/*
 * Builds the PatientMedicalDeviceHistories element for one patient. It fetches the patient's
 * device history rows and the patient's device-type procedures, both limited by the optional start
 * and end dates and sorted by grouping, then newest date first. Generate walks the devices and
 * keeps one non-deleted row per grouping. It passes each kept row, with the whole procedure list,
 * to CreateHintElementForPatientMedicalDeviceHistory, which nests under the device node the
 * procedures that share its visit or its active date. The procedure list is fetched once and
 * scanned again for every device.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using cyviRix.Framework.Model.Fixed.CodedColumns;
using cyviRix.Prm.BusinessObject;
using Neo.Core;
using Neo.Core.Qualifiers;
using Neo.Extension;
using Neo.Framework;
using Neo.Framework.Fixed.CodedColumns;

namespace PQRSUtil.Cat1.Hint.Ccd
{
    public class CcdHintMedicalEquipmentSectionGenerator : IHintSectionGenerator
    {
        /// <summary>
        /// Used only to add SNOMED code data to the procedure child nodes.
        /// </summary>
        private readonly CcdHintCode ccdHintCode = new CcdHintCode();

        public XElement Generate(IHintConfiguration hintConfiguration)
        {
            // Get the node
            var ccdHintMedicalDevices = new XElement("PatientMedicalDeviceHistories");

            // Device rows are limited to this patient. Each date bound is added only when it is
            // set, so with neither set no date condition is applied.
            var devDqf = new DynamicQualifier();
            devDqf.AppendCondition("PatientUid", hintConfiguration.PatientUid);

            if (hintConfiguration.StartDate != null)
                devDqf.AppendConditionOrNull("ActiveDate", DynamicQualifier.ComparisonType.GreaterThanOrEqual, hintConfiguration.StartDate);

            if (hintConfiguration.EndDate != null)
                devDqf.AppendConditionOrNull("ActiveDate", DynamicQualifier.ComparisonType.LessThanOrEqual, hintConfiguration.EndDate);

            var fsDev = new FetchSpecification(typeof(PatientMedicalDeviceHistory));
            fsDev.Qualifier = devDqf.Qualifer;
            // Sorting by grouping, then newest ActiveDate first, puts the latest row of each
            // grouping at the head of its run, which the de-duplication loop below depends on.
            fsDev.SortOrderings = new PropertyComparer[] {new PropertyComparer("GroupingUid", SortDirection.Ascending),
            new PropertyComparer("ActiveDate", SortDirection.Descending) };

            var deviceList = hintConfiguration.ObjectContext.GetObjects<PatientMedicalDeviceHistory>(fsDev);

            // This second query finds the procedures that may be nested under devices, with the
            // same patient and date limits as the devices.
            var procWithMedDevCodeDqf = new DynamicQualifier();
            procWithMedDevCodeDqf.AppendCondition("PatientUid", hintConfiguration.PatientUid);
            // Only procedures whose code type has the external id "MEDDEV" count as device
            // procedures, and deleted ones are left out.
            procWithMedDevCodeDqf.AppendCondition("Procedure.ProcedureCodeType.ExternalID", "MEDDEV");
            procWithMedDevCodeDqf.AppendCondition("IsDelete", false);

            if (hintConfiguration.StartDate != null)
                procWithMedDevCodeDqf.AppendConditionOrNull("ActiveDate", DynamicQualifier.ComparisonType.GreaterThanOrEqual, hintConfiguration.StartDate);

            if (hintConfiguration.EndDate != null)
                procWithMedDevCodeDqf.AppendConditionOrNull("ActiveDate", DynamicQualifier.ComparisonType.LessThanOrEqual, hintConfiguration.EndDate);

            var fs_procWithMedDevCode = new FetchSpecification(typeof(PatientProcedureHistory));
            fs_procWithMedDevCode.Qualifier = procWithMedDevCodeDqf.Qualifer;
            fs_procWithMedDevCode.SortOrderings = new PropertyComparer[] {new PropertyComparer("GroupingUid", SortDirection.Ascending),
                new PropertyComparer("ActiveDate", SortDirection.Descending) };

            var medProcList = hintConfiguration.ObjectContext.GetObjects<PatientProcedureHistory>(fs_procWithMedDevCode);

            if (deviceList != null)
            {
                // Holds the grouping of the last device written; because rows arrive sorted by
                // grouping, a repeat of it means an older row of a grouping already written.
                var lastGroupUid = Guid.Empty;
                foreach (var device in deviceList)
                {
                    // Deleted rows are skipped without updating lastGroupUid, so if a grouping's
                    // newest row is deleted the next older live row is written instead. For
                    // example, rows dated March (deleted), February and January in one grouping
                    // yield only the February row.
                    if (device.IsDeleted) continue;
                    if (lastGroupUid == device.GroupingUid) continue;


                    // Get the XML node from the business object.
                    var node = CreateHintElementForPatientMedicalDeviceHistory(hintConfiguration, device, medProcList);

                    ccdHintMedicalDevices.Add(node);

                    lastGroupUid = device.GroupingUid;

                }
            }
            // With no device rows the element is returned empty.
            return ccdHintMedicalDevices;
        }

        /// <summary>
        /// Builds one device node and nests under it each procedure from medProcList that belongs
        /// with it. When medProcList is null the node carries its attributes only.
        /// </summary>
        private XElement CreateHintElementForPatientMedicalDeviceHistory(IHintConfiguration hintConfiguration, PatientMedicalDeviceHistory patientMedicalDevice, IEntityObjectList<PatientProcedureHistory> medProcList = null)
        {
            var node = new XElement(patientMedicalDevice.EntityMap.TableName);
            node.SetAttributeValue("Uid", patientMedicalDevice.PatientMedicalDeviceHistoryUid);
            node.SetAttributeValue("Name", patientMedicalDevice.GmdnPTName);
            node.SetAttributeValue("ActiveDate", patientMedicalDevice.ActiveDate);

            // Guid.Empty stands for no visit and selects the date-only match below.
            var visitUid = Guid.Empty;
            if (patientMedicalDevice.Visit != null)
            {
                visitUid = patientMedicalDevice.VisitUid;
            }

            if (medProcList != null)
            {
                foreach (var medProc in medProcList)
                {
                    var addProc = false;

                    // A device with a visit takes a procedure from the same visit or with the same
                    // ActiveDate; a device without one matches on ActiveDate alone. For example, a
                    // device on visit V with ActiveDate D takes a procedure on visit V with
                    // another date, and also a procedure on visit W dated exactly D.
                    if (visitUid != Guid.Empty)
                    {
                        if (visitUid == medProc.VisitUid)
                        {
                            addProc = true;
                        }
                        else if (patientMedicalDevice.ActiveDate == medProc.ActiveDate)
                        {
                            addProc = true;
                        }
                    }
                    else
                    {
                        if (patientMedicalDevice.ActiveDate == medProc.ActiveDate)
                        {
                            addProc = true;
                        }
                    }

                    // A procedure can match several devices and is then nested under each of them.
                    if (addProc)
                    {
                        var childNode = new XElement(medProc.EntityMap.TableName);
                        node.Add(childNode);
                        childNode.SetAttributeValue("Uid", medProc.PatientProcedureHistoryUid);
                        childNode.SetAttributeValue("Code", medProc.Code);
                        childNode.SetAttributeValue("OriginalText", medProc.ShortDescription);
                        // The SNOMED code is added only when the procedure record is loaded and
                        // has a concept id.
                        if (medProc.Procedure != null &&
                            !string.IsNullOrEmpty(medProc.Procedure.SnomedConceptID))
                        {
                            ccdHintCode.AddSnomedCode(childNode, medProc.Procedure.SnomedConceptID, medProc.Procedure.ShortDescription);
                        }
                    }
                }
            }

            return node;
        }
    }
}
