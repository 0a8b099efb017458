/*
 * Document type that adds nothing to Cat1DocumentBase beyond passing along its context and
 * request.
 */
namespace PQRSUtil.Cat1.Document.Pqrs
{
    using global::Neo.Core;

    internal class Cat1PqrsDocument : Cat1DocumentBase
    {
        public Cat1PqrsDocument(ObjectContext objectContext, Cat1DocumentCreationRequest creationRequest)
            : base(objectContext, creationRequest)
        {
        }
    }
}
