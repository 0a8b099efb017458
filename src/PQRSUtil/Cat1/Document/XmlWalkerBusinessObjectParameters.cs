/*
 * Business-object state carried down the walk: the object context, the current entity and its
 * business object name.
 */
namespace PQRSUtil.Cat1.Document
{
    using global::Neo.Core;

    internal class XmlWalkerBusinessObjectParameters
    {
        /// <summary>
        /// FieldMappingXmlWalker copies the parent's parameters and overrides fields on the copy,
        /// so the parent's values are never changed.
        /// </summary>
        public XmlWalkerBusinessObjectParameters(XmlWalkerBusinessObjectParameters parameters)
        {
            this.BusinessObjectName = parameters.BusinessObjectName;
            this.EntityObject = parameters.EntityObject;
            this.ObjectContext = parameters.ObjectContext;
        }

        public XmlWalkerBusinessObjectParameters()
        {
        }

        public string BusinessObjectName { get; set; }

        public IEntityObject EntityObject { get; set; }

        public ObjectContext ObjectContext { get; set; }
    }
}
