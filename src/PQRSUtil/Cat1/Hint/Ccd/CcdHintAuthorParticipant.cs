/*
 * Builds an Author XML element listing up to three ViewProvider children for one visit: the
 * visit's provider, its rendering provider and its supervising provider. Generate passes the visit
 * held from the constructor to GenerateAuthor. GenerateAuthor returns an empty Author when the
 * visit is null, or when the configuration's restricted-patient data marks the visit as restricted
 * or private. Each provider UID that is set is loaded through the configuration's object context,
 * and its NPI, name and up to two parsed addresses become attributes. The UidExists overloads
 * search the Author element built so far to skip a provider already listed, and for the
 * supervising entry they also match its type attribute.
 */
using cyviRix.Framework.Xml;
using cyviRix.Prm.BusinessObject;
using System;
using System.Linq;
using System.Xml.Linq;

namespace PQRSUtil.Cat1.Hint.Ccd
{
    /// <summary>
    /// Holds one visit for its lifetime, and each Generate call builds a new Author element from
    /// it.
    /// </summary>
    class CcdHintAuthorParticipant : IHintSectionGenerator
    {
        /// <summary>
        /// May be null, in which case Generate yields an empty Author element.
        /// </summary>
        private readonly Visit _Visit;

        public CcdHintAuthorParticipant(Visit visit)
        {
            _Visit = visit;
        }

        public XElement Generate(IHintConfiguration hintConfiguration)
        {
            return GenerateAuthor(hintConfiguration, _Visit);
        }

        /// <summary>
        /// The restriction check comes first, so a restricted or private visit yields an empty
        /// element even when its provider UIDs are set. The provider blocks then run in a fixed
        /// order: provider, rendering, supervising. Because of that order, the duplicate checks in
        /// later blocks can see the elements added by earlier ones.
        /// </summary>
        private XElement GenerateAuthor(IHintConfiguration hintConfiguration, Visit visit)
        {
            XElement author = new XElement("Author");

            // Both the restriction data and the visit must be present for the test to run; with no
            // restriction data, any non-null visit goes on to the provider blocks.
            if (hintConfiguration.RestrictedPatient != null && visit != null)
            {
                if (hintConfiguration.RestrictedPatient.IsRestrictedVisitUid(visit.VisitUid)
                    || hintConfiguration.RestrictedPatient.IsPrivateVisitUid(visit.VisitUid))
                {
                    return author;
                }
            }

            // This is also reached when restriction data exists but the visit is null, and the
            // provider blocks below read visit fields.
            if (visit == null) return author;

            // Guid.Empty means no provider is linked. Author is still empty here, so this
            // UidExists call cannot match yet.
            if ((visit.ProviderUid != Guid.Empty) && !UidExists(author, "ViewProvider", visit.ProviderUid))
            {
                XElement eViewProvider = new XElement("ViewProvider");
                // The element is attached before its attributes are set, and later UidExists calls
                // find it by the Uid attribute written just below.
                author.Add(eViewProvider);

                ViewProvider provider = hintConfiguration.ObjectContext.GetObjectFromTable<ViewProvider>(visit.ProviderUid, Neo.Core.ObjectContext.LoadRules.BusinessObject);
                eViewProvider.SetAttributeValue("Uid", visit.ProviderUid);
                // A null NPI is written as an empty attribute. A null name or null address
                // component leaves its attribute off, because XElement.SetAttributeValue removes
                // an attribute rather than writing a null value.
                eViewProvider.SetAttributeValue("NPI", provider.NPI ?? string.Empty);
                eViewProvider.SetAttributeValue("Name", provider.FullName);
                eViewProvider.SetAttributeValue("Repeatable", true);

                if (provider.Address1 != null && provider.Address1.Address1 != null)
                {
                    // The first address line and, when not blank, the second line are joined by
                    // one space before parsing. For example, "12 Main St" and "Suite 4" give "12
                    // Main St Suite 4", while a whitespace-only second line leaves just "12 Main
                    // St".
                    string addressStr = provider.Address1.Address1.ToString();
                    if (!String.IsNullOrWhiteSpace(provider.Address1.Address2))
                    {
                        addressStr = addressStr + " " + provider.Address1.Address2.ToString();
                    }

                    // The parsed components map one to one onto attributes.
                    AddressComponents parsedAddress = AddressParser.Parse(addressStr);
                    eViewProvider.SetAttributeValue("primaryAddressNumber", parsedAddress.PrimaryAddressNumber);
                    eViewProvider.SetAttributeValue("predirectional", parsedAddress.Predirectional);
                    eViewProvider.SetAttributeValue("streetName", parsedAddress.StreetName);
                    eViewProvider.SetAttributeValue("suffix", parsedAddress.Suffix);
                    eViewProvider.SetAttributeValue("postdirectional", parsedAddress.Postdirectional);
                    eViewProvider.SetAttributeValue("secondaryAddressIdentifier", parsedAddress.SecondaryAddressIdentifier);
                    eViewProvider.SetAttributeValue("secondaryAddress", parsedAddress.SecondaryAddress);
                }

                // A second address record fills the same components under attributes prefixed with
                // "second", so both addresses sit on one ViewProvider element.
                if (provider.Address2 != null && provider.Address2.Address1 != null)
                {
                    string addressStr = provider.Address2.Address1.ToString();
                    if (!String.IsNullOrWhiteSpace(provider.Address2.Address2))
                    {
                        addressStr = addressStr + " " + provider.Address2.Address2.ToString();
                    }

                    AddressComponents parsedAddress = AddressParser.Parse(addressStr);
                    eViewProvider.SetAttributeValue("secondPrimaryAddressNumber", parsedAddress.PrimaryAddressNumber);
                    eViewProvider.SetAttributeValue("secondPredirectional", parsedAddress.Predirectional);
                    eViewProvider.SetAttributeValue("secondStreetName", parsedAddress.StreetName);
                    eViewProvider.SetAttributeValue("secondSuffix", parsedAddress.Suffix);
                    eViewProvider.SetAttributeValue("secondPostdirectional", parsedAddress.Postdirectional);
                    eViewProvider.SetAttributeValue("secondSecondaryAddressIdentifier", parsedAddress.SecondaryAddressIdentifier);
                    eViewProvider.SetAttributeValue("secondSecondaryAddress", parsedAddress.SecondaryAddress);
                }
            }

            // If RenderingProviderUid equals ProviderUid, the element from the block above already
            // carries that Uid and this block adds nothing. A visit whose provider and rendering
            // provider match therefore lists that provider once.
            if ((visit.RenderingProviderUid != Guid.Empty) && !UidExists(author, "ViewProvider", visit.RenderingProviderUid))
            {
                XElement eViewProvider = new XElement("ViewProvider");
                author.Add(eViewProvider);

                ViewProvider provider = hintConfiguration.ObjectContext.GetObjectFromTable<ViewProvider>(visit.RenderingProviderUid, Neo.Core.ObjectContext.LoadRules.BusinessObject);
                eViewProvider.SetAttributeValue("Uid", visit.RenderingProviderUid);
                eViewProvider.SetAttributeValue("NPI", provider.NPI ?? string.Empty);
                eViewProvider.SetAttributeValue("Name", provider.FullName);
                eViewProvider.SetAttributeValue("Repeatable", true);

                if (provider.Address1 != null && provider.Address1.Address1 != null)
                {
                    string addressStr = provider.Address1.Address1.ToString();
                    if (!String.IsNullOrWhiteSpace(provider.Address1.Address2))
                    {
                        addressStr = addressStr + " " + provider.Address1.Address2.ToString();
                    }

                    AddressComponents parsedAddress = AddressParser.Parse(addressStr);
                    eViewProvider.SetAttributeValue("primaryAddressNumber", parsedAddress.PrimaryAddressNumber);
                    eViewProvider.SetAttributeValue("predirectional", parsedAddress.Predirectional);
                    eViewProvider.SetAttributeValue("streetName", parsedAddress.StreetName);
                    eViewProvider.SetAttributeValue("suffix", parsedAddress.Suffix);
                    eViewProvider.SetAttributeValue("postdirectional", parsedAddress.Postdirectional);
                    eViewProvider.SetAttributeValue("secondaryAddressIdentifier", parsedAddress.SecondaryAddressIdentifier);
                    eViewProvider.SetAttributeValue("secondaryAddress", parsedAddress.SecondaryAddress);
                }

                if (provider.Address2 != null && provider.Address2.Address1 != null)
                {
                    string addressStr = provider.Address2.Address1.ToString();
                    if (!String.IsNullOrWhiteSpace(provider.Address2.Address2))
                    {
                        addressStr = addressStr + " " + provider.Address2.Address2.ToString();
                    }

                    AddressComponents parsedAddress = AddressParser.Parse(addressStr);
                    eViewProvider.SetAttributeValue("secondPrimaryAddressNumber", parsedAddress.PrimaryAddressNumber);
                    eViewProvider.SetAttributeValue("secondPredirectional", parsedAddress.Predirectional);
                    eViewProvider.SetAttributeValue("secondStreetName", parsedAddress.StreetName);
                    eViewProvider.SetAttributeValue("secondSuffix", parsedAddress.Suffix);
                    eViewProvider.SetAttributeValue("secondPostdirectional", parsedAddress.Postdirectional);
                    eViewProvider.SetAttributeValue("secondSecondaryAddressIdentifier", parsedAddress.SecondaryAddressIdentifier);
                    eViewProvider.SetAttributeValue("secondSecondaryAddress", parsedAddress.SecondaryAddress);
                }
            }

            // This check also requires type="supervising", which neither earlier block writes. A
            // supervising provider who is also the visit's provider or rendering provider is
            // therefore listed a second time, tagged as supervising.
            if ((visit.SupervisingProviderUid != Guid.Empty) && !UidExists(author, "ViewProvider", visit.SupervisingProviderUid, "type", "supervising"))
            {
                XElement eViewProvider = new XElement("ViewProvider");
                author.Add(eViewProvider);

                ViewProvider provider = hintConfiguration.ObjectContext.GetObjectFromTable<ViewProvider>(visit.SupervisingProviderUid, Neo.Core.ObjectContext.LoadRules.BusinessObject);
                eViewProvider.SetAttributeValue("Uid", visit.SupervisingProviderUid);
                eViewProvider.SetAttributeValue("NPI", provider.NPI ?? string.Empty);
                eViewProvider.SetAttributeValue("Name", provider.FullName);
                // The supervising UidExists check above looks for this attribute.
                eViewProvider.SetAttributeValue("type", "supervising");
                eViewProvider.SetAttributeValue("Repeatable", true);

                if (provider.Address1 != null && provider.Address1.Address1 != null)
                {
                    string addressStr = provider.Address1.Address1.ToString();
                    if (!String.IsNullOrWhiteSpace(provider.Address1.Address2))
                    {
                        addressStr = addressStr + " " + provider.Address1.Address2.ToString();
                    }

                    AddressComponents parsedAddress = AddressParser.Parse(addressStr);
                    eViewProvider.SetAttributeValue("primaryAddressNumber", parsedAddress.PrimaryAddressNumber);
                    eViewProvider.SetAttributeValue("predirectional", parsedAddress.Predirectional);
                    eViewProvider.SetAttributeValue("streetName", parsedAddress.StreetName);
                    eViewProvider.SetAttributeValue("suffix", parsedAddress.Suffix);
                    eViewProvider.SetAttributeValue("postdirectional", parsedAddress.Postdirectional);
                    eViewProvider.SetAttributeValue("secondaryAddressIdentifier", parsedAddress.SecondaryAddressIdentifier);
                    eViewProvider.SetAttributeValue("secondaryAddress", parsedAddress.SecondaryAddress);
                }

                if (provider.Address2 != null && provider.Address2.Address1 != null)
                {
                    string addressStr = provider.Address2.Address1.ToString();
                    if (!String.IsNullOrWhiteSpace(provider.Address2.Address2))
                    {
                        addressStr = addressStr + " " + provider.Address2.Address2.ToString();
                    }

                    AddressComponents parsedAddress = AddressParser.Parse(addressStr);
                    eViewProvider.SetAttributeValue("secondPrimaryAddressNumber", parsedAddress.PrimaryAddressNumber);
                    eViewProvider.SetAttributeValue("secondPredirectional", parsedAddress.Predirectional);
                    eViewProvider.SetAttributeValue("secondStreetName", parsedAddress.StreetName);
                    eViewProvider.SetAttributeValue("secondSuffix", parsedAddress.Suffix);
                    eViewProvider.SetAttributeValue("secondPostdirectional", parsedAddress.Postdirectional);
                    eViewProvider.SetAttributeValue("secondSecondaryAddressIdentifier", parsedAddress.SecondaryAddressIdentifier);
                    eViewProvider.SetAttributeValue("secondSecondaryAddress", parsedAddress.SecondaryAddress);
                }
            }

            return author;
        }

        /// <summary>
        /// Only direct children of eParent with the given element name are searched, and they are
        /// compared on Uid alone, against the Guid's string form.
        /// </summary>
        private bool UidExists(XElement eParent, string businessObject, Guid uid)
        {
            return eParent.Elements(businessObject).Any(s => s.GetAttributeValue<string>("Uid") == uid.ToString());
        }

        /// <summary>
        /// Both Uid and the named attribute must match. An element lacking that attribute casts to
        /// null, so it never matches a non-null attributeValue.
        /// </summary>
        private bool UidExists(XElement eParent, string businessObject, Guid uid, string attributeName, string attributeValue)
        {
            return eParent.Elements(businessObject)
                          .Where(e => (string)e.Attribute("Uid") == uid.ToString() && (string)e.Attribute(attributeName) == attributeValue)
                          .Any();
        }
    }
}
