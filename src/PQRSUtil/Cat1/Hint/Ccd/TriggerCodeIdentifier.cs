/*
 * Turns one clinical record (problem, observation result or order, procedure, medication,
 * immunization or care plan) into a code with its code system URL and OID. It then looks that code
 * up in the trigger-code table through a factory built on the given context. For most record types
 * a SNOMED code is tried first and kept only when the table holds a row with it; otherwise a LOINC
 * or ICD-10-CM code from the same record replaces it. A final lookup of the chosen code takes the
 * most recently modified row, and CallParseERSDNotes parses that row's JSON notes into a resource
 * id and version. The returned TriggerCode carries the chosen code even when Found is false.
 */
using cyviRix.Prm.BusinessObject;
using Neo.Core;
using Newtonsoft.Json;
using System;
using System.Linq;

namespace PQRSUtil.Cat1.Hint.Ccd
{
    /// <summary>
    /// Holds no state: every call makes its own factory and result object, so calls share nothing.
    /// </summary>
    public static class TriggerCodeIdentifier
    {
        /// <summary>
        /// The type checks are separate ifs rather than else-ifs, so a later matching block would
        /// overwrite fields set by an earlier one. An entity that matches no block reaches the
        /// final lookup with a null Code.
        /// </summary>
        public static TriggerCode TryGetTriggerCode(object entity, ObjectContext objectContext)
        {
            var eRSDTriggerCodesFactory = new eRSDTriggerCodesFactory(objectContext);
            TriggerCode retVal = new TriggerCode();
            
            // For a problem-list entry, the disease's SNOMED id is tried first.
            if (entity is PatientProblemDiagnosisHistory problemActSection)
            {
                //ICD10CM/Snomed
                string snomedCode = null;
                // A missing Disease or SNOMED id skips straight to the ICD-10-CM fallback below.
                if (problemActSection.Disease != null && problemActSection.Disease.SnomedConceptID != null)
                {
                    retVal.Code = (problemActSection.Disease.SnomedConceptID);
                    retVal.CodeSystemName = "http://snomed.info/sct";
                    retVal.CodeSystemOid = "2.16.840.1.113883.6.96";
                    // This lookup only decides whether the SNOMED code is a known trigger; the row
                    // itself is not kept.
                    var ERSDTriggerCodes = eRSDTriggerCodesFactory.Find("Code = {0}", retVal.Code);
                    if (ERSDTriggerCodes != null && ERSDTriggerCodes.Count > 0)
                    {
                        snomedCode = ERSDTriggerCodes[0]?.Code;
                    }
                }

                // Example: SnomedConceptID "123" with no matching row leaves snomedCode null, so
                // Code becomes Code10 and the system switches to ICD-10-CM, even when Code10 is
                // empty.
                if (String.IsNullOrEmpty(retVal.Code) || String.IsNullOrEmpty(snomedCode))
                {
                    retVal.Code = problemActSection.Code10;
                    retVal.CodeSystemName = "http://hl7.org/fhir/sid/icd-10-cm";
                    retVal.CodeSystemOid = "2.16.840.1.113883.6.90";
                }
            }

            // Observation results follow the same SNOMED-then-fallback order, with the observation
            // item's LOINC name as the fallback.
            if (entity is ObservationValue observationValueActSection)
            {
                string snomedCode = null;
                if (observationValueActSection.ObservationItem != null && observationValueActSection.ObservationItem.SnomedConceptID != null)
                {
                    retVal.Code = (observationValueActSection.ObservationItem.SnomedConceptID);
                    retVal.CodeSystemName = "http://snomed.info/sct";
                    retVal.CodeSystemOid = "2.16.840.1.113883.6.96";
                    var ERSDTriggerCodes = eRSDTriggerCodesFactory.Find("Code = {0}", retVal.Code);
                    if (ERSDTriggerCodes != null && ERSDTriggerCodes.Count > 0)
                    {
                        snomedCode = ERSDTriggerCodes.FirstOrDefault()?.Code;
                    }
                }

                if (String.IsNullOrEmpty(retVal.Code) || String.IsNullOrEmpty(snomedCode))
                {
                    // Code ends up null when the item or its LOINC is missing, but the system name
                    // and OID are still set to LOINC.
                    retVal.Code = observationValueActSection.ObservationItem != null && observationValueActSection.ObservationItem.LOINC != null ? observationValueActSection.ObservationItem.LOINC.Name : null;
                    retVal.CodeSystemName = "http://loinc.org";
                    retVal.CodeSystemOid = "2.16.840.1.113883.6.1";
                }
            }

            // Orders have no SNOMED step: the LOINC name is taken directly, or null when absent.
            if (entity is ObservationOrder observationOrderActSection)
            {
                //LOINC
                retVal.Code = observationOrderActSection.Observation != null && observationOrderActSection.Observation.LOINC != null ? observationOrderActSection.Observation.LOINC.Name : null;
                retVal.CodeSystemName = "http://loinc.org";
                retVal.CodeSystemOid = "2.16.840.1.113883.6.1";

            }

            if (entity is VisitProcedure visitProcedureActSection)
            {
                string snomedCode = null;
                // This branch runs when either SNOMED field is non-null, and the next line prefers
                // SnomedConceptID unless it is empty. Example: SnomedConceptID "" and
                // SnomedConceptID2 "456" give Code "456". If both are empty, Code is null, which
                // forces the LOINC fallback.
                if (visitProcedureActSection.Procedure.SnomedConceptID != null || visitProcedureActSection.Procedure.SnomedConceptID2 != null)
                {
                    retVal.Code = (!String.IsNullOrEmpty(visitProcedureActSection.Procedure?.SnomedConceptID) ? visitProcedureActSection.Procedure.SnomedConceptID : (!String.IsNullOrEmpty(visitProcedureActSection.Procedure?.SnomedConceptID2) ? visitProcedureActSection.Procedure.SnomedConceptID2 : null));
                    retVal.CodeSystemName = "http://snomed.info/sct";
                    retVal.CodeSystemOid = "2.16.840.1.113883.6.96";
                    var ERSDTriggerCodes = eRSDTriggerCodesFactory.Find("Code = {0}", retVal.Code);
                    if (ERSDTriggerCodes != null && ERSDTriggerCodes.Count > 0)
                    {
                        snomedCode = ERSDTriggerCodes.FirstOrDefault()?.Code;
                    }
                }

                if (String.IsNullOrEmpty(retVal.Code) || String.IsNullOrEmpty(snomedCode))
                {
                    // The LOINC name replaces any SNOMED code here, or Code becomes null when the
                    // procedure has no LOINC.
                    retVal.Code = visitProcedureActSection.Procedure.LOINC != null ? visitProcedureActSection.Procedure.LOINC.Name : null;

                    retVal.CodeSystemName = "http://loinc.org";
                    retVal.CodeSystemOid = "2.16.840.1.113883.6.1";
                }


               
            }

            // Medications enter only with a non-null RxNorm code on the SIG. There is no fallback
            // system, so the RxNorm code stays as Code whether or not the table has it, and the
            // final lookup decides Found.
            if (entity is RelPatientMedication relPatientMedicationActSection && relPatientMedicationActSection.MedicationSIG != null && relPatientMedicationActSection.MedicationSIG.RXNORMCode != null)
            {
                //RXNORMCode
                retVal.Code = (relPatientMedicationActSection.MedicationSIG.RXNORMCode);
                retVal.CodeSystemName = "http://www.nlm.nih.gov/research/umls/rxnorm";
                retVal.CodeSystemOid = "2.16.840.1.113883.6.88";
                var ERSDTriggerCodes = eRSDTriggerCodesFactory.Find("Code = {0}", retVal.Code);
                if (ERSDTriggerCodes != null && ERSDTriggerCodes.Count > 0)
                {
                    var rxNormCode = ERSDTriggerCodes.FirstOrDefault()?.Code;
                }
            }

            // Immunizations enter only when the vaccine type and its CVX code reference are both
            // set (non-empty Guids) and the CVX name is present. As with medications, the code is
            // kept regardless of the lookup result.
            if (entity is ImmunizationHistory immunizationHistoryActSection && immunizationHistoryActSection.TypeofVaccineUid != Guid.Empty && immunizationHistoryActSection.TypeofVaccine.CVXCodeUid != Guid.Empty
                && immunizationHistoryActSection.TypeofVaccine.CVXCode.Name != null)
            {//CVX Code
                retVal.Code = (immunizationHistoryActSection.TypeofVaccine.CVXCode.Name);
                retVal.CodeSystemName = "CVX";
                retVal.CodeSystemOid = "2.16.840.1.114222.4.11.7508";
                var ERSDTriggerCodes = eRSDTriggerCodesFactory.Find("Code = {0}", retVal.Code);
                if (ERSDTriggerCodes != null && ERSDTriggerCodes.Count > 0)
                {
                    var cvxCode = ERSDTriggerCodes.FirstOrDefault()?.Code;
                }
            }

            // Procedure history tries the linked Procedure first and then ProcedureHistoryTerm,
            // each with SNOMED before LOINC.
            if (entity is PatientProcedureHistory patientProcedureHistoryActSection)
            {
                string snomedCode = null;
                if (patientProcedureHistoryActSection.Procedure != null)
                {
                    if (patientProcedureHistoryActSection.Procedure.SnomedConceptID != null || patientProcedureHistoryActSection.Procedure.SnomedConceptID2 != null)
                    {
                        retVal.Code = (!String.IsNullOrEmpty(patientProcedureHistoryActSection.Procedure?.SnomedConceptID) ? patientProcedureHistoryActSection.Procedure.SnomedConceptID : (!String.IsNullOrEmpty(patientProcedureHistoryActSection.Procedure?.SnomedConceptID2) ? patientProcedureHistoryActSection.Procedure.SnomedConceptID2 : null));
                        retVal.CodeSystemName = "http://snomed.info/sct";
                        retVal.CodeSystemOid = "2.16.840.1.113883.6.96";
                        var ERSDTriggerCodes = eRSDTriggerCodesFactory.Find("Code = {0}", retVal.Code);
                        if (ERSDTriggerCodes != null && ERSDTriggerCodes.Count > 0)
                        {
                            snomedCode = ERSDTriggerCodes.FirstOrDefault()?.Code;
                        }
                    }

                    // Unlike the other fallbacks, LOINC replaces the SNOMED code only when a LOINC
                    // name exists; otherwise a SNOMED code that is not in the table is kept.
                    if(String.IsNullOrEmpty(retVal.Code) || String.IsNullOrEmpty(snomedCode))
                    {
                        if (patientProcedureHistoryActSection.Procedure != null && patientProcedureHistoryActSection.Procedure.LOINC != null && patientProcedureHistoryActSection.Procedure.LOINC.Name != null)
                        {
                            retVal.Code = patientProcedureHistoryActSection.Procedure.LOINC != null ? patientProcedureHistoryActSection.Procedure.LOINC.Name : null;
                            retVal.CodeSystemName = "http://loinc.org";
                            retVal.CodeSystemOid = "2.16.840.1.113883.6.1";
                            var ERSDTriggerCodes = eRSDTriggerCodesFactory.Find("Code = {0}", retVal.Code);
                            if (ERSDTriggerCodes != null && ERSDTriggerCodes.Count > 0)
                            {
                                var loincCode = ERSDTriggerCodes.FirstOrDefault()?.Code;
                            }
                        }
                    }
                } 
                
                // The term is consulted only when the Procedure step produced no code at all. A
                // SNOMED code from the Procedure that is not a trigger still blocks this step.
                if(String.IsNullOrEmpty(retVal.Code) && patientProcedureHistoryActSection.ProcedureHistoryTerm != null)
                {
                    if (patientProcedureHistoryActSection.ProcedureHistoryTerm.SnomedConceptID != null)
                    {
                        retVal.Code = (patientProcedureHistoryActSection.ProcedureHistoryTerm.SnomedConceptID != null ? patientProcedureHistoryActSection.ProcedureHistoryTerm.SnomedConceptID : null);
                        retVal.CodeSystemName = "http://snomed.info/sct";
                        retVal.CodeSystemOid = "2.16.840.1.113883.6.96";
                        var ERSDTriggerCodes = eRSDTriggerCodesFactory.Find("Code = {0}", retVal.Code);
                        if (ERSDTriggerCodes != null && ERSDTriggerCodes.Count > 0)
                        {
                            snomedCode = ERSDTriggerCodes.FirstOrDefault()?.Code;
                        }
                    } 
                    
                    if (String.IsNullOrEmpty(retVal.Code) || String.IsNullOrEmpty(snomedCode))
                    {
                        if(patientProcedureHistoryActSection.ProcedureHistoryTerm != null && patientProcedureHistoryActSection.ProcedureHistoryTerm.LOINC != null && patientProcedureHistoryActSection.ProcedureHistoryTerm.LOINC != null && patientProcedureHistoryActSection.ProcedureHistoryTerm.LOINC.Name != null)
                        {
                            retVal.Code = patientProcedureHistoryActSection.ProcedureHistoryTerm.LOINC != null ? patientProcedureHistoryActSection.ProcedureHistoryTerm.LOINC.Name : null;
                            retVal.CodeSystemName = "http://loinc.org";
                            retVal.CodeSystemOid = "2.16.840.1.113883.6.1";
                            var ERSDTriggerCodes = eRSDTriggerCodesFactory.Find("Code = {0}", retVal.Code);
                            if (ERSDTriggerCodes != null && ERSDTriggerCodes.Count > 0)
                            {
                                var loincCode = ERSDTriggerCodes.FirstOrDefault()?.Code;
                            }
                        }
                    }
                }
            }

            // Care plans use the Description concept id as their SNOMED code when DescriptionUid
            // is set.
            if (entity is PatientCP_CarePlan patientCP_CarePlanActSection)
            {
                string snomedCode = null;
                if (patientCP_CarePlanActSection.CP_CarePlan.DescriptionUid != Guid.Empty)
                {
                    // ToString turns conceptId into the string form that the table lookup compares
                    // against.
                    retVal.Code = ((patientCP_CarePlanActSection.CP_CarePlan.Description.conceptId.ToString()));
                    retVal.CodeSystemName = "http://snomed.info/sct";
                    retVal.CodeSystemOid = "2.16.840.1.113883.6.96";
                    var ERSDTriggerCodes = eRSDTriggerCodesFactory.Find("Code = {0}", retVal.Code);
                    if (ERSDTriggerCodes != null && ERSDTriggerCodes.Count > 0)
                    {
                        snomedCode = ERSDTriggerCodes.FirstOrDefault()?.Code;
                    }
                } 
                
                // The LOINC fallback is possible only when the plan has a LOINC reference;
                // otherwise the SNOMED code, or null, is kept.
                if (patientCP_CarePlanActSection.CP_CarePlan.LOINCUid != Guid.Empty)
                {
                    if (String.IsNullOrEmpty(retVal.Code) || String.IsNullOrEmpty(snomedCode))
                    {
                        retVal.Code = ((patientCP_CarePlanActSection.CP_CarePlan.LOINC).Name);
                        retVal.CodeSystemName = "http://loinc.org";
                        retVal.CodeSystemOid = "2.16.840.1.113883.6.1";
                        var ERSDTriggerCodes = eRSDTriggerCodesFactory.Find("Code = {0}", retVal.Code);
                        if (ERSDTriggerCodes != null && ERSDTriggerCodes.Count > 0)
                        {
                            snomedCode = ERSDTriggerCodes.FirstOrDefault()?.Code;
                        }
                    }
                }
            }

            // The final lookup runs for every entity type with whatever Code was chosen, including
            // null when no block set one. Several rows can share a code, so the one with the
            // latest LastModifiedDate wins.
            var codes = eRSDTriggerCodesFactory.Find("Code = {0}", retVal.Code);
            var match = codes != null ? codes.OrderByDescending(tc => tc.LastModifiedDate).FirstOrDefault() : null;

            // A matching row without notes counts as not found, and ResourceId and Version stay
            // unset.
            if (match != null && !String.IsNullOrEmpty(match.Notes)) {

                cyviRix.Framework.Interfaces.IDBContext dbContext = new cyviRix.Framework.Context.DBContext((objectContext.DbDataStore as ISqlDataStore).DatabaseServer, (objectContext.DbDataStore as ISqlDataStore).Database);
                string resourceId;
                string version;
                using (System.Data.SqlClient.SqlConnection cn = new System.Data.SqlClient.SqlConnection(dbContext.ConnectString))
                {
                        // Both out values come back null when the notes are not JSON of the
                        // expected shape.
                        CallParseERSDNotes(match.Notes, out resourceId, out version);
                }
                // Found is true as soon as notes exist, even if parsing gave a null ResourceId and
                // Version.
                retVal.Found = true;
                retVal.ResourceId = resourceId;
                retVal.Version = version;
                return retVal;
            }
            // Code, system name and OID stay filled in, so callers can still use the chosen code
            // when Found is false.
            retVal.Found = false;
            return retVal;
        }

        /// <summary>
        /// Reads a JSON object with a top-level ResourceId and a TriggerCodes array, taking Version
        /// only from the array's first element. Example:
        /// {"ResourceId":"r1","TriggerCodes":[{"Version":"2"},{"Version":"3"}]} yields "r1" and
        /// "2".
        /// </summary>
        public static void CallParseERSDNotes(string noteToParse, out string resourceId, out string version)
        {
            resourceId = null;
            version = null;
            // Null, empty or whitespace notes return both outputs as null without trying to parse.
            if (string.IsNullOrWhiteSpace(noteToParse))
                return;
            try
            {
                var notes = Newtonsoft.Json.Linq.JObject.Parse(noteToParse);
                resourceId = notes["ResourceId"]?.ToString();
                // The as cast gives null when TriggerCodes is missing or not an array, so version
                // stays null while resourceId may still be set.
                var arr = notes["TriggerCodes"] as Newtonsoft.Json.Linq.JArray;
                if (arr != null && arr.Count > 0)
                {
                    version = arr[0]["Version"]?.ToString();
                }
            }
            catch
            {
                // Any parse failure lands here and clears both outputs, including a resourceId
                // already read. Examples are a root that is not an object, or a first array
                // element that is a plain value.
                resourceId = null;
                version = null;
            }
        }
    }
}
