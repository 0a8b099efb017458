/*
 * Assembles the hint XML string from the sections listed in the configuration. Generate first lets
 * the configuration bind to the object context, then builds one root element named by RootId. It
 * appends the output of each section generator and serializes the document through an XmlWriter
 * into a string. Generators are found by reflection: each section's class attribute is matched
 * against the simple names of concrete IHintSectionGenerator classes in loaded assemblies whose
 * name starts with PQRS. A fresh instance is created per section.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Neo.Core;

namespace PQRSUtil.Cat1.Hint
{
    class HintGenerator
    {
        /// <summary>
        /// Holds the whole output document, which is filled by Generate through StartDocument and
        /// GenerateHintSections.
        /// </summary>
        private readonly XDocument dHint;
        /// <summary>
        /// Caches the candidate generator types, filled on the first lookup and reused for later
        /// sections.
        /// </summary>
        private IEnumerable<Type> derivedClasses;

        public HintGenerator()
        {
            dHint = new XDocument();
        }

        public string Generate(ObjectContext objectContext, IHintConfiguration hintConfiguration)
        {
            hintConfiguration.Configure(objectContext);
            GenerateHintSections(hintConfiguration);
            var sb = new StringBuilder();
            using (var writer = XmlWriter.Create(sb))
            {
                dHint.Save(writer);
            }
            return sb.ToString();
        }

        private void GenerateHintSections(IHintConfiguration hintConfiguration)
        {
            var root = StartDocument(hintConfiguration);

            // A section is used when it has a class attribute and its inactive attribute is not
            // exactly "true". A class name that matches no generator type is skipped silently. The
            // query is lazy, so each generator runs only as the foreach below consumes it, in
            // document order.
            var sections = hintConfiguration.ObjectsToInclude.Descendants("section")
                .Where(el => el.Attribute("class") != null && (string)el.Attribute("inactive") != "true")
                .Select(el => new { className = (string)el.Attribute("class") })
                .Select(section => GetHintSectionGenerator(section.className))
                .Where(hsg => hsg != null)
                .Select(hsg => hsg.Generate(hintConfiguration));

            foreach (var section in sections)
            {
                root.Add(section);
            }
        }

        private XElement StartDocument(IHintConfiguration hintConfiguration)
        {
            var root = new XElement(hintConfiguration.RootId);
            dHint.Add(root);
            return root;
        }

        /// <summary>
        /// Matching is by simple type name, so two qualifying classes with the same name in
        /// different namespaces resolve to whichever is found first. The type needs a public
        /// parameterless constructor for Activator.CreateInstance.
        /// </summary>
        private IHintSectionGenerator GetHintSectionGenerator(string className)
        {
            if (string.IsNullOrEmpty(className))
                return null;

            Type iHintSectionGenerator = typeof(IHintSectionGenerator);

            return GetLisOfClassesDerivedFromIHintSectionGenerator()
                .Where(type => iHintSectionGenerator.IsAssignableFrom(type) && !type.IsInterface && !type.IsAbstract && !type.IsGenericType && type.IsClass && type.Name == className)
                .Select(type => (IHintSectionGenerator)Activator.CreateInstance(type))
                .FirstOrDefault();
        }

        private IEnumerable<Type> GetLisOfClassesDerivedFromIHintSectionGenerator()
        {
            // An empty cached list counts as not cached, so the assembly scan runs again on the
            // next lookup.
            if (derivedClasses != null && derivedClasses.Any())
                return derivedClasses;

            // Only assemblies already loaded into the AppDomain are scanned, so a generator in an
            // assembly that is not yet loaded is not found.
            var currentAssemblies = AppDomain.CurrentDomain.GetAssemblies().Where(x => x.FullName.StartsWith("PQRS"));

            //cache it, never search that range again
            Type iHintSectionGenerator = typeof(IHintSectionGenerator);
            derivedClasses = currentAssemblies.SelectMany(x => x.GetTypes())
                .Where(t => iHintSectionGenerator.IsAssignableFrom(t) && t.IsClass && !t.IsAbstract && !t.IsGenericType && !t.IsInterface)
                .ToList();

            return derivedClasses;
        }
    }
}
