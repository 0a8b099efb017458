/*
 * Generates a Cat1 document from a database context without saving anything. GenerateCat1Document
 * opens an object context and hands it, with the arguments and hint, to a new Cat1DocumentCreator.
 * It returns the result after the context is disposed.
 */
using FrameworkBO.Util.Cat1Config;
using cyviRix.Framework.Interfaces;

namespace PQRSUtil.Cat1.Service
{
    public class Cat1DocumentCreatorUsingIdbContext : ICat1DocumentCreatorUsingIdbContext
    {
        public Cat1GeneratedDocument GenerateCat1Document(IDBContext dbContext, Cat1DocumentCreationArguments creationArguments, string hint)
        {
            using (var objectContext = dbContext.GetObjectContext("Cat1DocumentCreatorUsingIdbContext.GenerateCat1Document"))
            {
                return GenerateDocument(objectContext, creationArguments, hint);
            }
        }

        private Cat1GeneratedDocument GenerateDocument(Neo.Core.ObjectContext objectContext, Cat1DocumentCreationArguments creationArguments, string hint)
        {
            ICat1DocumentCreator generator = new Cat1DocumentCreator();
            return generator.GenerateCat1Document(objectContext, creationArguments, hint);
        }
    }
}
