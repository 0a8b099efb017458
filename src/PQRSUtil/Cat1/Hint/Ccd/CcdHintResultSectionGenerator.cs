/*
 * Builds the "Result" XML section for a CCD hint from a patient's observation orders and pregnancy
 * cases. Generate picks the visits, either through the section's configured filter or all
 * configured visits. For each visit it queries the orders linked to that visit and turns each
 * order into an element holding lab, procedure, trigger-code and value details. Orders whose
 * values are all vitals come back as null and add nothing, because XContainer.Add ignores null.
 * Pregnancy case elements are appended after every order element.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using cyviRix.Prm.BusinessObject;
using Neo.Core;
using Neo.Framework;
using static PQRSUtil.Cat1.Utility.CdaSections;

namespace PQRSUtil.Cat1.Hint.Ccd
{
    internal class CcdHintResultSectionGenerator : CcdTimeSpanFilter, IHintSectionGenerator
    {
        public XElement Generate(IHintConfiguration hintConfiguration)
        {
            var resultSection = new XElement("Result");

            IEntityObjectList<Visit> visitList;
            // A filter only applies when it exists and has a non-empty FilterUid; otherwise every
            // configured visit is used unfiltered.
            var filter = hintConfiguration.GetCdaSectionFilter("Result");
            if (filter != null && filter.FilterUid != Guid.Empty)
            {
                // GetFilteredVisits comes from the CcdTimeSpanFilter base class.
                visitList = GetFilteredVisits(hintConfiguration, filter);
            }
            else
            {
                visitList = hintConfiguration.GetVisits();
            }
            foreach (Visit visit in visitList)
            {
                var observationOrders = GetObservationOrdersByVisit(hintConfiguration, visit.VisitUid);
                // Select is lazy, so each order is converted only as the inner loop enumerates it.
                var ooXmlResults = observationOrders.Cast<ObservationOrder>().Select(oo => CreateObservationOrderWithValues(oo, hintConfiguration.ObjectContext));
                foreach (var ooXml in ooXmlResults)
                {
                    resultSection.Add(ooXml);
                }
            }

            // This runs once after the visit loop, so the case elements always follow all order
            // elements in the section.
            CreatePregnancyCase(hintConfiguration.ObjectContext, hintConfiguration.PatientUid, resultSection);

            return resultSection;
        }


        /// <summary>
        /// Both observation types are unmarked as loaded in the shared ObjectContext before every
        /// per-visit Find, and the values read later through each order use that same context.
        /// </summary>
        private IEntityObjectList<ObservationOrder> GetObservationOrdersByVisit(IHintConfiguration hintConfig, Guid visitUid)
        {
            hintConfig.ObjectContext.UnMarkAsLoaded(typeof(ObservationOrder));
            hintConfig.ObjectContext.UnMarkAsLoaded(typeof(ObservationValue));

            var orderFactory = new ObservationOrderFactory(hintConfig.ObjectContext);
            // {0} appears twice and binds to the same visitUid, so an order matches whether it was
            // placed at the visit or resulted at it. An order placed at visit A and resulted at
            // visit B is returned for both if both are in the list.
            const string query = "VisitUid = {0} or ResultingVisitUid = {0}";
            return orderFactory.Find(query, visitUid);
        }

        /// <summary>
        /// Returns the order element only when at least one of its values is not a vitals value;
        /// otherwise it returns null.
        /// </summary>
        private XElement CreateObservationOrderWithValues(ObservationOrder oo, ObjectContext objectContext)
        {
            var ooXml = new XElement(oo.EntityMap.TableName);
            ooXml.SetAttributeValue("Uid", oo.ObservationOrderUid);

            // Trigger-code attributes are written here from the order itself. If the visit
            // procedure below also has a trigger code, SetAttributeValue overwrites these same
            // five attributes with the procedure's values.
            var triggerCodeInfo = TriggerCodeIdentifier.TryGetTriggerCode(oo, objectContext);
            if (triggerCodeInfo.Found)
            {
                //Store the trigger code values for future use
                ooXml.SetAttributeValue("containsTriggerCode", triggerCodeInfo.Code);
                ooXml.SetAttributeValue("triggerCodeSystemName", triggerCodeInfo.CodeSystemName);
                ooXml.SetAttributeValue("triggerCodeSystem", triggerCodeInfo.CodeSystemOid);
                ooXml.SetAttributeValue("triggerCodeValueSet", triggerCodeInfo.ResourceId);
                ooXml.SetAttributeValue("triggerCodeValueSetVersion", triggerCodeInfo.Version);
            }

            if (oo.Laboratory != null && oo.Laboratory.LaboratoryLocationLaboratory.Count > 0)
            {
                // Only the first location is used. If that object is not a LaboratoryLocation, no
                // lab element is added.
                var laboratory = oo.Laboratory.LaboratoryLocationLaboratory.First() as LaboratoryLocation;
                if (laboratory != null)
                {
                    var labXml = new XElement(laboratory.EntityMap.TableName);
                    ooXml.Add(labXml);
                    labXml.SetAttributeValue("Uid", laboratory.LaboratoryLocationUid);
                    labXml.SetAttributeValue("LabLocationName", laboratory.Name);
                    if (laboratory.Address1 != null)
                    {
                        // SetAttributeValue with a null value writes no attribute, so empty
                        // address parts are left out.
                        labXml.SetAttributeValue("LabLocationAddress1", laboratory.Address1.Address1);
                        labXml.SetAttributeValue("LabLocationAddress2", laboratory.Address1.Address2);
                        labXml.SetAttributeValue("LabLocationCity", laboratory.Address1.City);
                        labXml.SetAttributeValue("LabLocationState", laboratory.Address1.State);
                        labXml.SetAttributeValue("LabLocationZip", laboratory.Address1.Zip);
                    }
                    if (!String.IsNullOrEmpty(laboratory.OID))
                    {
                        labXml.SetAttributeValue("LabLocationOID", laboratory.OID);
                    }
                    if (laboratory.Phone1 != null)
                    {
                        labXml.SetAttributeValue("LabLocationPhone1", laboratory.Phone1.PhoneNumber);
                    }
                    labXml.SetAttributeValue("LabDirector", laboratory.LabDirector);
                }
            }

            // Procedure name and code are read only when the order references a visit procedure
            // through a non-empty Uid.
            if (oo.VisitProcedureUid != Guid.Empty)
            {
                ooXml.SetAttributeValue("Name", oo.VisitProcedure.Name);
                ooXml.SetAttributeValue("Code", oo.VisitProcedure.Code);

                var triggerCodeInfo2 = TriggerCodeIdentifier.TryGetTriggerCode(oo.VisitProcedure, objectContext);
                if (triggerCodeInfo2.Found)
                {
                    //Store the trigger code values for future use
                    ooXml.SetAttributeValue("containsTriggerCode", triggerCodeInfo2.Code);
                    ooXml.SetAttributeValue("triggerCodeSystemName", triggerCodeInfo2.CodeSystemName);
                    ooXml.SetAttributeValue("triggerCodeSystem", triggerCodeInfo2.CodeSystemOid);
                    ooXml.SetAttributeValue("triggerCodeValueSet", triggerCodeInfo2.ResourceId);
                    ooXml.SetAttributeValue("triggerCodeValueSetVersion", triggerCodeInfo2.Version);
                }
            }


            // This stays true only if every value is a vitals value, or if there are no values at
            // all.
            bool includeOrder = true;

            // Values are emitted in ascending DisplayOrder.
            foreach (ObservationValue value in oo.ObservationValueObservationOrder.GetSortedList("DisplayOrder", SortDirection.Ascending))
            {
                var ovXml = new XElement(value.EntityMap.TableName);
                ooXml.Add(ovXml);
                ovXml.SetAttributeValue("Uid", value.ObservationValueUid);
                ovXml.SetAttributeValue("Name", value.Name);
                ovXml.SetAttributeValue("Value", value.ObservationValue);
                // For example, values [vitals, vitals] keep the flag true, so the method returns
                // null. Values [vitals, lab] clear it, so the element is returned with both value
                // children.
                if (!value.IsVitals)
                {
                    includeOrder = false;
                }
                var triggerCodeInfo3 = TriggerCodeIdentifier.TryGetTriggerCode(value, objectContext);
                if (triggerCodeInfo3.Found)
                {
                    //Store the trigger code values for future use
                    ovXml.SetAttributeValue("containsTriggerCode", triggerCodeInfo3.Code);
                    ovXml.SetAttributeValue("triggerCodeSystemName", triggerCodeInfo3.CodeSystemName);
                    ovXml.SetAttributeValue("triggerCodeSystem", triggerCodeInfo3.CodeSystemOid);
                    ovXml.SetAttributeValue("triggerCodeValueSet", triggerCodeInfo3.ResourceId);
                    ovXml.SetAttributeValue("triggerCodeValueSetVersion", triggerCodeInfo3.Version);
                }
            }
            if (!includeOrder)
            {
                return ooXml;
            }
            return null;
        }

        private void CreatePregnancyCase(ObjectContext objectContext, Guid patientUid, XElement resultSection)
        {
            // With an empty patient Uid no case query runs and no case elements are added.
            if (patientUid == Guid.Empty)
            {
                return;
            }

            // Selects only the patient's cases of the OB case type, earliest StartDate first. Each
            // case is tagged type="Pregnancy".
            var query = new FetchSpecification<PatientCase>(objectContext)
            {
                Qualifier = Qualifier.Format("PatientUid={0} AND CaseTypeUid={1}", patientUid, SystemGuid.OBCaseTypeUid),
                SortOrderings = new PropertyComparer[] { new PropertyComparer("StartDate", SortDirection.Ascending) }
            };

            foreach (PatientCase pregnancyCase in query.GetObjects(false))
            {
                var caseXElement = new XElement(pregnancyCase.EntityMap.TableName);
                caseXElement.SetAttributeValue("type", "Pregnancy");
                caseXElement.SetAttributeValue("Uid", pregnancyCase.PatientCaseUid);
                caseXElement.SetAttributeValue("Name", pregnancyCase.Name);
                caseXElement.SetAttributeValue("date", pregnancyCase.StartDate);
                resultSection.Add(caseXElement);
            }
        }

    }
}
