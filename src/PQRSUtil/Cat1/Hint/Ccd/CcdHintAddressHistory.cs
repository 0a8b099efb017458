/*
 * Builds the address-history section of the hint XML. Generate queries the patient's
 * address-history rows through the hint configuration's object context. It turns each row into a
 * child element of a single AddressHistoryEntry wrapper. Rows are filtered by patient and, when a
 * start date is set, by start date only; the end date is not used here. Each child carries the raw
 * address fields and, when a first address line exists, parsed street components.
 */
using System.Xml.Linq;
using cyviRix.Prm.BusinessObject;
using Neo.Core;
using Neo.Core.Qualifiers;

namespace PQRSUtil.Cat1.Hint.Ccd
{
    class CcdHintAddressHistory : IHintSectionGenerator
    {
        /// <summary>
        /// Returns the wrapper even when no rows match, in which case the section is an empty
        /// element. Children appear in the order the fetch returns them.
        /// </summary>
        public XElement Generate(IHintConfiguration hintConfiguration)
        {
            var section = new XElement("AddressHistoryEntry");

            var addressHistories = GetAddressHistories(hintConfiguration);
            foreach (var ah in addressHistories)
            {
                var addressEntry = CreateAddressEntry(ah);
                section.Add(addressEntry);
            }

            return section;
        }

        IEntityObjectList<AddressHistory> GetAddressHistories(IHintConfiguration hintConfiguration)
        {
            var fs = new FetchSpecification<AddressHistory>(hintConfiguration.ObjectContext);
            var dqual = new DynamicQualifier();
            // The patient match is always applied. The start-date condition is added only when
            // StartDate has a value, so a missing start date returns the patient's whole history.
            dqual.AppendCondition("PersonUid", hintConfiguration.PatientUid);

            if (hintConfiguration.StartDate.HasValue)
            {
                dqual.AppendCondition("StartDateTime", DynamicQualifier.ComparisonType.GreaterThanOrEqual, hintConfiguration.StartDate);
            }

            fs.Qualifier = dqual.Qualifer;

            return fs.GetObjects();
        }

        XElement CreateAddressEntry(AddressHistory ah)
        {
            // The element name comes from the entity's mapped table name rather than a fixed
            // string. Attributes set to null are not written, so a row without an address has no
            // FullAddressSingleLine and no parsed components.
            var element = new XElement(ah.EntityMap.TableName);
            element.SetAttributeValue("Uid", ah.AddressHistoryUid);
            element.SetAttributeValue("FullAddressSingleLine", ah.Address1 != null ? ah.Address1.FullAddressSingleLine : null);
            element.SetAttributeValue("StartDate", ah.StartDateTime);
            element.SetAttributeValue("EndDate", ah.EndDateTime);

            // Parsing needs both the address object and its first line. Address2 is appended after
            // a single space only when it has non-blank text. For example, first line "12 N Main
            // St" with second line "Apt 4" gives "12 N Main St Apt 4", while a whitespace-only
            // second line leaves "12 N Main St".
            if (ah.Address1 != null && ah.Address1.Address1 != null)
            {
                string fullAddress = ah.Address1.Address1.ToString();

                if (!string.IsNullOrWhiteSpace(ah.Address1.Address2))
                {
                    fullAddress = fullAddress + " " + ah.Address1.Address2.ToString();
                }

                // Each component from the parser becomes its own attribute, and any that come back
                // null are left off the element.
                AddressComponents addressComponents = AddressParser.Parse(fullAddress);
                element.SetAttributeValue("primaryAddressNumber", addressComponents.PrimaryAddressNumber);
                element.SetAttributeValue("predirectional", addressComponents.Predirectional);
                element.SetAttributeValue("streetName", addressComponents.StreetName);
                element.SetAttributeValue("suffix", addressComponents.Suffix);
                element.SetAttributeValue("postdirectional", addressComponents.Postdirectional);
                element.SetAttributeValue("secondaryAddressIdentifier", addressComponents.SecondaryAddressIdentifier);
                element.SetAttributeValue("secondaryAddress", addressComponents.SecondaryAddress);
            }

            return element;
        }
    }
}
