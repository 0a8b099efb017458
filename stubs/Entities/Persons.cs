// Stand-in for the host's business objects (cyviRix.Prm.BusinessObject) of persons: a person's details,
// addresses and address history, race, ethnicity, contacts and guarantors, care management, the provider views,
// practice settings, product parameters, chart access, attachment groups and insurance, with the stored query
// LoadCCDAPatientInsurance.
using System;
using System.Collections.Generic;
using System.Linq;
using Neo.Core;
using Neo.Database;

namespace cyviRix.Prm.BusinessObject
{
    public static partial class SystemGuid
    {
        public static readonly Guid ChronicCareManagementType = new Guid("00000000-0000-0000-0002-000000000001");
        public static readonly Guid AttachmentTypeAdvancedDirective = new Guid("00000000-0000-0000-0003-000000000001");
    }

    /// <summary>A phone number and its type.</summary>
    public partial class Phone : EntityObject
    {
        public Guid PhoneUid { get => Get<Guid>(); set => Set(value); }
        public string PhoneNumber { get => Get<string>(); set => Set(value); }
        public string PhoneType { get => Get<string>(); set => Set(value); }
    }

    public partial class Person
    {
        public Guid? Phone1Uid { get => Get<Guid?>(); set => Set(value); }
        public Phone Phone1 => Parent<Phone>();
        public string Prefix { get => Get<string>(); set => Set(value); }
        public string Suffix { get => Get<string>(); set => Set(value); }
        public string Email1 { get => Get<string>(); set => Set(value); }
        public Guid? Address1Uid { get => Get<Guid?>(); set => Set(value); }
        public Guid? Address2Uid { get => Get<Guid?>(); set => Set(value); }
        public Address Address1 => Parent<Address>();
        public Address Address2 => Parent<Address>();
        public IEntityObjectList<RelPersonRace> RelPersonRacePerson => Children<RelPersonRace>();
        public IEntityObjectList<RelPersonEthnicity> RelPersonEthnicityPerson => Children<RelPersonEthnicity>();
        public IEntityObjectList<PersonContact> PersonContactPerson => Children<PersonContact>();
        public IEntityObjectList<Account> AccountPerson => Children<Account>();
    }

    public partial class Patient
    {
        public Guid ProviderUid { get => Get<Guid>(); set => Set(value); }
        public Guid SupervisingProviderUid { get => Get<Guid>(); set => Set(value); }
        public string PatientStory { get => Get<string>(); set => Set(value); }
        public DateTime? LastModifiedDate { get => Get<DateTime?>(); set => Set(value); }
        public IEntityObjectList<PatientCareManagement> PatientCareManagementPatient => Children<PatientCareManagement>();
    }

    public partial class ViewProvider
    {
        public Guid PersonUid { get => Get<Guid>(); set => Set(value); }
        public string Prefix { get => Get<string>(); set => Set(value); }
        public string Suffix { get => Get<string>(); set => Set(value); }
        public string Specialty { get => Get<string>(); set => Set(value); }
        public string SpecialtyANSICode { get => Get<string>(); set => Set(value); }
    }

    public partial class Race : EntityObject
    {
        public Guid RaceUid { get => Get<Guid>(); set => Set(value); }
        public string Name { get => Get<string>(); set => Set(value); }
        public string ANSICode { get => Get<string>(); set => Set(value); }
    }

    public partial class RelPersonRace : EntityObject
    {
        public Guid RelPersonRaceUid { get => Get<Guid>(); set => Set(value); }
        public Guid PersonUid { get => Get<Guid>(); set => Set(value); }
        public Guid RaceUid { get => Get<Guid>(); set => Set(value); }
        public int DisplayOrder { get => Get<int>(); set => Set(value); }
        public Race Race => Parent<Race>();
    }

    public partial class Ethnicity : EntityObject
    {
        public Guid EthnicityUid { get => Get<Guid>(); set => Set(value); }
        public string Name { get => Get<string>(); set => Set(value); }
        public string ANSICode { get => Get<string>(); set => Set(value); }
    }

    public partial class RelPersonEthnicity : EntityObject
    {
        public Guid RelPersonEthnicityUid { get => Get<Guid>(); set => Set(value); }
        public Guid PersonUid { get => Get<Guid>(); set => Set(value); }
        public Guid EthnicityUid { get => Get<Guid>(); set => Set(value); }
        public int DisplayOrder { get => Get<int>(); set => Set(value); }
        public Ethnicity Ethnicity => Parent<Ethnicity>();
    }

    public partial class ContactRelationship : EntityObject
    {
        public Guid ContactRelationshipUid { get => Get<Guid>(); set => Set(value); }
        public string ExternalID { get => Get<string>(); set => Set(value); }
        public string Name { get => Get<string>(); set => Set(value); }
    }

    public partial class PersonContact : EntityObject
    {
        public Guid PersonContactUid { get => Get<Guid>(); set => Set(value); }
        public Guid PersonUid { get => Get<Guid>(); set => Set(value); }
        public Guid ContactPersonUid { get => Get<Guid>(); set => Set(value); }
        public Guid? ContactRelationshipUid { get => Get<Guid?>(); set => Set(value); }
        public int DisplayOrder { get => Get<int>(); set => Set(value); }
        public bool EmergencyContact { get => Get<bool>(); set => Set(value); }
        public DateTime? LastModifiedDate { get => Get<DateTime?>(); set => Set(value); }
        public Person ContactPerson => Parent<Person>();
        public ContactRelationship ContactRelationship => Parent<ContactRelationship>();
    }

    public partial class Corporation : EntityObject
    {
        public Guid CorporationUid { get => Get<Guid>(); set => Set(value); }
        public string Name { get => Get<string>(); set => Set(value); }
        public Guid? AddressUid { get => Get<Guid?>(); set => Set(value); }
        public Guid? Phone1Uid { get => Get<Guid?>(); set => Set(value); }
        public Phone Phone1 => Parent<Phone>();
        public string Email1 { get => Get<string>(); set => Set(value); }
        public Address Address => Parent<Address>();
    }

    public partial class AccountResponsibleParty : EntityObject
    {
        public Guid AccountResponsiblePartyUid { get => Get<Guid>(); set => Set(value); }
        public Guid? PersonUid { get => Get<Guid?>(); set => Set(value); }
        public Guid? CorporationUid { get => Get<Guid?>(); set => Set(value); }
        public Person Person => Parent<Person>();
        public Corporation Corporation => Parent<Corporation>();
    }

    public partial class Account : EntityObject
    {
        public Guid AccountUid { get => Get<Guid>(); set => Set(value); }
        public Guid PersonUid { get => Get<Guid>(); set => Set(value); }
        public bool IsMain { get => Get<bool>(); set => Set(value); }
        public Guid? AccountResponsiblePartyUid { get => Get<Guid?>(); set => Set(value); }
        public AccountResponsibleParty AccountResponsibleParty => Parent<AccountResponsibleParty>();
    }

    public partial class AccountFactory : EntityFactory<Account> { public AccountFactory(ObjectContext context) : base(context) { } }

    public partial class CareManagementStatus : EntityObject
    {
        public Guid CareManagementStatusUid { get => Get<Guid>(); set => Set(value); }
        public string Name { get => Get<string>(); set => Set(value); }
    }

    public partial class PatientCareManagement : EntityObject
    {
        public Guid PatientCareManagementUid { get => Get<Guid>(); set => Set(value); }
        public Guid PatientUid { get => Get<Guid>(); set => Set(value); }
        public Guid CareTypeUid { get => Get<Guid>(); set => Set(value); }
        public DateTime? EffectiveDate { get => Get<DateTime?>(); set => Set(value); }
        public DateTime? ExpirationDate { get => Get<DateTime?>(); set => Set(value); }
        public Guid? StatusUid { get => Get<Guid?>(); set => Set(value); }
        public Guid ProviderUid { get => Get<Guid>(); set => Set(value); }
        public Guid MedicalServicesProviderUid { get => Get<Guid>(); set => Set(value); }
        public CareManagementStatus Status => Parent<CareManagementStatus>();
    }

    /// <summary>The medical services provider view: an organisation that provides care.</summary>
    [PrimaryKey("MedicalServicesProviderUid")]
    public partial class ViewMedicalServicesProvider : EntityObject
    {
        public Guid MedicalServicesProviderUid { get => Get<Guid>(); set => Set(value); }
        public Guid CorporationUid { get => Get<Guid>(); set => Set(value); }
        public string Name { get => Get<string>(); set => Set(value); }
    }

    public partial class PracticeSettings
    {
        public Guid? MainAddressUid { get => Get<Guid?>(); set => Set(value); }
        public Address MainAddress => Parent<Address>();
    }

    public partial class ListProductParameter
    {
        public string StringValue { get => Get<string>(); set => Set(value); }
    }

    /// <summary>A user's access grant to a patient's chart (its presence makes the chart confidential).</summary>
    public partial class ChartAccess : EntityObject
    {
        public Guid ChartAccessUid { get => Get<Guid>(); set => Set(value); }
        public Guid PatientUid { get => Get<Guid>(); set => Set(value); }
    }

    public partial class ChartAccessFactory : EntityFactory<ChartAccess> { public ChartAccessFactory(ObjectContext context) : base(context) { } }

    public partial class PatientDefaultVisitAccess : EntityObject
    {
        public Guid PatientDefaultVisitAccessUid { get => Get<Guid>(); set => Set(value); }
        public Guid PatientUid { get => Get<Guid>(); set => Set(value); }
    }

    public partial class PatientDefaultVisitAccessFactory : EntityFactory<PatientDefaultVisitAccess> { public PatientDefaultVisitAccessFactory(ObjectContext context) : base(context) { } }

    /// <summary>A stored version of a patient's document for a visit.</summary>
    public partial class RelAttachmentGroup : EntityObject
    {
        public Guid RelAttachmentGroupUid { get => Get<Guid>(); set => Set(value); }
        public Guid PersonUid { get => Get<Guid>(); set => Set(value); }
        public Guid? VisitUid { get => Get<Guid?>(); set => Set(value); }
        public DateTime? LastModifiedDate { get => Get<DateTime?>(); set => Set(value); }
    }

    public partial class RelAttachmentGroupFactory : EntityFactory<RelAttachmentGroup> { public RelAttachmentGroupFactory(ObjectContext context) : base(context) { } }

    public partial class Visit
    {
        public Guid AccountUid { get => Get<Guid>(); set => Set(value); }
    }

    public partial class ElectronicPayer : EntityObject
    {
        public Guid ElectronicPayerUid { get => Get<Guid>(); set => Set(value); }
        public string PayerOrgID { get => Get<string>(); set => Set(value); }
    }

    public partial class InsuranceCarrier : EntityObject
    {
        public Guid InsuranceCarrierUid { get => Get<Guid>(); set => Set(value); }
        public Guid? ElectronicPayerUid { get => Get<Guid?>(); set => Set(value); }
        public Guid? CorporationUid { get => Get<Guid?>(); set => Set(value); }
        public ElectronicPayer ElectronicPayer => Parent<ElectronicPayer>();
        public Corporation Corporation => Parent<Corporation>();
    }

    public partial class InsurancePlan : EntityObject
    {
        public Guid InsurancePlanUid { get => Get<Guid>(); set => Set(value); }
        public string Name { get => Get<string>(); set => Set(value); }
        public Guid? InsuranceCarrierUid { get => Get<Guid?>(); set => Set(value); }
        public InsuranceCarrier InsuranceCarrier => Parent<InsuranceCarrier>();
    }

    /// <summary>An insurance plan held by a subscriber (Person) on an account, ranked and dated.</summary>
    public partial class PersonInsurancePlan : EntityObject
    {
        public Guid PersonInsurancePlanUid { get => Get<Guid>(); set => Set(value); }
        public Guid AccountUid { get => Get<Guid>(); set => Set(value); }
        public Guid? PersonUid { get => Get<Guid?>(); set => Set(value); }
        public Guid? InsurancePlanUid { get => Get<Guid?>(); set => Set(value); }
        public string PolicyNumber { get => Get<string>(); set => Set(value); }
        public int Rank { get => Get<int>(); set => Set(value); }
        public DateTime? EffectiveDate { get => Get<DateTime?>(); set => Set(value); }
        public DateTime? ExpirationDate { get => Get<DateTime?>(); set => Set(value); }
        public Person Person => Parent<Person>();
        public InsurancePlan InsurancePlan => Parent<InsurancePlan>();
    }

    /// <summary>The view of an account's insurance plans with the plan's name.</summary>
    [PrimaryKey("PersonInsurancePlanUid")]
    public partial class ViewAccountPersonInsurancePlan : EntityObject
    {
        public Guid PersonInsurancePlanUid { get => Get<Guid>(); set => Set(value); }
        public string PayerPlanName { get => Get<string>(); set => Set(value); }
        public PersonInsurancePlan PersonInsurancePlan => Parent<PersonInsurancePlan>();

        /// <summary>LoadCCDAPatientInsurance(@accountUid, @date): the account's plans in force on the date
        /// (all of them when no date is given), by rank.</summary>
        public static void RegisterProcedures()
        {
            DataStore.RegisterProcedure("LoadCCDAPatientInsurance", (store, args) =>
            {
                var accountUid = (Guid)DataStore.ConvertTo(args["accountUid"], typeof(Guid));
                var date = (DateTime?)DataStore.ConvertTo(args["date"], typeof(DateTime?));
                var plans = store.Rows<InsurancePlan>();
                var rows = store.Rows<PersonInsurancePlan>()
                    .Where(p => p.AccountUid == accountUid)
                    .Where(p => date == null || ((p.EffectiveDate == null || p.EffectiveDate <= date) && (p.ExpirationDate == null || p.ExpirationDate >= date)))
                    .OrderBy(p => p.Rank)
                    .Select(p => (ViewAccountPersonInsurancePlan)Materialise(typeof(ViewAccountPersonInsurancePlan), new Dictionary<string, object>
                    {
                        ["PersonInsurancePlanUid"] = p.PersonInsurancePlanUid,
                        ["PayerPlanName"] = plans.FirstOrDefault(i => i.InsurancePlanUid == p.InsurancePlanUid)?.Name
                    }, null));
                return new EntityObjectList<ViewAccountPersonInsurancePlan>(rows);
            });
        }
    }

    public partial class Address : EntityObject
    {
        public Guid AddressUid { get => Get<Guid>(); set => Set(value); }
        public string Address1 { get => Get<string>(); set => Set(value); }
        public string Address2 { get => Get<string>(); set => Set(value); }
        public string City { get => Get<string>(); set => Set(value); }
        public string State { get => Get<string>(); set => Set(value); }
        public string Zip { get => Get<string>(); set => Set(value); }

        public string FullAddress =>
            string.Join(", ", new[] { Address1, Address2, City, ((State ?? "") + " " + (Zip ?? "")).Trim() }.Where(p => !string.IsNullOrWhiteSpace(p)));

        public string FullAddressSingleLine => FullAddress;
    }

    public partial class AddressHistory : EntityObject
    {
        public Guid AddressHistoryUid { get => Get<Guid>(); set => Set(value); }
        public Guid PersonUid { get => Get<Guid>(); set => Set(value); }
        public Guid? Address1Uid { get => Get<Guid?>(); set => Set(value); }
        public DateTime? StartDateTime { get => Get<DateTime?>(); set => Set(value); }
        public DateTime? EndDateTime { get => Get<DateTime?>(); set => Set(value); }
        public Address Address1 => Parent<Address>();
    }

    /// <summary>The provider view: a provider with the name, NPI and addresses of its person.</summary>
    [PrimaryKey("ProviderUid")]
    public partial class ViewProvider : EntityObject
    {
        public Guid ProviderUid { get => Get<Guid>(); set => Set(value); }
        public string NPI { get => Get<string>(); set => Set(value); }
        public string FirstName { get => Get<string>(); set => Set(value); }
        public string LastName { get => Get<string>(); set => Set(value); }
        public Guid? Address1Uid { get => Get<Guid?>(); set => Set(value); }
        public Guid? Address2Uid { get => Get<Guid?>(); set => Set(value); }
        public string FullName => (FirstName + " " + LastName).Trim();
        public Address Address1 => Parent<Address>();
        public Address Address2 => Parent<Address>();
    }

    public partial class Visit
    {
        public Guid ProviderUid { get => Get<Guid>(); set => Set(value); }
        public Guid RenderingProviderUid { get => Get<Guid>(); set => Set(value); }
        public Guid SupervisingProviderUid { get => Get<Guid>(); set => Set(value); }
    }
}
