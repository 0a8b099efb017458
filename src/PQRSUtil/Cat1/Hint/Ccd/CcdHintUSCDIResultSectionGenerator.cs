/*
 * Builds the "Result" XML section of a hint document from a patient's lab orders and pregnancy
 * cases. Generate picks the visits, either narrowed by the section's filter or all visits of the
 * configuration. For each visit it queries the observation orders tied to it, turns each order
 * into an element holding its lab location, procedure and observation values, and then appends the
 * patient's pregnancy cases. Every query runs through the configuration's shared object context.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Xml.Linq;
using Neo.Core;
using cyviRix.Prm.BusinessObject;
using Neo.Framework;
using static PQRSUtil.Cat1.Utility.CdaSections;

namespace PQRSUtil.Cat1.Hint.Ccd
{
    /// <summary>
    /// Implements the hint section generator; GetFilteredVisits comes from the CcdTimeSpanFilter
    /// base.
    /// </summary>
    class CcdHintUSCDIResultSectionGenerator: CcdTimeSpanFilter, IHintSectionGenerator
    {
        /// <summary>
        /// Returns one "Result" element holding an element per kept observation order, followed by
        /// an element per pregnancy case.
        /// </summary>
        public XElement Generate(IHintConfiguration hintConfiguration)
        {
            //Results
            XElement eResult = new XElement("Result");
            IEntityObjectList<Visit> visits;
            Filter fFilter = hintConfiguration.GetCdaSectionFilter("Result");

            // Only a filter with a set FilterUid narrows the visits; any other case falls back to
            // every visit of the configuration.
            if (fFilter != null && fFilter.FilterUid != Guid.Empty)
            {
                visits = GetFilteredVisits(hintConfiguration, fFilter);
            }
            else
            {
                visits = hintConfiguration.GetVisits();
            }

            foreach (Visit visit in visits)
            {
                var observationOrders = GetObservationOrdersByVisit(hintConfiguration, visit.VisitUid);
                // Orders for which CreateObservationOrderWithValues returns null are dropped,
                // because XContainer.Add ignores null content.
                foreach (var oo in observationOrders.Cast<ObservationOrder>().Select(CreateObservationOrderWithValues))
                {
                    eResult.Add(oo);
                }
            }
            CreatePregnancyCase(hintConfiguration.ObjectContext, hintConfiguration.PatientUid, eResult);
            return eResult;
        }

        private IEntityObjectList<ObservationOrder> GetObservationOrdersByVisit(IHintConfiguration hintConfig, Guid visitUid)
        {
            // Both entity types are unmarked as loaded in the shared context before each per-visit
            // query, since the order's values are read later through its relation.
            hintConfig.ObjectContext.UnMarkAsLoaded(typeof(ObservationOrder));
            hintConfig.ObjectContext.UnMarkAsLoaded(typeof(ObservationValue));

            // An order matches when the visit is either its ordering visit or its resulting visit;
            // the single argument fills both {0} placeholders.
            return new ObservationOrderFactory(hintConfig.ObjectContext).Find("VisitUid = {0} or ResultingVisitUid = {0}", new object[] { visitUid });
        }

        private XElement CreateObservationOrderWithValues(ObservationOrder oo)
        {
            XElement ooXml = new XElement(oo.EntityMap.TableName);
            ooXml.SetAttributeValue("Uid", oo.ObservationOrderUid);

            // Only the first lab location linked to the order's laboratory is written out.
            if (oo.Laboratory != null && oo.Laboratory.LaboratoryLocationLaboratory.Count > 0)
            {
                if (oo.Laboratory.LaboratoryLocationLaboratory.FirstOrDefault() is LaboratoryLocation labloc)
                {
                    var llElemnt = new XElement(labloc.EntityMap.TableName);
                    ooXml.Add(llElemnt);
                    llElemnt.SetAttributeValue("Uid", labloc.LaboratoryLocationUid);
                    llElemnt.SetAttributeValue("LabLocationName", labloc.Name);
                    if (labloc.Address1 != null)
                    {
                        llElemnt.SetAttributeValue("LabLocationAddress1", labloc.Address1.Address1);
                        llElemnt.SetAttributeValue("LabLocationAddress2", labloc.Address1.Address2);
                        llElemnt.SetAttributeValue("LabLocationCity", labloc.Address1.City);
                        llElemnt.SetAttributeValue("LabLocationState", labloc.Address1.State);
                        llElemnt.SetAttributeValue("LabLocationZip", labloc.Address1.Zip);

                        if (labloc.Address1 != null && labloc.Address1.Address1 != null)
                        {
                            // The two address lines are joined before parsing so a unit in line
                            // two can reach the secondary fields, e.g. "12 N Main St" and "Suite
                            // 4" become "12 N Main St Suite 4".
                            string labLocAddress = labloc.Address1.Address1.ToString();
                            if (!string.IsNullOrWhiteSpace(labloc.Address1.Address2)) //appending second address line to first one
                            {
                                labLocAddress = labLocAddress + " " + labloc.Address1.Address2.ToString();
                            }

                            AddressComponents labAddress = AddressParser.Parse(labLocAddress);
                            llElemnt.SetAttributeValue("primaryAddressNumber", labAddress.PrimaryAddressNumber);
                            llElemnt.SetAttributeValue("predirectional", labAddress.Predirectional);
                            llElemnt.SetAttributeValue("streetName", labAddress.StreetName);
                            llElemnt.SetAttributeValue("suffix", labAddress.Suffix);
                            llElemnt.SetAttributeValue("postdirectional", labAddress.Postdirectional);
                            llElemnt.SetAttributeValue("secondaryAddressIdentifier", labAddress.SecondaryAddressIdentifier);
                            llElemnt.SetAttributeValue("secondaryAddress", labAddress.SecondaryAddress);
                        }
                    }
                    if (!string.IsNullOrEmpty(labloc.OID))
                    {
                        llElemnt.SetAttributeValue("LabLocationOID", labloc.OID);
                    }
                    if (labloc.Phone1 != null)
                    {
                        llElemnt.SetAttributeValue("LabLocationPhone1", labloc.Phone1.PhoneNumber);
                    }
                    llElemnt.SetAttributeValue("LabDirector", labloc.LabDirector);
                }
            }

            // Name and Code are read from VisitProcedure only when the order carries a procedure
            // uid.
            if (oo.VisitProcedureUid != Guid.Empty)
            {
                ooXml.SetAttributeValue("Name", oo.VisitProcedure.Name);
                ooXml.SetAttributeValue("Code", oo.VisitProcedure.Code);
            }
            // Stays true unless some value is not vitals, so an order with no values at all also
            // ends up counted as all vitals.
            bool observationsAllVitals = true;
            // Values are written in ascending DisplayOrder.
            foreach (ObservationValue ov in oo.ObservationValueObservationOrder.GetSortedList("DisplayOrder", SortDirection.Ascending))
            {
                XElement ovXml = new XElement(ov.EntityMap.TableName);
                ooXml.Add(ovXml);
                ovXml.SetAttributeValue("Uid", ov.ObservationValueUid);
                ovXml.SetAttributeValue("Name", ov.Name);
                ovXml.SetAttributeValue("Value", ov.ObservationValue);
                if (!ov.IsVitals)
                    observationsAllVitals = false;
            }
            // A null return drops orders made up only of vitals, or with no values; for example,
            // an order with a vitals value and a non-vitals value is kept with both values.
            if (!observationsAllVitals)
                return ooXml;
            return null;
        }

        private void CreatePregnancyCase(ObjectContext objectContext, Guid patientUid, XElement eResult)
        {
            // With no patient uid, no case query is run and no pregnancy cases are added.
            if(patientUid == Guid.Empty)
                return;

            FetchSpecification<PatientCase> fsPatientCase = new FetchSpecification<PatientCase>(objectContext);
            // Only cases of the OB case type are selected, and they are appended in ascending
            // StartDate order, each tagged as type "Pregnancy".
            fsPatientCase.Qualifier = Qualifier.Format("PatientUid={0} AND CaseTypeUid={1}", patientUid, SystemGuid.OBCaseTypeUid);
            fsPatientCase.SortOrderings = new PropertyComparer[] { new PropertyComparer("StartDate", SortDirection.Ascending) };
            foreach (var patientCase in fsPatientCase.GetObjects(false))
            {
                XElement ecase = new XElement(patientCase.EntityMap.TableName);
                ecase.SetAttributeValue("type", "Pregnancy");
                ecase.SetAttributeValue("Uid", patientCase.PatientCaseUid);
                ecase.SetAttributeValue("Name", patientCase.Name);
                ecase.SetAttributeValue("date", patientCase.StartDate);
                eResult.Add(ecase);
            }
        }
    }
}
