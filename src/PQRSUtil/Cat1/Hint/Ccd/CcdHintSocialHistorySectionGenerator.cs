/*
 * Builds a "SocialHistory" XML element that holds a patient's social-history facts for a hint
 * document. Generate calls five builders in a fixed order, and each appends to the same root:
 * answered social-history questions, pregnancy cases taken from visits, employment records, birth
 * sex and home environment. Data comes from the configuration's object context, its preloaded
 * patient history and visits, and fixed in-code tables that map a question or status Uid to a name
 * and a code. One shared CcdHintCode instance attaches codes to the question, pregnancy and
 * home-environment elements.
 */
using cyviRix.Prm.BusinessObject;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Neo.Core;
using Neo.Core.Qualifiers;
using cyviRix.Framework.Exceptions;

namespace PQRSUtil.Cat1.Hint.Ccd
{
    internal class CcdHintSocialHistorySectionGenerator : IHintSectionGenerator
    {
        /// <summary>
        /// Lookup row tying a social-history question Uid to the display name and code that are
        /// emitted when a detail answers that question.
        /// </summary>
        public class DisabilityItem
        {
            public Guid questionUid { get; set; }
            public string Name { get; set; }
            public string Code { get; set; }
        }

        /// <summary>
        /// Lookup row tying a homeless-status Uid to the display name and code written on the
        /// HomeEnvironment element.
        /// </summary>
        public class HomelessStatusItem
        {
            public Guid homelessStatusUid { get; set; }
            public string Name { get; set; }
            public string Code { get; set; }
        }

        /// <summary>
        /// Shared by every element builder to attach a code and its description to an element.
        /// </summary>
        private readonly CcdHintCode ccdHintCode = new CcdHintCode();

        /// <summary>
        /// Question details and pregnancy elements go straight under the root. Employment records
        /// sit inside one PersonEmployerEntry wrapper. Gender and HomeEnvironment are always
        /// appended last, even when they carry no attributes, so readers of the root can count on
        /// finding them.
        /// </summary>
        public XElement Generate(IHintConfiguration hintConfiguration)
        {
            XElement eSocialHistories = new XElement("SocialHistory");
            CreateSocialEntriesFromPatientHistoryDetails(hintConfiguration, eSocialHistories);
            CreateSocialEntriesForPregnancies(hintConfiguration, eSocialHistories);
            CreateSocialEntriesForEmploymentHistory(hintConfiguration, eSocialHistories);
            CreateSocialEntriesForBirthSex(hintConfiguration, eSocialHistories);
            CreateSocialEntriesForHomeEnvironment(hintConfiguration, eSocialHistories);
            return eSocialHistories;
        }

        /// <summary>
        /// Produces one wrapper element with a child per employer record that matches the patient
        /// and the configured date window.
        /// </summary>
        private void CreateSocialEntriesForEmploymentHistory(IHintConfiguration hintConfiguration,
            XElement eSocialHistories)
        {        
            XElement ePersonEmployerEntry = new XElement("PersonEmployerEntry");

            IEntityObjectList<PersonEmployer> employers = GetPersonEmployerEntries(hintConfiguration);

            // Add an XML element to the root Node (XDoc) for each employere record
            foreach (PersonEmployer pe in employers)
            {
                XElement ePersonEmployer = CreatePersonEmployerEntry(pe, hintConfiguration);
                ePersonEmployerEntry.Add(ePersonEmployer);
            }

            // The wrapper is added even when the query returns nothing, so an empty
            // PersonEmployerEntry means the patient has no matching employment.
            eSocialHistories.Add(ePersonEmployerEntry);
        }

        private void CreateSocialEntriesForHomeEnvironment(IHintConfiguration hintConfiguration,
            XElement eSocialHistories)
        {
            XElement eHomeEnvironment = new XElement("HomeEnvironment");

            // Built again on each call. Lookup goes by Uid, so entries that share a code, such as
            // "Other" and "Unknown", still get their own answerName.
            var homelessStatusItems = new List<HomelessStatusItem>
            {
                new HomelessStatusItem
                {
                    homelessStatusUid = Guid.Parse("FFF21875-03A8-443F-8038-0F46D42E22E6"),
                    Name = "Street",
                    Code = "224229008"
                },
                new HomelessStatusItem
                {
                    homelessStatusUid = Guid.Parse("BB3CA4A2-AA05-4958-B78D-3909014B8490"),
                    Name = "Other",
                    Code = "32911000"
                },
                new HomelessStatusItem
                {
                    homelessStatusUid = Guid.Parse("58F4F412-0BD4-408F-A690-423EF59591EA"),
                    Name = "Transitional",
                    Code = "360875003"
                },
                new HomelessStatusItem
                {
                    homelessStatusUid = Guid.Parse("91FB9F20-1F10-4CA9-864A-6E8973D8F5D4"),
                    Name = "Unknown",
                    Code = "32911000"
                },
                new HomelessStatusItem
                {
                    homelessStatusUid = Guid.Parse("C2746BB1-92D1-45CD-A5D1-B130279E905B"),
                    Name = "Permanent Supportive Housing",
                    Code = "611221000124108"
                },
                new HomelessStatusItem
                {
                    homelessStatusUid = Guid.Parse("FF23C8AF-5DE4-4C92-8BBB-BD97058336D3"),
                    Name = "Homeless Shelter",
                    Code = "611131000124100"
                },
                new HomelessStatusItem
                {
                    homelessStatusUid = Guid.Parse("D59CDF10-E30F-4063-8E3D-CDE1E7B159E4"),
                    Name = "Doubling Up",
                    Code = "611551000124102"
                },
                new HomelessStatusItem
                {
                    homelessStatusUid = Guid.Parse("7CD2712F-10FB-4C68-9D0C-F59CD98D4785"),
                    Name = "Not Homeless",
                    Code = "611221000124108"
                }
            };

            // May return null. In that case the element is added with no attributes at all.
            ChcPatient chcPatient = GetChcPatient(hintConfiguration.ObjectContext, hintConfiguration.PatientUid);

            if (chcPatient != null)
            {
                eHomeEnvironment.SetAttributeValue("rootUid", chcPatient.PatientUid);
                eHomeEnvironment.SetAttributeValue("isHomeless", chcPatient.Homeless.ToString());
                // SetAttributeValue removes or skips an attribute whose value is null, so a
                // missing effective date simply leaves that attribute off.
                eHomeEnvironment.SetAttributeValue("homelessEffectiveDate", chcPatient.HomelessEffectiveDate);
                eHomeEnvironment.SetAttributeValue("chcPatientLMD", chcPatient.LastModifiedDate);
                eHomeEnvironment.SetAttributeValue("originalText", "Residence Status");

                // A status Uid that is not in the table still leaves the identifying attributes
                // above, but no shType, code or answerName.
                if (homelessStatusItems.Any(m => m.homelessStatusUid.Equals(chcPatient.HomelessStatusUid)))
                {
                    eHomeEnvironment.SetAttributeValue("shType", "HomeEnvironment");
                    ccdHintCode.AddSnomedCode(eHomeEnvironment,
                        GetHsItemCodeFromGuid(homelessStatusItems, chcPatient.HomelessStatusUid),
                        GetHsItemDescFromGuid(homelessStatusItems, chcPatient.HomelessStatusUid));
                    eHomeEnvironment.SetAttributeValue("answerName", GetHsItemDescFromGuid(homelessStatusItems,
                        chcPatient.HomelessStatusUid));
                }
            }

            eSocialHistories.Add(eHomeEnvironment);
        }

        /// <summary>
        /// Reads the sex and birth date from the patient's Person record. GetPatient throws when
        /// the patient row cannot be found, so a missing patient aborts the whole Generate call.
        /// </summary>
        private void CreateSocialEntriesForBirthSex(IHintConfiguration hintConfiguration,
            XElement eSocialHistories)
        {
            XElement ePatientHistoryDetail = new XElement("Gender");
            Patient patient = GetPatient(hintConfiguration.ObjectContext, hintConfiguration.PatientUid);
            // With no gender set, an empty Gender element is still appended. The birth date and
            // ANSI code are written only when present.
            if (patient.Person.Gender != null)
            {
                ePatientHistoryDetail.SetAttributeValue("rootUid", patient.Person.PersonUid);
                ePatientHistoryDetail.SetAttributeValue("birthSexName", patient.Person.Gender.Name);
                if (patient.Person.Gender.ANSICode != null)
                {
                    ePatientHistoryDetail.SetAttributeValue("birthSexCode", patient.Person.Gender.ANSICode);
                }

                if (patient.Person.Birthdate != null)
                {
                    ePatientHistoryDetail.SetAttributeValue("birthDate", patient.Person.Birthdate);
                }

                ePatientHistoryDetail.SetAttributeValue("shType", "BirthSex");
                ePatientHistoryDetail.SetAttributeValue("originalText", "Birth Sex");
            }

            eSocialHistories.Add(ePatientHistoryDetail);
        }

        /// <summary>
        /// Loads the employer rows whose PersonUid equals the configured PatientUid. Each date
        /// bound is added only when the configuration sets it, so an unset StartDate or EndDate
        /// leaves that side of the window open.
        /// </summary>
        private IEntityObjectList<PersonEmployer> GetPersonEmployerEntries(
            IHintConfiguration hintConfiguration)
        {
            FetchSpecification<PersonEmployer> fsPersonEmployer = new FetchSpecification<PersonEmployer>(hintConfiguration.ObjectContext);
            DynamicQualifier q = new DynamicQualifier();
            q.AppendCondition("PersonUid", hintConfiguration.PatientUid);
            if (hintConfiguration.StartDate != null)
            {
                // This compares the employer record's own StartDate against the period start. For
                // example, with a period start of January 1, a record whose StartDate is the
                // previous December does not meet this condition.
                q.AppendConditionOrNull("StartDate", DynamicQualifier.ComparisonType.GreaterThanEqualsTo,
                    hintConfiguration.StartDate);
            }

            if (hintConfiguration.EndDate != null)
            {
                q.AppendConditionOrNull("EndDate", DynamicQualifier.ComparisonType.LessThanEqualsTo,
                    hintConfiguration.EndDate);
            }

            fsPersonEmployer.Qualifier = q.Qualifer;
            return fsPersonEmployer.GetObjects();
        }

        /// <summary>
        /// The element name comes from the entity's mapped table name. Occupation, industry and
        /// employer lookups run only for non-empty Uids and are loaded from the database each time.
        /// This adds one query per populated reference on every record.
        /// </summary>
        private XElement CreatePersonEmployerEntry(PersonEmployer pe, IHintConfiguration hintConfiguration)
        {
            // Create XML Attributes for Person Employer element
            XElement ePersonEmployer = new XElement(pe.EntityMap.TableName);
            ePersonEmployer.SetAttributeValue("Uid", pe.PersonEmployerUid);

            // Person Occupation
            if (pe.OccupationUid != Guid.Empty)
            {
                ListOccupation occ = hintConfiguration.ObjectContext.GetObjectFromTable<ListOccupation>(
                    pe.OccupationUid, ObjectContext.LoadRules.FromDatabase);
                ePersonEmployer.SetAttributeValue("OccupationName", occ.Name);
                ePersonEmployer.SetAttributeValue("OccupationCode", occ.OccupationCode);
            }

            // Person Industry
            if (pe.IndustryUid != Guid.Empty)
            {
                ListIndustry ind = hintConfiguration.ObjectContext.GetObjectFromTable<ListIndustry>(
                    pe.IndustryUid, ObjectContext.LoadRules.FromDatabase);
                ePersonEmployer.SetAttributeValue("IndustryName", ind.Name);
                ePersonEmployer.SetAttributeValue("IndustryCode", ind.IndustryCode);
            }

            // Person Employer Start and End Date
            ePersonEmployer.SetAttributeValue("StartDate", pe.StartDate);
            ePersonEmployer.SetAttributeValue("EndDate", pe.EndDate);

            // Person Employer Data
            if (pe.EmployerUid != Guid.Empty)
            {
                // The address, name and Uid written here all come from the employer's Corporation,
                // not from the Employer row itself.
                Employer employer =
                    hintConfiguration.ObjectContext.GetObjectFromTable<Employer>(pe.EmployerUid,
                        ObjectContext.LoadRules.FromDatabase);
                ePersonEmployer.SetAttributeValue("EmployerAddress1", employer.Corporation.Address.Address1);
                ePersonEmployer.SetAttributeValue("EmployerAddress2", employer.Corporation.Address.Address2);
                ePersonEmployer.SetAttributeValue("EmployerCity", employer.Corporation.Address.City);
                ePersonEmployer.SetAttributeValue("EmployerState", employer.Corporation.Address.State);
                ePersonEmployer.SetAttributeValue("EmployerZip", employer.Corporation.Address.Zip);
                ePersonEmployer.SetAttributeValue("EmployerUid", employer.Corporation.CorporationUid);
                ePersonEmployer.SetAttributeValue("EmployerName", employer.Corporation.Name);
            }

            return ePersonEmployer;
        }

        /// <summary>
        /// Takes the preloaded history rows in the social-history group, ordered by
        /// QuestionDisplayOrder. For each row it queries the answered details and appends one
        /// element per detail directly under the root. The output order therefore follows question
        /// display order, then the order the query returns.
        /// </summary>
        private void CreateSocialEntriesFromPatientHistoryDetails(IHintConfiguration hintConfiguration,
            XElement eSocialHistories)
        {
            IEntityObjectList<PatientHistory> patientHistory =
                hintConfiguration.PatientHistory.Find("HistoryGroupUid={0}",
                    SystemGuid.HistoryGroupSocialHistory);
            patientHistory.Sort(new PropertyComparer("QuestionDisplayOrder"));
            foreach (PatientHistory h in patientHistory)
            {
                IEntityObjectList<PatientHistoryDetail> patientHistoryDetails =
                    GetPatientHistoryDetails(hintConfiguration, h.PatientHistoryUid);
                if (patientHistoryDetails.Count > 0)
                {
                    foreach (PatientHistoryDetail phd in patientHistoryDetails)
                    {
                        XElement patientHistoryDetailElement = CreatePatientHistoryDetailElement(phd);
                        eSocialHistories.Add(patientHistoryDetailElement);
                    }
                }
            }
        }

        /// <summary>
        /// The qualifier keeps only details whose AnswerUid is set, so unanswered questions never
        /// produce an element. Results are fetched from the database instead of the context cache.
        /// </summary>
        private IEntityObjectList<PatientHistoryDetail> GetPatientHistoryDetails(
            IHintConfiguration hintConfiguration, Guid patientHistoryUid)
        {
            FetchSpecification fsPatientHistoryDetail = new FetchSpecification(typeof(PatientHistoryDetail))
            {
                Qualifier = Qualifier.Format("PatientHistoryUid={0}" + 
                    " AND AnswerUid != null", patientHistoryUid)
            };

            return
                (IEntityObjectList<PatientHistoryDetail>)hintConfiguration.ObjectContext.GetObjects(
                    fsPatientHistoryDetail, false, GetObjectsRules.FromDatabase);
        }

        /// <summary>
        /// Both lookup tables are rebuilt on every call. The Uid tables are checked in order, and
        /// the else branch covers every detail that is not a disability question, travel questions
        /// included.
        /// </summary>
        private XElement CreatePatientHistoryDetailElement(PatientHistoryDetail phd)
        {
            var travelQuesGuid = new List<Guid>
            {
                Guid.Parse("27678CDE-BA40-48F9-ACE9-22DBBE7740CF"),
                Guid.Parse("CF593270-A25D-442A-AF8F-4A272FE8E6B5"),
                Guid.Parse("BFC08967-40F7-4DD9-813A-8B8B0FA2B4C3"),
                Guid.Parse("250452B7-E870-4246-A0EF-C561D6BA63E4")
            };

            var disabilityItems = new List<DisabilityItem>
            {
                new DisabilityItem
                {
                    questionUid = Guid.Parse("B9D5025B-9E02-46EB-937D-2E4CE71979D5"),
                    Name = "Are you deaf, or do you have serious difficulty hearing?",
                    Code = "69856-3"
                },
                new DisabilityItem
                {
                    questionUid = Guid.Parse("787088D3-4C4A-47E9-A34D-4A1F51109FC3"),
                    Name = "Are you blind, or do you have serious difficulty seeing, even when wearing glasses?",
                    Code = "69857-1"
                },
                new DisabilityItem
                {
                    questionUid = Guid.Parse("9862F13D-663B-4AC9-83DF-81916600F99A"),
                    Name = "Do you have serious difficulty concentrating, remembering, or making decisions?",
                    Code = "69858-9"
                },
                new DisabilityItem
                {
                    questionUid = Guid.Parse("05D952AC-CBA9-4BBE-A0FA-E1197C595824"),
                    Name = "Do you have serious difficulty walking or climbing stairs?",
                    Code = "69859-7"
                },
                new DisabilityItem
                {
                    questionUid = Guid.Parse("313D7869-DB70-467F-81FC-F1593C777A8E"),
                    Name = "Do you have difficulty dressing or bathing?",
                    Code = "69860-5"
                },
                new DisabilityItem
                {
                    questionUid = Guid.Parse("2B5D5AAA-AA79-427A-A684-035D921BEB35"),
                    Name = "Do you have difficulty doing errands alone such as visiting a physician's office or shopping?",
                    Code = "69861-3"
                }
            };


            // The element name comes from the detail entity's table mapping. Name and Value carry
            // the raw question and answer text.
            XElement ePatientHistoryDetail = new XElement(phd.EntityMap.TableName);
            ePatientHistoryDetail.SetAttributeValue("Uid", phd.PatientHistoryDetailUid);
            ePatientHistoryDetail.SetAttributeValue("Name", phd.QuestionName);
            ePatientHistoryDetail.SetAttributeValue("Value", phd.AnswerName);
            ePatientHistoryDetail.SetAttributeValue("PatientHistoryUid", phd.PatientHistoryUid);
            // The travel and disability Uid lists share no entries, so a detail gets at most one
            // shType. Travel details then take the answer-code path in the else branch below.
            if (travelQuesGuid.Contains(phd.QuestionUid))
            {
                ePatientHistoryDetail.SetAttributeValue("shType", "Travel");
            }

            // Disability questions get their code and question text from the table, not from the
            // detail's own answer concept.
            if (disabilityItems.Any(m => m.questionUid.Equals(phd.QuestionUid)))
            {
                ePatientHistoryDetail.SetAttributeValue("shType", "Disability");
                ccdHintCode.AddSnomedCode(ePatientHistoryDetail,
                    GetDisItemCodeFromGuid(disabilityItems, phd.QuestionUid),
                    GetDisItemDescFromGuid(disabilityItems, phd.QuestionUid));
            }
            else
            {
                // May be null or empty when the answer has no concept ID. It is still passed to
                // AddSnomedCode as is.
                string codeText = phd.PatientHistoryDetail_AnswerSnomedConceptID;
                // Only for the tobacco-history question with a non-empty answer is the answer text
                // used as the code description. Every other case, including tobacco with a blank
                // answer, uses the question text.
                if (!string.IsNullOrEmpty(phd.AnswerName) && phd.QuestionUid == SystemGuid.SocialHistory_TobaccoHistory)
                {
                    ccdHintCode.AddSnomedCode(
                        ePatientHistoryDetail, codeText, phd.AnswerName);
                }
                else
                {
                    ccdHintCode.AddSnomedCode(
                        ePatientHistoryDetail, codeText, phd.QuestionName);
                }
            }


            return ePatientHistoryDetail;
        }

        /// <summary>
        /// Each visit is handled on its own, so visits that share a patient case each add an
        /// element for that case's latest module data.
        /// </summary>
        private void
            CreateSocialEntriesForPregnancies(IHintConfiguration hintConfiguration,
                XElement eSocialHistories)
        {
            IEntityObjectList<Visit> visits = hintConfiguration.GetVisits();
            foreach (Visit v in visits)
            {
                PatientCaseModuleData pcmd = GetMostCurrenPatientCaseModuleData(v);
                if (pcmd != null)
                {
                    XElement eNewPatientCaseModuleData = CreatePatientCaseModuleDataElement(pcmd);
                    eSocialHistories.Add(eNewPatientCaseModuleData);
                }
            }
        }

        /// <summary>
        /// Returns null when the visit has no case or the case has no "Estimated Delivery Date"
        /// module data. Otherwise it returns the entry with the newest LastModifiedDate.
        /// </summary>
        private PatientCaseModuleData GetMostCurrenPatientCaseModuleData(Visit visit)
        {
            PatientCaseModuleData pcmd = null;
            if (visit.PatientCase == null)
            {
                return null;
            }

            IEntityObjectList<PatientCaseModuleData> pcmds = visit.PatientCase.PatientCaseModuleDataPatientCase.Find
                ("Name = {0}",
                    "Estimated Delivery Date");
            // Sorting descending puts the most recently modified entry at index 0. For example,
            // entries modified on March 3 and May 9 give the May 9 entry.
            pcmds.Sort("LastModifiedDate", SortDirection.Descending);
            if (pcmds.Count > 0)
            {
                pcmd = pcmds[0];
            }

            return pcmd;
        }

        /// <summary>
        /// Fetches a single homeless-status list row by its Uid through the given object context.
        /// </summary>
        private ChcListHomelessStatus GetChcListHomelessStatus(ObjectContext objectContext, Guid homelessStatusUiid)
        {
            FetchSpecification<ChcListHomelessStatus> fsChcListHomelessStatus =
                new FetchSpecification<ChcListHomelessStatus>(objectContext);
            fsChcListHomelessStatus.Qualifier = Qualifier.Format("HomelessStatusUid={0}",
                homelessStatusUiid);
            return fsChcListHomelessStatus.GetObject();
        }

        /// <summary>
        /// Most fields come from the owning PatientCase, not from the module data. Only the Uid is
        /// the module-data row's own.
        /// </summary>
        private XElement CreatePatientCaseModuleDataElement(PatientCaseModuleData pcmd)
        {
            XElement ePatientCaseModuleData = new XElement(pcmd.EntityMap.TableName);
            ePatientCaseModuleData.SetAttributeValue("Uid", pcmd.PatientCaseModuleDataUid);
            // StartDate is written as is, so a null value leaves the attribute off, while EndDate
            // is checked explicitly before it is set.
            ePatientCaseModuleData.SetAttributeValue("Name", pcmd.PatientCase.Name);
            ePatientCaseModuleData.SetAttributeValue("StartDate", pcmd.PatientCase.StartDate);
            if (pcmd.PatientCase.EndDate != null)
            {
                ePatientCaseModuleData.SetAttributeValue("EndDate", pcmd.PatientCase.EndDate);
            }

            // Snomed code for pregnancy
            ccdHintCode.AddSnomedCode(ePatientCaseModuleData, "77386006",
                pcmd.PatientCase.Name);

            return ePatientCaseModuleData;
        }

        /// <summary>
        /// The configured PatientUid is matched against PersonUid here. GetChcPatient matches it
        /// against PatientUid instead.
        /// </summary>
        private Patient GetPatient(ObjectContext objectContext, Guid patientUid)
        {
            FetchSpecification<Patient> fsPatient = new FetchSpecification<Patient>(objectContext);
            fsPatient.Qualifier = Qualifier.Format("PersonUid={0}", patientUid);
            Patient patient = fsPatient.GetObject();
            if (patient == null)
            {
                // This is the only lookup in the generator that throws when nothing is found.
                // ChcPatient and employer lookups handle absence differently.
                throw new DeveloperException("The patient " + patientUid + " could not be loaded");
            }

            return patient;
        }

        /// <summary>
        /// Returns null when no ChcPatient row exists, and the home-environment builder checks for
        /// that.
        /// </summary>
        private ChcPatient GetChcPatient(ObjectContext objectContext, Guid patientUid)
        {
            FetchSpecification<ChcPatient> fsChcPatient = new FetchSpecification<ChcPatient>(objectContext);
            fsChcPatient.Qualifier = Qualifier.Format("PatientUid={0}", patientUid);
            return fsChcPatient.GetObject();
        }

        /// <summary>
        /// The first item whose questionUid matches is used, and null is returned when none does.
        /// The code and description helpers therefore agree for any Uid.
        /// </summary>
        public string GetDisItemCodeFromGuid(List<DisabilityItem> dList, Guid quesUid)
        {
            return dList.FirstOrDefault(m => m.questionUid.Equals(quesUid))?.Code;
        }

        public string GetDisItemDescFromGuid(List<DisabilityItem> dList, Guid quesUid)
        {
            return dList.FirstOrDefault(m => m.questionUid.Equals(quesUid))?.Name;
        }

        /// <summary>
        /// This works like the disability helpers. It returns the first matching status's Code, or
        /// null when the Uid is not in the list.
        /// </summary>
        public string GetHsItemCodeFromGuid(List<HomelessStatusItem> hsList, Guid statusUid)
        {
            return hsList.FirstOrDefault(m => m.homelessStatusUid.Equals(statusUid))?.Code;
        }

        /// <summary>
        /// Gives the display name for a status Uid. Generate uses it both as the code description
        /// and as answerName.
        /// </summary>
        public string GetHsItemDescFromGuid(List<HomelessStatusItem> hsList, Guid statusUid)
        {
            return hsList.FirstOrDefault(m => m.homelessStatusUid.Equals(statusUid))?.Name;
        }
    }
}
