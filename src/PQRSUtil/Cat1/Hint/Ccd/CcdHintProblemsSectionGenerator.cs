/*
 * Builds a "Problem" XML element holding one hint entry for each of a patient's current problems.
 * Generate first gets the filtered problem list, then drops null entries, inactive or deleted
 * problems, and problems tied to private or strike-out visits, and appends a child element for
 * each problem that remains. Each child carries the problem's uid and name, a problem type code,
 * SNOMED and ICD codes written through the shared code helper, a matching visit diagnosis if there
 * is one, and trigger-code attributes when a trigger code is found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Neo.Common.XmlWriters;
using cyviRix.Prm.BusinessObject;
using cyviRix.Prm.BusinessObject.NonEntityObjects.PatientHistory;
using cyviRix.Prm.BusinessObject.NonEntityObjects.ProblemDiagnosis;
using Neo.Core;
using Neo.Core.Enums;
using Neo.Framework;
using Neo.Framework.EntityShared;
using Neo.Common.Enums;

namespace PQRSUtil.Cat1.Hint.Ccd
{
    internal class CcdHintProblemsSectionGenerator : IHintSectionGenerator
    {
        /// <summary>
        /// A single helper instance is reused to write the code attributes for every problem
        /// element this generator produces.
        /// </summary>
        private readonly CcdHintCode ccdHintCode = new CcdHintCode();

        public XElement Generate(IHintConfiguration hintConfiguration)
        {
            var problemSection = new XElement("Problem");
            IEntityObjectList<PatientProblemDiagnosisHistory> patientProblemDiagnosisHistory = GetListOfProblemsFromPatientProblemDiagnosisHistory(hintConfiguration);

            foreach (var problem in patientProblemDiagnosisHistory.Where(currentProblem => currentProblem != null))
            {
                // ProblemStatus is read only when a status uid is set, so a problem with no status
                // is kept unless IsDelete is true.
                bool problemInactiveOrDeleted =
                    (problem.ProblemStatusUid != Guid.Empty && (problem.ProblemStatus.Name == "Inactive" || problem.ProblemStatus.Name == "Deleted"));
                if (problemInactiveOrDeleted || problem.IsDelete)
                {
                    continue;
                }

                // Problems with no visit are kept; only those linked to a private or strike-out
                // visit type are left out.
                if ((problem.Visit != null) &&
                    (problem.Visit.VisitTypeUid == SystemGuid.VisitType_Private || problem.Visit.VisitTypeUid == SystemGuid.VisitType_StrikeOut))
                {
                    continue;
                }


                XElement hintElement = CreateHintElementForPatientProblemDiagnosisHistory(problem, hintConfiguration);
                problemSection.Add(hintElement);
            }
            return problemSection;
        }

        private IEntityObjectList<PatientProblemDiagnosisHistory> GetListOfProblemsFromPatientProblemDiagnosisHistory(IHintConfiguration hintConfiguration)
        {
            // The return value is not used; the call runs for its effect on the object context,
            // which is then passed to the utility below.
            hintConfiguration.ObjectContext.FetchEntityList("LoadPatientProblem",
                                                            new object[]
                                                                {
                                                                    "cacheEnabled", false,
                                                                    "PatientUid", hintConfiguration.PatientUid
                                                                });

            // When no "Problem" section filter is configured, Guid.Empty goes into the filter
            // criteria as the namespace uid.
            Guid namespaceUid = Guid.Empty;
            var filter = hintConfiguration.GetCdaSectionFilter("Problem");
            if (filter != null)
            {
                namespaceUid = filter.FilterUid;
            }
            // Restricted visit uids are passed only when a restricted patient is configured, and
            // null otherwise; the list is cut off at the configuration's end date.
            return
                new ProblemDiagnosisUtility(hintConfiguration.PatientUid,
                                            Guid.Empty,
                                            (NeoDate)(DateTime?)null,
                                            hintConfiguration.ObjectContext,
                                            hintConfiguration.RestrictedPatient == null ? null : hintConfiguration.RestrictedPatient.RestrictedVisitUids, new cyviRix.Framework.Context.CurrentUserDto()).GetCurrentListWithFilter(new PatientMedicalHxFilterCriteria(namespaceUid, hintConfiguration.ObjectContext), hintConfiguration.EndDate);
        }

        private XElement CreateHintElementForPatientProblemDiagnosisHistory(
            PatientProblemDiagnosisHistory ppdh, IHintConfiguration hintConfiguration)
        {
            // The element is named after the entity's mapped table name, not a fixed tag.
            var problemElement = new XElement(ppdh.EntityMap.TableName);
            problemElement.SetAttributeValue("Uid", ppdh.PatientProblemDiagnosisHistoryUid);
            problemElement.SetAttributeValue("Name", ppdh.Name);
            var snomedCode = "";


            // A problem linked to a disease gets type code 55607006 ("Problem") and only a SNOMED
            // code taken from the disease. Otherwise it gets 64572001 ("Disorder") plus SNOMED,
            // ICD-10 and ICD-9 codes taken from the problem itself.
            if (ppdh.Disease != null)
            {

                problemElement.SetAttributeValue("OriginalText", ppdh.Disease.Name);
                problemElement.SetAttributeValue("ProblemTypeCode", "55607006");
                problemElement.SetAttributeValue("ProblemTypeCodeDisplayName", "Problem");
                // The disease's own SNOMED concept id takes precedence; if neither source yields a
                // value, no code is added in this branch.
                if (!string.IsNullOrEmpty(ppdh.Disease.SnomedConceptID))
                {
                    snomedCode = ppdh.Disease.SnomedConceptID;
                    ccdHintCode.AddSnomedCode(problemElement, snomedCode);
                }
                else if (ppdh.Disease.Description?.conceptId.ToString() != null)
                {
                    // This fallback uses the concept id of the disease's description when the
                    // disease has no SNOMED concept id of its own.
                    snomedCode = ppdh.Disease.Description.conceptId.ToString();
                    ccdHintCode.AddSnomedCode(problemElement, snomedCode);
                
                }
            }
            else
            {
                problemElement.SetAttributeValue("OriginalText", ppdh.Name);
                problemElement.SetAttributeValue("ProblemTypeCode", "64572001");
                problemElement.SetAttributeValue("ProblemTypeCodeDisplayName", "Disorder");
                ccdHintCode.AddSnomedCode(problemElement, GetSnomedCode(ppdh));
                ccdHintCode.AddIcd10Code(problemElement, ppdh.Code10);
                ccdHintCode.AddIcd9Code(problemElement, ppdh.Code9);
            }

            // Visit diagnoses are searched only when the visit has any, and the match uses both
            // the ICD-9 and the ICD-10 code. When nothing matches, neither AssociatedVisitDx nor
            // IsCancerDx is written.
            if ((ppdh.Visit != null) && (ppdh.Visit.VisitDiagnosisVisit.Count > 0))
            {
                var visitDiagnosis = ppdh.Visit.FindVisitDiagnosis(ppdh.Code9, ppdh.Code10);

                if (visitDiagnosis != null)
                {
                    problemElement.SetAttributeValue("AssociatedVisitDx",
                                                        visitDiagnosis.VisitDiagnosisUid);
                    // IsCancerDx simply reflects whether the matched diagnosis has any DpnXml
                    // content.
                    if (!string.IsNullOrEmpty(visitDiagnosis.DpnXml))
                    {
                        problemElement.SetAttributeValue("IsCancerDx", true);
                    }
                    else
                    {
                        problemElement.SetAttributeValue("IsCancerDx", false);
                    }
                }
            }

            // All five trigger attributes are written together, and only when the lookup reports a
            // code was found.
            var triggerCode = TriggerCodeIdentifier.TryGetTriggerCode(ppdh, hintConfiguration.ObjectContext);
            if (triggerCode.Found)
            {
                problemElement.SetAttributeValue("containsTriggerCode", triggerCode.Code);
                problemElement.SetAttributeValue("triggerCodeSystemName", triggerCode.CodeSystemName);
                problemElement.SetAttributeValue("triggerCodeSystem", triggerCode.CodeSystemOid);
                problemElement.SetAttributeValue("triggerCodeValueSet", triggerCode.ResourceId);
                problemElement.SetAttributeValue("triggerCodeValueSetVersion", triggerCode.Version);
            }

            return problemElement;
        }

        /// <summary>
        /// Returns an empty string when the concept id is null or zero; any other value becomes
        /// invariant-culture digits, so 12345 yields "12345". The empty result is still passed to
        /// AddSnomedCode.
        /// </summary>
        private string GetSnomedCode(PatientProblemDiagnosisHistory ppdh)
        {
            if (!ppdh.SnomedCTConceptIdNull.HasValue)
            {
                return string.Empty;
            }

            if (ppdh.SnomedCTConceptIdNull.Value != 0)
            {
                return ppdh.SnomedCTConceptIdNull.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            return string.Empty;
        }

        public class DiagnosisCodeSystemsDto
        {
            public List<string> CodeSystemNames { get; set; }
            public List<string> CodeSystems { get; set; }
        }
    }
}
