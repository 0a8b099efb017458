/*
 * Builds a "Problem" XML element for one patient from two sources: filtered problem-diagnosis
 * history rows and current care-plan health-concern rows. Generate runs the problem pass first and
 * then the care-plan pass, so every problem child comes before every care-plan child. Each problem
 * row becomes an element coded from one of three sources, tried in order: its linked disease, the
 * care plans attached to it, or its own stored codes. Care-plan rows are kept only when their
 * concern matches one of three fixed concern names, compared without regard to case. The shared
 * CcdHintCode helper adds standard code children, and CcdHintAuthorParticipant adds author data
 * when the problem's visit has diagnoses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Neo.Core;
using Neo.Framework;
using cyviRix.Framework.Xml;
using cyviRix.Prm.BusinessObject;
using cyviRix.Framework.Exceptions;
using cyviRix.Prm.BusinessObject.ListTableItems;
using cyviRix.Prm.BusinessObject.NonEntityObjects.ProblemDiagnosis;
using cyviRix.Prm.BusinessObject.NonEntityObjects.PatientHistory;
using static PQRSUtil.Cat1.Utility.CdaSections;

namespace PQRSUtil.Cat1.Hint.Ccd
{
    /// <summary>
    /// Has no fields that change after construction, so one instance can run Generate more than
    /// once; the fetches go through the object context passed in each time.
    /// </summary>
    internal class CcdHintUSCDIProblemsSectionGenerator : IHintSectionGenerator
    {
        /// <summary>
        /// A single helper shared by both branches of
        /// CreateHintElementForPatientProblemDiagnosisHistory that call AddSnomedCode, AddIcd10Code
        /// and AddIcd9Code.
        /// </summary>
        readonly CcdHintCode ccdHintCode = new CcdHintCode();

        /// <summary>
        /// Returns the root even when both passes add nothing, so callers always get an element
        /// back and never null.
        /// </summary>
        public XElement Generate(IHintConfiguration hintConfiguration)
        {
            XElement eProblems = new XElement("Problem");
            CreateProblemEntriesForProblemDiagHistory(hintConfiguration, eProblems);
            CreateCarePlanEntriesForProblemDiagHistory(hintConfiguration, eProblems);
            return eProblems;
        }

        /// <summary>
        /// Appends one child to eProblems for each history row that passes every filter; rows that
        /// fail a filter are skipped.
        /// </summary>
        private void CreateProblemEntriesForProblemDiagHistory(IHintConfiguration hintConfiguration, XElement eProblems)
        {
            foreach (PatientProblemDiagnosisHistory patientProblemDiagnosisHistory in GetListOfProblemsFromPatientProblemDiagnosisHistory(hintConfiguration))
            {
                // Null entries in the fetched list are skipped.
                if (patientProblemDiagnosisHistory != null)
                {
                    // The Guid.Empty check short-circuits, so ProblemStatus is read only when a
                    // status uid is set; rows whose status name is exactly "Deleted" are dropped.
                    if (patientProblemDiagnosisHistory.ProblemStatusUid == Guid.Empty || patientProblemDiagnosisHistory.ProblemStatus.Name != "Deleted")
                    {
                        if (!patientProblemDiagnosisHistory.IsDelete)
                        {
                            // Because && binds tighter than ||, this reads as: no visit, or a
                            // visit whose type is neither Private nor StrikeOut.
                            if (patientProblemDiagnosisHistory.Visit == null || patientProblemDiagnosisHistory.Visit != null && patientProblemDiagnosisHistory.Visit.VisitTypeUid != SystemGuid.VisitType_Private
                                && patientProblemDiagnosisHistory.Visit.VisitTypeUid != SystemGuid.VisitType_StrikeOut)
                            {
                                XElement eElement = CreateHintElementForPatientProblemDiagnosisHistory(patientProblemDiagnosisHistory, hintConfiguration);
                                eProblems.Add(eElement);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Each care-plan row for the configured visit and patient adds one element when its
        /// concern is a known health concern and the row is the current history row.
        /// </summary>
        private void CreateCarePlanEntriesForProblemDiagHistory(IHintConfiguration hintConfiguration, XElement eProblems)
        {
            // Both the list and the concern are upper-cased before Contains, so "food insecurity"
            // and "FOOD INSECURITY" both match.
            var hraCodes = new List<string>() {
                "Health Concern".ToUpper(),
                "Food Insecurity".ToUpper(),
                "Nutrition Impaired due to limited access to healthful food".ToUpper()
            };

            var carePlans = hintConfiguration.ObjectContext.FetchEntityList(
                "FindPatientCarePlans",
                new object[]
                {
                    "VisitUid", hintConfiguration.VisitUid,
                    "PatientUid", hintConfiguration.PatientUid
                });

            // The foreach casts each fetched item to PatientCP_HealthConcernHistory, so the fetch
            // must return only that type or the loop throws InvalidCastException.
            foreach (PatientCP_HealthConcernHistory patientCP_HealthConcernHistory in carePlans)
            {
               

                // The IsNullOrEmpty check runs first, so ToUpper is never called on a null
                // concern.
                if (!string.IsNullOrEmpty(patientCP_HealthConcernHistory.Concern) && hraCodes.Contains(patientCP_HealthConcernHistory.Concern.ToUpper()) && patientCP_HealthConcernHistory.IsCurrentHistoryRow)
                {
                    // The concern already matched hraCodes, whose entries are the same upper-cased
                    // keys used in CreateHintElementForCarePlan, so the element returned here is
                    // not null.
                    XElement eElement = CreateHintElementForCarePlan(patientCP_HealthConcernHistory, hintConfiguration);
                    eProblems.Add(eElement);
                }
            }
        }

        /// <summary>
        /// Returns the patient's current problem list after applying the "Problem" section filter,
        /// if one is configured, up to the configuration's end date.
        /// </summary>
        private IEntityObjectList<PatientProblemDiagnosisHistory> GetListOfProblemsFromPatientProblemDiagnosisHistory(IHintConfiguration hintConfiguration)
        {
            // Runs the LoadPatientProblem fetch on the shared object context with caching turned
            // off. Its return value is not kept; the list returned below comes from
            // ProblemDiagnosisUtility.
            hintConfiguration.ObjectContext.FetchEntityList("LoadPatientProblem", new object[] { "cacheEnabled", false, "PatientUid", hintConfiguration.PatientUid });

            // Guid.Empty stands for no section filter when the configuration defines none for
            // "Problem".
            Guid problemFilter = Guid.Empty;
            Filter cdaSectionFilter = hintConfiguration.GetCdaSectionFilter("Problem");
            if (cdaSectionFilter != null)
            {
                problemFilter = cdaSectionFilter.FilterUid;
            }
            PatientMedicalHxFilterCriteria criteria = new PatientMedicalHxFilterCriteria(problemFilter, hintConfiguration.ObjectContext);

            // Restricted visit uids are passed only when the configuration has a restricted
            // patient; otherwise null is passed. The date argument is always a null NeoDate.
            ProblemDiagnosisUtility problemDiagnosisUtility = new ProblemDiagnosisUtility(hintConfiguration.PatientUid, Guid.Empty, (NeoDate)(DateTime?)null, hintConfiguration.ObjectContext, hintConfiguration.RestrictedPatient == null ? (List<Guid>)null : hintConfiguration.RestrictedPatient.RestrictedVisitUids, new cyviRix.Framework.Context.CurrentUserDto());
            return problemDiagnosisUtility.GetCurrentListWithFilter(criteria, hintConfiguration.EndDate);
        }

        private XElement CreateHintElementForPatientProblemDiagnosisHistory(PatientProblemDiagnosisHistory ppdh, IHintConfiguration hintConfiguration)
        {
            // The element is named after the entity's table name, not a fixed string, so its tag
            // follows the entity map.
            XElement eProblem = new XElement(ppdh.EntityMap.TableName);
            XElement eAuthor = new XElement("Author");
            eProblem.SetAttributeValue("Uid", ppdh.PatientProblemDiagnosisHistoryUid);
            eProblem.SetAttributeValue("Name", ppdh.Name);

            

            // Care plans are looked up here by this problem's history uid, unlike the
            // visit-and-patient lookup in CreateCarePlanEntriesForProblemDiagHistory.
            var patientCarePlans = hintConfiguration.ObjectContext.FetchEntityList(
                "FindPatientCarePlans",
                new object[]
                {
                    "PatientProblemDiagnosisHistoryUid", ppdh.PatientProblemDiagnosisHistoryUid,
                });

            

            // The default string comparer is case-sensitive, so a care-plan concern must match
            // these keys exactly, for example "Food Insecurity" but not "FOOD INSECURITY".
            // CreateHintElementForCarePlan instead upper-cases both its keys and the concern.
            Dictionary<string, (string codeSystem, string codeSystemName, string snomedCodeUid)> snomedUsCoreConcerns = new Dictionary<string, (string, string, string)>
            {
                { "Health Concern", ("2.16.840.1.113883.6.238", "LOINC", "75310-3") },
                { "Food Insecurity", (CcdHintCodeSystems.Snomed, "SNOMED-CT", "733423003") },
                { "Nutrition Impaired due to limited access to healthful food", (CcdHintCodeSystems.Snomed, "SNOMED-CT", "44528100012410") },
            };

            string snomedCode = "";
            // Three exclusive branches: a linked disease takes priority, then care plans attached
            // to the problem, and finally the problem's own stored codes with the "Disorder" type.
            if (ppdh.Disease != null)
            {
                eProblem.SetAttributeValue("OriginalText", ppdh.Disease.Name);
                eProblem.SetAttributeValue("ProblemTypeCode", "55607006");
                eProblem.SetAttributeValue("ProblemTypeCodeDisplayName", "Problem");

                // The disease's SnomedConceptID is preferred; the description's conceptId is used
                // only when that is empty. If neither is set, no SNOMED code is added.
                if (!string.IsNullOrEmpty(ppdh.Disease.SnomedConceptID))
                {
                    snomedCode = ppdh.Disease.SnomedConceptID;
                    ccdHintCode.AddSnomedCode(eProblem, snomedCode);
                }
                else if (ppdh.Disease.Description != null && ppdh.Disease.Description.conceptId != null)
                {
                    
                    snomedCode = ppdh.Disease.Description.conceptId.ToString();
                    ccdHintCode.AddSnomedCode(eProblem, snomedCode);
                }
            }
            else if (patientCarePlans != null && patientCarePlans.Count > 0)
            {

                // Each attached care plan adds its own code child, so two care plans give two code
                // elements. The repeated SetAttributeValue calls overwrite the same attributes
                // rather than adding new ones.
                foreach (PatientCP_HealthConcernHistory patientCarePlan in patientCarePlans)
                {
                    if (!string.IsNullOrEmpty(patientCarePlan.Concern) && snomedUsCoreConcerns.TryGetValue(patientCarePlan.Concern, out var codeDetails))
                    {
                        eProblem.SetAttributeValue("OriginalText", ppdh.Name);
                        eProblem.SetAttributeValue("ProblemTypeCode", "55607006");
                        eProblem.SetAttributeValue("ProblemTypeCodeDisplayName", "Problem");
                        // isSDOH is set only on this branch, when the concern is a known key. A
                        // later care plan that misses the dictionary does not remove it.
                        eProblem.SetAttributeValue("isSDOH", true);

                        var eCode = new XElement("code");

                        if (!string.IsNullOrWhiteSpace(codeDetails.snomedCodeUid))
                        {
                            eCode.SetAttributeValue("CodeValue", codeDetails.snomedCodeUid);
                        }

                        eCode.SetAttributeValue("CodeSystem", codeDetails.codeSystem);
                        eCode.SetAttributeValue("CodeSystemName", codeDetails.codeSystemName);
                        // DisplayName holds the care-plan concern text, but it is written only
                        // when the problem itself has a non-blank name.
                        if (!string.IsNullOrWhiteSpace(ppdh.Name))
                        {
                            eCode.SetAttributeValue("DisplayName", patientCarePlan.Concern);
                        }

                        if (eCode != null)
                        {
                            eProblem.Add(eCode);
                        }
                        
                    }
                    else
                    {
                        eProblem.SetAttributeValue("OriginalText", ppdh.Name);
                        eProblem.SetAttributeValue("ProblemTypeCode", "55607006");
                        eProblem.SetAttributeValue("ProblemTypeCodeDisplayName", "Problem");
                        var eCode = new XElement("code");


                        // ICD-10 is preferred over ICD-9. When both are blank the code element
                        // still gets added, carrying at most a DisplayName.
                        if (!string.IsNullOrWhiteSpace(ppdh.Code10))
                        {
                            eCode.SetAttributeValue("CodeValue", ppdh.Code10);
                            eCode.SetAttributeValue("CodeSystem", CcdHintCodeSystems.Icd10);
                            eCode.SetAttributeValue("CodeSystemName", CcdHintCodeSystems.Icd10CodeSystemName);
                        }
                        else if (!string.IsNullOrWhiteSpace(ppdh.Code9))
                        {
                            eCode.SetAttributeValue("CodeValue", ppdh.Code9);
                            eCode.SetAttributeValue("CodeSystem", "2.16.840.1.113883.6.2");
                            eCode.SetAttributeValue("CodeSystemName", "ICD-9");
                        }


                        if (!string.IsNullOrWhiteSpace(ppdh.Name))
                        {
                            eCode.SetAttributeValue("DisplayName", ppdh.Name);
                        }

                        if (eCode != null)
                        {
                            eProblem.Add(eCode);
                        }
                       
                    }

                }

                
            }
            else
            {
                // Used when there is no linked disease and no attached care plan. Every helper is
                // called even if its value is empty; for example, GetSnomedCode returns "" when
                // the concept id is missing or 0.
                eProblem.SetAttributeValue("OriginalText", ppdh.Name);
                eProblem.SetAttributeValue("ProblemTypeCode", "64572001");
                eProblem.SetAttributeValue("ProblemTypeCodeDisplayName", "Disorder");
                ccdHintCode.AddSnomedCode(eProblem, GetSnomedCode(ppdh));
                ccdHintCode.AddIcd10Code(eProblem, ppdh.Code10);
                ccdHintCode.AddIcd9Code(eProblem, ppdh.Code9);
            }

            //Link problem to the cancer dx if it exists in MedHx
            if (ppdh.Visit != null && ppdh.Visit.VisitDiagnosisVisit.Count > 0)
            {
                // Finds the visit diagnosis that matches this problem's ICD-9 and ICD-10 codes.
                // When nothing matches, AssociatedVisitDx and IsCancerDx are not set.
                var visitDiagnosis = ppdh.Visit.FindVisitDiagnosis(ppdh.Code9, ppdh.Code10);
                if (visitDiagnosis != null)
                {
                    eProblem.SetAttributeValue("AssociatedVisitDx", visitDiagnosis.VisitDiagnosisUid);
                    // IsCancerDx is true exactly when the matched diagnosis has non-empty DpnXml.
                    if (!string.IsNullOrEmpty(visitDiagnosis.DpnXml))
                    {
                        eProblem.SetAttributeValue("IsCancerDx", true);
                    }
                    else
                    {
                        eProblem.SetAttributeValue("IsCancerDx", false);
                    }
                }

                // The author is added whenever the visit has at least one diagnosis, even if none
                // of them matched this problem.
                eProblem.Add(new CcdHintAuthorParticipant(ppdh.Visit).Generate(hintConfiguration));
            }

            return eProblem;
        }


        /// <summary>
        /// Returns null when the concern is empty or is not one of the three keys; otherwise it
        /// returns a PatientCP_HealthConcernHistory element with one code child.
        /// </summary>
        private XElement CreateHintElementForCarePlan(PatientCP_HealthConcernHistory pcphc, IHintConfiguration hintConfiguration)

        {
            

            Dictionary<string, (string codeSystem, string codeSystemName, string snomedCodeUid)> careplanUsCoreConcerns = new Dictionary<string, (string, string, string)>
            {
                { "Health Concern".ToUpper(), ("2.16.840.1.113883.6.238", "LOINC", "75310-3") },
                { "Food Insecurity".ToUpper(), (CcdHintCodeSystems.Snomed, "SNOMED-CT", "733423003") },
                { "Nutrition Impaired due to limited access to healthful food".ToUpper(), (CcdHintCodeSystems.Snomed, "SNOMED-CT", "44528100012410") },
            };

            
            // Looking up the upper-cased concern makes the match case-insensitive. "health
            // concern", for example, becomes "HEALTH CONCERN" and finds the first entry.
            if(string.IsNullOrEmpty(pcphc.Concern)==false && careplanUsCoreConcerns.TryGetValue(pcphc.Concern.ToUpper(), out var codeDetails))
            {
                XElement patientCP = new XElement("PatientCP_HealthConcernHistory");
                patientCP.SetAttributeValue("Uid", pcphc.PatientCP_HealthConcernHistoryUid);
                patientCP.SetAttributeValue("VisitUid", pcphc.VisitUid);

                // identifier is always written, even when DiseaseUid is Guid.Empty. The disease
                // name and SNOMED id are read only when a disease uid is set, so Disease is not
                // touched for rows without one.
                patientCP.SetAttributeValue("identifier", pcphc.DiseaseUid);
                if (pcphc.DiseaseUid != Guid.Empty)
                {
                    patientCP.SetAttributeValue("identifierName", pcphc.Disease.Name);
                    patientCP.SetAttributeValue("identifierCode", pcphc.Disease.SnomedConceptID);
                }


                patientCP.SetAttributeValue("problemTypeCode", "55607006");

                patientCP.SetAttributeValue("Name", pcphc.Concern);
                // XElement.SetAttributeValue removes or skips an attribute whose value is null, so
                // a null value here leaves that attribute out rather than writing an empty one.
                patientCP.SetAttributeValue("ActiveDate", pcphc.ActiveDate);
                patientCP.SetAttributeValue("InactiveDate", pcphc.InactiveDate);
                patientCP.SetAttributeValue("isSDOH", true);
                patientCP.SetAttributeValue("Notes", pcphc.Notes);

                var eCode = new XElement("code");
                // Every dictionary entry has a non-empty code, so for any concern that reaches
                // this point the code element gets all four attributes.
                if (!string.IsNullOrEmpty(codeDetails.snomedCodeUid))
                {
                    eCode.SetAttributeValue("CodeValue", codeDetails.snomedCodeUid);
                    eCode.SetAttributeValue("CodeSystem", codeDetails.codeSystem);
                    eCode.SetAttributeValue("CodeSystemName", codeDetails.codeSystemName);
                    eCode.SetAttributeValue("DisplayName", pcphc.Concern);
                }

                if (eCode != null)
                {
                    patientCP.Add(eCode);
                }

                return patientCP;
            }

            return null;

        }

        /// <summary>
        /// Turns the nullable concept id into text: null or 0 gives "", and any other value is
        /// written with invariant culture, so 12345 becomes "12345" with no group separators.
        /// </summary>
        private string GetSnomedCode(PatientProblemDiagnosisHistory ppdh)
        {
            if (!ppdh.SnomedCTConceptIdNull.HasValue)
            {
                return string.Empty;
            }

            if (ppdh.SnomedCTConceptIdNull.Value == 0)
            {
                return string.Empty;
            }

            return ppdh.SnomedCTConceptIdNull.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        private void GenerateAuthor(PatientProblemDiagnosisHistory ppdh, XElement eAuthor)
        {
            if (ppdh.ProviderUid != Guid.Empty && !UidExists(eAuthor, "ViewProvider", ppdh.Visit.ProviderUid))
            {
                XElement eProvider = new XElement("ViewProvider");
                eAuthor.Add(eProvider);
                ViewProvider provider = ppdh.Context.GetObjectFromTable<ViewProvider>(ppdh.ProviderUid, ObjectContext.LoadRules.ByUidField);
                eProvider.SetAttributeValue("Uid", ppdh.ProviderUid);
                eProvider.SetAttributeValue("Name", provider.FullName);
                eProvider.SetAttributeValue("Repeatable", true);
            }

            // Rendering Provider
            if (ppdh.Visit.RenderingProviderUid != Guid.Empty && !UidExists(eAuthor, "ViewProvider", ppdh.Visit.RenderingProviderUid))
            {
                XElement eProvider = new XElement("ViewProvider");
                eAuthor.Add(eProvider);
                ViewProvider provider = ppdh.Context.GetObjectFromTable<ViewProvider>(ppdh.Visit.RenderingProviderUid, ObjectContext.LoadRules.ByUidField);
                eProvider.SetAttributeValue("Uid", ppdh.Visit.RenderingProviderUid);
                eProvider.SetAttributeValue("Name", provider.FullName);
                eProvider.SetAttributeValue("Repeatable", true);
            }

            // Supervising Provider
            if (ppdh.Visit.SupervisingProviderUid != Guid.Empty && !UidExists(eAuthor, "ViewProvider", ppdh.Visit.SupervisingProviderUid, "type", "supervising"))
            {
                XElement eProvider = new XElement("ViewProvider");
                eAuthor.Add(eProvider);
                ViewProvider provider = ppdh.Context.GetObjectFromTable<ViewProvider>(ppdh.Visit.SupervisingProviderUid, ObjectContext.LoadRules.ByUidField);
                eProvider.SetAttributeValue("Uid", ppdh.Visit.SupervisingProviderUid);
                eProvider.SetAttributeValue("Name", provider.FullName);
                eProvider.SetAttributeValue("type", "supervising");
                eProvider.SetAttributeValue("Repeatable", true);
            }
        }

        /// <summary>
        /// Compares each child's Uid attribute with uid.ToString(), the lowercase hyphenated form.
        /// A Uid stored in any other text form does not match.
        /// </summary>
        private bool UidExists(XElement eParent, string businessObject, Guid uid)
        {
            return eParent.Elements(businessObject).Any(s => s.GetAttributeValue("Uid", (string)null) == uid.ToString());
        }

        /// <summary>
        /// Requires both the Uid and the named attribute to match. A child with the right Uid but a
        /// different or missing attribute value counts as absent.
        /// </summary>
        private bool UidExists(XElement eParent, string businessObject, Guid uid, string attributeName, string attributeValue)
        {
            return eParent.Elements(businessObject).Where(e => (string)e.Attribute("Uid") == uid.ToString() && (string)e.Attribute(attributeName) == attributeValue).Any();
        }
    }
}
