using System;
using System.Linq;
using Neo.Core;

namespace PQRSUtil.Cat1.Utility
{
    /// <summary>
    /// Returns the first non-empty property of those listed in a coalesce expression.
    /// </summary>
    public class EntityObjectNullableFieldCoalesce
    {
        private readonly string coalesceTag;

        /// <summary>
        /// Initializes a new EntityObjectCoalesce.
        /// </summary>
        /// <param name="coalesceTag">The string which precedes a list of fields. E.g. "Coalesce:prop1:prop2..."</param>
        public EntityObjectNullableFieldCoalesce(string coalesceTag)
        {
            this.coalesceTag = coalesceTag;
        }

        /// <summary>
        /// Looks for the first non-empty property found in the fields to coalesce in the EntityObject, is it exists or returns null.
        /// </summary>
        /// <param name="eo">The entity object.</param>
        /// <param name="fieldsToCoalesce">The string containing a list of fields which are preceded by the <see cref="coalesceTag"/>. The list is in the format: "prefix:prop1:prop2..."</param>
        /// <returns>The first non-empty property value or null.</returns>
        public object GetCoalescedValue(IEntityObject eo, string fieldsToCoalesce)
        {
            if (eo == null)
            {
                return null;
            }

            // Without the tag the whole string is one property path; for "Coalesce:A:B" with tag
            // "Coalesce" the paths A then B are tried.
            var coalescedIndex = fieldsToCoalesce.IndexOf(coalesceTag, StringComparison.Ordinal);
            if (coalescedIndex == -1)
            {
                return eo.GetPropertyPath(fieldsToCoalesce, false);
            }

            return fieldsToCoalesce.Substring(coalescedIndex + coalesceTag.Length)
                .Split(new[] { ':' })
                .Where(field => !string.IsNullOrEmpty(field))
                .Select(field => eo.GetPropertyPath(field, false))
                .FirstOrDefault(property => property != null);
        }
    }
}
