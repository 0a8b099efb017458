/*
 * Builds the Header element of a CCD hint from one IHintConfiguration: practice settings, the
 * patient with demographics, related people and guarantors, address history, authors, legal
 * authenticator and attachment-group version data. Generate replaces the shared eHeader field and
 * then calls the section builders in a fixed order, each appending children to that field, so the
 * child order under Header follows the call order and overlapping calls on one instance would mix
 * their output. Entity data comes through the configuration's ObjectContext and factories, and
 * every address built here is flattened into one line and split by AddressParser into the same
 * seven attribute names. A missing practice settings row, a missing patient or a care-management
 * record without any provider throws instead of returning a partial header.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using AppService.Core.Models;
using cyviRix.Framework;
using cyviRix.Framework.Exceptions;
using cyviRix.Framework.PersistentObjects;
using cyviRix.Framework.Xml;
using cyviRix.FrameworkBO;
using cyviRix.FrameworkBO.CarePlan;
using cyviRix.FrameworkBO.Interfaces.CarePlan;
using cyviRix.Prm.BusinessObject;
using Neo.ApplicationFramework.Interfaces;
using Neo.Core;
using Neo.Core.Util;
using AppService.Core.Models.CarePlan;

namespace PQRSUtil.Cat1.Hint.Ccd
{
    /// <summary>
    /// Implements IHintSectionGenerator; between the start and the return of Generate, an instance
    /// keeps the header under construction in eHeader, so one instance should serve one call at a
    /// time.
    /// </summary>
    internal class CcdHintUSCDIHeaderSectionGenerator : IHintSectionGenerator
    {
        /// <summary>
        /// Root element for the current Generate call, written by every Generate* helper; it is
        /// null until Generate first runs, so calling a helper directly before that would fail on
        /// the first Add.
        /// </summary>
        private XElement eHeader;

        public XElement Generate(IHintConfiguration hintConfiguration)
        {
            // A new element on each call, so a reused instance never carries children from an
            // earlier configuration into the next header.
            eHeader = new XElement("Header");

            // PracticeSettings goes first and Patient second; GeneratePatient also appends its
            // ViewProvider and PatientCareManagement elements to the header, so they sit between
            // Patient and the address history.
            GeneratePracticeSettings(hintConfiguration);
            GeneratePatient(hintConfiguration);
            GenerateAddressHistory(hintConfiguration);
            // A care-plan hint takes its authors from the plan's care team; any other hint
            // collects them from the configuration's visits, and either branch adds one Author
            // element.
            if (hintConfiguration.CarePlanUid != Guid.Empty)
            {
                GenerateCareTeamAuthor(hintConfiguration);
            }
            else
            {
                GenerateAuthor(hintConfiguration);
            }
            // LegalAuthenticator is added on every call, even when it stays empty because no visit
            // is set or the visit is not completed.
            GenerateLegalAuth(hintConfiguration);

            // The attachment-group lookup filters on VisitUid, so without a visit none of the
            // CurrentRelAttachmentGroup, PreviousRelAttachmentGroup or VersionNumber elements are
            // written.
            if (hintConfiguration.VisitUid != Guid.Empty)
            {
                GenerateRelAttachmentGroupList(hintConfiguration);
            }
            return eHeader;
        }

        /// <summary>
        /// Adds the PracticeSettings element: the settings Uid, the parsed main address and, when
        /// one is configured, the registration customer number.
        /// </summary>
        void GeneratePracticeSettings(IHintConfiguration hintConfiguration)
        {
            // A FetchSpecification with no qualifier, so the first PracticeSettings row the
            // factory returns is used; the code treats the settings as a single practice-wide
            // record.
            var practiceSettings = new PracticeSettingsFactory(hintConfiguration.ObjectContext)
                .FindFirst(new FetchSpecification(typeof(PracticeSettings)));
            // Without settings the header cannot be built, so this throws DeveloperException
            // rather than emitting an element without a Uid.
            if (practiceSettings == null)
            {
                throw new DeveloperException("The practice settings are missing");
            }
            XElement ePracticeSettings = new XElement("PracticeSettings");
            ePracticeSettings.SetAttributeValue("Uid", practiceSettings.PracticeSettingsUid);
            // The address is parsed only when the main address object and its first line both
            // exist; otherwise the element carries just the Uid and the optional customer number.
            if (practiceSettings.MainAddress != null && practiceSettings.MainAddress.Address1 != null)
            {
                var addressLine = practiceSettings.MainAddress.Address1.ToString();
                // The second line is appended after a single space only when it has non-whitespace
                // text, so "12 Main St" plus "Apt 4" becomes "12 Main St Apt 4", while a blank
                // second line leaves the first line unchanged.
                if (!string.IsNullOrWhiteSpace(practiceSettings.MainAddress.Address2))
                {
                    addressLine += " " + practiceSettings.MainAddress.Address2.ToString();
                }
                // AddressParser gets the whole joined line and splits it into components;
                // SetAttributeValue removes an attribute when given null, so a component the
                // parser leaves null is simply absent from the element.
                var addressComponents = AddressParser.Parse(addressLine);
                ePracticeSettings.SetAttributeValue("primaryAddressNumber", addressComponents.PrimaryAddressNumber);
                ePracticeSettings.SetAttributeValue("predirectional", addressComponents.Predirectional);
                ePracticeSettings.SetAttributeValue("streetName", addressComponents.StreetName);
                ePracticeSettings.SetAttributeValue("suffix", addressComponents.Suffix);
                ePracticeSettings.SetAttributeValue("postdirectional", addressComponents.Postdirectional);
                ePracticeSettings.SetAttributeValue("secondaryAddressIdentifier", addressComponents.SecondaryAddressIdentifier);
                ePracticeSettings.SetAttributeValue("secondaryAddress", addressComponents.SecondaryAddress);
            }

            // Runs after the address attributes so the customer number is added to the same
            // element before it is attached to the header.
            AddRegistrationCustomerNumber(hintConfiguration, ePracticeSettings);

            eHeader.Add(ePracticeSettings);
        }

        private void AddRegistrationCustomerNumber(IHintConfiguration hintConfiguration,
            XElement ePracticeSettings)
        {
            // A null or empty number adds no attribute at all, so consumers must handle its
            // absence.
            string registrationCustomerNumber = GetCustomerNumber(hintConfiguration);
            if (string.IsNullOrEmpty(registrationCustomerNumber))
            {
                return;
            }
            ePracticeSettings.SetAttributeValue("RegistrationCustomerNumber",
               registrationCustomerNumber);
        }

        /// <summary>
        /// Reads the RegistrationCustomerNumber product parameter and returns it, or "" when no
        /// such parameter row exists.
        /// </summary>
        private string GetCustomerNumber(IHintConfiguration hintConfiguration)
        {
            var result = "";
            // The lookup runs inside an ObjectContextUnloadType scope for ListProductParameter;
            // the scope is disposed as soon as the value has been copied into result.
            using (new ObjectContextUnloadType(hintConfiguration.ObjectContext,
              typeof(ListProductParameter)))
            {
                // The qualifier is a fixed literal, so the first matching parameter wins if
                // several rows share that name.
                var listProductParameter = new ListProductParameterFactory(
                    hintConfiguration.ObjectContext).FindFirst(
                    "ParameterName = 'RegistrationCustomerNumber'");
                if (listProductParameter != null)
                {
                    result = listProductParameter.StringValue;
                }
            }
            // The stored value "test" is replaced by "99999" before returning; any other value,
            // including "", passes through unchanged.
            if (result == "test")
            {
                result = "99999";
            }
            return result;
        }

        /// <summary>
        /// Writes the attachment-group version elements for the configured patient and visit;
        /// Generate calls it only when VisitUid is set.
        /// </summary>
        private void GenerateRelAttachmentGroupList(IHintConfiguration hintConfiguration)
        {
            // The current group is written only when the configuration names one, and it is
            // appended before the previous-group element so it comes first among these header
            // children.
            if (hintConfiguration.RelAttachmentGroupUid != Guid.Empty)
            {
                XElement eCurrent = new XElement("CurrentRelAttachmentGroup");
                eHeader.Add(eCurrent);
                eCurrent.SetAttributeValue("Uid", hintConfiguration.RelAttachmentGroupUid);
            }

            // Loads every attachment group saved for this patient and visit; the current group, if
            // already stored, is included in this list.
            var raglist = new RelAttachmentGroupFactory(hintConfiguration.ObjectContext)
                .Find("PersonUid = {0} AND VisitUid = {1} ", hintConfiguration.PatientUid,
                hintConfiguration.VisitUid);

            // With no saved groups, neither PreviousRelAttachmentGroup nor VersionNumber is
            // written.
            if (raglist != null && raglist.Count > 0)
            {
                // Sorting newest first makes index 0 the most recently modified group, which is
                // reported as the previous version.
                raglist.Sort("LastModifiedDate", SortDirection.Descending);

                XElement ePrevious = new XElement("PreviousRelAttachmentGroup");
                eHeader.Add(ePrevious);
                ePrevious.SetAttributeValue("Uid", raglist[0].RelAttachmentGroupUid);

                XElement eCount = new XElement("VersionNumber");
                eHeader.Add(eCount);
                // The version is the saved count plus one: two saved groups for this patient and
                // visit give Count 3, and a single saved group gives Count 2.
                eCount.SetAttributeValue("Count", raglist.Count + 1);
            }
        }

        /// <summary>
        /// Builds the Patient element (confidentiality flag, race, ethnicity, addresses, related
        /// people and guarantors) and appends to the header the patient's primary and supervising
        /// provider and the chosen chronic-care-management record.
        /// </summary>
        private void GeneratePatient(IHintConfiguration hintConfiguration)
        {
            // GetPatient throws when the patient is missing, so everything below can use patient
            // and its Person without null checks on the patient itself.
            var patient = GetPatient(hintConfiguration.ObjectContext, hintConfiguration.PatientUid);

            XElement ePatient = new XElement("Patient");
            // The element is attached before it is filled, so every attribute and child set later
            // still ends up in the header.
            eHeader.Add(ePatient);

            ePatient.SetAttributeValue("Uid", hintConfiguration.PatientUid);
            // Any ChartAccess row for the patient counts, whatever its contents; the same applies
            // to PatientDefaultVisitAccess below.
            var hasChartAccess = (new ChartAccessFactory(hintConfiguration.ObjectContext)
                  .FindFirst("PatientUid = {0}", hintConfiguration.PatientUid) != null);
            var hasDefaultVisitAccess = (new PatientDefaultVisitAccessFactory(hintConfiguration.ObjectContext)
                .FindFirst("PatientUid = {0}", hintConfiguration.PatientUid) != null);
            // "Y" when either kind of access row exists and "N" otherwise, so the attribute is
            // present on every Patient element.
            if (hasChartAccess || hasDefaultVisitAccess)
            {
                ePatient.SetAttributeValue("ConfidentialityCode", "Y");
            }
            else
            {
                ePatient.SetAttributeValue("ConfidentialityCode", "N");
            }
            // Races are emitted in ascending DisplayOrder, each keeping its stored DisplayOrder
            // value as an attribute.
            if (patient.Person.RelPersonRacePerson != null)
            {
                foreach (var relPersonRace in patient.Person.RelPersonRacePerson.GetSortedList(
                    "DisplayOrder", SortDirection.Ascending))
                {
                    // Entries without a race Uid or whose race has an empty name are skipped, so a
                    // partially filled race link produces no element.
                    if (relPersonRace.RaceUid != Guid.Empty && !string.IsNullOrEmpty(
                        relPersonRace.Race.Name))
                    {
                        // The element name comes from the entity's mapped table name rather than a
                        // literal, so a change in the entity mapping changes the XML element name;
                        // the ethnicity loop below does the same.
                        XElement eRelPersonRace = new XElement(relPersonRace.EntityMap.TableName);
                        eRelPersonRace.SetAttributeValue("Uid", relPersonRace.RelPersonRaceUid);
                        eRelPersonRace.SetAttributeValue("RaceCode", relPersonRace.Race.ANSICode);
                        eRelPersonRace.SetAttributeValue("RaceName", relPersonRace.Race.Name);
                        eRelPersonRace.SetAttributeValue("DisplayOrder", relPersonRace.DisplayOrder);
                        ePatient.Add(eRelPersonRace);
                    }
                }
            }
            // Same filtering and ordering as races, but with lower-case ethnicityCode and
            // ethnicityName attribute names.
            if (patient.Person.RelPersonEthnicityPerson != null)
            {
                foreach (var relPersonEthnicity in patient.Person.RelPersonEthnicityPerson.GetSortedList(
                    "DisplayOrder", SortDirection.Ascending))
                {
                    if (relPersonEthnicity.EthnicityUid != Guid.Empty && !string.IsNullOrEmpty(
                        relPersonEthnicity.Ethnicity.Name))
                    {
                        XElement eRelPersonEthnicity = new XElement(relPersonEthnicity.EntityMap.TableName);
                        eRelPersonEthnicity.SetAttributeValue("Uid", relPersonEthnicity.RelPersonEthnicityUid);
                        eRelPersonEthnicity.SetAttributeValue("ethnicityCode", relPersonEthnicity.Ethnicity.ANSICode);
                        eRelPersonEthnicity.SetAttributeValue("ethnicityName", relPersonEthnicity.Ethnicity.Name);
                        eRelPersonEthnicity.SetAttributeValue("DisplayOrder", relPersonEthnicity.DisplayOrder);
                        ePatient.Add(eRelPersonEthnicity);
                    }
                }
            }

            // The first patient address fills the plain attribute names; the second address below
            // uses the same components under "second"-prefixed names, so both fit on one element.
            if (patient.Person.Address1 != null && patient.Person.Address1.Address1 != null)
            {
                var addressLine = patient.Person.Address1.Address1.ToString();
                if (!string.IsNullOrWhiteSpace(patient.Person.Address1.Address2))
                {
                    addressLine += " " + patient.Person.Address1.Address2.ToString();
                }
                var addressComponents = AddressParser.Parse(addressLine);
                ePatient.SetAttributeValue("primaryAddressNumber", addressComponents.PrimaryAddressNumber);
                ePatient.SetAttributeValue("predirectional", addressComponents.Predirectional);
                ePatient.SetAttributeValue("streetName", addressComponents.StreetName);
                ePatient.SetAttributeValue("suffix", addressComponents.Suffix);
                ePatient.SetAttributeValue("postdirectional", addressComponents.Postdirectional);
                ePatient.SetAttributeValue("secondaryAddressIdentifier", addressComponents.SecondaryAddressIdentifier);
                ePatient.SetAttributeValue("secondaryAddress", addressComponents.SecondaryAddress);
            }
            if (patient.Person.Address2 != null && patient.Person.Address2.Address1 != null)
            {
                var secondAddressLine = patient.Person.Address2.Address1.ToString();
                if (!string.IsNullOrWhiteSpace(patient.Person.Address2.Address2))
                {
                    secondAddressLine += " " + patient.Person.Address2.Address2.ToString();
                }
                var secondAddressComponents = AddressParser.Parse(secondAddressLine);
                ePatient.SetAttributeValue("secondPrimaryAddressNumber", secondAddressComponents.PrimaryAddressNumber);
                ePatient.SetAttributeValue("secondPredirectional", secondAddressComponents.Predirectional);
                ePatient.SetAttributeValue("secondStreetName", secondAddressComponents.StreetName);
                ePatient.SetAttributeValue("secondSuffix", secondAddressComponents.Suffix);
                ePatient.SetAttributeValue("secondPostdirectional", secondAddressComponents.Postdirectional);
                ePatient.SetAttributeValue("secondSecondaryAddressIdentifier", secondAddressComponents.SecondaryAddressIdentifier);
                ePatient.SetAttributeValue("secondSecondaryAddress", secondAddressComponents.SecondaryAddress);
            }

            // The primary-care provider element goes into the header, not under Patient, and is
            // tagged type="primary".
            if (patient.ProviderUid != Guid.Empty)
            {
                XElement eViewProviderPrimaryCare = new XElement("ViewProvider");
                eHeader.Add(eViewProviderPrimaryCare);

                // Loaded by Uid from the ViewProvider table; GetPatient's spans aim to have this
                // view already loaded for the patient's provider.
                var vp = hintConfiguration.ObjectContext.GetObjectFromTable<ViewProvider>(
                    patient.ProviderUid, ObjectContext.LoadRules.Object);

                eViewProviderPrimaryCare.SetAttributeValue("type", "primary");
                eViewProviderPrimaryCare.SetAttributeValue("Uid", patient.ProviderUid);
                eViewProviderPrimaryCare.SetAttributeValue("Name", vp.FullName);
                if (vp.Address1 != null && vp.Address1.Address1 != null)
                {
                    var providerAddressLine = vp.Address1.Address1.ToString();
                    if (!string.IsNullOrWhiteSpace(vp.Address1.Address2))
                    {
                        providerAddressLine += " " + vp.Address1.Address2.ToString();
                    }
                    var providerAddressComponents = AddressParser.Parse(providerAddressLine);
                    eViewProviderPrimaryCare.SetAttributeValue("primaryAddressNumber", providerAddressComponents.PrimaryAddressNumber);
                    eViewProviderPrimaryCare.SetAttributeValue("predirectional", providerAddressComponents.Predirectional);
                    eViewProviderPrimaryCare.SetAttributeValue("streetName", providerAddressComponents.StreetName);
                    eViewProviderPrimaryCare.SetAttributeValue("suffix", providerAddressComponents.Suffix);
                    eViewProviderPrimaryCare.SetAttributeValue("postdirectional", providerAddressComponents.Postdirectional);
                    eViewProviderPrimaryCare.SetAttributeValue("secondaryAddressIdentifier", providerAddressComponents.SecondaryAddressIdentifier);
                    eViewProviderPrimaryCare.SetAttributeValue("secondaryAddress", providerAddressComponents.SecondaryAddress);
                }
                if (vp.Address2 != null && vp.Address2.Address1 != null)
                {
                    var secondProviderAddressLine = vp.Address2.Address1.ToString();
                    if (!string.IsNullOrWhiteSpace(vp.Address2.Address2))
                    {
                        secondProviderAddressLine += " " + vp.Address2.Address2.ToString();
                    }
                    var providerAddressComponents = AddressParser.Parse(secondProviderAddressLine);
                    eViewProviderPrimaryCare.SetAttributeValue("secondPrimaryAddressNumber", providerAddressComponents.PrimaryAddressNumber);
                    eViewProviderPrimaryCare.SetAttributeValue("secondPredirectional", providerAddressComponents.Predirectional);
                    eViewProviderPrimaryCare.SetAttributeValue("secondStreetName", providerAddressComponents.StreetName);
                    eViewProviderPrimaryCare.SetAttributeValue("secondSuffix", providerAddressComponents.Suffix);
                    eViewProviderPrimaryCare.SetAttributeValue("secondPostdirectional", providerAddressComponents.Postdirectional);
                    eViewProviderPrimaryCare.SetAttributeValue("secondSecondaryAddressIdentifier", providerAddressComponents.SecondaryAddressIdentifier);
                    eViewProviderPrimaryCare.SetAttributeValue("secondSecondaryAddress", providerAddressComponents.SecondaryAddress);
                }
            }
            // The supervising provider is written as a second ViewProvider with type="supervising"
            // and only Uid and Name, without address attributes.
            if (patient.SupervisingProviderUid != Guid.Empty)
            {
                XElement eViewProviderSupervising = new XElement("ViewProvider");
                eHeader.Add(eViewProviderSupervising);
                var vp = hintConfiguration.ObjectContext.GetObjectFromTable<ViewProvider>(
                    patient.SupervisingProviderUid, ObjectContext.LoadRules.Object);
                eViewProviderSupervising.SetAttributeValue("type", "supervising");
                eViewProviderSupervising.SetAttributeValue("Uid", patient.SupervisingProviderUid);
                eViewProviderSupervising.SetAttributeValue("Name", vp.FullName);
            }
            // Picks at most one chronic-care-management record for the header; zero qualifying
            // records write nothing.
            if (patient.PatientCareManagementPatient != null)
            {
                // Keeps the patient's records of the chronic-care type whose EffectiveDate is on
                // or before the current UTC time, so records that start in the future are
                // excluded.
                var pcmCollection = patient.PatientCareManagementPatient.Find(
                "CareTypeUid = {0} AND EffectiveDate <= {1}",
                    SystemGuid.ChronicCareManagementType, DateTime.UtcNow);
                // Holds the records that pass VerifyPCM; it is narrowed to a single entry before
                // output.
                var ngcPcmList = ObjectContext.EntityMapFactory.CreateEntityList<PatientCareManagement>();
                if (pcmCollection.Count != 0)
                {
                    foreach (var pcm in pcmCollection)
                    {
                        if (VerifyPCM(pcm))
                        {
                            ngcPcmList.Add(pcm);
                        }
                    }

                    // When several records pass, the one with the latest EffectiveDate is kept:
                    // the pick changes only when it is neither later than nor equal to the
                    // candidate, so on a tie the earlier list entry stays. With effective days 5,
                    // 9, 9 the first day-9 record is kept.
                    if (ngcPcmList.Count > 1)
                    {
                        var pcmToUse = ngcPcmList[0];
                        foreach (var pcm in ngcPcmList)
                        {
                            if (!(pcmToUse.EffectiveDate > pcm.EffectiveDate || pcmToUse.EffectiveDate == pcm.EffectiveDate))
                            {
                                pcmToUse = pcm;
                            }
                        }
                        ngcPcmList.Clear();
                        ngcPcmList.Add(pcmToUse);
                    }

                    // Reached with zero or one entry; zero leaves the header without a
                    // PatientCareManagement element.
                    if (ngcPcmList != null && ngcPcmList.Count == 1)
                    {
                        XElement ePatientCareManagement = new XElement("PatientCareManagement");
                        eHeader.Add(ePatientCareManagement);
                        ePatientCareManagement.SetAttributeValue("Uid", ngcPcmList[0].PatientCareManagementUid);
                        // EffectiveDate and ExpirationDate are written as stored, and a null
                        // ExpirationDate removes that attribute.
                        ePatientCareManagement.SetAttributeValue("EffectiveDate", ngcPcmList[0].EffectiveDate);
                        ePatientCareManagement.SetAttributeValue("ExpirationDate", ngcPcmList[0].ExpirationDate);

                        // A person provider takes priority; the medical-services provider is used
                        // only when ProviderUid is empty.
                        if (ngcPcmList[0].ProviderUid != Guid.Empty)
                        {
                            var vp = hintConfiguration.ObjectContext.GetObjectFromTable<ViewProvider>(
                            ngcPcmList[0].ProviderUid, ObjectContext.LoadRules.Object);
                            // ProviderUid here is the view's PersonUid, not the record's
                            // ProviderUid, and the name is split into prefix, first, last and
                            // suffix instead of the FullName used elsewhere.
                            ePatientCareManagement.SetAttributeValue("ProviderUid", vp.PersonUid);
                            ePatientCareManagement.SetAttributeValue("Prefix", vp.Prefix);
                            ePatientCareManagement.SetAttributeValue("FirstName", vp.FirstName);
                            ePatientCareManagement.SetAttributeValue("LastName", vp.LastName);
                            ePatientCareManagement.SetAttributeValue("Suffix", vp.Suffix);

                            ePatientCareManagement.SetAttributeValue("SpecialtyTypeCode", vp.SpecialtyANSICode);
                            ePatientCareManagement.SetAttributeValue("SpecialtyTypeName", vp.Specialty);

                            if (vp.Address1 != null && vp.Address1.Address1 != null)
                            {
                                var pcmProviderLine = vp.Address1.Address1.ToString();
                                if (!string.IsNullOrWhiteSpace(vp.Address1.Address2))
                                {
                                    pcmProviderLine += " " + vp.Address1.Address2.ToString();
                                }
                                var pcmProviderAddressComponents = AddressParser.Parse(pcmProviderLine);
                                ePatientCareManagement.SetAttributeValue("primaryAddressNumber", pcmProviderAddressComponents.PrimaryAddressNumber);
                                ePatientCareManagement.SetAttributeValue("predirectional", pcmProviderAddressComponents.Predirectional);
                                ePatientCareManagement.SetAttributeValue("streetName", pcmProviderAddressComponents.StreetName);
                                ePatientCareManagement.SetAttributeValue("suffix", pcmProviderAddressComponents.Suffix);
                                ePatientCareManagement.SetAttributeValue("postdirectional", pcmProviderAddressComponents.Postdirectional);
                                ePatientCareManagement.SetAttributeValue("secondaryAddressIdentifier", pcmProviderAddressComponents.SecondaryAddressIdentifier);
                                ePatientCareManagement.SetAttributeValue("secondaryAddress", pcmProviderAddressComponents.SecondaryAddress);
                            }
                        }
                        else if (ngcPcmList[0].MedicalServicesProviderUid != Guid.Empty)
                        {
                            // An organisation provider fills ProviderUid with its CorporationUid
                            // and puts the organisation name in FirstName; no address or specialty
                            // is written.
                            var medSer = hintConfiguration.ObjectContext.GetObjectFromTable<ViewMedicalServicesProvider>(
                            ngcPcmList[0].MedicalServicesProviderUid, ObjectContext.LoadRules.Object);
                            ePatientCareManagement.SetAttributeValue("ProviderUid", medSer.CorporationUid);
                            ePatientCareManagement.SetAttributeValue("FirstName", medSer.Name);
                        }
                        else
                        {
                            // A verified record with neither kind of provider stops the whole
                            // header build; the message carries the record's EffectiveDate.
                            throw new Exception("Patient Care Manangement missing Provider for Effective Date: " + ngcPcmList[0].EffectiveDate);
                        }
                    }
                }
            }

            // Each stored contact becomes a RelatedPerson child of Patient, ordered by
            // LastModifiedDate ascending while keeping its own DisplayOrder value.
            if (patient.Person.PersonContactPerson != null)
            {
                foreach (var personContact in patient.Person.PersonContactPerson.GetSortedList(
                    "LastModifiedDate", SortDirection.Ascending))
                {
                    XElement eRelatedPerson = new XElement("RelatedPerson");
                    eRelatedPerson.SetAttributeValue("Uid", personContact.PersonContactUid);
                    // The relationship code comes from ContactRelationship.ExternalID, and the
                    // relationship name from its Name.
                    eRelatedPerson.SetAttributeValue("relationshipCode", personContact.ContactRelationship.ExternalID);
                    eRelatedPerson.SetAttributeValue("relationshipName", personContact.ContactRelationship.Name);
                    eRelatedPerson.SetAttributeValue("DisplayOrder", personContact.DisplayOrder);
                    eRelatedPerson.SetAttributeValue("isEmergencyContact", personContact.EmergencyContact);
                    eRelatedPerson.SetAttributeValue("contactPersonPrefix", personContact.ContactPerson.Prefix);
                    eRelatedPerson.SetAttributeValue("contactPersonFirstName", personContact.ContactPerson.FirstName);
                    eRelatedPerson.SetAttributeValue("contactPersonMiddleName", personContact.ContactPerson.MiddleName);
                    eRelatedPerson.SetAttributeValue("contactPersonLastName", personContact.ContactPerson.LastName);
                    eRelatedPerson.SetAttributeValue("contactPersonSuffix", personContact.ContactPerson.Suffix);

                    if (personContact.ContactPerson.Address1 != null && personContact.ContactPerson.Address1.Address1 != null)
                    {
                        var personContactAddressLine = personContact.ContactPerson.Address1.Address1.ToString();
                        if (!string.IsNullOrWhiteSpace(personContact.ContactPerson.Address1.Address2))
                        {
                            personContactAddressLine += " " + personContact.ContactPerson.Address1.Address2.ToString();
                        }
                        var personContactAddressComponents = AddressParser.Parse(personContactAddressLine);
                        eRelatedPerson.SetAttributeValue("primaryAddressNumber", personContactAddressComponents.PrimaryAddressNumber);
                        eRelatedPerson.SetAttributeValue("predirectional", personContactAddressComponents.Predirectional);
                        eRelatedPerson.SetAttributeValue("streetName", personContactAddressComponents.StreetName);
                        eRelatedPerson.SetAttributeValue("suffix", personContactAddressComponents.Suffix);
                        eRelatedPerson.SetAttributeValue("postdirectional", personContactAddressComponents.Postdirectional);
                        eRelatedPerson.SetAttributeValue("secondaryAddressIdentifier", personContactAddressComponents.SecondaryAddressIdentifier);
                        eRelatedPerson.SetAttributeValue("secondaryAddress", personContactAddressComponents.SecondaryAddress);
                        // Besides the parsed components, contacts also get the raw address lines,
                        // city, state and zip, which the patient and provider elements do not
                        // carry.
                        eRelatedPerson.SetAttributeValue("addressLine1", personContact.ContactPerson.Address1.Address1);
                        eRelatedPerson.SetAttributeValue("addressLine2", personContact.ContactPerson.Address1.Address2);
                        eRelatedPerson.SetAttributeValue("city", personContact.ContactPerson.Address1.City);
                        eRelatedPerson.SetAttributeValue("state", personContact.ContactPerson.Address1.State);
                        eRelatedPerson.SetAttributeValue("zip", personContact.ContactPerson.Address1.Zip);
                    }
                    // Phone and email are read whether or not an address exists; a contact
                    // person without a Phone1 object gets no phone attributes.
                    eRelatedPerson.SetAttributeValue("contactPersonPhoneNumber", personContact.ContactPerson.Phone1?.PhoneNumber);
                    eRelatedPerson.SetAttributeValue("contactPersonPhoneType", personContact.ContactPerson.Phone1?.PhoneType);
                    eRelatedPerson.SetAttributeValue("contactPersonEmail", personContact.ContactPerson.Email1);
                    ePatient.Add(eRelatedPerson);
                }
            }

            // Numbers only the guarantors actually written, starting at 1, and is separate from
            // the DisplayOrder values of the stored contacts above.
            int displayOrder = 0;
            // Accounts with IsMain set sort first, so the main account's guarantor, if written,
            // gets DisplayOrder 1.
            var GuarantorList = patient.Person.AccountPerson.GetSortedList("IsMain", SortDirection.Descending);
            foreach (Account account in GuarantorList)
            {
                // Accounts where the patient is their own responsible party are skipped. With
                // accounts main (self), X and Y, X gets DisplayOrder 1 and Y gets 2.
                if (patient.Person.PersonUid != account.AccountResponsibleParty.PersonUid)
                {
                    displayOrder += 1;
                    XElement eRelated = new XElement("RelatedPerson");
                    // The Uid is the responsible-party record's Uid, not a person Uid, so one
                    // person responsible for two accounts yields two RelatedPerson elements.
                    eRelated.SetAttributeValue("Uid", account.AccountResponsibleParty.AccountResponsiblePartyUid);
                    // Guarantors are written with a fixed relationship code and name instead of a
                    // looked-up relationship.
                    eRelated.SetAttributeValue("relationshipCode", "GUAR");  //Guar 2.16.840.1.113883.5.111
                    eRelated.SetAttributeValue("relationshipName", "Guarantor");
                    eRelated.SetAttributeValue("DisplayOrder", displayOrder.ToString());
                    // Guarantors are always marked as not being emergency contacts.
                    eRelated.SetAttributeValue("isEmergencyContact", false);

                    if (account.AccountResponsibleParty.Person != null)
                    {
                        // Prefix and suffix fall back to "" so these attributes are present but
                        // empty rather than removed when the person has none; the other name parts
                        // are removed when null.
                        eRelated.SetAttributeValue("contactPersonPrefix", account.AccountResponsibleParty.Person.Prefix != null ? account.AccountResponsibleParty.Person.Prefix : "");
                        eRelated.SetAttributeValue("contactPersonFirstName", account.AccountResponsibleParty.Person.FirstName);
                        eRelated.SetAttributeValue("contactPersonMiddleName", account.AccountResponsibleParty.Person.MiddleName);
                        eRelated.SetAttributeValue("contactPersonLastName", account.AccountResponsibleParty.Person.LastName);
                        eRelated.SetAttributeValue("contactPersonSuffix", account.AccountResponsibleParty.Person.Suffix != null ? account.AccountResponsibleParty.Person.Suffix : "");

                        if (account.AccountResponsibleParty.Person.Address1 != null && account.AccountResponsibleParty.Person.Address1.Address1 != null)
                        {
                            var AccountAddressLine = account.AccountResponsibleParty.Person.Address1.Address1.ToString();
                            if (!string.IsNullOrWhiteSpace(account.AccountResponsibleParty.Person.Address1.Address2))
                            {
                                AccountAddressLine += " " + account.AccountResponsibleParty.Person.Address1.Address2.ToString();
                            }
                            var AccountAddressComponents = AddressParser.Parse(AccountAddressLine);
                            eRelated.SetAttributeValue("primaryAddressNumber", AccountAddressComponents.PrimaryAddressNumber);
                            eRelated.SetAttributeValue("predirectional", AccountAddressComponents.Predirectional);
                            eRelated.SetAttributeValue("streetName", AccountAddressComponents.StreetName);
                            eRelated.SetAttributeValue("suffix", AccountAddressComponents.Suffix);
                            eRelated.SetAttributeValue("postdirectional", AccountAddressComponents.Postdirectional);
                            eRelated.SetAttributeValue("secondaryAddressIdentifier", AccountAddressComponents.SecondaryAddressIdentifier);
                            eRelated.SetAttributeValue("secondaryAddress", AccountAddressComponents.SecondaryAddress);
                            eRelated.SetAttributeValue("addressLine1", account.AccountResponsibleParty.Person.Address1.Address1);
                            eRelated.SetAttributeValue("addressLine2", account.AccountResponsibleParty.Person.Address1.Address2);
                            eRelated.SetAttributeValue("city", account.AccountResponsibleParty.Person.Address1.City);
                            eRelated.SetAttributeValue("state", account.AccountResponsibleParty.Person.Address1.State);
                            eRelated.SetAttributeValue("zip", account.AccountResponsibleParty.Person.Address1.Zip);
                        }

                        eRelated.SetAttributeValue("contactPersonPhoneNumber", account.AccountResponsibleParty.Person.Phone1?.PhoneNumber);
                        eRelated.SetAttributeValue("contactPersonPhoneType", account.AccountResponsibleParty.Person.Phone1?.PhoneType);
                        eRelated.SetAttributeValue("contactPersonEmail", account.AccountResponsibleParty.Person.Email1);
                    }
                    else if (account.AccountResponsibleParty.Corporation != null)
                    {
                        // A corporate guarantor puts the corporation name in
                        // contactPersonFirstName and gets no prefix, middle, last name or suffix
                        // attributes.
                        eRelated.SetAttributeValue("contactPersonFirstName", account.AccountResponsibleParty.Corporation.Name);

                        // The corporation's single Address is handled like a person's Address1,
                        // with both parsed components and raw lines, city, state and zip.
                        if (account.AccountResponsibleParty.Corporation.Address != null && account.AccountResponsibleParty.Corporation.Address.Address1 != null)
                        {
                            var AccountAddressLine = account.AccountResponsibleParty.Corporation.Address.Address1.ToString();
                            if (!string.IsNullOrWhiteSpace(account.AccountResponsibleParty.Corporation.Address.Address2))
                            {
                                AccountAddressLine += " " + account.AccountResponsibleParty.Corporation.Address.Address2.ToString();
                            }
                            var AccountAddressComponents = AddressParser.Parse(AccountAddressLine);
                            eRelated.SetAttributeValue("primaryAddressNumber", AccountAddressComponents.PrimaryAddressNumber);
                            eRelated.SetAttributeValue("predirectional", AccountAddressComponents.Predirectional);
                            eRelated.SetAttributeValue("streetName", AccountAddressComponents.StreetName);
                            eRelated.SetAttributeValue("suffix", AccountAddressComponents.Suffix);
                            eRelated.SetAttributeValue("postdirectional", AccountAddressComponents.Postdirectional);
                            eRelated.SetAttributeValue("secondaryAddressIdentifier", AccountAddressComponents.SecondaryAddressIdentifier);
                            eRelated.SetAttributeValue("secondaryAddress", AccountAddressComponents.SecondaryAddress);
                            eRelated.SetAttributeValue("addressLine1", account.AccountResponsibleParty.Corporation.Address.Address1);
                            eRelated.SetAttributeValue("addressLine2", account.AccountResponsibleParty.Corporation.Address.Address2);
                            eRelated.SetAttributeValue("city", account.AccountResponsibleParty.Corporation.Address.City);
                            eRelated.SetAttributeValue("state", account.AccountResponsibleParty.Corporation.Address.State);
                            eRelated.SetAttributeValue("zip", account.AccountResponsibleParty.Corporation.Address.Zip);
                        }

                        // As for contacts, phone attributes are omitted when the corporation has
                        // no Phone1 object.
                        eRelated.SetAttributeValue("contactPersonPhoneNumber", account.AccountResponsibleParty.Corporation.Phone1?.PhoneNumber);
                        eRelated.SetAttributeValue("contactPersonPhoneType", account.AccountResponsibleParty.Corporation.Phone1?.PhoneType);
                        eRelated.SetAttributeValue("contactPersonEmail", account.AccountResponsibleParty.Corporation.Email1);
                    }
                    // An account whose responsible party has neither a Person nor a Corporation
                    // still yields a RelatedPerson with only the fixed guarantor attributes.
                    ePatient.Add(eRelated);
                }
            }
        }

        /// <summary>
        /// Returns true only for a record whose status is named "Accepted" and that has not
        /// expired.
        /// </summary>
        private bool VerifyPCM(PatientCareManagement pcm)
        {
            // A missing status rejects the record; the name comparison is exact and
            // case-sensitive.
            if (pcm.Status != null && pcm.Status.Name == "Accepted")
            {
                // A null ExpirationDate means open-ended and passes. Expiration is compared with
                // local DateTime.Now, whereas the effective-date filter in GeneratePatient uses
                // UTC.
                if (pcm.ExpirationDate >= DateTime.Now || pcm.ExpirationDate == null)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Fills one Author element with a ViewProvider for each distinct provider, rendering
        /// provider and supervising provider across the configuration's visits, skipping restricted
        /// and private visits.
        /// </summary>
        private void GenerateAuthor(IHintConfiguration hintConfiguration)
        {
            // The visit list is obtained before EndDate is changed below.
            var visits = hintConfiguration.GetVisits();
            if (hintConfiguration.VisitUid != Guid.Empty)
            {
                var visit = hintConfiguration.ObjectContext.GetObjectFromTable<Visit>(
                                                    hintConfiguration.VisitUid, ObjectContext.LoadRules.Object);
                // For a single-visit hint, EndDate on the shared configuration is set to that
                // visit's date, so whatever reads EndDate after this call sees the visit date.
                hintConfiguration.EndDate = visit.VisitDate;
            }

            XElement eAuthor = new XElement("Author");
            eHeader.Add(eAuthor);

            foreach (var visit in visits)
            {
                // Visits the restricted-patient data marks as restricted or private add no
                // authors; without restricted-patient data, every visit is used.
                if (hintConfiguration.RestrictedPatient != null &&
                    (hintConfiguration.RestrictedPatient.IsRestrictedVisitUid(visit.VisitUid) ||
                    hintConfiguration.RestrictedPatient.IsPrivateVisitUid(visit.VisitUid)))
                {
                    continue;
                }

                if (visit.ProviderUid != Guid.Empty)
                {
                    // The check ignores the type attribute, so a provider already listed for any
                    // role, including as supervising, is not added again. If B supervised visit 1
                    // and is the provider of visit 2, B appears only once, typed as supervising.
                    if (!UidExists(eAuthor, "ViewProvider", visit.ProviderUid))
                    {
                        XElement eViewProvider = new XElement("ViewProvider");
                        eAuthor.Add(eViewProvider);

                        var vp = hintConfiguration.ObjectContext.GetObjectFromTable<ViewProvider>(
                        visit.ProviderUid, ObjectContext.LoadRules.Object);

                        eViewProvider.SetAttributeValue("Uid", visit.ProviderUid);
                        eViewProvider.SetAttributeValue("Name", vp.FullName);
                        // Repeatable is set to true on every author ViewProvider, including the
                        // care-team authors.
                        eViewProvider.SetAttributeValue("Repeatable", true);

                        if (vp.Address1 != null && vp.Address1.Address1 != null)
                        {
                            var viewProviderAddressLine = vp.Address1.Address1.ToString();
                            if (!string.IsNullOrWhiteSpace(vp.Address1.Address2))
                            {
                                viewProviderAddressLine += " " + vp.Address1.Address2.ToString();
                            }
                            var viewProviderAddressComponents = AddressParser.Parse(viewProviderAddressLine);
                            eViewProvider.SetAttributeValue("primaryAddressNumber", viewProviderAddressComponents.PrimaryAddressNumber);
                            eViewProvider.SetAttributeValue("predirectional", viewProviderAddressComponents.Predirectional);
                            eViewProvider.SetAttributeValue("streetName", viewProviderAddressComponents.StreetName);
                            eViewProvider.SetAttributeValue("suffix", viewProviderAddressComponents.Suffix);
                            eViewProvider.SetAttributeValue("postdirectional", viewProviderAddressComponents.Postdirectional);
                            eViewProvider.SetAttributeValue("secondaryAddressIdentifier", viewProviderAddressComponents.SecondaryAddressIdentifier);
                            eViewProvider.SetAttributeValue("secondaryAddress", viewProviderAddressComponents.SecondaryAddress);
                        }

                        if (vp.Address2 != null && vp.Address2.Address1 != null)
                        {
                            var viewSecondProviderAddressLine = vp.Address2.Address1.ToString();
                            if (!string.IsNullOrWhiteSpace(vp.Address2.Address2))
                            {
                                viewSecondProviderAddressLine += " " + vp.Address2.Address2.ToString();
                            }
                            var viewSecondProviderAddressComponents = AddressParser.Parse(viewSecondProviderAddressLine);
                            eViewProvider.SetAttributeValue("secondPrimaryAddressNumber", viewSecondProviderAddressComponents.PrimaryAddressNumber);
                            eViewProvider.SetAttributeValue("secondPredirectional", viewSecondProviderAddressComponents.Predirectional);
                            eViewProvider.SetAttributeValue("secondStreetName", viewSecondProviderAddressComponents.StreetName);
                            eViewProvider.SetAttributeValue("secondSuffix", viewSecondProviderAddressComponents.Suffix);
                            eViewProvider.SetAttributeValue("secondPostdirectional", viewSecondProviderAddressComponents.Postdirectional);
                            eViewProvider.SetAttributeValue("secondSecondaryAddressIdentifier", viewSecondProviderAddressComponents.SecondaryAddressIdentifier);
                            eViewProvider.SetAttributeValue("secondSecondaryAddress", viewSecondProviderAddressComponents.SecondaryAddress);
                        }
                    }
                }

                // A rendering provider who matches the visit's provider, or any earlier author, is
                // skipped by the same untyped check.
                if (visit.RenderingProviderUid != Guid.Empty)
                {
                    if (!UidExists(eAuthor, "ViewProvider", visit.RenderingProviderUid))
                    {
                        XElement eViewProvider = new XElement("ViewProvider");
                        eAuthor.Add(eViewProvider);

                        var vp = hintConfiguration.ObjectContext.GetObjectFromTable<ViewProvider>(
                        visit.RenderingProviderUid, ObjectContext.LoadRules.Object);

                        eViewProvider.SetAttributeValue("Uid", visit.RenderingProviderUid);
                        eViewProvider.SetAttributeValue("Name", vp.FullName);
                        eViewProvider.SetAttributeValue("Repeatable", true);

                        if (vp.Address1 != null && vp.Address1.Address1 != null)
                        {
                            var viewRenderingAddressLine = vp.Address1.Address1.ToString();
                            if (!string.IsNullOrWhiteSpace(vp.Address1.Address2))
                            {
                                viewRenderingAddressLine += " " + vp.Address1.Address2.ToString();
                            }
                            var viewRenderingAddressComponents = AddressParser.Parse(viewRenderingAddressLine);
                            eViewProvider.SetAttributeValue("primaryAddressNumber", viewRenderingAddressComponents.PrimaryAddressNumber);
                            eViewProvider.SetAttributeValue("predirectional", viewRenderingAddressComponents.Predirectional);
                            eViewProvider.SetAttributeValue("streetName", viewRenderingAddressComponents.StreetName);
                            eViewProvider.SetAttributeValue("suffix", viewRenderingAddressComponents.Suffix);
                            eViewProvider.SetAttributeValue("postdirectional", viewRenderingAddressComponents.Postdirectional);
                            eViewProvider.SetAttributeValue("secondaryAddressIdentifier", viewRenderingAddressComponents.SecondaryAddressIdentifier);
                            eViewProvider.SetAttributeValue("secondaryAddress", viewRenderingAddressComponents.SecondaryAddress);
                        }

                        if (vp.Address2 != null && vp.Address2.Address1 != null)
                        {
                            var viewSecondRenderingAddressLine = vp.Address2.Address1.ToString();
                            if (!string.IsNullOrWhiteSpace(vp.Address2.Address2))
                            {
                                viewSecondRenderingAddressLine += " " + vp.Address2.Address2.ToString();
                            }
                            var viewSecondRenderingAddressComponents = AddressParser.Parse(viewSecondRenderingAddressLine);
                            eViewProvider.SetAttributeValue("secondPrimaryAddressNumber", viewSecondRenderingAddressComponents.PrimaryAddressNumber);
                            eViewProvider.SetAttributeValue("secondPredirectional", viewSecondRenderingAddressComponents.Predirectional);
                            eViewProvider.SetAttributeValue("secondStreetName", viewSecondRenderingAddressComponents.StreetName);
                            eViewProvider.SetAttributeValue("secondSuffix", viewSecondRenderingAddressComponents.Suffix);
                            eViewProvider.SetAttributeValue("secondPostdirectional", viewSecondRenderingAddressComponents.Postdirectional);
                            eViewProvider.SetAttributeValue("secondSecondaryAddressIdentifier", viewSecondRenderingAddressComponents.SecondaryAddressIdentifier);
                            eViewProvider.SetAttributeValue("secondSecondaryAddress", viewSecondRenderingAddressComponents.SecondaryAddress);
                        }
                    }
                }
                if (visit.SupervisingProviderUid != Guid.Empty)
                {
                    // This check requires type="supervising", so a person already listed as
                    // provider or rendering provider is added again as a supervising entry. Visit
                    // provider A and supervising A give two elements, the second typed as
                    // supervising.
                    if (!UidExists(eAuthor, "ViewProvider", visit.SupervisingProviderUid, "type", "supervising"))
                    {
                        XElement eViewProvider = new XElement("ViewProvider");
                        eAuthor.Add(eViewProvider);

                        var vp = hintConfiguration.ObjectContext.GetObjectFromTable<ViewProvider>(
                        visit.SupervisingProviderUid, ObjectContext.LoadRules.Object);

                        eViewProvider.SetAttributeValue("Uid", visit.SupervisingProviderUid);
                        eViewProvider.SetAttributeValue("Name", vp.FullName);
                        eViewProvider.SetAttributeValue("type", "supervising");
                        eViewProvider.SetAttributeValue("Repeatable", true);

                        if (vp.Address1 != null && vp.Address1.Address1 != null)
                        {
                            var viewSupervisingAddressLine = vp.Address1.Address1.ToString();
                            if (!string.IsNullOrWhiteSpace(vp.Address1.Address2))
                            {
                                viewSupervisingAddressLine += " " + vp.Address1.Address2.ToString();
                            }
                            var viewSupervisingAddressComponents = AddressParser.Parse(viewSupervisingAddressLine);
                            eViewProvider.SetAttributeValue("primaryAddressNumber", viewSupervisingAddressComponents.PrimaryAddressNumber);
                            eViewProvider.SetAttributeValue("predirectional", viewSupervisingAddressComponents.Predirectional);
                            eViewProvider.SetAttributeValue("streetName", viewSupervisingAddressComponents.StreetName);
                            eViewProvider.SetAttributeValue("suffix", viewSupervisingAddressComponents.Suffix);
                            eViewProvider.SetAttributeValue("postdirectional", viewSupervisingAddressComponents.Postdirectional);
                            eViewProvider.SetAttributeValue("secondaryAddressIdentifier", viewSupervisingAddressComponents.SecondaryAddressIdentifier);
                            eViewProvider.SetAttributeValue("secondaryAddress", viewSupervisingAddressComponents.SecondaryAddress);
                        }

                        if (vp.Address2 != null && vp.Address2.Address1 != null)
                        {
                            var viewSecondSupervisingAddressLine = vp.Address2.Address1.ToString();
                            if (!string.IsNullOrWhiteSpace(vp.Address2.Address2))
                            {
                                viewSecondSupervisingAddressLine += " " + vp.Address2.Address2.ToString();
                            }
                            var viewSecondSupervisingAddressComponents = AddressParser.Parse(viewSecondSupervisingAddressLine);
                            eViewProvider.SetAttributeValue("secondPrimaryAddressNumber", viewSecondSupervisingAddressComponents.PrimaryAddressNumber);
                            eViewProvider.SetAttributeValue("secondPredirectional", viewSecondSupervisingAddressComponents.Predirectional);
                            eViewProvider.SetAttributeValue("secondStreetName", viewSecondSupervisingAddressComponents.StreetName);
                            eViewProvider.SetAttributeValue("secondSuffix", viewSecondSupervisingAddressComponents.Suffix);
                            eViewProvider.SetAttributeValue("secondPostdirectional", viewSecondSupervisingAddressComponents.Postdirectional);
                            eViewProvider.SetAttributeValue("secondSecondaryAddressIdentifier", viewSecondSupervisingAddressComponents.SecondaryAddressIdentifier);
                            eViewProvider.SetAttributeValue("secondSecondaryAddress", viewSecondSupervisingAddressComponents.SecondaryAddress);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Lists the care plan's team members as authors; GetCarePlan's result is assumed to be
        /// non-null because CareTeamMembers is read without a check.
        /// </summary>
        private void GenerateCareTeamAuthor(IHintConfiguration hintConfiguration)
        {
            XElement eAuthor = new XElement("Author");
            eHeader.Add(eAuthor);

            ICarePlanService carePlanService = new CarePlanService();

            // The last argument is passed as null; the call uses the configuration's context,
            // patient and care plan Uid.
            CarePlanDto carePlan = carePlanService.GetCarePlan(
                hintConfiguration.ObjectContext,
                hintConfiguration.PatientUid,
                hintConfiguration.CarePlanUid,
                null);

            // No duplicate check is made here, unlike GenerateAuthor, so a person listed twice on
            // the team yields two ViewProvider elements.
            foreach (CareTeamMemberDto member in carePlan.CareTeamMembers)
            {
                var vp = hintConfiguration.ObjectContext.GetObjectFromTable<ViewProvider>(
                    member.PersonUid, ObjectContext.LoadRules.Object);
                // Members for whom the ViewProvider lookup returns null produce no element, so the
                // author list can be shorter than the team.
                if (vp != null)
                {
                    XElement eViewProvider = new XElement("ViewProvider");
                    eAuthor.Add(eViewProvider);

                    // The Uid comes from the view's PersonUid, and these elements carry no address
                    // attributes.
                    eViewProvider.SetAttributeValue("Uid", vp.PersonUid);
                    eViewProvider.SetAttributeValue("Name", vp.FullName);
                    eViewProvider.SetAttributeValue("Repeatable", true);
                }
            }
        }

        /// <summary>
        /// Adds the LegalAuthenticator element and, for a completed visit, the visit provider as
        /// its ViewProvider with the completion time.
        /// </summary>
        void GenerateLegalAuth(IHintConfiguration hintConfiguration)
        {
            XElement eLegalAuth = new XElement("LegalAuthenticator");
            eHeader.Add(eLegalAuth);

            // Without a visit the element stays empty; visits of a multi-visit hint are not
            // considered here.
            if (hintConfiguration.VisitUid != Guid.Empty)
            {
                var visit = hintConfiguration.ObjectContext.GetObjectFromTable<Visit>(
               hintConfiguration.VisitUid, ObjectContext.LoadRules.Object);

                var date = visit.CompletedDate;

                // An uncompleted visit also leaves the element empty, so the authenticator exists
                // only once the visit has a CompletedDate.
                if (date != null)
                {
                    XElement eViewProvider = new XElement("ViewProvider");
                    eLegalAuth.Add(eViewProvider);

                    // The authenticator is always the visit's ProviderUid, never the rendering or
                    // supervising provider.
                    var vp = hintConfiguration.ObjectContext.GetObjectFromTable<ViewProvider>(
                        visit.ProviderUid, ObjectContext.LoadRules.Object);

                    eViewProvider.SetAttributeValue("Uid", visit.ProviderUid);
                    eViewProvider.SetAttributeValue("Name", vp.FullName);
                    // The completion date is written as the datetime attribute using XElement's
                    // standard value formatting.
                    eViewProvider.SetAttributeValue("datetime", visit.CompletedDate);

                    if (vp.Address1 != null && vp.Address1.Address1 != null)
                    {
                        var viewFinalAddressLine = vp.Address1.Address1.ToString();
                        if (!string.IsNullOrWhiteSpace(vp.Address1.Address2))
                        {
                            viewFinalAddressLine += " " + vp.Address1.Address2.ToString();
                        }
                        var viewFinalAddressComponents = AddressParser.Parse(viewFinalAddressLine);
                        eViewProvider.SetAttributeValue("primaryAddressNumber", viewFinalAddressComponents.PrimaryAddressNumber);
                        eViewProvider.SetAttributeValue("predirectional", viewFinalAddressComponents.Predirectional);
                        eViewProvider.SetAttributeValue("streetName", viewFinalAddressComponents.StreetName);
                        eViewProvider.SetAttributeValue("suffix", viewFinalAddressComponents.Suffix);
                        eViewProvider.SetAttributeValue("postdirectional", viewFinalAddressComponents.Postdirectional);
                        eViewProvider.SetAttributeValue("secondaryAddressIdentifier", viewFinalAddressComponents.SecondaryAddressIdentifier);
                        eViewProvider.SetAttributeValue("secondaryAddress", viewFinalAddressComponents.SecondaryAddress);
                    }

                    if (vp.Address2 != null && vp.Address2.Address1 != null)
                    {
                        var viewFinalSecondAddressLine = vp.Address2.Address1.ToString();
                        if (!string.IsNullOrWhiteSpace(vp.Address2.Address2))
                        {
                            viewFinalSecondAddressLine += " " + vp.Address2.Address2.ToString();
                        }
                        var viewFinalSecondAddressComponents = AddressParser.Parse(viewFinalSecondAddressLine);
                        eViewProvider.SetAttributeValue("secondPrimaryAddressNumber", viewFinalSecondAddressComponents.PrimaryAddressNumber);
                        eViewProvider.SetAttributeValue("secondPredirectional", viewFinalSecondAddressComponents.Predirectional);
                        eViewProvider.SetAttributeValue("secondStreetName", viewFinalSecondAddressComponents.StreetName);
                        eViewProvider.SetAttributeValue("secondSuffix", viewFinalSecondAddressComponents.Suffix);
                        eViewProvider.SetAttributeValue("secondPostdirectional", viewFinalSecondAddressComponents.Postdirectional);
                        eViewProvider.SetAttributeValue("secondSecondaryAddressIdentifier", viewFinalSecondAddressComponents.SecondaryAddressIdentifier);
                        eViewProvider.SetAttributeValue("secondSecondaryAddress", viewFinalSecondAddressComponents.SecondaryAddress);
                    }
                }
            }
        }

        /// <summary>
        /// Delegates to CcdHintAddressHistory and appends whatever element it returns, after the
        /// patient-related header children.
        /// </summary>
        void GenerateAddressHistory(IHintConfiguration hintConfiguration)
        {
            eHeader.Add(new CcdHintAddressHistory().Generate(hintConfiguration));
        }

        /// <summary>
        /// Loads the patient whose PersonUid matches the given Uid, so the configuration's
        /// PatientUid is used as a person key; throws when nothing is found.
        /// </summary>
        Patient GetPatient(ObjectContext objectContext, Guid patientUid)
        {
            FetchSpecification<Patient> fs = new FetchSpecification<Patient>(objectContext);
            fs.Qualifier = Qualifier.Format("PersonUid={0}", patientUid);
            // The spans ask the fetch to load the provider and supervising provider views along
            // with the patient, which GeneratePatient reads right after.
            fs.Spans = new string[] { "ProviderUid.ViewProvider", "SupervisingProviderUid.ViewProvider" };
            var patient = fs.GetObject();
            if (patient == null)
            {
                throw new DeveloperException("The patient " + patientUid + " could not be loaded");
            }
            return patient;
        }
        /// <summary>
        /// True when any direct child with the given element name has a Uid attribute matching the
        /// Guid's string form, whatever its other attributes.
        /// </summary>
        private bool UidExists(XElement eParent, string businessObject, Guid uid)
        {
            // Only direct children of eParent are searched, so ViewProvider elements placed
            // elsewhere in the header do not count.
            return eParent.Elements(businessObject).Where(s => s.GetAttributeValue<string>("Uid", null) == uid.ToString()).Any();
        }

        /// <summary>
        /// Like the overload above, but a match also needs the named attribute to equal
        /// attributeValue; an element missing that attribute never matches a non-null value.
        /// </summary>
        private bool UidExists(XElement eParent, string businessObject, Guid uid, string attributeName, string attributeValue)
        {
            // Casting a missing attribute to string gives null, so elements without a Uid are
            // never treated as a match.
            return eParent.Elements(businessObject).Where(e => (string)e.Attribute("Uid") == uid.ToString() && (string)e.Attribute(attributeName)
            == attributeValue).Any();
        }
    }
}
