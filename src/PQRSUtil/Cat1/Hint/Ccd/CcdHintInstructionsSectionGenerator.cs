/*
 * Builds an "Instructions" XML element in two steps. It first adds one VisitComment per visit,
 * taking the lowest DisplayOrder comment and adding the provider's street address split into
 * components. It then adds a PatientStory element when the patient has a story, with the story's
 * HTML stripped down to plain text.
 */
using cyviRix.Prm.BusinessObject;
using Neo.Core;
using Neo.Framework;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace PQRSUtil.Cat1.Hint.Ccd
{
    internal class CcdHintInstructionsSectionGenerator : IHintSectionGenerator
    {
        public XElement Generate(IHintConfiguration hintConfiguration)
        {
            XElement secElem = new XElement("Instructions");
            IEnumerable<VisitComment> visitComments = GetVisitsCommentsForAllVisits(hintConfiguration);

            foreach (VisitComment visitComment in visitComments)
            {
                XElement commentElement = CreateVisitCommentElement(visitComment);
                secElem.Add(commentElement);
            }

            Patient patient = GetPatient(hintConfiguration.ObjectContext, hintConfiguration.PatientUid);
            if (!string.IsNullOrEmpty(patient.PatientStory))
            {
                secElem.Add(GetPatientStory(patient));
            }

            return secElem;
        }

        /// <summary>
        /// Yields at most one comment per visit, in visit order; visits without comments contribute
        /// nothing.
        /// </summary>
        private IEntityObjectList<VisitComment> GetVisitsCommentsForAllVisits(IHintConfiguration hintConfiguration)
        {
            IEntityObjectList<VisitComment> firstComments = new EntityObjectList<VisitComment>();
            IEntityObjectList<Visit> visits = hintConfiguration.GetVisits();

            if (visits.Count > 0)
            {
                foreach (Visit visit in visits)
                {
                    if (visit.VisitCommentVisit != null && visit.VisitCommentVisit.Count > 0)
                    {
                        VisitCommentRelation comments = visit.VisitCommentVisit;
                        // Sorting first makes First() pick the lowest DisplayOrder. The sort
                        // reorders the visit's own relation in place. The Count check above keeps
                        // First() from running on an empty relation.
                        comments.Sort("DisplayOrder", SortDirection.Ascending);

                        VisitComment firstComment = comments.First();
                        if (firstComment != null)
                        {
                            firstComments.Add(firstComment);
                        }
                    }
                }
            }

            return firstComments;
        }

        private XElement GetPatientStory(Patient pat)
        {
            // The story is stored as HTML, so it is reduced to text before being written as an
            // attribute.
            string storyText = HtmlToText(pat.PatientStory);

            XElement storyElement = new XElement("PatientStory");
            storyElement.SetAttributeValue("Uid", pat.PersonUid);
            storyElement.SetAttributeValue("LMDate", pat.LastModifiedDate);
            storyElement.SetAttributeValue("patientStoryString", storyText);

            return storyElement;
        }

        private string HtmlToText(string htmlString)
        {
            // Script and style blocks are removed before the general tag strip, which would
            // otherwise keep their inner code as text. Singleline lets a block span lines, and the
            // lazy match ends each block at its first closing tag.
            Regex scriptAndStyle = new Regex("(\\<script(.+?)\\</script\\>)|(\\<style(.+?)\\</style\\>)", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            htmlString = scriptAndStyle.Replace(htmlString, string.Empty);
            // Removes each tag lazily, one at a time. For example, "<p>Hi&nbsp;<b>there</b></p>"
            // becomes "Hi&nbsp;there" here and "Hithere" after the next step.
            htmlString = Regex.Replace(htmlString, "<.*?>", string.Empty);
            // Only &nbsp; is removed; other entities such as &amp; stay as written.
            htmlString = htmlString.Replace("&nbsp;", string.Empty);
            return htmlString;
        }

        /// <summary>
        /// Fetches the patient whose PersonUid matches, using a qualifier built from the uid.
        /// </summary>
        private Patient GetPatient(ObjectContext objectContext, Guid patientUid)
        {
            FetchSpecification<Patient> fetchSpecification = new FetchSpecification<Patient>(objectContext);
            fetchSpecification.Qualifier = Qualifier.Format("PersonUid={0}", patientUid);
            return fetchSpecification.GetObject();
        }

        /// <summary>
        /// Address attributes are added only when the provider's person has a first address line.
        /// Components the parser leaves null are omitted by SetAttributeValue.
        /// </summary>
        private XElement CreateVisitCommentElement(VisitComment visitComment)
        {
            XElement commentElement = new XElement("VisitComment");
            commentElement.SetAttributeValue("Uid", visitComment.VisitCommentUid);
            commentElement.SetAttributeValue("VisitUid", visitComment.VisitUid);

            var providerAddress = visitComment.Visit.Provider.Person.Address1;
            if (providerAddress != null && providerAddress.Address1 != null)
            {
                string streetAddress = providerAddress.Address1.ToString();
                // A non-blank second line is joined with a space, so "12 N Main St" and "Suite 4"
                // are parsed together as "12 N Main St Suite 4".
                if (!string.IsNullOrWhiteSpace(providerAddress.Address2))
                {
                    streetAddress = streetAddress + " " + providerAddress.Address2.ToString();
                }

                AddressComponents components = AddressParser.Parse(streetAddress);
                commentElement.SetAttributeValue("primaryAddressNumber", components.PrimaryAddressNumber);
                commentElement.SetAttributeValue("predirectional", components.Predirectional);
                commentElement.SetAttributeValue("streetName", components.StreetName);
                commentElement.SetAttributeValue("suffix", components.Suffix);
                commentElement.SetAttributeValue("postdirectional", components.Postdirectional);
                commentElement.SetAttributeValue("secondaryAddressIdentifier", components.SecondaryAddressIdentifier);
                commentElement.SetAttributeValue("secondaryAddress", components.SecondaryAddress);
            }

            return commentElement;
        }
    }
}
