/*
 * Resolves output values for document fields from interface code mappings or from entity
 * properties. Problems can be reported through an optional event aggregator.
 */
namespace PQRSUtil.Cat1.Document
{
    using global::Neo.Core;
    using cyviRix.Framework.Interfaces;
    using cyviRix.Prm.BusinessObject;
    using Utility;

    internal class LookupValue
    {
        private readonly IEventAggregator eventAggregator;
        private readonly string lookupType;

        public LookupValue(IEventAggregator eventAggregator, string lookupType)
        {
            this.lookupType = lookupType;
            this.eventAggregator = eventAggregator;
        }

        /// <summary>
        /// Looks for a mapping matching the code system and the local code, then falls back to the
        /// code system's default mapping. When neither exists, the value is returned unchanged and
        /// displayName keeps whatever the caller passed in.
        /// </summary>
        public string GetCodeSystemValue(ObjectContext objectContext, string value, string codeSystem, ref string displayName)
        {
            var mappingFactory = new InterfaceDataMappingFactory(objectContext);

            var mapping = mappingFactory.FindFirst("Rootid={0} AND PRMCode={1}", codeSystem, value);
            if (mapping == null)
            {
                mapping = mappingFactory.FindUnique("Rootid={0} AND IsDefault={1}", codeSystem, true);
            }

            if (mapping == null)
            {
                return value;
            }

            // On a match, the display name comes from CCDPrintName and the returned code from
            // CCDCode.
            displayName = mapping.CCDPrintName;
            return mapping.CCDCode;
        }

        public string Lookup(string value)
        {
            var eventMsg = new LookupErrorEventMessage("Lookup not Implemented", string.Format("{0} {1}", this.lookupType, value));
            this.OnError(eventMsg);

            return "";
        }

        public string GetObjectValue(ObjectContext objectContext, string businessObject, string fieldName, IEntityObject entityObject)
        {
            // With no entity given, the first object of this business object in the object table
            // is used.
            if (entityObject == null)
            {
                var entityObjects = objectContext.ObjectTable.GetObjects(businessObject);
                if (entityObjects != null && entityObjects.Count > 0)
                {
                    entityObject = entityObjects[0];
                }
            }

            // Convert.ToString turns a null property value into an empty string.
            return System.Convert.ToString(entityObject != null ? entityObject.GetPropertyPath(fieldName, false) : "");
        }

        public string GetCoalescedValue(ObjectContext objectContext, string businessObject, string fieldsToCoalesce, IEntityObject entityObject)
        {
            if (entityObject == null)
            {
                var entityObjects = objectContext.ObjectTable.GetObjects(businessObject);
                if (entityObjects != null && entityObjects.Count > 0)
                {
                    entityObject = entityObjects[0];
                }
            }

            // The coalescing across fieldsToCoalesce is delegated to
            // EntityObjectNullableFieldCoalesce, which is built with the "##COALESCE##" marker.
            var coalesce = new EntityObjectNullableFieldCoalesce("##COALESCE##");
            return System.Convert.ToString(coalesce.GetCoalescedValue(entityObject, fieldsToCoalesce));
        }

        public string GetSpecialObjectValue(ObjectContext objectContext, string businessObject, string fieldName, IEntityObject entityObject)
        {
            throw new cyviRix.Framework.Exceptions.DeveloperException("GetSpecialObjectValue not Implemented");
        }

        private void OnError(LookupErrorEventMessage eventMsg)
        {
            // Errors are dropped silently when no aggregator was supplied.
            if (this.eventAggregator == null)
            {
                return;
            }

            this.eventAggregator.Publish(eventMsg);
        }
    }
}
