/*
 * Creates the configured ICat1Document from the type name in the document configuration, passing
 * the object context and creation request as constructor arguments. It then prepares the
 * document's hint and business objects before returning it.
 */
using cyviRix.Prm.BusinessObject;
using Neo.Core;
using System;

namespace PQRSUtil.Cat1.Document
{
    internal class Cat1DocumentFactory
    {
        public ICat1Document Create(ObjectContext objectContext, Cat1DocumentCreationRequest creationRequest)
        {
           
            try
            {
                // A null result and a TypeLoadException both become DeveloperException. A created
                // object that isn't an ICat1Document fails the cast with InvalidCastException,
                // which is not caught here.
                var created = (ICat1Document)Framework.Activation.TypeResolver.CreateInstance(creationRequest.DocumentConfiguration.Cat1DocumentAqn, objectContext, creationRequest);
                if (created == null)
                {
                    throw new cyviRix.Framework.Exceptions.DeveloperException("Unable to Create instance for Cat1DocumentAQN: " + creationRequest.DocumentConfiguration.Cat1DocumentAqn);
                }
                Setup(created);
                return created;
            }
            catch (TypeLoadException e)
            {
                throw new cyviRix.Framework.Exceptions.DeveloperException("Unable to Create instance for Cat1DocumentAQN: " + creationRequest.DocumentConfiguration.Cat1DocumentAqn, e);
            }
        }

        private void Setup(ICat1Document created)
        {
            // The hint is generated first because LoadBusinessObjectsFromHint reads it and does
            // nothing when it is empty.
            created.GenerateHint();
            created.LoadBusinessObjectsFromHint();
        }
    }
}
