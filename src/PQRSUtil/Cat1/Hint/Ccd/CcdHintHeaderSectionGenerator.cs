/*
 * Builds the "Header" XML element of a hint document for one patient from data read through the
 * configuration's object context. Generate creates a fresh element in eHeader and then runs the
 * helpers in a fixed order. Each helper appends its children directly to that shared element, so
 * the order of children in the output follows the order of the calls: practice settings, patient
 * data, author, legal authenticator, and then attachment-group data when a visit is set. A missing
 * practice-settings row or patient stops generation with a DeveloperException.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using AppService.Core.Models.CarePlan;
using Framework.BusinessObject.Venue;
using cyviRix.FrameworkBO.CarePlan;
using cyviRix.FrameworkBO.Interfaces.CarePlan;
using cyviRix.Framework.BusinessObject.Interface.Person.Patient;
using cyviRix.Framework.BusinessObject.Person.Visit;
using cyviRix.Framework.BusinessObject.Qrda;
using cyviRix.Framework.BusinessObject.Task;
using cyviRix.Framework.BusinessObject.Task.MedApp;
using cyviRix.Framework.Exceptions;
using cyviRix.Framework.Xml;
using cyviRix.Fwk.BusinessObject.MedApp;
using cyviRix.Prm.BusinessObject;
using Neo.Core;
using Neo.Core.Util;
using Neo.Framework;
using Patient = cyviRix.Prm.BusinessObject.Patient;
using cyviRix.Fwk.BusinessObject.Task;
using cyviRix.Fwk.Interface.Billing;

namespace PQRSUtil.Cat1.Hint.Ccd
{
    /// <summary>
    /// Header-section generator for the CCD hint; the members below only work while eHeader holds
    /// the element created by Generate.
    /// </summary>
    internal class CcdHintHeaderSectionGenerator : IHintSectionGenerator
    {
        /// <summary>
        /// Set anew on each Generate call, so elements from an earlier call are never carried into
        /// the next result; every private helper appends into it.
        /// </summary>
        private XElement eHeader;
        /// <summary>
        /// Returns the finished Header; helpers must run after eHeader is assigned because they add
        /// to it rather than returning elements.
        /// </summary>
        public XElement Generate(IHintConfiguration hintConfiguration)
        {

            eHeader = new XElement("Header");
            GeneratePracticeSettings(hintConfiguration);
            GeneratePatient(hintConfiguration);
            // A non-empty CarePlanUid lists care-team members as authors; otherwise authors come
            // from the configuration's visits, and only one of the two Author blocks is ever
            // written.
            if (hintConfiguration.CarePlanUid != Guid.Empty)
            { GenerateCareTeamAuthor(hintConfiguration); }
            else { GenerateAuthor(hintConfiguration); }
            GenerateLegalAuth(hintConfiguration);
            // Attachment-group and version data are tied to a visit, so they are skipped when no
            // visit is given.
            if (hintConfiguration.VisitUid != Guid.Empty)
            {
                GenerateRelAttachmentGroupList(hintConfiguration);
            }
            
            return eHeader;
        }

        private void GeneratePracticeSettings(IHintConfiguration hintConfiguration)
        {
            // The fetch has no qualifier, so whichever PracticeSettings row FindFirst returns is
            // used.
            var filterForUid = new FetchSpecification(typeof(PracticeSettings));
            var practiceSettings =  new PracticeSettingsFactory(hintConfiguration.ObjectContext).FindFirst(filterForUid);
            if (practiceSettings == null)
            {
                throw new DeveloperException("The practice settings are missing");
            }
            var ePracticeSettings = new XElement("PracticeSettings");
            ePracticeSettings.SetAttributeValue("Uid", practiceSettings.PracticeSettingsUid);
            // Adds the registration customer number attribute only when one is found.
            AddRegistrationCustomerNumber(hintConfiguration, ePracticeSettings);

            eHeader.Add(ePracticeSettings);
        }

        private void AddRegistrationCustomerNumber(IHintConfiguration hintConfiguration, XElement ePracticeSettings)
        {
            var customerNumber = GetCustomerNumber(hintConfiguration);
            // Empty or null numbers leave the attribute off entirely rather than writing an empty
            // value.
            if (string.IsNullOrEmpty(customerNumber))
            {
                return;
            }
            ePracticeSettings.SetAttributeValue("RegistrationCustomerNumber", customerNumber);
        }

        /// <summary>
        /// Looks up the ListProductParameter named RegistrationCustomerNumber and returns its
        /// StringValue, or "" when no such row exists.
        /// </summary>
        private string GetCustomerNumber(IHintConfiguration hintConfiguration)
        {
            var customerNumber = "";
            // The lookup runs inside an ObjectContextUnloadType scope for ListProductParameter,
            // which is disposed before the value is post-processed below.
            using (new ObjectContextUnloadType(hintConfiguration.ObjectContext,
                       typeof (ListProductParameter)))
            {
                var customerNumberListProductDefinition =
                    new ListProductParameterFactory(hintConfiguration.ObjectContext).FindFirst(
                        "ParameterName = 'RegistrationCustomerNumber'");
                if (customerNumberListProductDefinition != null)
                {
                    customerNumber = customerNumberListProductDefinition.StringValue;
                }
            }
            
            // The literal value "test" is mapped, so a parameter holding "test" produces
            // RegistrationCustomerNumber="99999", while any other value passes through unchanged.
            if (customerNumber == "test")
            {
                customerNumber = "99999";
            }

            return customerNumber;
        }

        private void GenerateRelAttachmentGroupList(IHintConfiguration hintConfiguration)
        {
            // CurrentRelAttachmentGroup is written only when the configuration names a group; the
            // history lookup below runs either way.
            if (hintConfiguration.RelAttachmentGroupUid != Guid.Empty)
            {
                var eCurrentRelAttachmentGroup = new XElement("CurrentRelAttachmentGroup");
                eHeader.Add(eCurrentRelAttachmentGroup);
                eCurrentRelAttachmentGroup.SetAttributeValue("Uid", hintConfiguration.RelAttachmentGroupUid);
            }

            // Finds every attachment group for this patient and this visit.
            var relAttachmentGroups = new RelAttachmentGroupFactory(hintConfiguration.ObjectContext).Find(
                "PersonUid = {0} AND VisitUid = {1} ", hintConfiguration.PatientUid, hintConfiguration.VisitUid);
            if (relAttachmentGroups != null && relAttachmentGroups.Count > 0)
            {
                //sort by last modified
                relAttachmentGroups.Sort("LastModifiedDate", SortDirection.Descending);

                //add previous document to header
                XElement ePreviousRelAttachmentGroup = new XElement("PreviousRelAttachmentGroup");
                eHeader.Add(ePreviousRelAttachmentGroup);
                // After the descending sort, index 0 is the group with the latest
                // LastModifiedDate.
                ePreviousRelAttachmentGroup.SetAttributeValue("Uid", relAttachmentGroups[0].RelAttachmentGroupUid);

                XElement eVersionNumber = new XElement("VersionNumber");
                eHeader.Add(eVersionNumber);
                // Count is the number of groups found plus one, so two existing groups for the
                // visit give Count="3".
                eVersionNumber.SetAttributeValue("Count", relAttachmentGroups.Count + 1);
            }
        }

        /// <summary>
        /// Writes the Patient element with confidentiality, race and ethnicity children, then adds
        /// primary and supervising provider elements and an optional chronic-care-management
        /// element directly under Header.
        /// </summary>
        private void GeneratePatient(IHintConfiguration hintConfiguration)
        {
            // Throws through GetPatient when the patient cannot be loaded, so nothing below runs
            // for an unknown PatientUid.
            var patient = GetPatient(hintConfiguration.ObjectContext, hintConfiguration.PatientUid);

            var ePatient = new XElement("Patient");
            eHeader.Add(ePatient);

            //No requirement but nice to have
            ePatient.SetAttributeValue("Uid", hintConfiguration.PatientUid);

            //No requirement but nice to have
            var chartAccesses = new ChartAccessFactory(hintConfiguration.ObjectContext).FindFirst("PatientUid = {0}", hintConfiguration.PatientUid);
            var patientDefaultVisitAccess = new PatientDefaultVisitAccessFactory(hintConfiguration.ObjectContext).FindFirst("PatientUid = {0}", hintConfiguration.PatientUid);

            // "Y" when at least one ChartAccess or PatientDefaultVisitAccess row exists for the
            // patient, "N" when neither does.
            var confidentialityCode = (chartAccesses != null) || (patientDefaultVisitAccess != null) ? "Y" : "N";
            ePatient.SetAttributeValue("ConfidentialityCode", confidentialityCode);

            //No requirement but nice to have
            if (patient.Person.RelPersonRacePerson != null)
            {
                // Races are written in ascending DisplayOrder; entries without a race id or with
                // an empty race name are skipped.
                foreach (RelPersonRace relPersonRace in
                         patient.Person.RelPersonRacePerson.GetSortedList("DisplayOrder", SortDirection.Ascending))
                {
                    if (relPersonRace.RaceUid != Guid.Empty &&
                        !string.IsNullOrEmpty(relPersonRace.Race.Name))
                    {
                        // The child element is named after the entity's table name, not a fixed
                        // string.
                        var eRace = new XElement(relPersonRace.EntityMap.TableName);
                        eRace.SetAttributeValue("Uid", relPersonRace.RelPersonRaceUid);
                        eRace.SetAttributeValue("RaceCode", relPersonRace.Race.ANSICode);
                        eRace.SetAttributeValue("RaceName", relPersonRace.Race.Name);
                        eRace.SetAttributeValue("DisplayOrder", relPersonRace.DisplayOrder);
                        ePatient.Add(eRace);
                    }
                }
            }

            //No requirement but nice to have
            if (patient.Person.RelPersonEthnicityPerson != null)
            {
                // Same rules as the race loop, but the attribute names here are ethnicityCode and
                // ethnicityName in lower camel case, and readers of the XML depend on these exact
                // names.
                foreach (var relPersonEthnicity in
                         patient.Person.RelPersonEthnicityPerson.GetSortedList(
                             "DisplayOrder", SortDirection.Ascending))
                {
                    if (relPersonEthnicity.EthnicityUid != Guid.Empty &&
                        !string.IsNullOrEmpty(relPersonEthnicity.Ethnicity.Name))
                    {
                        var eEthnicity = new XElement(relPersonEthnicity.EntityMap.TableName);
                        eEthnicity.SetAttributeValue("Uid", relPersonEthnicity.RelPersonEthnicityUid);
                        eEthnicity.SetAttributeValue("ethnicityCode", relPersonEthnicity.Ethnicity.ANSICode);
                        eEthnicity.SetAttributeValue("ethnicityName", relPersonEthnicity.Ethnicity.Name);
                        eEthnicity.SetAttributeValue("DisplayOrder", relPersonEthnicity.DisplayOrder);
                        ePatient.Add(eEthnicity);
                    }
                }
            }

            // Provider elements are appended to Header, not to Patient; the primary and
            // supervising entries share the name ViewProvider and differ only in the type
            // attribute.
            if (patient.ProviderUid != Guid.Empty)
            {
                var ePrimaryCareProvider = new XElement("ViewProvider");
                eHeader.Add(ePrimaryCareProvider);
                var viewProvider =
                    hintConfiguration.ObjectContext.GetObjectFromTable<ViewProvider>(patient.ProviderUid);
                ePrimaryCareProvider.SetAttributeValue("type", "primary");
                ePrimaryCareProvider.SetAttributeValue("Uid", patient.ProviderUid);
                ePrimaryCareProvider.SetAttributeValue("Name", viewProvider.FullName);
            }

            if (patient.SupervisingProviderUid != Guid.Empty)
            {
                var eSupervisingProvider = new XElement("ViewProvider");
                eHeader.Add(eSupervisingProvider);
                var viewProvider =
                    hintConfiguration.ObjectContext.GetObjectFromTable<ViewProvider>(
                        patient.SupervisingProviderUid);
                eSupervisingProvider.SetAttributeValue("type", "supervising");
                eSupervisingProvider.SetAttributeValue("Uid", patient.SupervisingProviderUid);
                eSupervisingProvider.SetAttributeValue("Name", viewProvider.FullName);
            }

            // Chooses at most one chronic-care-management record: the right care type, already
            // effective by UTC now, passing VerifyPCM, and with the latest effective date.
            if (patient.PatientCareManagementPatient != null)
            { 
                // CCM check
                var ccmPatientCareManagements = patient.PatientCareManagementPatient.Find(
                        "CareTypeUid = {0} AND EffectiveDate <= {1}",
                        SystemGuid.ChronicCareManagementType,
                        DateTime.UtcNow
                    );

                // Collects the records that pass VerifyPCM; with zero survivors no
                // PatientCareManagement element is written.
                var validPatientCareManagements =
                    ObjectContext.EntityMapFactory.CreateEntityList<PatientCareManagement>();
                if (ccmPatientCareManagements.Count > 0)
                {
                    foreach (var ccmPatientCareManagement in ccmPatientCareManagements)
                    {
                        if (VerifyPCM(ccmPatientCareManagement))
                        {
                            validPatientCareManagements.Add(ccmPatientCareManagement);
                        }
                    }
                    // Keeps only the record with the latest EffectiveDate: the test replaces the
                    // current pick only when the candidate's date is later, so for effective days
                    // 1, 3, 2 the pick goes 1 then 3 and stays, and with equal dates the earliest
                    // in list order wins.
                    if (validPatientCareManagements.Count > 1)
                    {
                        var latestRecord = validPatientCareManagements[0];
                        foreach (var validRecord in validPatientCareManagements)
                        {
                            if (!(latestRecord.EffectiveDate > validRecord.EffectiveDate) &&
                                !(latestRecord.EffectiveDate == validRecord.EffectiveDate))
                            {
                                latestRecord = validRecord;
                            }
                        }
                        validPatientCareManagements.Clear();
                        validPatientCareManagements.Add(latestRecord);
                    }

                    // After the reduction above the list holds zero or one record, so this branch
                    // writes the element exactly when one valid record exists.
                    if (validPatientCareManagements != null && validPatientCareManagements.Count == 1)
                    {
                        var ePatientCareManagement = new XElement("PatientCareManagement");
                        eHeader.Add(ePatientCareManagement);
                        ePatientCareManagement.SetAttributeValue("Uid",
                            validPatientCareManagements[0].PatientCareManagementUid);
                        ePatientCareManagement.SetAttributeValue("EffectiveDate",
                            validPatientCareManagements[0].EffectiveDate);
                        ePatientCareManagement.SetAttributeValue("ExpirationDate",
                            validPatientCareManagements[0].ExpirationDate);

                        // A provider is preferred; failing that, a medical services provider is
                        // used, and a record with neither aborts the whole header with an
                        // exception.
                        if (validPatientCareManagements[0].ProviderUid != Guid.Empty)
                        {
                            var viewProvider =
                                hintConfiguration.ObjectContext.GetObjectFromTable<ViewProvider>(
                                    validPatientCareManagements[0].ProviderUid);

                            // ProviderUid carries the provider's PersonUid from the view, not the
                            // record's own ProviderUid value.
                            ePatientCareManagement.SetAttributeValue("ProviderUid",
                                viewProvider.PersonUid);
                            ePatientCareManagement.SetAttributeValue("Prefix",
                                viewProvider.Prefix);
                            ePatientCareManagement.SetAttributeValue("FirstName",
                                viewProvider.FirstName);
                            ePatientCareManagement.SetAttributeValue("LastName",
                                viewProvider.LastName);
                            ePatientCareManagement.SetAttributeValue("Suffix",
                                viewProvider.Suffix);
                            ePatientCareManagement.SetAttributeValue("SpecialtyTypeCode",
                                viewProvider.SpecialtyANSICode);
                            ePatientCareManagement.SetAttributeValue("SpecialtyTypeName",
                                viewProvider.Specialty);
                        }
                        else if (validPatientCareManagements[0].MedicalServicesProviderUid != Guid.Empty)
                        {
                            var viewMedicalServicesProvider =
                                hintConfiguration.ObjectContext.GetObjectFromTable<ViewMedicalServicesProvider>(
                                    validPatientCareManagements[0].MedicalServicesProviderUid);

                            // For a medical services provider, ProviderUid holds the
                            // CorporationUid and FirstName holds the organisation's Name; no other
                            // name or specialty attributes are written.
                            ePatientCareManagement.SetAttributeValue("ProviderUid",
                                viewMedicalServicesProvider.CorporationUid);
                            ePatientCareManagement.SetAttributeValue("FirstName",
                                viewMedicalServicesProvider.Name);
                        }
                        else
                        {
                            throw new Exception("Patient Care Manangement missing Provider for Effective Date: " + validPatientCareManagements[0].EffectiveDate);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// True only for an Accepted status whose ExpirationDate is null or not yet past; a null
        /// Status is rejected before its Name is read.
        /// </summary>
        private bool VerifyPCM(PatientCareManagement pcm)
        {
            //Checks to see if the record is valid, Status = Accepted, Expiration Date is greater than the current date or the Expiration Date is null.
            //before anything check for null
            if (pcm.Status != null && pcm.Status.Name == "Accepted")
            {
                // A null ExpirationDate makes the >= comparison false, so the == null check is
                // what accepts open-ended records; this check uses local DateTime.Now while the
                // effective-date filter above uses UtcNow.
                if (pcm.ExpirationDate >= DateTime.Now || pcm.ExpirationDate == null)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Lists every distinct provider, rendering provider and supervising provider from the
        /// configuration's visits under one Author element.
        /// </summary>
        private void GenerateAuthor(IHintConfiguration hintConfiguration)
        {
            var visits = hintConfiguration.GetVisits();

            // Writes the chosen visit's date into the configuration's EndDate after GetVisits has
            // been called; the configuration keeps this value for later readers.
            if (hintConfiguration.VisitUid != Guid.Empty)
            {
                var visit = hintConfiguration.ObjectContext.GetObjectFromTable<Visit>(hintConfiguration.VisitUid);
                hintConfiguration.EndDate = visit.VisitDate;
            }

            var eAuthor = new XElement("Author");
            eHeader.Add(eAuthor);

            foreach (var visit in visits)
            {
                // Restricted and private visits contribute no authors.
                if ((hintConfiguration.RestrictedPatient != null) &&
                    (hintConfiguration.RestrictedPatient.IsRestrictedVisitUid(visit.VisitUid) ||
                     hintConfiguration.RestrictedPatient.IsPrivateVisitUid(visit.VisitUid)))
                {
                    continue;
                }

                // The duplicate check matches on Uid alone among ViewProvider children, so a
                // person already added as provider is not added again as rendering provider, and a
                // supervising entry added earlier also blocks a later plain entry for the same
                // Uid.
                if ((visit.ProviderUid != Guid.Empty) && (!UidExists(eAuthor, "ViewProvider", visit.ProviderUid)))
                {
                    var ePerformer = new XElement("ViewProvider");
                    eAuthor.Add(ePerformer);
                    var viewProvider =
                        hintConfiguration.ObjectContext.GetObjectFromTable<ViewProvider>(visit.ProviderUid);
                    ePerformer.SetAttributeValue("Uid", visit.ProviderUid);
                    ePerformer.SetAttributeValue("Name", viewProvider.FullName);
                    ePerformer.SetAttributeValue("Repeatable", true);
                }

                if ((visit.RenderingProviderUid != Guid.Empty) &&
                    (!UidExists(eAuthor, "ViewProvider", visit.RenderingProviderUid)))
                {
                    var ePerformer = new XElement("ViewProvider");
                    eAuthor.Add(ePerformer);

                    var viewProvider =
                        hintConfiguration.ObjectContext.GetObjectFromTable<ViewProvider>(visit.RenderingProviderUid);
                    ePerformer.SetAttributeValue("Uid", visit.RenderingProviderUid);
                    ePerformer.SetAttributeValue("Name", viewProvider.FullName);
                    ePerformer.SetAttributeValue("Repeatable", true);
                }

                // This check also requires type="supervising", so a person already listed as a
                // plain provider still gets a separate supervising entry, but only once across all
                // visits.
                if (visit.SupervisingProviderUid != Guid.Empty &&
                    !UidExists(eAuthor, "ViewProvider", visit.SupervisingProviderUid, "type", "supervising"))
                {
                    var eSupervising = new XElement("ViewProvider");
                    eAuthor.Add(eSupervising);
                    var viewProvider =
                        hintConfiguration.ObjectContext.GetObjectFromTable<ViewProvider>(
                            visit.SupervisingProviderUid);
                    eSupervising.SetAttributeValue("Uid", visit.SupervisingProviderUid);
                    eSupervising.SetAttributeValue("Name", viewProvider.FullName);
                    eSupervising.SetAttributeValue("type", "supervising");
                    eSupervising.SetAttributeValue("Repeatable", true);
                }
            }

        }

        /// <summary>
        /// Lists each care-team member of the configured care plan that resolves to a ViewProvider;
        /// members with no provider row are skipped, and no duplicate check is made.
        /// </summary>
        private void GenerateCareTeamAuthor(IHintConfiguration hintConfiguration)
        {
            var eAuthor = new XElement("Author");
            eHeader.Add(eAuthor);
            ICarePlanService carePlanService = new CarePlanService();
            var carePlan = carePlanService.GetCarePlan(hintConfiguration.ObjectContext, hintConfiguration.PatientUid,
                hintConfiguration.CarePlanUid);

            foreach (CareTeamMemberDto cm in carePlan.CareTeamMembers)
            {
                ViewProvider performer = hintConfiguration.ObjectContext.GetObjectFromTable<ViewProvider>(cm.PersonUid);
                if (performer != null)
                {
                    var ePerformer = new XElement("ViewProvider");
                    eAuthor.Add(ePerformer);
                    ePerformer.SetAttributeValue("Uid", performer.PersonUid);
                    ePerformer.SetAttributeValue("Name", performer.FullName);
                    ePerformer.SetAttributeValue("Repeatable", true);
                }
            }
        }
        
        private void GenerateLegalAuth(IHintConfiguration hintConfiguration)
        {
            var eLegalAuthenticator = new XElement("LegalAuthenticator");
            // The LegalAuthenticator element is always written. It stays empty when there is no
            // visit or the visit has no provider.
            eHeader.Add(eLegalAuthenticator);

            if (hintConfiguration.VisitUid != Guid.Empty)
            {
                // The visit is loaded again here, independently of GenerateAuthor.
                var visit = hintConfiguration.ObjectContext.GetObjectFromTable<Visit>(hintConfiguration.VisitUid);
                if (visit.ProviderUid == Guid.Empty)
                {
                    return;
                }

                // The legal authenticator is the visit's provider, and the datetime attribute is
                // the visit's CompletedDate.
                var eViewProvider = new XElement("ViewProvider");
                eLegalAuthenticator.Add(eViewProvider);
                var viewProvider =
                    hintConfiguration.ObjectContext.GetObjectFromTable<ViewProvider>(visit.ProviderUid);
                eViewProvider.SetAttributeValue("Uid", visit.ProviderUid);
                eViewProvider.SetAttributeValue("Name", viewProvider.FullName);
                eViewProvider.SetAttributeValue("datetime", visit.CompletedDate);
            }
        }

        /// <summary>
        /// Loads the patient by PersonUid, listing the ProviderUid and SupervisingProviderUid
        /// relations to ViewProvider as spans, and throws a DeveloperException naming the Uid when
        /// no row matches.
        /// </summary>
        private Patient GetPatient(ObjectContext objectContext, Guid patientUid)
        {
            var fs = new FetchSpecification<Patient>(objectContext);
            fs.Qualifier = Qualifier.Format("PersonUid={0}", patientUid);
            fs.Spans = new[] {"ProviderUid.ViewProvider", "SupervisingProviderUid.ViewProvider"};
            var patient = fs.GetObject();
            if (patient == null)
            {
                throw new DeveloperException("The patient " + patientUid + " could not be loaded");
            }

            return patient;
        }

        /// <summary>
        /// True when any direct child with the given name has a Uid attribute equal to the Guid's
        /// standard string form; children without a Uid are read as null and never match.
        /// </summary>
        private bool UidExists(XElement eParent, string businessObject, Guid uid)
        {
            return
                eParent.Elements(businessObject)
                    .Any(s => XUtil.GetAttributeValue(s, "Uid", (string) null) == uid.ToString());
        }

        /// <summary>
        /// Like the overload above, but the named attribute must also equal the given value; a
        /// child lacking that attribute casts to null and never matches a non-null value.
        /// </summary>
        private bool UidExists(XElement eParent, string businessObject, Guid uid, string attributeName,
            string attributeValue)
        {
            return (eParent.Elements(businessObject)
                .Where(e => (string) e.Attribute("Uid") == uid.ToString() &&
                            (string) e.Attribute(attributeName) == attributeValue)
                .Any()
                );
        }
    }
}
