/*
 * Builds an XML tree of the patient's assessment and plan-of-treatment data, ready to be rendered
 * into a CCD section. Generate fetches the patient's current problem and note history rows once,
 * adds patient referrals at section level, then walks each visit from the configuration and adds
 * one Visit element per visit. Each Visit element is filled in a fixed order: diagnoses,
 * procedures and open orders, education forms, appointments, plan diagnoses, then planned
 * medications. Every entity becomes an element named after its table, with attributes copied from
 * its fields. Provider addresses are split into street parts by AddressParser before being written
 * as attributes.
 */
using Neo.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using AppService.Frameworks.Core.Extensions;
using Neo.ApplicationFramework.Common;
using cyviRix.Prm.BusinessObject;

namespace PQRSUtil.Cat1.Hint.Ccd
{
    /// <summary>
    /// Plugged in through IHintSectionGenerator; it keeps no state between calls, so every value
    /// comes from the configuration passed to Generate.
    /// </summary>
    internal class CcdHintUSCDIAssessmentPlanOfTreatmentSectionGenerator : IHintSectionGenerator
    {
        /// <summary>
        /// The returned AssessmentPlanofTreatment element holds the referral elements first and
        /// then one Visit element per visit, in the order GetVisits yields them.
        /// </summary>
        public XElement Generate(IHintConfiguration hintConfiguration)
        {
            // Both lists are loaded once and shared by every diagnosis element built below; they
            // hold only current history rows for this patient.
            IEntityObjectList<PatientPersistentNoteHistory> noteList = GetListOfNotesFromPatientPersistentNoteHistory(hintConfiguration.ObjectContext, hintConfiguration.PatientUid);
            IEntityObjectList<PatientProblemDiagnosisHistory> problemList = GetListOfProblemsFromPatientProblemDiagnosisHistory(hintConfiguration.ObjectContext, hintConfiguration.PatientUid);

            // Referrals belong to the patient rather than to a visit, so they are attached to the
            // section root before any Visit element.
            var xmlSectionElement = new XElement("AssessmentPlanofTreatment");
            CreatePatientReferralElements(hintConfiguration.ObjectContext, hintConfiguration.PatientUid, xmlSectionElement);

            foreach (Visit visit in hintConfiguration.GetVisits())
            {
                var xmlVisitElement = new XElement("Visit");

                // Note: order is important, follow Visit Diag first, as add'l visit diag are the final displayed data in CCD doc.
                foreach (VisitDiagnosis vd in visit.VisitDiagnosisVisit)
                {
                    // Deleted rows are skipped, and within one visit a diagnosis with the same
                    // Code9 and Code10 as an earlier one is dropped, so only the first of a pair
                    // is kept.
                    if (!vd.IsDelete && !WasVisitDiaganosisAlreadyAdded(xmlVisitElement, vd))
                    {
                        XElement visitDiagElement = CreateVisitDiagnosisElement(vd, noteList, problemList);
                        xmlVisitElement.Add(visitDiagElement);
                    }
                }

                // The helpers below all append to the same Visit element, so their call order
                // fixes the order of children in the output.
                CreateVisitProcedureElements(visit, xmlVisitElement);

                CreateVisitEduFormElements(visit, xmlVisitElement);

                // The appointment query depends only on the patient and end date, not on the
                // visit, so it runs again for each visit and every Visit element gets the same
                // appointment list.
                CreateAppointmentElements(hintConfiguration, xmlVisitElement);

                CreateVisitPlanDiagElements(visit, xmlVisitElement);

                CreatePlannedMedicationElements(hintConfiguration, visit, xmlVisitElement);

                xmlSectionElement.Add(xmlVisitElement);
            }

            return xmlSectionElement;
        }

        /// <summary>
        /// For example, if a visit element already holds Code9 "A" with no Code10 attribute, a
        /// second diagnosis with Code9 "A" and Code10 "" matches and is skipped.
        /// </summary>
        private bool WasVisitDiaganosisAlreadyAdded(XElement eVisit, VisitDiagnosis visitDiagnosis)
        {
            // The match reads the attributes written by CreateVisitDiagnosisElement. Code10 is
            // only written when non-empty, so a missing attribute matches a null or empty code.
            return eVisit.Elements("VisitDiagnosis").Any(e => (string)e.Attribute("Code9") == visitDiagnosis.Code9 && ((string)e.Attribute("Code10") ?? "") == (visitDiagnosis.Code10 ?? ""));
        }

        /// <summary>
        /// Every element this overload returns carries a Notes attribute: the plain text of the
        /// matching persistent note, or "No note found" when either lookup fails.
        /// </summary>
        private XElement CreateVisitDiagnosisElement(VisitDiagnosis visitDiagnosis, IEntityObjectList<PatientPersistentNoteHistory> noteList, IEntityObjectList<PatientProblemDiagnosisHistory> problemList)
        {
            var element = new XElement(visitDiagnosis.EntityMap.TableName);
            element.SetAttributeValue("Uid", visitDiagnosis.VisitDiagnosisUid);
            element.SetAttributeValue("Name", visitDiagnosis.Name);
            element.SetAttributeValue("Code9", visitDiagnosis.Code9);
            if (!String.IsNullOrEmpty(visitDiagnosis.Code10))
            {
                element.SetAttributeValue("Code10", visitDiagnosis.Code10);
            }
            if (visitDiagnosis.SnomedCTConceptIdNull != null)
            {
                element.SetAttributeValue("SnomedCTConceptId", visitDiagnosis.SnomedCTConceptId);
            }
            //added for prm/#5238
            PatientProblemDiagnosisHistory patientProblem = problemList.FindFirst("Code9={0} AND Code10={1}", visitDiagnosis.Code9, visitDiagnosis.Code10);
            if (patientProblem != null)
            {
                // The problem found by code pair is linked to its note through the note's
                // PPDHGroupingUid, which holds the problem history row's uid; only the first match
                // of each lookup is used.
                PatientPersistentNoteHistory patientPersistentNote = noteList.FindFirst("PPDHGroupingUid={0}", patientProblem.PatientProblemDiagnosisHistoryUid);
                if (patientPersistentNote != null)
                {
                    element.SetAttributeValue("Notes", HtmlToText(patientPersistentNote.NotesHTML));
                }
                else
                {
                    element.SetAttributeValue("Notes", "No note found");
                }
            }
            else
            {
                element.SetAttributeValue("Notes", "No note found");
            }
            return element;
        }

        /// <summary>
        /// The note and problem fetches use the same filter, current history rows for one patient,
        /// and differ only in entity type.
        /// </summary>
        private IEntityObjectList<PatientPersistentNoteHistory> GetListOfNotesFromPatientPersistentNoteHistory(ObjectContext oc, Guid patientUid)
        {
            var fetchSpec = new FetchSpecification<PatientPersistentNoteHistory>(oc);
            fetchSpec.Qualifier = Qualifier.Format("PatientUid={0} AND IsCurrentHistoryRow=1", patientUid);
            return fetchSpec.GetObjects(true);
        }

        private IEntityObjectList<PatientProblemDiagnosisHistory> GetListOfProblemsFromPatientProblemDiagnosisHistory(ObjectContext oc, Guid patientUid)
        {
            var fetchSpec = new FetchSpecification<PatientProblemDiagnosisHistory>(oc);
            fetchSpec.Qualifier = Qualifier.Format("PatientUid={0} AND IsCurrentHistoryRow=1", patientUid);
            return fetchSpec.GetObjects(true);
        }

        //
        // Patient Referral
        //
        private void CreatePatientReferralElements(ObjectContext objectContext, Guid patientUid, XElement eParent)
        {
            // Each referral found through the patient's provider relationships becomes one element
            // with its Uid; Name and the address parts are added only when available.
            foreach (PatientReferral patientReferral in LoadPatientReferralObjects(objectContext, patientUid))
            {
                XElement eReferral = new XElement(patientReferral.EntityMap.TableName);
                eParent.Add(eReferral);
                eReferral.SetAttributeValue("Uid", patientReferral.PatientReferralUid);

                var name = GetPatientReferralName(objectContext, patientReferral);
                if (!String.IsNullOrEmpty(name))
                {
                    eReferral.SetAttributeValue("Name", name);
                }
                // The street line is built as Address1, plus a space and Address2 when Address2 is
                // not blank, before parsing; for example "12 Main St" and "Suite 4" become "12
                // Main St Suite 4".
                if (patientReferral.ReferredToProviderAddress != null && patientReferral.ReferredToProviderAddress.Address1 != null)
                {
                    var address = patientReferral.ReferredToProviderAddress.Address1.ToString();
                    if (!String.IsNullOrWhiteSpace(patientReferral.ReferredToProviderAddress.Address2))
                    {
                        address = address + " " + patientReferral.ReferredToProviderAddress.Address2.ToString();
                    }
                    var parsedAddress = AddressParser.Parse(address);
                    // SetAttributeValue with a null value adds nothing, so any address part the
                    // parser leaves null is absent from the element rather than written empty.
                    eReferral.SetAttributeValue("primaryAddressNumber", parsedAddress.PrimaryAddressNumber);
                    eReferral.SetAttributeValue("predirectional", parsedAddress.Predirectional);
                    eReferral.SetAttributeValue("streetName", parsedAddress.StreetName);
                    eReferral.SetAttributeValue("suffix", parsedAddress.Suffix);
                    eReferral.SetAttributeValue("postdirectional", parsedAddress.Postdirectional);
                    eReferral.SetAttributeValue("secondaryAddressIdentifier", parsedAddress.SecondaryAddressIdentifier);
                    eReferral.SetAttributeValue("secondaryAddress", parsedAddress.SecondaryAddress);
                }
            }
        }

        private IEntityObjectList<PatientReferral> LoadPatientReferralObjects(ObjectContext objectContext, Guid patientUid)
        {
            var fetchSpec = new FetchSpecification<PatientReferral>(objectContext);
            // The spans cover every related object GetPatientReferralName reads from the
            // relationship, so the name lookup can follow those paths.
            fetchSpec.Spans = new string[] {"PatientProviderRelationship", "PatientProviderRelationship.Provider", "PatientProviderRelationship.Provider.Person", 
            "PatientProviderRelationship.MedicalServicesProvider", "PatientProviderRelationship.MedicalServicesProvider.Corporation", "PatientProviderRelationship.ProviderCareType", "ReferralTrackingStatus"};
            fetchSpec.Qualifier = Qualifier.Format("PatientProviderRelationship.PatientUid={0}", patientUid);            
            return fetchSpec.GetObjects(false);
        }

        /// <summary>
        /// Picks a single display name by priority: the individual provider's full name, else the
        /// medical services provider's corporation name, else the care type name; an empty string
        /// when none of the three uids is set.
        /// </summary>
        private string GetPatientReferralName(ObjectContext objectContext, PatientReferral pr)
        {
            string name = String.Empty;
            if(pr.PatientProviderRelationship.ProviderUid != Guid.Empty)
            {
                name = objectContext.GetObjectFromTable<ViewProvider>(pr.PatientProviderRelationship.ProviderUid).FullName;
            }
            else if (pr.PatientProviderRelationship.MedicalServicesProviderUid != Guid.Empty)
            {
                name = pr.PatientProviderRelationship.MedicalServicesProvider.Corporation.Name;
            }
            else if (pr.PatientProviderRelationship.ProviderCareTypeUid != Guid.Empty)
            {
                name = pr.PatientProviderRelationship.ProviderCareType.Name;
            }

            return name;
        }

        //
        // Visit Procedure
        //
        private void CreateVisitProcedureElements(Visit visit, XElement eParent)
        {
            if (visit == null)
            {
                return;
            }

            // A procedure is written either as a plan item (the care plan, referral or third
            // listed code type) or as one element per open observation order; performed procedures
            // with no matching type add nothing.
            foreach (VisitProcedure vp in visit.VisitProcedureVisit)
            {
                if (!vp.IsDelete)
                {
                    // Care Plan
                    if (vp.Procedure.ProcedureCodeTypeUid == SystemGuid.ProcedureCodeType_CarePlan
                        || vp.Procedure.ProcedureCodeTypeUid == SystemGuid.ProcedureCodeType_Referral
                        || vp.Procedure.ProcedureCodeTypeUid == "95276CA5-ED10-484D-8387-358F35149552".ToGuid())
                    {
                        // Referral procedures that already have linked PatientReferral rows are
                        // skipped here.
                        if (vp.Procedure.ProcedureCodeTypeUid == SystemGuid.ProcedureCodeType_Referral && 
                            vp.PatientReferralVisitProcedure.Count > 0)
                        {
                            continue;
                        }
                        var eProcedure = CreateVisitProcedureElement(vp);
                        eParent.Add(eProcedure);

                        continue;
                    }

                    // Only unperformed procedures that have observation orders reach this point;
                    // each order with no result date is a candidate.
                    if (!vp.IsPerformed &&
                        vp.ObservationOrderVisitProcedure.Count > 0)
                    {
                        foreach (ObservationOrder oo in vp.ObservationOrderVisitProcedure)
                        {
                            if (!oo.ResultDate.HasValue)
                            {
                                // An order qualifies when it has no result status or a status
                                // below 6; one procedure with two such orders yields two elements
                                // that differ only in ObservationOrderUid.
                                if (oo.ResultStatusIDNull == null || oo.ResultStatusID < 6)
                                {
                                    var eProcedureOrder = CreateVisitProcedureElement(vp);
                                    eParent.Add(eProcedureOrder);
                                    eProcedureOrder.SetAttributeValue("ObservationOrderUid", oo.ObservationOrderUid);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Shared by plan items and open orders, so both kinds get the same Uid, Name, Type,
        /// CarePlanType and address attributes.
        /// </summary>
        private XElement CreateVisitProcedureElement(VisitProcedure vp)
        {
            var eProcedure = new XElement(vp.EntityMap.TableName);
            eProcedure.SetAttributeValue("Uid", vp.VisitProcedureUid);
            eProcedure.SetAttributeValue("Name", vp.Name);
            eProcedure.SetAttributeValue("Type", vp?.Procedure?.ProcedureCodeType?.Name);

            // Only the third code type listed in CreateVisitProcedureElements gets "SDOH
            // Intervention"; every other procedure, open orders included, is labelled "Care Plan".
            if(vp.Procedure.ProcedureCodeTypeUid == "95276CA5-ED10-484D-8387-358F35149552".ToGuid())
            {
                eProcedure.SetAttributeValue("CarePlanType", "SDOH Intervention");
            }
            else
            {
                eProcedure.SetAttributeValue("CarePlanType", "Care Plan");
            }

            // The address comes from the procedure's coalesced rendering provider and is joined
            // and parsed the same way as the referral address.
            if (vp.CoalescedRenderingProviderAddress != null && vp.CoalescedRenderingProviderAddress.Address1 != null)
            {
                var address = vp.CoalescedRenderingProviderAddress.Address1.ToString();
                if (!String.IsNullOrWhiteSpace(vp.CoalescedRenderingProviderAddress.Address2))
                {
                    address = address + " " + vp.CoalescedRenderingProviderAddress.Address2.ToString();
                }
                var parsedAddress = AddressParser.Parse(address);
                eProcedure.SetAttributeValue("primaryAddressNumber", parsedAddress.PrimaryAddressNumber);
                eProcedure.SetAttributeValue("predirectional", parsedAddress.Predirectional);
                eProcedure.SetAttributeValue("streetName", parsedAddress.StreetName);
                eProcedure.SetAttributeValue("suffix", parsedAddress.Suffix);
                eProcedure.SetAttributeValue("postdirectional", parsedAddress.Postdirectional);
                eProcedure.SetAttributeValue("secondaryAddressIdentifier", parsedAddress.SecondaryAddressIdentifier);
                eProcedure.SetAttributeValue("secondaryAddress", parsedAddress.SecondaryAddress);
            }

            return eProcedure;
        }

        //
        // Visit Planned Medications
        //
        private void CreatePlannedMedicationElements(IHintConfiguration hintConfiguration, Visit visit, XElement eParent)
        {
            if (visit == null)
            {
                return;
            }

            // A medication is written only when it is not deleted, has a SIG with at least one
            // detail row, and one of those details starts after the current time.
            foreach (RelVisitMedication rvm in visit.RelVisitMedicationVisit)
            {
                if (!rvm.IsDelete && rvm.MedicationSIG != null && rvm.MedicationSIG.SIGDetailMedicationSIG != null && rvm.MedicationSIG.SIGDetailMedicationSIG.Count > 0)
                {
                    // The first detail whose ItemStartDate is later than now decides inclusion and
                    // is the only detail written as a child; details already started are never
                    // output.
                    var sd = rvm.MedicationSIG.SIGDetailMedicationSIG.FindFirst("ItemStartDate > {0}", DateTime.Now);
                    if (sd != null)
                    {
                        var eRvm = CreateRvmElement(rvm);
                        eParent.Add(eRvm);
                        // This attribute repeats the Uid value that CreateRvmElement already set.
                        eRvm.SetAttributeValue("RelVisitMedicationUid", rvm.RelVisitMedicationUid);
                        CreateSigDetailChildElement(hintConfiguration, sd, eRvm);
                        CreateRelMedicationDiagnosisChildElement(hintConfiguration, rvm.MedicationSIGUid, eRvm);
                    }
                }
            }
        }

        // RelVisitMedication
        //
        private XElement CreateRvmElement(RelVisitMedication rpm)
        {
            var eRpm = new XElement(rpm.EntityMap.TableName);
            eRpm.SetAttributeValue("Uid", rpm.RelVisitMedicationUid);
            eRpm.SetAttributeValue("Name", rpm.MedicationSIG.Name);
            eRpm.SetAttributeValue("RXNorm", rpm.MedicationSIG.RXNORMCode);
            return eRpm;
        }

        // SIGDetail (ItemStartDate)
        //
        private void CreateSigDetailChildElement(IHintConfiguration hintConfiguration, SIGDetail sigDetail, XElement eRvm)
        {
            // The detail element is added to the medication element first and filled afterwards;
            // its Name attribute holds the dosing direction text.
            var eSD = new XElement(sigDetail.EntityMap.TableName);
            eRvm.Add(eSD);
            eSD.SetAttributeValue("Uid", sigDetail.SIGDetailUid);
            eSD.SetAttributeValue("Name", sigDetail.Direction);
        }

        // MedicationDiagnosis
        //
        private void CreateRelMedicationDiagnosisChildElement(IHintConfiguration hintConfiguration, Guid medicationSigUid, XElement eRvm)
        {
            // The lookup list is rebuilt on every call and spans all visits in the configuration,
            // not only the visit being written.
            var visitDiagnoses = ObjectContext.EntityMapFactory.CreateEntityList<VisitDiagnosis>();
            foreach (Visit visit in hintConfiguration.GetVisits())
            {
                foreach (VisitDiagnosis visitDiagnosis in visit.VisitDiagnosisVisit)
                {
                    // Only visit diagnoses whose DpnXml is neither null nor empty can be matched
                    // against medication diagnoses.
                    if (visitDiagnosis.DpnXml != "" && visitDiagnosis.DpnXml != null)
                    {
                        ((IEntityObjectList)visitDiagnoses).Add(visitDiagnosis); // Add visit diagnoses to our list of objects, we will later use this to match medication names with visit dxs
                    }
                }
            }

            var fetchSpec = new FetchSpecification<RelMedicationDiagnosis>(hintConfiguration.ObjectContext);
            fetchSpec.Qualifier = Qualifier.Format("MedicationSIGUid={0}", medicationSigUid);
            // One child element is written for each diagnosis linked to this medication SIG, in
            // the order the fetch returns them.
            foreach (RelMedicationDiagnosis rmd in fetchSpec.GetObjects(false))
            {
                var eRmd = new XElement(rmd.EntityMap.TableName);
                eRvm.Add(eRmd);
                eRmd.SetAttributeValue("Uid", rmd.RelMedicationDiagnosisUid);
                eRmd.SetAttributeValue("Name", rmd.CodeDescription);
                eRmd.SetAttributeValue("Code9", rmd.Code9);
                eRmd.SetAttributeValue("Code10", rmd.Code10);

                // A match needs both the description equal to the visit diagnosis Name and an
                // equal Code10; when found, IsCancerMedication is true and the visit diagnosis uid
                // is attached, otherwise the flag is false.
                VisitDiagnosis vd = visitDiagnoses.FindFirst("Name = {0} AND Code10 = {1}", rmd.CodeDescription, rmd.Code10);
                if (vd != null)
                {
                    eRmd.SetAttributeValue("IsCancerMedication", true);
                    eRmd.SetAttributeValue("AssociatedVisitDxUid", vd.VisitDiagnosisUid);
                }
                else
                {
                    eRmd.SetAttributeValue("IsCancerMedication", false);
                }

            }
        }

        //
        // Visit EduForm
        //
        private void CreateVisitEduFormElements(Visit visit, XElement eParent)
        {
            if (visit == null)
            {
                return;
            }

            // Only rows whose IsDelete is not true are kept; the query is deferred, so rows are
            // read when the loop below runs.
            var visitEduFormList = from VisitEduForm item in visit.VisitEduFormVisit
                                   where item.IsDelete != true
                                   select item;

            foreach (XElement e in visitEduFormList.Select(CreateVisitEduFormElement))
            {
                eParent.Add(e);
            }
        }

        /// <summary>
        /// The Name falls back in order to the linked education form, report or medication SIG name
        /// when the row's own name is empty; with none of those uids set, Name stays empty and no
        /// attribute is written.
        /// </summary>
        private XElement CreateVisitEduFormElement(VisitEduForm vef)
        {
            var eVef = new XElement(vef.EntityMap.TableName);
            eVef.SetAttributeValue("Uid", vef.VisitEduFormUid);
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

            eVef.SetAttributeValue("Name", name);

            // The address used is that of the rendering provider of the visit this education form
            // belongs to.
            if (vef.Visit.RenderingProvider != null && vef.Visit.RenderingProvider.Person.Address1 != null && vef.Visit.RenderingProvider.Person.Address1.Address1 != null)
            {
                var address = vef.Visit.RenderingProvider.Person.Address1.Address1.ToString();
                if (!String.IsNullOrWhiteSpace(vef.Visit.RenderingProvider.Person.Address1.Address2))
                {
                    address = address + " " + vef.Visit.RenderingProvider.Person.Address1.Address2.ToString();
                }
                var parsedAddress = AddressParser.Parse(address);
                eVef.SetAttributeValue("primaryAddressNumber", parsedAddress.PrimaryAddressNumber);
                eVef.SetAttributeValue("predirectional", parsedAddress.Predirectional);
                eVef.SetAttributeValue("streetName", parsedAddress.StreetName);
                eVef.SetAttributeValue("suffix", parsedAddress.Suffix);
                eVef.SetAttributeValue("postdirectional", parsedAddress.Postdirectional);
                eVef.SetAttributeValue("secondaryAddressIdentifier", parsedAddress.SecondaryAddressIdentifier);
                eVef.SetAttributeValue("secondaryAddress", parsedAddress.SecondaryAddress);
            }

            return eVef;
        }
        //
        // Appointment
        //
        private void CreateAppointmentElements(IHintConfiguration hintConfiguration, XElement eParent)
        {
            // The null check guards the fetch result; an empty list simply adds no elements.
            IEntityObjectList<Appointment> appointmentList = LoadAppointmentObjects(hintConfiguration);
            if (appointmentList == null) return;

            foreach (XElement e in appointmentList.Cast<Appointment>().Select(CreateAppointmentElement))
            {
                eParent.Add(e);
            }
        }

        private IEntityObjectList<Appointment> LoadAppointmentObjects(IHintConfiguration hintConfiguration)
        {
            var fetchSpec = new FetchSpecification<Appointment>(hintConfiguration.ObjectContext);
            var qualifier = new Neo.Core.Qualifiers.DynamicQualifier();
            qualifier.AppendCondition("PatientUid", hintConfiguration.PatientUid);
            // With no end date the patient's appointments are not limited by date; with one, only
            // those starting on or before it are kept.
            if (hintConfiguration.EndDate.HasValue) qualifier.AppendCondition("StartDateTime", Neo.Core.Qualifiers.DynamicQualifier.ComparisonType.LesserThanOrEqual, hintConfiguration.EndDate);
            fetchSpec.Spans = new string[] {"Provider", "Provider.Person"};
            // Ascending start time fixes the order of appointment elements in each Visit element.
            fetchSpec.SortOrderings = new PropertyComparer[] { new PropertyComparer("StartDateTime", SortDirection.Ascending) };
            fetchSpec.Qualifier = qualifier.Qualifer;
            return fetchSpec.GetObjects(false);
        }

        private XElement CreateAppointmentElement(Appointment appointment)
        {
            var eAppointment = new XElement(appointment.EntityMap.TableName);
            eAppointment.SetAttributeValue("Uid", appointment.AppointmentUid);
            // The Name attribute carries the appointment start date and time rather than a text
            // name.
            eAppointment.SetAttributeValue("Name", appointment.StartDateTime);
            if (appointment.Provider != null && appointment.Provider.Person.Address1 != null && appointment.Provider.Person.Address1.Address1 != null)
            {
                var address = appointment.Provider.Person.Address1.Address1.ToString();
                if (!String.IsNullOrWhiteSpace(appointment.Provider.Person.Address1.Address2))
                {
                    address = address + " " + appointment.Provider.Person.Address1.Address2.ToString();
                }
                var parsedAddress = AddressParser.Parse(address);
                eAppointment.SetAttributeValue("primaryAddressNumber", parsedAddress.PrimaryAddressNumber);
                eAppointment.SetAttributeValue("predirectional", parsedAddress.Predirectional);
                eAppointment.SetAttributeValue("streetName", parsedAddress.StreetName);
                eAppointment.SetAttributeValue("suffix", parsedAddress.Suffix);
                eAppointment.SetAttributeValue("postdirectional", parsedAddress.Postdirectional);
                eAppointment.SetAttributeValue("secondaryAddressIdentifier", parsedAddress.SecondaryAddressIdentifier);
                eAppointment.SetAttributeValue("secondaryAddress", parsedAddress.SecondaryAddress);
            }
            return eAppointment;
        }

        //
        // Visit Plan Diagnosis
        //
        private void CreateVisitPlanDiagElements(Visit visit, XElement eParent)
        {
            if (visit == null)
            {
                return;
            }

            foreach (VisitPlanDiagnosis vpd in visit.VisitPlanDiagnosisVisit)
            {
                if (!vpd.IsDelete && !vpd.Exclude)
                {
                    var eVisitPlanDiag = CreateVisitPlanDiagElement(vpd);
                    eParent.Add(eVisitPlanDiag);
                }
            }
        }

        /// <summary>
        /// Plan diagnoses that point to a visit diagnosis are typed "VisitDiagnosis" and carry a
        /// nested diagnosis element; the others are typed "VisitPlan".
        /// </summary>
        private XElement CreateVisitPlanDiagElement(VisitPlanDiagnosis vpd)
        {
            var eVisitPlanDiag = new XElement(vpd.EntityMap.TableName);
            eVisitPlanDiag.SetAttributeValue("Uid", vpd.VisitPlanDiagnosisUid);
            eVisitPlanDiag.SetAttributeValue("VisitDate", vpd?.Visit?.VisitDate);
            var carePlanType = "";
            var visitDxUid = vpd.VisitDiagnosisUid;
            
            if(visitDxUid != Guid.Empty)
            {
                carePlanType = "VisitDiagnosis";
                // This overload writes no Notes, so nested diagnoses differ from the ones written
                // directly under the Visit element.
                var visitDiag = CreateVisitDiagnosisElement(vpd.VisitDiagnosis);
                if(visitDiag != null)
                {
                    eVisitPlanDiag.Add(visitDiag);
                }
            }
            else
            {
                carePlanType = "VisitPlan";
            }
            eVisitPlanDiag.SetAttributeValue("CarePlanType", carePlanType);
            // XDocument.Parse throws if DataXML is null or not well-formed XML, which stops
            // Generate for the whole section.
            var nodes = XDocument.Parse(vpd.DataXML).Descendants("Node").ToList();
            var allPlan = "";
            foreach (var planNode in nodes)
            {
                // Only top-level nodes with Level "0" start a plan entry; deeper nodes contribute
                // only through their ancestor.
                if (planNode.Attribute("Level") != null && planNode.Attribute("Level").Value == "0")
                {
                    var initialPlanName = planNode.Attribute("Name")?.Value.ToString(); 
                    var descendant = "";
                    var childNodes = new List<XElement>();
                    // Descendants collects nested Node elements at every depth; a node whose
                    // children are not Node elements ends with an empty text and is then left out.
                    if (planNode.HasElements)
                    {
                        childNodes = planNode.Descendants("Node").ToList();
                        // The nested nodes' names are joined in order. For example, a node Diet
                        // with children Low salt and Low fat yields "Diet: Low salt, Low fat;".
                        foreach (var childNode in childNodes)
                        {
                            descendant += (descendant == "" ? "" : ", ") + childNode.Attribute("Name")?.Value.ToString();
                        }
                    }
                    else
                    {
                        // A leaf node uses its Notes text, falling back to SelectionDisplayValue;
                        // for example Name "Follow up" with Notes "2 weeks" gives "Follow up: 2
                        // weeks;".
                        descendant =  planNode.Attribute("Notes")?.Value.ToString();
                        if (string.IsNullOrEmpty(descendant))
                        {
                            descendant = planNode.Attribute("SelectionDisplayValue")?.Value.ToString();
                        }
                    }
                    // Entries named "Internal Notes" and entries with no text are left out; all
                    // others are concatenated with no separator beyond their trailing semicolon.
                    if (initialPlanName != "Internal Notes" && !String.IsNullOrEmpty(descendant))
                        allPlan = allPlan + initialPlanName + ": " + descendant + ";";
                }
            }

            eVisitPlanDiag.SetAttributeValue("PlanInfo", allPlan);
            return eVisitPlanDiag;
        }

        /// <summary>
        /// Writes the uid twice, as Uid and as VisitDiagnosisUid, and adds VisitDate only when the
        /// diagnosis has a loaded visit.
        /// </summary>
        private XElement CreateVisitDiagnosisElement(VisitDiagnosis visitDiagnosis)
        {
            var eVisitDiagnosis = new XElement(visitDiagnosis.EntityMap.TableName);
            eVisitDiagnosis.SetAttributeValue("Uid", visitDiagnosis.VisitDiagnosisUid);
            eVisitDiagnosis.SetAttributeValue("VisitDiagnosisUid", visitDiagnosis.VisitDiagnosisUid);
            eVisitDiagnosis.SetAttributeValue("Name", visitDiagnosis.Name);
            eVisitDiagnosis.SetAttributeValue("Code9", visitDiagnosis.Code9);
            eVisitDiagnosis.SetAttributeValue("Code10", visitDiagnosis.Code10);
            if (visitDiagnosis.Visit != null)
            {
                eVisitDiagnosis.SetAttributeValue("VisitDate", visitDiagnosis.Visit.VisitDate);
            }
            return eVisitDiagnosis;
        }

        // convert html to plain text and remove sytles and script tags
        private string HtmlToText(string htmlString)
        {
            // Singleline lets the dot cross line breaks, so a script or style block spanning
            // several lines is removed with its content.
            const string patternStyle = @"(\<script(.+?)\</script\>)|(\<style(.+?)\</style\>)";  //find style and script tags
            var matchStyles = new Regex(
               patternStyle,
                RegexOptions.IgnoreCase | RegexOptions.Singleline
            );

            // Regex.Replace throws ArgumentNullException on a null input, so a note whose
            // NotesHTML is null stops Generate.
            htmlString = matchStyles.Replace(htmlString, string.Empty); //remove all tags (styles and script)

            // The non-greedy pattern removes each tag on its own while keeping the text between
            // tags; for example "<p>Take <b>daily</b></p>" becomes "Take daily".
            htmlString = Regex.Replace(htmlString, "<.*?>", string.Empty); //find any left over tags.  Remove them, I just want raw text.

            // The entity is turned into a plain space, so words joined only by it stay apart.
            // Other entities are left encoded.
            htmlString = htmlString.Replace("&nbsp;", " ");// replace space characters in the text. Preserve any line breaks(\r\n), to maintain readability.

            return htmlString;
        }
    }
}
