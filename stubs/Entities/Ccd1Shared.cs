// Stand-in for the host's business objects (cyviRix.Prm.BusinessObject) that the CCD hint helpers read:
// addresses, a person's address history, the provider view and the providers of a visit.
using System;
using System.Linq;
using Neo.Core;

namespace cyviRix.Prm.BusinessObject
{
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
