/*
 * Builds a "Payer" XML element with one child per insurance plan on a single account, carrying the
 * plan's ids and name, an optional electronic payer id, and address parts parsed by AddressParser
 * for the carrier's corporation and for the subscriber's first and second addresses. The account
 * comes from the configured visit when VisitUid is set, otherwise from the patient's main account,
 * and a DeveloperException is thrown if that lookup finds nothing. The plans come from the named
 * query "LoadCCDAPatientInsurance", filtered by that account and the configuration's EndDate.
 */
using System.Linq;
using System.Xml.Linq;
using cyviRix.Prm.BusinessObject;
using cyviRix.Framework.Exceptions;
using Neo.Core;
using System;

namespace PQRSUtil.Cat1.Hint.Ccd
{
    internal class CcdHintPayerSectionGenerator : IHintSectionGenerator
    {
        public XElement Generate(IHintConfiguration hintConfiguration)
        {
            var rootElement = new XElement("Payer");
            // Both branches below either assign this or throw, so it is always set before the
            // query uses it.
            Guid accountUid;

            // A non-empty VisitUid ties the payers to the visit's own account instead of the
            // patient's main one.
            if (hintConfiguration.VisitUid != Guid.Empty)
            {
                var visit = hintConfiguration.ObjectContext.GetObjectFromTable<Visit>(hintConfiguration.VisitUid, ObjectContext.LoadRules.All);
                // A missing visit stops generation with an exception rather than yielding an empty
                // section.
                if (visit == null)
                    throw new DeveloperException("The visit " + hintConfiguration.VisitUid + " could not be loaded");
                accountUid = visit.AccountUid;
            }
            else
            {
                // If the filter matches several main accounts, FindFirst uses only the first one
                // it finds.
                var account = new AccountFactory(hintConfiguration.ObjectContext).FindFirst("PersonUid={0} and IsMain=true", hintConfiguration.PatientUid);
                if (account == null)
                    throw new DeveloperException("The main account for patient " + hintConfiguration.PatientUid + " could not be loaded");
                accountUid = account.AccountUid;
            }

            // The cast expects the named query to return a list of ViewAccountPersonInsurancePlan;
            // EndDate is bound to @date, and an empty result leaves the Payer element with no
            // children.
            foreach (var insurancePlan in (IEntityObjectList<ViewAccountPersonInsurancePlan>)hintConfiguration.ObjectContext.GetObjects("LoadCCDAPatientInsurance",
                "@accountUid", accountUid, "@date", hintConfiguration.EndDate))
            {
                // The child is named after the table the row's entity maps to, so the element name
                // follows the mapping rather than a fixed string.
                var payerElement = new XElement(insurancePlan.EntityMap.TableName);
                rootElement.Add(payerElement);
                payerElement.SetAttributeValue("Uid", insurancePlan.PersonInsurancePlanUid);
                payerElement.SetAttributeValue("Name", insurancePlan.PayerPlanName);
                // PayerId is written only when the carrier has an electronic payer, and as an
                // empty string when that payer has no PayerOrgID, so the attribute is present
                // whenever an electronic payer exists.
                if (insurancePlan.PersonInsurancePlan.InsurancePlan != null && insurancePlan.PersonInsurancePlan.InsurancePlan.InsuranceCarrier != null && insurancePlan.PersonInsurancePlan.InsurancePlan.InsuranceCarrier.ElectronicPayer != null)
                    payerElement.SetAttributeValue("PayerId", insurancePlan.PersonInsurancePlan.InsurancePlan.InsuranceCarrier.ElectronicPayer.PayerOrgID != null ? insurancePlan.PersonInsurancePlan.InsurancePlan.InsuranceCarrier.ElectronicPayer.PayerOrgID : "");
                // Corporate address attributes are written only when every link from the plan down
                // to Address1 is present.
                if (insurancePlan.PersonInsurancePlan.InsurancePlan != null && insurancePlan.PersonInsurancePlan.InsurancePlan.InsuranceCarrier != null && insurancePlan.PersonInsurancePlan.InsurancePlan.InsuranceCarrier.Corporation != null && insurancePlan.PersonInsurancePlan.InsurancePlan.InsuranceCarrier.Corporation.Address != null && insurancePlan.PersonInsurancePlan.InsurancePlan.InsuranceCarrier.Corporation.Address.Address1 != null)
                {
                    string address = insurancePlan.PersonInsurancePlan.InsurancePlan.InsuranceCarrier.Corporation.Address.Address1.ToString();
                    // Address2 is appended after a space only when it has non-whitespace text, so
                    // "12 Main St" and "Suite 4" reach the parser as "12 Main St Suite 4".
                    if (!string.IsNullOrWhiteSpace(insurancePlan.PersonInsurancePlan.InsurancePlan.InsuranceCarrier.Corporation.Address.Address2))
                    {
                        address = address + " " + insurancePlan.PersonInsurancePlan.InsurancePlan.InsuranceCarrier.Corporation.Address.Address2.ToString();
                    }
                    // SetAttributeValue removes or skips an attribute whose value is null, so any
                    // part the parser returns as null is left out of the element.
                    var data=AddressParser.Parse(address);
                    payerElement.SetAttributeValue("corporatePrimaryAddressNumber",data.PrimaryAddressNumber);
                    payerElement.SetAttributeValue("corporatePredirectional", data.Predirectional);
                    payerElement.SetAttributeValue("corporateStreetName", data.StreetName);
                    payerElement.SetAttributeValue("corporateSuffix", data.Suffix);
                    payerElement.SetAttributeValue("corporatePostdirectional", data.Postdirectional);
                    payerElement.SetAttributeValue("corporateSecondaryAddressIdentifier", data.SecondaryAddressIdentifier);
                    payerElement.SetAttributeValue("corporateSecondaryAddress", data.SecondaryAddress);
                }

                // The subscriber's first address goes through the same combine-and-parse steps,
                // with attributes prefixed "subscriber".
                if (insurancePlan.PersonInsurancePlan.Person != null && insurancePlan.PersonInsurancePlan.Person.Address1 != null && insurancePlan.PersonInsurancePlan.Person.Address1.Address1 != null)
                {
                    string address = insurancePlan.PersonInsurancePlan.Person.Address1.Address1.ToString();
                    if (!string.IsNullOrWhiteSpace(insurancePlan.PersonInsurancePlan.Person.Address1.Address2))
                    {
                        address = address + " " + insurancePlan.PersonInsurancePlan.Person.Address1.Address2.ToString();
                    }
                    var data = AddressParser.Parse(address);
                    payerElement.SetAttributeValue("subscriberPrimaryAddressNumber", data.PrimaryAddressNumber);
                    payerElement.SetAttributeValue("subscriberPredirectional", data.Predirectional);
                    payerElement.SetAttributeValue("subscriberStreetName", data.StreetName);
                    payerElement.SetAttributeValue("subscriberSuffix", data.Suffix);
                    payerElement.SetAttributeValue("subscriberPostdirectional", data.Postdirectional);
                    payerElement.SetAttributeValue("subscriberSecondaryAddressIdentifier", data.SecondaryAddressIdentifier);
                    payerElement.SetAttributeValue("subscriberSecondaryAddress", data.SecondaryAddress);

                    // The second address is checked only inside the first address's block, so a
                    // person with Address2 but no usable Address1 gets no subscriber address
                    // attributes at all.
                    if(insurancePlan.PersonInsurancePlan.Person.Address2!=null && insurancePlan.PersonInsurancePlan.Person.Address2.Address1!=null)
                    {
                        address = insurancePlan.PersonInsurancePlan.Person.Address2.Address1.ToString();
                        if (!string.IsNullOrWhiteSpace(insurancePlan.PersonInsurancePlan.Person.Address2.Address2))
                        {
                            address = address + " " + insurancePlan.PersonInsurancePlan.Person.Address2.Address2.ToString();
                        }
                        var data2 = AddressParser.Parse(address);
                        payerElement.SetAttributeValue("secondSubscriberPrimaryAddressNumber", data2.PrimaryAddressNumber);
                        payerElement.SetAttributeValue("secondSubscriberPredirectional", data2.Predirectional);
                        payerElement.SetAttributeValue("secondSubscriberStreetName", data2.StreetName);
                        payerElement.SetAttributeValue("secondSubscriberSuffix", data2.Suffix);
                        payerElement.SetAttributeValue("secondSubscriberPostdirectional", data2.Postdirectional);
                        payerElement.SetAttributeValue("secondSubscriberSecondaryAddressIdentifier", data2.SecondaryAddressIdentifier);
                        payerElement.SetAttributeValue("secondSubscriberSecondaryAddress", data2.SecondaryAddress);

                    }
                }
            }

            // The root is returned even when no plans were found.
            return rootElement;
        }
    }
}
