/*
 * Builds the Immunizations element for one patient. GetImmunizationHistories fetches the patient's
 * undeleted rows within the date window, skipping private and strike-out visits. Generate writes
 * one element per row with name, status, refusal and CVX code attributes. GetVaccineName and
 * GetCvxCode read the vaccine type's CVX code, which the fetch prefetches, and return empty
 * strings when no code exists. GeneratePerformer adds the visit provider's identity, contact
 * details and parsed street address.
 */
using Neo.Core;
using cyviRix.Prm.BusinessObject;
using Neo.Framework;
using System;
using System.Web;
using System.Xml.Linq;

namespace PQRSUtil.Cat1.Hint.Ccd
{
    internal class CcdHintUSCDIImmunizationsSectionGenerator : IHintSectionGenerator
    {
        /// <summary>
        /// Code helper that attaches CVX codes to immunization elements; one instance is reused on
        /// every call.
        /// </summary>
        private readonly CcdHintCode ccdHintCode = new CcdHintCode();

        public XElement Generate(IHintConfiguration hintConfiguration)
        {
            // Create the root element.
            XElement hintElement = new XElement("Immunizations");
            foreach (ImmunizationHistory immunizationHistory in GetImmunizationHistories(hintConfiguration))
            {
                // The query already asks for IsDelete false; this check also skips any deleted row
                // that still reaches the loop.
                if (!immunizationHistory.IsDelete)
                {
                    XElement patImmunizationElement = new XElement(immunizationHistory.EntityMap.TableName);
                    hintElement.Add(patImmunizationElement);
                    patImmunizationElement.SetAttributeValue("Uid", immunizationHistory.ImmunizationHistoryUid);
                    // OriginalText falls back to the vaccine type name. For example, an empty
                    // VaccineName with type name "Influenza" gives OriginalText "Influenza" and an
                    // empty Name.
                    string text = !string.IsNullOrEmpty(immunizationHistory.VaccineName) ? immunizationHistory.VaccineName :
                        immunizationHistory.TypeofVaccineName;
                    // Name always takes VaccineName as it is. A null value leaves the attribute
                    // out, because SetAttributeValue with null removes it.
                    patImmunizationElement.SetAttributeValue("Name", immunizationHistory.VaccineName);
                    patImmunizationElement.SetAttributeValue("OriginalText", text);
                    if (immunizationHistory.ImmzCompletion != null)
                    {
                        // Status and the refusal attributes are written only when their lookup
                        // rows are set.
                        patImmunizationElement.SetAttributeValue("Status", immunizationHistory.ImmzCompletion.Name);
                    }
                    if (immunizationHistory.ImmzRefusal != null)
                    {
                        patImmunizationElement.SetAttributeValue("RefusalReasonUid", immunizationHistory.ImmzRefusalUid);
                        patImmunizationElement.SetAttributeValue("RefusalReasonName", immunizationHistory.ImmzRefusal.Name);
                    }
                    // Both values are empty when the row has no vaccine type or the type has no
                    // CVX code, and AddCvxCode is still called with them.
                    string originalText = GetVaccineName(immunizationHistory);
                    string code = GetCvxCode(immunizationHistory);
                    ccdHintCode.AddCvxCode(patImmunizationElement, code, originalText);

                    // A performer is added only for rows linked to a visit procedure;
                    // GeneratePerformer then assumes the visit, provider and person are present.
                    if (immunizationHistory.VisitProcedureUid != Guid.Empty)
                    {
                        XElement patImmunizationProviderElement = GeneratePerformer(immunizationHistory);
                        patImmunizationElement.Add(patImmunizationProviderElement);
                    }
                }
            }

            return hintElement;
        }

        /// <summary>
        /// The Uid fields are checked before navigating, so a missing vaccine type or CVX code
        /// returns an empty string instead of navigating further.
        /// </summary>
        private string GetVaccineName(ImmunizationHistory ih)
        {
            if (ih.TypeofVaccineUid == Guid.Empty)
            {
                return string.Empty;
            }

            if (ih.TypeofVaccine.CVXCodeUid == Guid.Empty)
            {
                return string.Empty;
            }

            return ih.TypeofVaccine.CVXCode.CVXShortDesc;
        }

        private string GetCvxCode(ImmunizationHistory ih)
        {
            if (ih.TypeofVaccineUid == Guid.Empty)
            {
                return string.Empty;
            }

            if (ih.TypeofVaccine.CVXCodeUid == Guid.Empty)
            {
                return string.Empty;
            }
            // Name holds the CVX code itself, while CVXShortDesc in GetVaccineName holds its
            // description.
            return ih.TypeofVaccine.CVXCode.Name;
        }

        private IEntityObjectList<ImmunizationHistory> GetImmunizationHistories(IHintConfiguration hintConfiguration)
        {
            FetchSpecification<ImmunizationHistory> fs = new FetchSpecification<ImmunizationHistory>(hintConfiguration.ObjectContext);
            Neo.Core.Qualifiers.DynamicQualifier qualifier = new Neo.Core.Qualifiers.DynamicQualifier();
            // Rows are kept when they have no visit, or a visit with no type, or a visit type that
            // is neither private nor strike-out.
            qualifier.AppendCondition("PatientUid", hintConfiguration.PatientUid);
            qualifier.BeginGroupCondition(Neo.Core.Qualifiers.DynamicQualifier.ConjunctorType.Or);
            qualifier.AppendCondition("VisitUid", null);
            qualifier.BeginGroupCondition(Neo.Core.Qualifiers.DynamicQualifier.ConjunctorType.And);
            qualifier.AppendCondition("VisitUid", Neo.Core.Qualifiers.DynamicQualifier.ComparisonType.IsNot, null);
            qualifier.BeginGroupCondition(Neo.Core.Qualifiers.DynamicQualifier.ConjunctorType.Or);
            qualifier.AppendCondition("Visit.VisitTypeUid", null);
            qualifier.BeginGroupCondition(Neo.Core.Qualifiers.DynamicQualifier.ConjunctorType.And);
            qualifier.AppendCondition("Visit.VisitTypeUid", Neo.Core.Qualifiers.DynamicQualifier.ComparisonType.IsNot, SystemGuid.VisitType_Private);
            qualifier.AppendCondition("Visit.VisitTypeUid", Neo.Core.Qualifiers.DynamicQualifier.ComparisonType.IsNot, SystemGuid.VisitType_StrikeOut);
            qualifier.EndGroupCondition();
            qualifier.EndGroupCondition();
            qualifier.EndGroupCondition();
            qualifier.EndGroupCondition();
            // With an end date, a row must be administered on or before it and still active then.
            // For example, with EndDate in June, a shot given in May and inactivated in July is
            // kept, but one inactivated in April is not.
            if (hintConfiguration.EndDate.HasValue == true)
            {
                qualifier.AppendCondition("AdministeredDateTime", Neo.Core.Qualifiers.DynamicQualifier.ComparisonType.LesserThanOrEqual, hintConfiguration.EndDate);
                qualifier.BeginGroupCondition(Neo.Core.Qualifiers.DynamicQualifier.ConjunctorType.Or);
                qualifier.AppendCondition("InactiveDate", Neo.Core.Qualifiers.DynamicQualifier.ComparisonType.GreaterThanOrEqual, hintConfiguration.EndDate);
                qualifier.AppendCondition("InactiveDate", null);
                qualifier.EndGroupCondition();
            }

            if (hintConfiguration.StartDate.HasValue == true)
            {
                // The start bound is exclusive: a shot administered exactly at StartDate is left
                // out.
                qualifier.AppendCondition("AdministeredDateTime", Neo.Core.Qualifiers.DynamicQualifier.ComparisonType.GreaterThan, hintConfiguration.StartDate);
            }
            qualifier.AppendCondition("IsDelete", false);
            // The spans prefetch the vaccine type and CVX code that GetVaccineName and GetCvxCode
            // navigate.
            fs.Spans = new string[] { "TypeofVaccine", "TypeofVaccine.CVXCode" };
            fs.Qualifier = qualifier.Qualifer;
            return fs.GetObjects(false);
        }

        /// <summary>
        /// Navigates from the visit procedure through the visit and provider to the person without
        /// null checks; Generate calls it only when VisitProcedureUid is set.
        /// </summary>
        private XElement GeneratePerformer(ImmunizationHistory ih)
        {
            XElement performerElement = new XElement("Performer");
            performerElement.SetAttributeValue("Uid", ih.VisitProcedure.Visit.ProviderUid);
            performerElement.SetAttributeValue("lastName", ih.VisitProcedure.Visit.Provider.Person.LastName);
            performerElement.SetAttributeValue("firstName", ih.VisitProcedure.Visit.Provider.Person.FirstName);
            performerElement.SetAttributeValue("Suffix", ih.VisitProcedure.Visit.Provider.Person.Suffix);
            performerElement.SetAttributeValue("NPI", ih.VisitProcedure.Visit.Provider.NPI);
            // The null-conditional reads leave each address attribute out when the person has no
            // Address1.
            performerElement.SetAttributeValue("addressLine1", ih.VisitProcedure.Visit.Provider.Person.Address1?.Address1);
            performerElement.SetAttributeValue("addressLine2", ih.VisitProcedure.Visit.Provider.Person.Address1?.Address2);
            performerElement.SetAttributeValue("addressCity", ih.VisitProcedure.Visit.Provider.Person.Address1?.City);
            performerElement.SetAttributeValue("addressState", ih.VisitProcedure.Visit.Provider.Person.Address1?.State);
            performerElement.SetAttributeValue("addressZip", ih.VisitProcedure.Visit.Provider.Person.Address1?.Zip);
            // A provider without Phone1, like one without an address, gets no phone attribute.
            performerElement.SetAttributeValue("phone", ih.VisitProcedure.Visit.Provider.Person.Phone1?.PhoneNumber);
            performerElement.SetAttributeValue("Repeatable", true);

            if (ih.VisitProcedure.Visit.Provider.Person.Address1 != null &&
                ih.VisitProcedure.Visit.Provider.Person.Address1.Address1 != null)
            {
                // As in the equipment generator, both address lines are joined with a space and
                // parsed into separate attributes.
                string streetAddress = ih.VisitProcedure.Visit.Provider.Person.Address1.Address1.ToString();
                if (!string.IsNullOrWhiteSpace(ih.VisitProcedure.Visit.Provider.Person.Address1.Address2))
                {
                    streetAddress += " " + ih.VisitProcedure.Visit.Provider.Person.Address1.Address2.ToString();
                }

                AddressComponents ac = AddressParser.Parse(streetAddress);
                //If we can create an address out it, we will break it into the different node parts.
                performerElement.SetAttributeValue("primaryAddressNumber", ac.PrimaryAddressNumber);
                performerElement.SetAttributeValue("predirectional", ac.Predirectional);
                performerElement.SetAttributeValue("streetName", ac.StreetName);
                performerElement.SetAttributeValue("suffix", ac.Suffix);
                performerElement.SetAttributeValue("postdirectional", ac.Postdirectional);
                performerElement.SetAttributeValue("secondaryAddressIdentifier", ac.SecondaryAddressIdentifier);
                performerElement.SetAttributeValue("secondaryAddress", ac.SecondaryAddress);
            }

            return performerElement;
        }
    }
}
