/*
 * Builds a "PlanOfCare" XML element that lists a patient's planned care for a hint section. It
 * gathers referrals and appointments loaded for the patient, then for each visit it adds pending
 * procedures, education forms, plan diagnoses and medications with a future start date. Each child
 * element is named after its entity's table name and is given a Uid attribute. Other attributes
 * and nested children depend on the entity type. All loading goes through the configuration's
 * ObjectContext, and the medication children also scan every configured visit to link diagnoses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Neo.Core;
using Neo.Data;
using Neo.Framework;
using cyviRix.Prm.BusinessObject;

namespace PQRSUtil.Cat1.Hint.Ccd
{
    /// <summary>
    /// Keeps no fields, so each Generate call builds an independent tree from the configuration it
    /// is given.
    /// </summary>
    class CcdHintPlanOfCareSectionGenerator : IHintSectionGenerator
    {
        /// <summary>
        /// Uses the configuration's ObjectContext, PatientUid, EndDate and GetVisits. A null visit
        /// from GetVisits is tolerated because each per-visit helper returns early on null.
        /// </summary>
        public XElement Generate(IHintConfiguration hintConfiguration)
        {
            var planOfCare = new XElement("PlanOfCare");

            CreatePatientReferralElements(hintConfiguration.ObjectContext, hintConfiguration.PatientUid, planOfCare);
            // Appointments are loaded per patient, not per visit, so they are added once.
            CreateAppointmentElements(hintConfiguration, planOfCare);

            foreach (var visit in hintConfiguration.GetVisits())
            {
                CreateVisitProcedureElements(visit, planOfCare, hintConfiguration.ObjectContext);
                CreateVisitEduFormElements(visit, planOfCare);
                CreateVisitPlanDiagElements(visit, planOfCare);
                // Gets the whole configuration rather than just this visit, because its diagnosis
                // lookup scans every configured visit.
                CreatePlannedMedicationElements(hintConfiguration, visit, planOfCare);
            }

            // Sibling order is by element name only; OrderBy is stable, so elements sharing a
            // table name keep the order they were added in (referrals, appointments, then per visit:
            // procedures, education forms, plan diagnoses, medications).
            planOfCare.ReplaceNodes(planOfCare.Elements().OrderBy(child => child.Name.LocalName));

            return planOfCare;
        }

        /// <summary>
        /// Adds one element per referral whose provider relationship belongs to the patient. The
        /// Name attribute is left off when no display name can be found.
        /// </summary>
        private void CreatePatientReferralElements(ObjectContext objectContext, Guid patientUid, XElement eParent)
        {
            var patientReferrals = LoadPatientReferralObjects(objectContext, patientUid);

            foreach (var pr in patientReferrals)
            {
                var eChild = new XElement(pr.EntityMap.TableName);

                eParent.Add(eChild);

                eChild.SetAttributeValue("Uid", pr.PatientReferralUid);

                var name = GetPatientReferralName(objectContext, pr);
                if (!string.IsNullOrEmpty(name))
                {
                    eChild.SetAttributeValue("Name", name);
                }
            }
        }

        private IEntityObjectList<PatientReferral> LoadPatientReferralObjects(ObjectContext objectContext, Guid patientUid)
        {
            var fetchSpec = new FetchSpecification<PatientReferral>(objectContext);

            // Lists the related paths to fetch with each referral; GetPatientReferralName reads
            // the relationship's MedicalServicesProvider.Corporation and ProviderCareType through
            // these paths.
            fetchSpec.Spans = new string[]
            {
                "PatientProviderRelationship",
                "PatientProviderRelationship.Provider",
                "PatientProviderRelationship.Provider.Person",
                "PatientProviderRelationship.MedicalServicesProvider",
                "PatientProviderRelationship.MedicalServicesProvider.Corporation",
                "PatientProviderRelationship.ProviderCareType",
                "ReferralTrackingStatus"
            };

            // Referrals have no direct patient filter here; they are matched through their
            // PatientProviderRelationship's PatientUid.
            fetchSpec.Qualifier = Qualifier.Format("PatientProviderRelationship.PatientUid={0}", patientUid);

            return fetchSpec.GetObjects();
        }

        /// <summary>
        /// Picks a name by priority: the provider's full name, else the medical services provider's
        /// corporation name, else the care type name. If all three Uids are Guid.Empty it returns
        /// an empty string. For example, a relationship with both ProviderUid and
        /// MedicalServicesProviderUid set yields the provider's name.
        /// </summary>
        private string GetPatientReferralName(ObjectContext objectContext, PatientReferral pr)
        {
            var retVal = string.Empty;

            if (pr.PatientProviderRelationship.ProviderUid != Guid.Empty)
            {
                // The provider name comes from a separate ViewProvider lookup by Uid, not from the
                // spanned Provider.Person.
                retVal = objectContext.GetObjectFromTable<ViewProvider>(pr.PatientProviderRelationship.ProviderUid, ObjectContext.LoadRules.All).FullName;
            }
            else if (pr.PatientProviderRelationship.MedicalServicesProviderUid != Guid.Empty)
            {
                retVal = pr.PatientProviderRelationship.MedicalServicesProvider.Corporation.Name;
            }
            else if (pr.PatientProviderRelationship.ProviderCareTypeUid != Guid.Empty)
            {
                retVal = pr.PatientProviderRelationship.ProviderCareType.Name;
            }

            return retVal;
        }

        /// <summary>
        /// Deleted procedures are skipped. Care-plan and referral procedures produce one element
        /// each, except referral procedures that already have linked patient referrals. Any other
        /// procedure counts only while not performed. It then yields one element per open
        /// observation order, so a single procedure can produce several elements that differ only
        /// by ObservationOrderUid.
        /// </summary>
        private void CreateVisitProcedureElements(Visit visit, XElement eParent, ObjectContext objectContext)
        {
            if (visit == null)
            {
                return;
            }

            IEnumerable<VisitProcedure> visitProcedures = visit.VisitProcedureVisit;

            foreach (var vp in visitProcedures)
            {
                if (vp.IsDelete)
                {
                    continue;
                }

                if (vp.Procedure.ProcedureCodeTypeUid == SystemGuid.ProcedureCodeType_CarePlan || vp.Procedure.ProcedureCodeTypeUid == SystemGuid.ProcedureCodeType_Referral)
                {
                    if ((vp.Procedure.ProcedureCodeTypeUid == SystemGuid.ProcedureCodeType_Referral) && vp.PatientReferralVisitProcedure.Count > 0)
                    {
                        continue;
                    }
                    var eChild = CreateVisitProcedureElement(vp, objectContext);
                    eParent.Add(eChild);
                }
                else if (!vp.IsPerformed)
                {
                    //if observation order
                    if (vp.ObservationOrderVisitProcedure.Count > 0)
                    {
                        foreach (ObservationOrder oo in vp.ObservationOrderVisitProcedure)
                        {
                            //if there is no result in OO, then add OO element
                            if (!oo.ResultDate.HasValue && (!oo.ResultStatusIDNull.HasValue || oo.ResultStatusID < 6))
                            {
                                var eChild = CreateVisitProcedureElement(vp, objectContext);
                                eParent.Add(eChild);
                                eChild.SetAttributeValue("ObservationOrderUid", oo.ObservationOrderUid);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A null Procedure or code type gives Type a null value, and SetAttributeValue with null
        /// writes no attribute, so Type is then absent.
        /// </summary>
        private XElement CreateVisitProcedureElement(VisitProcedure vp, ObjectContext objectContext)
        {
            var element = new XElement(vp.EntityMap.TableName);
            element.SetAttributeValue("Uid", vp.VisitProcedureUid);
            element.SetAttributeValue("Name", vp.Name);
            element.SetAttributeValue("Type", vp.Procedure?.ProcedureCodeType?.Name);

            // The five trigger-code attributes are written only when the lookup reports Found;
            // otherwise the element carries just Uid, Name and Type.
            var tcResult = TriggerCodeIdentifier.TryGetTriggerCode(vp, objectContext);
            if (tcResult.Found)
            {
                element.SetAttributeValue("containsTriggerCode", tcResult.Code);
                element.SetAttributeValue("triggerCodeSystemName", tcResult.CodeSystemName);
                element.SetAttributeValue("triggerCodeSystem", tcResult.CodeSystemOid);
                element.SetAttributeValue("triggerCodeValueSet", tcResult.ResourceId);
                element.SetAttributeValue("triggerCodeValueSetVersion", tcResult.Version);
            }

            return element;
        }

        /// <summary>
        /// Skips deleted medications and those with no SIG details. FindFirst takes the first
        /// detail whose ItemStartDate is later than now, so a medication yields at most one element
        /// with one SIGDetail child. For example, details starting yesterday and next week produce
        /// an element holding next week's detail.
        /// </summary>
        private void CreatePlannedMedicationElements(IHintConfiguration hintConfiguration, Visit visit, XElement eParent)
        {
            if (visit == null)
            {
                return;
            }

            var relVisitMedications = visit.RelVisitMedicationVisit;

            foreach (var rvm in relVisitMedications)
            {
                if (rvm.IsDelete)
                {
                    continue;
                }

                if (rvm.MedicationSIG == null || rvm.MedicationSIG.SIGDetailMedicationSIG == null || rvm.MedicationSIG.SIGDetailMedicationSIG.Count == 0)
                {
                    continue;
                }

                // DateTime.Now is local time, so which details count as future depends on the
                // machine's clock and time zone.
                SIGDetail sigD = rvm.MedicationSIG?.SIGDetailMedicationSIG?.FindFirst("ItemStartDate > {0}", DateTime.Now);

                if (sigD != null)
                {
                    var eChild = CreateRvmElement(rvm);
                    eParent.Add(eChild);
                    // Repeats the Uid value under a second attribute name.
                    eChild.SetAttributeValue("RelVisitMedicationUid", rvm.RelVisitMedicationUid);
                    CreateSigDetailChildElement(hintConfiguration, sigD, eChild);
                    // Diagnosis children are found by the medication's MedicationSIGUid, not by
                    // visit.
                    CreateRelMedicationDiagnosisChildElement(hintConfiguration, rvm.MedicationSIGUid, eChild);
                }
            }
        }

        private XElement CreateRvmElement(RelVisitMedication rvm)
        {
            var element = new XElement(rvm.EntityMap.TableName);
            element.SetAttributeValue("Uid", rvm.RelVisitMedicationUid);
            element.SetAttributeValue("Name", rvm.MedicationSIG.Name);
            element.SetAttributeValue("RXNorm", rvm.MedicationSIG.RXNORMCode);
            return element;
        }

        /// <summary>
        /// Adds a child for the chosen SIG detail, with its Direction text as the Name.
        /// </summary>
        private void CreateSigDetailChildElement(IHintConfiguration hintConfiguration, SIGDetail sigDetail, XElement eRvm)
        {
            var eChild = new XElement(sigDetail.EntityMap.TableName);
            eRvm.Add(eChild);
            eChild.SetAttributeValue("Uid", sigDetail.SIGDetailUid);
            eChild.SetAttributeValue("Name", sigDetail.Direction);
        }

        /// <summary>
        /// Adds one child per RelMedicationDiagnosis that has the given MedicationSIGUid.
        /// IsCancerMedication is true when a visit diagnosis from any configured visit matches it,
        /// and the first match supplies AssociatedVisitDxUid. The candidate list is rebuilt on
        /// every call, so it is recomputed once per qualifying medication.
        /// </summary>
        private void CreateRelMedicationDiagnosisChildElement(IHintConfiguration hintConfiguration, Guid medicationSigUid, XElement eRvm)
        {
            IEntityObjectList<VisitDiagnosis> visitDiagnoses = ObjectContext.EntityMapFactory.CreateEntityList<VisitDiagnosis>();
            foreach (Visit visit in hintConfiguration.GetVisits())
            {
                foreach (VisitDiagnosis vd in visit.VisitDiagnosisVisit)
                {
                    // Only diagnoses with DpnXml text are candidates; their deleted flag is not
                    // checked here.
                    if (!String.IsNullOrEmpty(vd.DpnXml))
                    {
                        visitDiagnoses.Add(vd);
                    }
                }
            }

            var fetchSpec = new FetchSpecification<RelMedicationDiagnosis>(hintConfiguration.ObjectContext);
            fetchSpec.Qualifier = Qualifier.Format("MedicationSIGUid={0}", medicationSigUid);
            foreach (var rmd in fetchSpec.GetObjects())
            {

                var eChild = new XElement(rmd.EntityMap.TableName);
                eRvm.Add(eChild);
                eChild.SetAttributeValue("Uid", rmd.RelMedicationDiagnosisUid);
                eChild.SetAttributeValue("Name", rmd.CodeDescription);
                eChild.SetAttributeValue("Code9", rmd.Code9);
                eChild.SetAttributeValue("Code10", rmd.Code10);

                // Both Name (against CodeDescription) and Code10 must be equal; a diagnosis that
                // matches only on Code9 does not count.
                VisitDiagnosis associatedVD = visitDiagnoses.FindFirst("Name = {0} AND Code10 = {1}", rmd.CodeDescription, rmd.Code10);
                if (associatedVD != null)
                {
                   
                    eChild.SetAttributeValue("IsCancerMedication", true);
                    eChild.SetAttributeValue("AssociatedVisitDxUid", associatedVD.VisitDiagnosisUid);
                }
                else
                {
                    eChild.SetAttributeValue("IsCancerMedication", false);
                }


            }

            return;
        }

        /// <summary>
        /// The query is deferred, so CreateVisitEduFormElement runs while the foreach enumerates
        /// it, and each non-deleted form gives one element.
        /// </summary>
        private void CreateVisitEduFormElements(Visit visit, XElement eParent)
        {
            if (visit == null)
            {
                return;
            }

            var visitEduFormElements = from vef in visit.VisitEduFormVisit.Cast<VisitEduForm>()
                                       where !vef.IsDelete
                                       select CreateVisitEduFormElement(vef);

            foreach (var e in visitEduFormElements)
            {
                eParent.Add(e);
            }
        }

        /// <summary>
        /// When the form's own Name is null or empty, it falls back to the linked EduForm, then
        /// Report, then MedicationSIG name, tested in that order by Uid. If none is set, the name
        /// stays null (no attribute) or empty (an empty Name).
        /// </summary>
        private XElement CreateVisitEduFormElement(VisitEduForm vef)
        {
            var element = new XElement(vef.EntityMap.TableName);
            element.SetAttributeValue("Uid", vef.VisitEduFormUid);

            var name = vef.Name;
            if (string.IsNullOrEmpty(name))
            {
                if (vef.EduFormUid != Guid.Empty)
                {
                    name = vef.EduForm.Name;
                }
                else if (vef.ReportUid != Guid.Empty)
                {
                    name = vef.Report.Name;
                }
                else if (vef.MedicationSIGUid != Guid.Empty)
                {
                    name = vef.MedicationSIG.Name;
                }
            }

            element.SetAttributeValue("Name", name);

            return element;
        }

        /// <summary>
        /// The appointments keep the StartDateTime order they are loaded in, and the stable name
        /// sort in Generate does not change their order.
        /// </summary>
        private void CreateAppointmentElements(IHintConfiguration hintConfiguration, XElement eParent)
        {
            var appointments = this.LoadAppointmentObjects(hintConfiguration);
            if (appointments == null)
            {
                return;
            }

            var appointmentElements = from apt in appointments.Cast<Appointment>()
                                      select CreateAppointmentElement(apt);

            foreach (var e in appointmentElements)
            {
                eParent.Add(e);
            }
        }

        /// <summary>
        /// Always filters on PatientUid. When EndDate has a value, only appointments starting on or
        /// after it are kept; without it, all of the patient's appointments are returned.
        /// </summary>
        private IEntityObjectList<Appointment> LoadAppointmentObjects(IHintConfiguration hintConfiguration)
        {
            var fetchSpec = new FetchSpecification<Appointment>(hintConfiguration.ObjectContext);

            var qualifier = new Neo.Core.Qualifiers.DynamicQualifier();
            qualifier.AppendCondition("PatientUid", hintConfiguration.PatientUid);
            if (hintConfiguration.EndDate.HasValue)
            {
                qualifier.AppendCondition("StartDateTime", Neo.Core.Qualifiers.DynamicQualifier.ComparisonType.GreaterThanOrEquals, hintConfiguration.EndDate);
            }

            fetchSpec.Spans = new string[]
            {
                "Provider",
                "Provider.Person"
            };
            fetchSpec.SortOrderings = new PropertyComparer[]
            {
                new PropertyComparer("StartDateTime", SortDirection.Ascending)
            };
            fetchSpec.Qualifier = qualifier.Qualifer;
            return fetchSpec.GetObjects();
        }

        private XElement CreateAppointmentElement(Appointment appointment)
        {
            var element = new XElement(appointment.EntityMap.TableName);
            element.SetAttributeValue("Uid", appointment.AppointmentUid);
            // Name carries the StartDateTime value, which LINQ to XML writes in XML date-time
            // form.
            element.SetAttributeValue("Name", appointment.StartDateTime);
            return element;
        }

        /// <summary>
        /// Keeps entries that are not deleted and whose Exclude compares equal to false.
        /// </summary>
        private void CreateVisitPlanDiagElements(Visit visit, XElement eParent)
        {
            if (visit == null)
            {
                return;
            }

            var visitPlanDiagElements = from vpd in visit.VisitPlanDiagnosisVisit.Cast<VisitPlanDiagnosis>()
                                        where !vpd.IsDelete && vpd.Exclude == false
                                        select CreateVisitPlanDiagElement(vpd);

            foreach (var e in visitPlanDiagElements)
            {
                eParent.Add(e);
            }
        }

        /// <summary>
        /// CarePlanType is "VisitDiagnosis" with a nested diagnosis element when a diagnosis Uid is
        /// linked, otherwise "VisitPlan". PlanInfo is a caption built from the nodes in DataXML.
        /// </summary>
        private XElement CreateVisitPlanDiagElement(VisitPlanDiagnosis vpd)
        {
            var element = new XElement(vpd.EntityMap.TableName);
            element.SetAttributeValue("Uid", vpd.VisitPlanDiagnosisUid);
            element.SetAttributeValue("VisitDate", vpd.Visit?.VisitDate);

            string caption = "";
            string type = "";
            if (vpd.VisitDiagnosisUid != Guid.Empty)
            {
                type = "VisitDiagnosis";
                var e = CreateVisitDiagnosisElement(vpd.VisitDiagnosis);
                if (e != null)
                {
                    element.Add(e);
                }
            }
            else
            {
                type = "VisitPlan";
            }
            element.SetAttributeValue("CarePlanType", type);
            // XDocument.Parse throws on null or malformed DataXML, and nothing here catches it, so
            // the exception propagates out of Generate.
            List<XElement> results = XDocument.Parse(vpd.DataXML).Descendants("Node").ToList();
            caption = "";
            foreach (XElement m in results)
            {
                // Only nodes whose Level attribute is "0" contribute. Each adds "Name: notes;"
                // when the notes are non-empty and the name is not "Internal Notes". For example,
                // nodes Goal/"Lose weight" and Diet/"Low salt" give "Goal: Lose weight;Diet: Low
                // salt;".
                if (m.Attribute("Level") != null && m.Attribute("Level").Value == "0")
                {
                    string name = m.Attribute("Name")?.Value.ToString();
                    string notes = "";
                    if (m.HasElements)
                    {
                        // When a node has children, the descendant Nodes' Names are joined in
                        // order as the note.
                        foreach (XElement e in m.Descendants("Node").ToList())
                        {
                            // For example, child nodes named A and B give "A, B". If the node's
                            // child elements are not Node elements, the notes stay empty and the
                            // node is skipped.
                            notes += (notes == "" ? "" : ", ") + e.Attribute("Name")?.Value.ToString();
                        }
                    }
                    else
                    {
                        // A leaf node uses its Notes attribute, falling back to
                        // SelectionDisplayValue when Notes is missing or empty.
                        notes = m.Attribute("Notes")?.Value.ToString();
                        if (string.IsNullOrEmpty(notes))
                        {
                            notes = m.Attribute("SelectionDisplayValue")?.Value.ToString();
                        }
                    }
                    if (name != "Internal Notes" && !string.IsNullOrEmpty(notes))
                    {
                        caption = caption + name + ": " + notes + ";";
                    }
                    
                }
            }
            element.SetAttributeValue("PlanInfo", caption);
            return element;
        }

        /// <summary>
        /// Uid and VisitDiagnosisUid hold the same value. VisitDate is written only when the
        /// diagnosis has a Visit.
        /// </summary>
        private XElement CreateVisitDiagnosisElement(VisitDiagnosis visitDiagnosis)
        {
            var element = new XElement(visitDiagnosis.EntityMap.TableName);
            element.SetAttributeValue("Uid", visitDiagnosis.VisitDiagnosisUid);
            element.SetAttributeValue("VisitDiagnosisUid", visitDiagnosis.VisitDiagnosisUid);
            element.SetAttributeValue("Name", visitDiagnosis.Name);
            element.SetAttributeValue("Code9", visitDiagnosis.Code9);
            element.SetAttributeValue("Code10", visitDiagnosis.Code10);
            if (visitDiagnosis.Visit != null)
            {
                element.SetAttributeValue("VisitDate", visitDiagnosis.Visit?.VisitDate);
            }
            return element;
        }
    }
}
