/*
 * Document type that adds nothing to Cat1DocumentBase beyond passing along its context and
 * request.
 */
namespace PQRSUtil.Cat1.Document.Muii
{
    using global::Neo.Core;

    internal class Cat1MuiiDocument : Cat1DocumentBase
    {
        public Cat1MuiiDocument(ObjectContext objectContext, Cat1DocumentCreationRequest creationRequest)
            : base(objectContext, creationRequest)
        {
        }
    }
}
