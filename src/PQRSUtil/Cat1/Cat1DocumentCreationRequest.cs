using System;
using FrameworkBO.Util.Cat1Config;
using cyviRix.Prm.BusinessObject;

namespace PQRSUtil.Cat1
{
    using PQRSUtil.Cat1.Utility;

    /// <summary>
    /// Describes the passed in Cat1 document configuration.
    /// </summary>
    [Serializable]
    internal class Cat1DocumentCreationRequest
    {
        /// <summary>
        /// hint is optional and defaults to null.
        /// </summary>
        public Cat1DocumentCreationRequest(Cat1DocumentCreationArguments creationArguments, Cat1DocumentConfiguration documentConfiguration, string hint = null)
        {
            this.CreationArguments = creationArguments;
            this.DocumentConfiguration = documentConfiguration;
            this.Hint = hint;
        }

        /// <summary>
        /// The general properties to create the document.
        /// </summary>
        public Cat1DocumentCreationArguments CreationArguments { get; private set; }

        /// <summary>
        /// Gets the document configuration used to create the document.
        /// </summary>
        public Cat1DocumentConfiguration DocumentConfiguration { get; private set; }

        /// <summary>
        /// Provides the name of the measure for this document.
        /// </summary>
        public string DocumentName
        {
            get
            {
                return this.DocumentConfiguration.DocumentName;
            }
        }

        /// <summary>
        /// The Cat1 document type of the document configuration.
        /// </summary>
        public ListRuleMeasureBase.Cat1_DocumentTypes Cat1DocumentType
        {
            get
            {
                return this.DocumentConfiguration.Cat1DocumentType;
            }
        }

        /// <summary>
        /// The hint for Cat1 document generation.
        /// </summary>
        public string Hint { get; set; }

        /// <summary>
        /// Generate Cda section specified by this CdaSections.
        /// </summary>
        public CdaSections CdaSections { get; set; }
    }
}
