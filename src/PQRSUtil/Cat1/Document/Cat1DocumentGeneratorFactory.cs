/*
 * Creates the configured ICat1DocumentGenerator for a measure. It validates the creation arguments
 * and looks up the document configuration by the measure's id. It then loads the CDA sections into
 * a creation request and builds the Cat1 document. Finally it instantiates the generator type
 * named by the configuration, passing that document as the only constructor argument. Callers can
 * pass in an ObjectContext or let the factory open one from an IDBContext.
 */
namespace PQRSUtil.Cat1.Document
{
    using System;
    using System.Linq;
    using global::Framework.Activation;
    using global::cyviRix.Framework.Exceptions;
    using global::cyviRix.Framework.Interfaces;
    using global::Neo.Core;
    using global::FrameworkBO.Util.Cat1Config;
    using global::PQRSUtil.Cat1.Utility;
    using Hint;

    internal class Cat1DocumentGeneratorFactory
    {
        public ICat1DocumentGenerator CreateUsingExistingObjectContext(ObjectContext objectContext, Cat1DocumentCreationArguments creationArguments, string hint = null)
        {
            return this.CreateGenerator(objectContext, creationArguments, hint);
        }

        public ICat1DocumentGenerator CreateUsingNewObjectContext(IDBContext dbContext, Cat1DocumentCreationArguments creationArguments, string hint = null)
        {
            // The context opened here is disposed when this method returns, so it is used only
            // while the generator is built.
            using (var objectContext = dbContext.GetObjectContext("Cat1DocumentGeneratorFactory.CreateUsingNewObjectContext", true, null))
            {
                return this.CreateGenerator(objectContext, creationArguments, hint);
            }
        }

        private ICat1DocumentGenerator CreateGenerator(ObjectContext objectContext, Cat1DocumentCreationArguments creationArguments, string hint)
        {
            // Arguments are checked before any database lookup, so a missing patient id fails
            // without touching the context.
            this.ValidateCreationArguments(creationArguments);
            var documentConfiguration = new Cat1DocumentConfigurationLookup().Lookup(objectContext, creationArguments.RuleMeasureUid);
            this.ValidateConfigurationArguments(documentConfiguration);

            var creationRequest = new Cat1DocumentCreationRequest(creationArguments, documentConfiguration, hint);
            // The CDA sections are loaded before the Cat1 document is created, so the document
            // factory receives a request that already holds them.
            var sections = new CdaSections(creationRequest.CreationArguments.CdaSectionUid);
            sections.LoadCdaSection(objectContext);
            creationRequest.CdaSections = sections;

            var cat1Document = new Cat1DocumentFactory().Create(objectContext, creationRequest);

            ICat1DocumentGenerator instance = this.CreateDocumentGeneratorInstance(documentConfiguration.Cat1DocumentGeneratorAqn, cat1Document);

            // A null from the type resolver is turned into the same exception a type-load failure
            // produces.
            if (instance != null)
            {
                return instance;
            }

            throw new DeveloperException("Unable to Create instance for Cat1DocumentGeneratorAQN: " + documentConfiguration.Cat1DocumentGeneratorAqn);
        }

        private ICat1DocumentGenerator CreateDocumentGeneratorInstance(string aqn, ICat1Document cat1Document)
        {
            try
            {
                // The named type must have a constructor taking an ICat1Document. Only
                // TypeLoadException is wrapped; other resolver exceptions propagate unchanged.
                return (ICat1DocumentGenerator)TypeResolver.CreateInstance(aqn, new object[] { cat1Document });
            }
            catch (TypeLoadException e)
            {
                throw new DeveloperException("Unable to Create instance for Cat1DocumentGeneratorAQN: " + aqn, e);
            }
        }

        private void ValidateConfigurationArguments(Cat1DocumentConfiguration documentConfiguration)
        {
            // Rejects a missing configuration and any of the four required strings that is null or
            // empty.
            if (documentConfiguration == null)
            {
                throw new DeveloperException("Null documentConfiguration");
            }

            if (string.IsNullOrEmpty(documentConfiguration.Cat1Xslt))
            {
                throw new DeveloperException("Null creationArguments.Cat1Xslt");
            }

            if (string.IsNullOrEmpty(documentConfiguration.Cat1FieldMapping))
            {
                throw new DeveloperException("Null creationArguments.Cat1FieldMapping");
            }

            if (string.IsNullOrEmpty(documentConfiguration.Cat1DocumentAqn))
            {
                throw new DeveloperException("Null creationArguments.Cat1DocumentAQN");
            }

            if (string.IsNullOrEmpty(documentConfiguration.Cat1DocumentGeneratorAqn))
            {
                throw new DeveloperException("Null creationArguments.Cat1DocumentGeneratorAQN");
            }
        }

        private void ValidateCreationArguments(Cat1DocumentCreationArguments creationArguments)
        {
            if (creationArguments == null)
            {
                throw new DeveloperException("Null creationArguments");
            }

            // Guid.Empty counts as an absent patient id.
            if (creationArguments.PatientUid == Guid.Empty)
            {
                throw new DeveloperException("Null creationArguments.PatientUid");
            }
        }
    }
}
