using System;
using System.Linq;
using System.Xml.Linq;
using cyviRix.Framework.Exceptions;
using cyviRix.Framework.Xml;
using cyviRix.Prm.BusinessObject;
using Neo.Core;

namespace PQRSUtil.Cat1.Utility
{
    /// <summary>
    /// Configure CdaSections.
    /// </summary>
    public class CdaSections
    {
        private XDocument cdaSections;

        public CdaSections(Guid cdaSectionUid)
        {
            this.CdaSectionUid = cdaSectionUid;
        }

        /// <summary>
        /// Cda section identifier
        /// </summary>
        public Guid CdaSectionUid { get; set; }

        public class Filter
        {
            public Filter(Guid filterUid, string findTableName, string filterName, string filterType, NeoDate startDate, NeoDate endDate)
            {
                this.FilterUid = filterUid;
                this.FindTableName = findTableName;
                this.FilterName = filterName;
                this.FilterType = filterType;
                this.StartDate = startDate;
                this.EndDate = endDate;
            }

            public NeoDate EndDate { get; set; }

            public string FilterName { get; set; }

            public string FilterType { get; set; }

            public Guid FilterUid { get; set; }

            public string FindTableName { get; set; }

            public NeoDate StartDate { get; set; }
        }

        /// <summary>
        /// Gets the Filter for specified entity type
        /// </summary>
        /// <param name="sectionName">The section name.</param>
        /// <returns>The filter, or null if there is no configuration.</returns>
        public Filter GetFilter(string sectionName)
        {
            // if there is no configuration, there is no filter
            if (this.cdaSections == null || this.cdaSections.Root == null)
            {
                return null;
            }

            // A missing section gives a null filterSection, which is passed to the attribute reads
            // below as is.
            var filterSection =
                this.cdaSections.Root.Elements("section").FirstOrDefault(
                    s => XUtil.GetAttributeValue<string>(s, "name", null) == sectionName);

            Guid filterUid = XUtil.GetAttributeValue(filterSection, "filterUid", new Guid());
            string findTableName = XUtil.GetAttributeValue<string>(filterSection, "findTableName", null);
            string filterName = XUtil.GetAttributeValue<string>(filterSection, "findName", null);
            string filterType = XUtil.GetAttributeValue<string>(filterSection, "findType", null);
            string strStartDate = XUtil.GetAttributeValue<string>(filterSection, "StartDate", null);
            string strEndDate = XUtil.GetAttributeValue<string>(filterSection, "EndDate", null);

            NeoDate startDate = ConvertToNeoDate(strStartDate);
            NeoDate endDate = ConvertToNeoDate(strEndDate);

            return new Filter(filterUid, findTableName, filterName, filterType, startDate, endDate);
        }

        /// <summary>
        /// Whether to include the section or not.
        /// </summary>
        /// <remarks>
        /// If no configuration is loaded, then it will always include the section.
        /// </remarks>
        /// <param name="sectionName">The section name.</param>
        /// <returns>True or false.</returns>
        public bool IncludeSection(string sectionName)
        {
            // if there is no configuration, then include it by default
            if (this.cdaSections == null || this.cdaSections.Root == null)
            {
                return true;
            }

            var section =
                this.cdaSections.Root.Elements("section").FirstOrDefault(
                    s => XUtil.GetAttributeValue<string>(s, "name", null) == sectionName);

            // if the section is not configured, include it by default
            if (section == null)
            {
                return true;
            }

            // if the section is configured, then there is a default include, false
            string strInclude = XUtil.GetAttributeValue<string>(section, "include", null);
            // A configured section with no include attribute is excluded, unlike an unconfigured
            // one.
            if (string.IsNullOrEmpty(strInclude))
            {
                return false;
            }

            // if the value of the attribute is "true", then include
            return strInclude.Equals("true", StringComparison.OrdinalIgnoreCase);
        }

        public void LoadCdaSection(ObjectContext objectContext)
        {
            // An empty uid leaves no configuration, so every section is included and no filter
            // applies.
            if (this.CdaSectionUid == Guid.Empty)
            {
                return;
            }
            
            var cdaSection = objectContext.GetObjectFromTable<ListCDASection>(this.CdaSectionUid, ObjectContext.LoadRules.LazyLoadChild | ObjectContext.LoadRules.LoadChild);
            if (cdaSection == null)
            {
                throw new DeveloperException("The cda section " + this.CdaSectionUid + " could not be loaded");
            }

            // An empty SectionsIncluded also leaves no configuration.
            if (!string.IsNullOrEmpty(cdaSection.SectionsIncluded))
            {
                this.cdaSections = XDocument.Parse(cdaSection.SectionsIncluded);
            }
        }

        /// <summary>
        /// Cda Sections document.
        /// </summary>
        public XDocument CDASections
        {
            get { return this.cdaSections; }
        }

        private NeoDate ConvertToNeoDate(string date)
        {
            if (!string.IsNullOrEmpty(date))
            {
                DateTime parsedDate;
                // A date that does not parse becomes DateTime.MinValue, since the TryParse result
                // is ignored.
                DateTime.TryParse(date, out parsedDate);
                return new NeoDate(parsedDate);
            }
            else
            {
                return new NeoDate();
            }
        }
    }
}
