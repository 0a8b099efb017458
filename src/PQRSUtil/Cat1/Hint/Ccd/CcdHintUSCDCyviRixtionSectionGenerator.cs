/*
 * Builds the "Medication" XML element of a hint section for one patient. It fetches the patient's
 * medications with a filtered query, orders them through a medication-history sort collection,
 * then gives each one an element with three kinds of children: its SIG details, its
 * medication-diagnosis links, and its visit medication together with that medication's outbound
 * prescription records. Each kind of child comes from its own fetch against the configuration's
 * object context, keyed by the uid of its parent record. The configuration supplies the patient,
 * the optional date window, the section filter and the visits used for diagnosis matching.
 */
using Neo.Core;
using Neo.Core.Qualifiers;
using Neo.Framework;
using Neo.Logging;
using cyviRix.FrameworkBO.Util;
using cyviRix.Prm.BusinessObject;
using System.Linq;
using System.Xml.Linq;
using System;

namespace PQRSUtil.Cat1.Hint.Ccd
{
    internal class CcdHintUSCDCyviRixtionSectionGenerator : IHintSectionGenerator
    {
        #region IHintSectionGenerator Members

        /// <summary>
        /// Returns the root element even when the fetch finds nothing, in which case it has no
        /// children. Under each medication element, children appear in call order: SIG details
        /// first, then diagnosis links, then the visit medication.
        /// </summary>
        public XElement Generate(IHintConfiguration hintConfiguration)
        {
            var eMedication = new XElement("Medication");

            foreach (var rpm in GetSortedMedications(hintConfiguration))
            {
                var eRpm = CreateRpmElement(rpm);
                eMedication.Add(eRpm);
                CreateSigDetailChildElement(hintConfiguration, rpm.MedicationSIGUid, eRpm);
                CreateRelMedicationDiagnosisChildElement(hintConfiguration, rpm.MedicationSIGUid, eRpm);
                CreateRelPatientChildElement(hintConfiguration, rpm, eRpm);
            }

            return eMedication;
        }

        #endregion

        /// <summary>
        /// The element name is the entity's table name, not a fixed string. SetAttributeValue with
        /// a null value adds no attribute, so a SIG without an RXNorm code gives an element with no
        /// RXNorm attribute.
        /// </summary>
        private XElement CreateRpmElement(RelPatientMedication rpm)
        {
            var eRpm = new XElement(rpm.EntityMap.TableName);
            eRpm.SetAttributeValue("Uid", rpm.RelPatientMedicationUid);
            eRpm.SetAttributeValue("Name", rpm.MedicationSIG.Name);
            eRpm.SetAttributeValue("RXNorm", rpm.MedicationSIG.RXNORMCode);
            return eRpm;
        }

        /// <summary>
        /// One child is added per SIGDetail row whose MedicationSIGUid equals the given uid, with
        /// the row's Direction used as its Name; no matching rows means no children.
        /// </summary>
        private void CreateSigDetailChildElement(IHintConfiguration hintConfiguration, Guid medicationSigUid, XElement eRpm)
        {
            var fetch = new FetchSpecification<SIGDetail>(hintConfiguration.ObjectContext);
            fetch.Qualifier = Qualifier.Format("MedicationSIGUid={0}", medicationSigUid);
            foreach (var sigDetail in fetch.GetObjects())
            {
                var eSigDetail = new XElement(sigDetail.EntityMap.TableName);
                eRpm.Add(eSigDetail);
                eSigDetail.SetAttributeValue("Uid", sigDetail.SIGDetailUid);
                eSigDetail.SetAttributeValue("Name", sigDetail.Direction);
            }
        }

        private void CreateRelMedicationDiagnosisChildElement(IHintConfiguration hintConfiguration, Guid medicationSigUid, XElement eRpm)
        {
            // The candidate diagnoses are the visit diagnoses from every configured visit that
            // have a non-empty DpnXml. Because this method runs once per medication, the list is
            // rebuilt each time.
            var diagnoses = ObjectContext.EntityMapFactory.CreateEntityList<VisitDiagnosis>();
            foreach(var visit in hintConfiguration.GetVisits())
            {
                foreach(var dx in visit.VisitDiagnosisVisit)
                {
                    if(!String.IsNullOrEmpty(dx.DpnXml))
                    {
                        diagnoses.Add(dx);
                    }
                }
            }

            var fetch = new FetchSpecification<RelMedicationDiagnosis>(hintConfiguration.ObjectContext);
            fetch.Qualifier = Qualifier.Format("MedicationSIGUid={0}", medicationSigUid);
            foreach (var relMedicationDiagnosis in fetch.GetObjects())
            {
                var eRMD = new XElement(relMedicationDiagnosis.EntityMap.TableName);
                eRpm.Add(eRMD);
                eRMD.SetAttributeValue("Uid", relMedicationDiagnosis.RelMedicationDiagnosisUid);
                eRMD.SetAttributeValue("Name", relMedicationDiagnosis.CodeDescription);
                eRMD.SetAttributeValue("Code9", relMedicationDiagnosis.Code9);
                eRMD.SetAttributeValue("Code10", relMedicationDiagnosis.Code10);

                // A link is marked as a cancer medication only when a candidate diagnosis has both
                // the same name as the link's CodeDescription and the same Code10. For example, a
                // link and a diagnosis that share a description but differ in Code10 give
                // IsCancerMedication false, and no AssociatedVisitDxUid. Code9 plays no part in
                // the match.
                var diagnosis = diagnoses.FindFirst("Name = {0} AND Code10 = {1}", relMedicationDiagnosis.CodeDescription, relMedicationDiagnosis.Code10);

                if(diagnosis != null)
                {
                    eRMD.SetAttributeValue("IsCancerMedication", true);
                    eRMD.SetAttributeValue("AssociatedVisitDxUid", diagnosis.VisitDiagnosisUid);
                }
                else
                {
                    eRMD.SetAttributeValue("IsCancerMedication", false);
                }
                
            }
        }

        /// <summary>
        /// Create relVisitMedicationChildElement
        /// </summary>
        private void CreateRelPatientChildElement(IHintConfiguration hintConfiguration, RelPatientMedication rpm, XElement eRpm)
        {
            // Medications recorded outside a visit have no visit medication, so they get no
            // RelVisitMedication child and no outbound prescription children.
            if (rpm.RelVisitMedication == null)
            {
                return;
            }
            var eRVM = new XElement("RelVisitMedication");
            eRpm.Add(eRVM);
            eRVM.SetAttributeValue("Uid", rpm.RelVisitMedicationUid);
            eRVM.SetAttributeValue("Name", rpm.RelVisitMedication.MedicationSIG.Name);

            CreateeRxOutboundChildElements(hintConfiguration, rpm.RelVisitMedication, eRVM);
        }
        /// <summary>
        /// Adds one child under the visit-medication element for each eRxOutbound row tied to that
        /// visit medication's uid, named after the vendor.
        /// </summary>
        private void CreateeRxOutboundChildElements(IHintConfiguration hintConfiguration, RelVisitMedication rvm, XElement eParent)
        {
            var fetch = new FetchSpecification<eRxOutbound>(hintConfiguration.ObjectContext);
            fetch.Qualifier = Qualifier.Format("RelVisitMedicationUid={0}", rvm.RelVisitMedicationUid);
            foreach (var eRxOutbound in fetch.GetObjects())
            {
                var eElement = new XElement(eRxOutbound.EntityMap.TableName);
                eParent.Add(eElement);
                eElement.SetAttributeValue("Uid", eRxOutbound.eRxOutboundUid);
                eElement.SetAttributeValue("Name", eRxOutbound.eRxVendorName);
            }
        }

        /// <summary>
        /// The fetch must run before the sort, because the sort works only on the list the fetch
        /// returns.
        /// </summary>
        private IEntityObjectList<RelPatientMedication> GetSortedMedications(IHintConfiguration hintConfiguration)
        {
            var rpmlist = GetRelPatientMedicationObjects(hintConfiguration);
            return SortRelPatientMedication(hintConfiguration, rpmlist);
        }

        /// <summary>
        /// get patient medications with sig details, leaving out medications from private or struck-out visits
        /// </summary>
        private IEntityObjectList<RelPatientMedication> GetRelPatientMedicationObjects(IHintConfiguration hintConfiguration)
        {
            var fetch = new FetchSpecification<RelPatientMedication>(hintConfiguration.ObjectContext);
            // The qualifier reads: patient matches AND the SIG has a SIG detail with a non-empty
            // uid AND (no visit medication OR (a visit medication exists AND (its visit has no
            // type OR its type is neither private nor strike-out))). The nested groups carry that
            // precedence, so the Begin and End calls must stay balanced.
            var dq = new DynamicQualifier();
            dq.AppendCondition("PatientUid", hintConfiguration.PatientUid);
            dq.AppendCondition(RelPatientMedication.Key.MedicationSIG + "." + MedicationSIG.Key.SIGDetailMedicationSIG + "." + SIGDetail.Key.SIGDetailUid , DynamicQualifier.ComparisonType.NotEquals, Guid.Empty);

            dq.BeginGroupCondition(DynamicQualifier.ConjunctorType.Or); //OR
                dq.AppendCondition(RelPatientMedication.Key.RelVisitMedicationUid, null);
                dq.BeginGroupCondition(DynamicQualifier.ConjunctorType.And);
                    dq.AppendCondition(RelPatientMedication.Key.RelVisitMedicationUid, DynamicQualifier.ComparisonType.NotEquals, null); //AND BEGIN
                    dq.BeginGroupCondition(DynamicQualifier.ConjunctorType.Or); //OR
                        dq.AppendCondition(RelPatientMedication.Key.RelVisitMedication + "." + RelVisitMedication.Key.Visit + "." + Visit.Key.VisitTypeUid, null);
                        dq.BeginGroupCondition(DynamicQualifier.ConjunctorType.And);
                            dq.AppendCondition(RelPatientMedication.Key.RelVisitMedication + "." + RelVisitMedication.Key.Visit + "." + Visit.Key.VisitTypeUid, DynamicQualifier.ComparisonType.NotEquals, SystemGuid.VisitType_Private);
                            dq.AppendCondition(RelPatientMedication.Key.RelVisitMedication + "." + RelVisitMedication.Key.Visit + "." + Visit.Key.VisitTypeUid, DynamicQualifier.ComparisonType.NotEquals, SystemGuid.VisitType_StrikeOut);
                        dq.EndGroupCondition();
                    dq.EndGroupCondition(); //OR END
                dq.EndGroupCondition(); //AND END
            dq.EndGroupCondition(); //OR END

            // With an end date, a medication must have started on or before it and still be active
            // after it. For example, with an end date of day 10, an InactiveDate of day 10 is
            // excluded because the test is strictly greater, an InactiveDate of day 11 is kept,
            // and no InactiveDate is kept.
            if (hintConfiguration.EndDate.HasValue)
            {
                dq.AppendCondition(RelPatientMedication.Key.ActiveDate, DynamicQualifier.ComparisonType.LessThanEquals, hintConfiguration.EndDate);
                dq.BeginGroupCondition(DynamicQualifier.ConjunctorType.Or);
                    dq.AppendCondition(RelPatientMedication.Key.InactiveDate, DynamicQualifier.ComparisonType.GreaterThan, hintConfiguration.EndDate);
                    dq.AppendCondition(RelPatientMedication.Key.InactiveDate, null);
                dq.EndGroupCondition();
            }
            if (hintConfiguration.StartDate.HasValue)
            {
                // A start date adds a bound of its own, on InactiveDate only; ActiveDate is not
                // compared with it.
                dq.AppendConditionOrNull(RelPatientMedication.Key.InactiveDate, DynamicQualifier.ComparisonType.GreaterThanEquals, hintConfiguration.StartDate);
            }
            // The spans name related paths to load along with the medications. They include the
            // SIG and visit-medication relations that this class later reads through properties,
            // such as the SIG name and the visit medication.
            fetch.Spans = new string[]
            {
                "RelVisitMedication",
                "MedicationSIG",
                "MedicationSIG.SIGDetailMedicationSIG",
                "MedicationSIG.RelMedicationDiagnosisMedicationSIG",
                "RelVisitMedication.MedicationSIG",
                "MedicationSIG.Provider",
                "MedicationSIG.Provider.Person",
                "RelVisitMedication.MedicationSIG.SIGDetailMedicationSIG",
                "RelVisitMedication.MedicationSIG.RelMedicationDiagnosisMedicationSIG",
                "RelVisitMedication.eRxOutboundRelVisitMedication"
            };
            fetch.Qualifier = dq.Qualifer;
            return fetch.GetObjects();
        }

        private IEntityObjectList<RelPatientMedication> SortRelPatientMedication(IHintConfiguration hintConfiguration, IEntityObjectList<RelPatientMedication> rpml)
        {

            // The sort criteria come from the Medication section filter. When the configuration
            // has no such filter, Guid.Empty is passed.
            PatientMedicationHxSortCriteria sort_crit = new PatientMedicationHxSortCriteria(GetFilterUid(hintConfiguration), hintConfiguration.ObjectContext);

            // Without an end date, as the fetch above allows, sorting is judged as of today.
            PatientMedicationHxSortCollection pmhsc = new PatientMedicationHxSortCollection(hintConfiguration.EndDate.HasValue ? hintConfiguration.EndDate.Value : DateTime.Now.Date, sort_crit.SortGroup0, sort_crit.SortGroup1, sort_crit.SortGroup2, sort_crit.FilterActive, sort_crit.FilterMaintenance);

            // The group list is sorted before any medication is added to it.
            pmhsc.drugGroup.Sort(new PatientMedicationHxSortGroup());

            foreach (RelPatientMedication rpm in rpml)
            {
                pmhsc.Add(rpm, false);
            }

            // The result is flattened in group order, and within each group in the order of its
            // patientMedicationList, so this order is what Generate emits.
            IEntityObjectList<RelPatientMedication> rpmlist = ObjectContext.EntityMapFactory.CreateEntityList<RelPatientMedication>();
            foreach (PatientMedicationHxSortGroup group in pmhsc.drugGroup)
            {
                foreach (RelPatientMedication rpm in group.patientMedicationList)
                {
                    rpmlist.Add(rpm);
                }
            }
            return rpmlist;
        }

        /// <summary>
        /// Returns Guid.Empty when the configuration has no section filter named "Medication";
        /// otherwise returns that filter's uid.
        /// </summary>
        private Guid GetFilterUid(IHintConfiguration hintConfiguration)
        {
            Guid filterUid = Guid.Empty;
            var filter = hintConfiguration.GetCdaSectionFilter("Medication");
            if (filter != null)
            {
                filterUid = filter.FilterUid;
            }
            return filterUid;
        }
    }
}
