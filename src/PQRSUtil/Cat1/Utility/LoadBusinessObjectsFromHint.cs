/*
 * Prefetches business objects into an object context, driven by a hint XML. Every element in the
 * hint with a non-empty Uid attribute is collected under its element name. Then one fetch is
 * issued per name: its qualifier ORs all collected Uids against that entity's first primary key
 * column, and its spans come from the load-span XML. Load is the only public entry point. The
 * fetched objects stay in the object context and nothing is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Neo.Core;
using Neo.Core.Qualifiers;
using cyviRix.Framework.Util;
using cyviRix.Framework.Xml;

namespace PQRSUtil.Cat1.Utility
{
    /// <summary>
    /// Hint queries the business object context for the required objects and prefetches them.
    /// If the hint cannot be found in the business objects, then nothing happens. It's a potential big performance issue avoided.
    /// </summary>
    class LoadBusinessObjectsFromHint
    {
        /// <summary>
        /// Tracks a businessObjectName to Guid map.
        /// </summary>
        private readonly TrackedLists<Guid> businessObjectsRequired;

        private readonly ObjectContext objectContext;

        private readonly LoadObjectsFromSpanXml loadObjectsFromSpanXml;

        public LoadBusinessObjectsFromHint(ObjectContext objectContext, XDocument loadSpanXml)
        {
            // Maps an element name to the Uids gathered for it; nothing in this class clears it,
            // so a second Load call fetches again the Uids gathered by earlier calls.
            this.businessObjectsRequired = new TrackedLists<Guid>(false);
            this.objectContext = objectContext;
            this.loadObjectsFromSpanXml = new LoadObjectsFromSpanXml(loadSpanXml);
        }

        public void Load(string hint)
        {
            // The Uids must all be collected first, so that each business object name gets one
            // combined fetch rather than one fetch per element.
            this.BuildObjectsRequired(hint);
            this.GetRequiredBusinessObjects();
        }

        private void BuildObjectsRequired(string hint)
        {
            // Descendants of an XDocument includes the root element, so a Uid attribute at any
            // depth, the root included, is picked up; a hint that is not well-formed XML makes
            // Parse throw.
            var elements = XDocument.Parse(hint).Descendants().Where(x => x.Attribute("Uid") != null);
            foreach (var element in elements)
            {
                var uidValue = XUtil.GetAttributeValue<string>(element, "Uid", null);
                if (!string.IsNullOrEmpty(uidValue))
                {
                    // The element name becomes the entity name, so an element named X with a Uid
                    // attribute is queued for entity X; a Uid value that is not a GUID makes the
                    // Guid constructor throw.
                    this.businessObjectsRequired.AddTrackedItem(element.Name.ToString(),
                        new Guid(uidValue));
                }
            }
        }

        private Qualifier CreateQualifier(string primaryKey, IEnumerable<Guid> uids)
        {
            var qualifier = new DynamicQualifier();
            // A single multiple-OR condition covers every Uid, so for three Uids a, b and c the
            // match is key = a OR key = b OR key = c.
            qualifier.AppendMultipleOrCondition(primaryKey, DynamicQualifier.ComparisonType.Equal, uids.ToArray());
            return qualifier.Qualifer;
        }

        private void GetBusinessObjects(string businessObjectName, IList<Guid> uids)
        {
            // Returning here keeps the fetch from running with an empty OR condition.
            if (uids == null || !uids.Any())
            {
                return; // nothing to get
            }

            // The element name from the hint must match an entity map name known to the factory.
            var entityMap = ObjectContext.EntityMapFactory.GetMap(businessObjectName);
            var primaryKey = this.LookupPrimaryKey(entityMap);

            // build the fetch specification
            var qualifier = this.CreateQualifier(primaryKey, uids);
            var fetchSpecification = new FetchSpecification(entityMap) { Qualifier = qualifier };

            // load the spans based on the XML
            var spans = this.loadObjectsFromSpanXml.RelatedObjectsToFetch(businessObjectName);
            // Spans are assigned only when the span XML lists related objects; otherwise the fetch
            // keeps its default spans.
            if (spans != null && spans.Count > 0)
            {
                fetchSpecification.Spans = spans.ToArray();
            }

            // request the Uids
            this.objectContext.GetObjects(
                fetchSpecification,
                false,
                GetObjectsRules.LazyLoadChild | GetObjectsRules.LoadChild);
        }

        private void GetRequiredBusinessObjects()
        {
            foreach (var kvp in this.businessObjectsRequired)
            {
                // Each key is an element name from the hint, and each value is its list of Uids.
                this.GetBusinessObjects(kvp.Key, kvp.Value);
            }
        }


        private string LookupPrimaryKey(IEntityMap entityMap)
        {
            // Only the first primary key column is used as the column the Uids are compared
            // against.
            return entityMap.PrimaryKeyColumns[0];
        }
    }
}
