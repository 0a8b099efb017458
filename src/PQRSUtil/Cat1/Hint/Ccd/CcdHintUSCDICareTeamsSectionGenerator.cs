/*
 * Builds a CareTeams XML element with one CarePlan child for each of the patient's care plans that
 * has at least one care team row. Generate resets the shared eCareTeams field, loads every plan
 * for hintConfiguration.PatientUid, and calls GenerateCarePlanTeam once per plan. That method
 * appends straight into the field, so it only works after Generate has set it. Each team row with
 * a provider becomes a CareTeamMember carrying the person's names and contacts, the provider's
 * specialty and role, and the street address split into parts.
 */
using cyviRix.Prm.BusinessObject;
using System;
using System.Linq;
using System.Xml.Linq;

namespace PQRSUtil.Cat1.Hint.Ccd
{
    class CcdHintUSCDICareTeamsSectionGenerator : IHintSectionGenerator
    {
        /// <summary>
        /// The root element being built; it is replaced on each Generate call, and
        /// GenerateCarePlanTeam writes into whichever instance is current.
        /// </summary>
        private XElement eCareTeams;

        public XElement Generate(IHintConfiguration hintConfiguration)
        {
            this.eCareTeams = new XElement(XName.Get("CareTeams"));

            var carePlans = this.GetCarePlans(hintConfiguration);

            foreach (var carePlan in carePlans)
            {
                GenerateCarePlanTeam(hintConfiguration, carePlan);
            }
            // HasElements is "Y" once any CarePlan was added, even when that plan's rows all
            // lacked a provider and it holds no members.
            this.eCareTeams.SetAttributeValue(XName.Get("HasElements"), this.eCareTeams.HasElements ? "Y" : "N");

            return eCareTeams;
        }

        private void GenerateCarePlanTeam(IHintConfiguration hintConfiguration, PatientCP_CarePlan carePlan)
        {
            /* Care Team */
            var teams = new PatientCP_CareTeamFactory(hintConfiguration.ObjectContext)
                .Find("PatientCP_CarePlanUid", carePlan.PatientCP_CarePlanUid);

            // A plan with no team rows adds nothing, so it never shows up as an empty CarePlan
            // element.
            if (teams.Count() == 0)
            {
                return;
            }

            XElement eCP = new XElement(XName.Get("CarePlan"));
            // The element is attached before its attributes are set; because the tree holds the
            // same XElement instance, the later attributes and members still land in the output.
            this.eCareTeams.Add(eCP);
            eCP.SetAttributeValue(XName.Get("CarePlanUid"), carePlan.PatientCP_CarePlanUid);
            eCP.SetAttributeValue(XName.Get("CarePlanName"), carePlan.Name);
            eCP.SetAttributeValue(XName.Get("CreatedDate"), carePlan.CreatedDate);
            // Repeatable is written as true for every care plan, whatever the plan data is.
            eCP.SetAttributeValue(XName.Get("Repeatable"), true);

            if (carePlan.InactiveDate != null)
            {
                eCP.SetAttributeValue(XName.Get("InactiveDate"), carePlan.InactiveDate);
            }

            foreach (var team in teams)
            {
                // Rows whose ProviderUid is null or Guid.Empty are skipped, since they name no
                // provider to describe.
                if (team.ProviderUid != null && team.ProviderUid != Guid.Empty)
                {
                    XElement eCareTeamMember = new XElement(XName.Get("CareTeamMember"));
                    eCP.Add(eCareTeamMember);
                    eCareTeamMember.SetAttributeValue(XName.Get("CareTeamUid"), team.PatientCP_CareTeamUid);
                    eCareTeamMember.SetAttributeValue(XName.Get("ProviderUid"), team.ProviderUid);
                    eCareTeamMember.SetAttributeValue(XName.Get("Notes"), team.Notes);

                    // Person and Provider are read with no null check, so every row that passes
                    // the provider test must have both loaded.
                    eCareTeamMember.SetAttributeValue(XName.Get("FullName"), team.Person.FullName);
                    eCareTeamMember.SetAttributeValue(XName.Get("Prefix"), team.Person.Prefix);
                    eCareTeamMember.SetAttributeValue(XName.Get("FirstName"), team.Person.FirstName);
                    eCareTeamMember.SetAttributeValue(XName.Get("MiddleName"), team.Person.MiddleName);
                    eCareTeamMember.SetAttributeValue(XName.Get("LastName"), team.Person.LastName);
                    eCareTeamMember.SetAttributeValue(XName.Get("Suffix"), team.Person.Suffix);

                    // A missing address or phone leaves its attribute out.
                    eCareTeamMember.SetAttributeValue(XName.Get("Address"), team.Person.Address1?.FullAddress);
                    eCareTeamMember.SetAttributeValue(XName.Get("Phone"), team.Person.Phone1?.PhoneNumber);
                    eCareTeamMember.SetAttributeValue(XName.Get("Email"), team.Person.Email1);

                    if (team.Provider.Specialty != null)
                    {
                        eCareTeamMember.SetAttributeValue(XName.Get("Specialty"), team.Provider.Specialty.Name);
                    }

                    if (team.Provider.DefaultProviderCareType != null)
                    {
                        // ExternalID falls back to "" so that RoleId is always written when a care
                        // type exists; SetAttributeValue with null would drop the attribute
                        // instead, as happens to RoleName when Name is null.
                        eCareTeamMember.SetAttributeValue(XName.Get("RoleId"), team.Provider.DefaultProviderCareType.ExternalID ?? "");
                        eCareTeamMember.SetAttributeValue(XName.Get("RoleName"), team.Provider.DefaultProviderCareType.Name);
                    }

                    // The address is parsed only when a first street line exists; without one, the
                    // split-address attributes are not written.
                    if (team.Person.Address1 != null && team.Person.Address1.Address1 != null)
                    {
                        var addr = team.Person.Address1.Address1.ToString();
                        // The second line is joined with a single space only when it has visible
                        // text, so "12 Main St" and "Apt 4" become "12 Main St Apt 4".
                        if (!String.IsNullOrWhiteSpace(team.Person.Address1.Address2)) { 
                            addr += " " + team.Person.Address1.Address2.ToString();
                        }

                        /* parse address */
                        var addrComponent = AddressParser.Parse(addr);
                        // A component that comes back null removes its attribute rather than
                        // writing an empty one.
                        eCareTeamMember.SetAttributeValue(XName.Get("primaryAddressNumber"), addrComponent.PrimaryAddressNumber);
                        eCareTeamMember.SetAttributeValue(XName.Get("predirectional"), addrComponent.Predirectional);
                        eCareTeamMember.SetAttributeValue(XName.Get("streetName"), addrComponent.StreetName);
                        // XML names are case sensitive, so this lowercase suffix for the street
                        // suffix sits beside the name Suffix written earlier.
                        eCareTeamMember.SetAttributeValue(XName.Get("suffix"), addrComponent.Suffix);
                        eCareTeamMember.SetAttributeValue(XName.Get("postdirectional"), addrComponent.Postdirectional);
                        eCareTeamMember.SetAttributeValue(XName.Get("secondaryAddressIdentifier"), addrComponent.SecondaryAddressIdentifier);
                        eCareTeamMember.SetAttributeValue(XName.Get("secondaryAddress"), addrComponent.SecondaryAddress);
                    }
                }
            }
        }

        /// <summary>
        /// Returns every plan stored for the patient, inactive ones included; the inactive date
        /// only becomes an attribute later.
        /// </summary>
        private Neo.Core.IEntityObjectList<PatientCP_CarePlan> GetCarePlans(IHintConfiguration hintConfiguration)
        {
            return new PatientCP_CarePlanFactory(hintConfiguration.ObjectContext)
                .Find("PatientUid", hintConfiguration.PatientUid);
        }
    }
}
