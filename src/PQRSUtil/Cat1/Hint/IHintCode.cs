/*
 * Declares the coding helper contract. It has a set of Add…Code methods, each tied to one code
 * system by name, that take an entity object plus the names of the properties to use. Alongside
 * these are methods to get a single Coding, to read a list of Codings from named properties, and
 * to build an entity object from such a list.
 */
using Neo.Framework;
using Neo.Core;
using System.Collections.Generic;

namespace PQRSUtil.Cat1.Hint
{
    public interface IHintCode
    {
         Coding GetCode();

        /// <summary>
        /// The params array lets a caller pass any number of property names, including none.
        /// </summary>
        void AddNcqaCode(IEntityObject entityObject, params string[] propertyNames);

        void AddLoincCode(IEntityObject entityObject, params string[] propertyNames);

        void AddLoincNoCode(IEntityObject entityObject, params string[] propertyNames);

        void AddSnomedCtCode(IEntityObject entityObject, params string[] propertyNames);

        void AddAnatomicalLocationSnomedCtCode(IEntityObject entityObject, params string[] propertyNames);

        void AddMedicationSnomedCtCode(IEntityObject entityObject, params string[] propertyNames);

        void AddIcd9Code(IEntityObject entityObject, params string[] propertyNames);

        void AddIcd10Code(IEntityObject entityObject, params string[] propertyNames);

        void AddSnomedCt2RxNormCode(IEntityObject entityObject, params string[] propertyNames);

        void AddSnomedCt2NdfRtCode(IEntityObject entityObject, params string[] propertyNames);

        void AddCpt4Code(IEntityObject entityObject, params string[] propertyNames);

        void AddHcpcsCode(IEntityObject entityObject, params string[] propertyNames);

        void AddCvxCode(IEntityObject entityObject, params string[] propertyNames);

        /// <summary>
        /// Takes a list of Coding values and returns an entity object built from them.
        /// </summary>
        IEntityObject GetCodingObject(List<Coding> codes);

        /// <summary>
        /// Returns the codings read from the given properties of the entity object.
        /// </summary>
        List<Coding> GetCoding(IEntityObject entityObject, params string[] propertyNames);



    }
}
