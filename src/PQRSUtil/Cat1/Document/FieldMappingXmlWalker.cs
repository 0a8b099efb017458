/*
 * Builds output XML by walking a field-mapping XML tree recursively. A mapping element with no
 * child elements is a leaf and goes to AssignValue; any other element either recurses into its
 * children or repeats them once per matched hint element or entity object, adding one new element
 * under Current for each repetition. Walk is the single entry point, and every branch calls back
 * into it through RecurseOnChildren or WalkFieldMappingChildren. The processedHints dictionary
 * lives as long as the walker instance, so a hint entry met in an earlier Walk call is skipped
 * later unless it is marked Repeatable.
 */
namespace PQRSUtil.Cat1.Document
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml.Linq;
    using System.Xml.XPath;
    using global::Neo.Core;
    using cyviRix.Framework.Xml;
    using Utility;

    internal class FieldMappingXmlWalker
    {
        /// <summary>
        /// Receives every leaf mapping along with the current business-object and XML parameters;
        /// all actual value output happens there.
        /// </summary>
        private readonly AssignValue assignValue;
        /// <summary>
        /// Records hint elements already handled by RepeatOnXPath, keyed by element name, Uid and
        /// TopicIndicator; entries are never removed.
        /// </summary>
        private readonly Dictionary<HintEntryKey, XElement> processedHints;

        public FieldMappingXmlWalker(AssignValue assignValue)
        {
            this.assignValue = assignValue;
            // The explicit comparer is required because HintEntryKey does not override Equals or
            // GetHashCode, so with the default comparer two keys with the same values would count
            // as different.
            this.processedHints = new Dictionary<HintEntryKey, XElement>(new HintEntryKey.Comparer());
        }

        public void Walk(XmlWalkerBusinessObjectParameters boParameters, XmlWalkerXmlParameters xmlParameters)
        {
            // Elements() returns only child elements, so a mapping that holds just text or nothing
            // counts as a leaf.
            if (!xmlParameters.FieldMapping.Elements().Any())
            {
                this.assignValue.Assign(boParameters, xmlParameters);
                return;
            }

            // Only the first repeat attribute found in this order is used; for example, a mapping
            // carrying both RepeatXPath and RepeatBusinessObject repeats on the XPath only.
            if (xmlParameters.FieldMapping.Attribute("RepeatXPath") != null)
            {
                this.RepeatOnXPath(boParameters, xmlParameters);
            }
            else if (xmlParameters.FieldMapping.Attribute("RepeatBusinessObject") != null)
            {
                this.RepeatOnBusinessObject(boParameters, xmlParameters);
            }
            else if (xmlParameters.FieldMapping.Attribute("RepeatBusinessObjectFromDatabase") != null)
            {
                this.RepeatOnBusinessObjectFromDatabase(boParameters, xmlParameters);
            }
            else if (xmlParameters.FieldMapping.Attribute("RepeatXPathChildren") != null)
            {
                this.RepeatOnXPathChildren(boParameters, xmlParameters);
            }
            else
            {
                this.RecurseOnChildren(boParameters, xmlParameters);
            }
        }

        private void RecurseOnChildren(XmlWalkerBusinessObjectParameters boParameters, XmlWalkerXmlParameters xmlParameters)
        {
            // The new element is added to Current before the children are walked, so every child
            // mapping writes into it rather than into the parent.
            var childXml = XmlElementBuilder.CreateParent(xmlParameters.FieldMapping.Name.LocalName, "Component");
            xmlParameters.Current.Add(childXml);

            foreach (var fieldMapping in xmlParameters.FieldMapping.Elements().Where(child => string.Compare(child.Name.LocalName, "#comment", StringComparison.Ordinal) != 0))
            {
                // The copy keeps Hint and SectionName from the parent and replaces only the
                // mapping and the output target; the business-object parameters are passed down
                // unchanged.
                var parameters = new XmlWalkerXmlParameters(xmlParameters) { FieldMapping = fieldMapping, Current = childXml };

                this.Walk(boParameters, parameters);
            }
        }

        /// <summary>
        /// Produces one repeated element for each hint element matched by RepeatXPath, skipping
        /// entries already processed unless they are Repeatable.
        /// </summary>
        private void RepeatOnXPath(XmlWalkerBusinessObjectParameters boParameters, XmlWalkerXmlParameters xmlParameters)
        {
            var repeatXPath = this.GetRepeatXPath(xmlParameters.FieldMapping);
            if (string.IsNullOrEmpty(repeatXPath))
            {
                return;
            }

            // The XPath is evaluated relative to the current hint element, not the document root.
            var hintChildren = this.GetHintChildElements(xmlParameters.Hint, repeatXPath);
            if (hintChildren == null || !hintChildren.Any())
            {
                return;
            }

            // The business object name is the last path segment of RepeatXPath; for example,
            // "Entries/Problem" gives "Problem".
            var businessObjectName = this.GetBusinessObjectName(xmlParameters.FieldMapping);
            if (string.IsNullOrEmpty(businessObjectName))
            {
                return;
            }

            foreach (var hintChild in hintChildren)
            {
                if (!this.ProcessHintEntryOnlyOnce(hintChild))
                {
                    continue;
                }

                // This can be null when the hint has no Uid, an empty GUID, or no match, and the
                // children are still walked with a null entity.
                var entityObject = this.GetEntityObjectForHint(boParameters.ObjectContext, businessObjectName, hintChild);
                var childElement = XmlElementBuilder.CreateParent(xmlParameters.FieldMapping.Name.LocalName, "Component");
                xmlParameters.Current.Add(childElement);

                this.WalkFieldMappingChildren(entityObject, boParameters, xmlParameters, businessObjectName, hintChild, childElement);
            }
        }

        /// <summary>
        /// Repeats over objects fetched from the database, but only when DBCondition contains a "{"
        /// placeholder, BaseColumn is set, and that property resolves to a non-null value on the
        /// current entity.
        /// </summary>
        private void RepeatOnBusinessObjectFromDatabase(XmlWalkerBusinessObjectParameters boParameters, XmlWalkerXmlParameters xmlParameters)
        {
            var businessObjectName = XUtil.GetAttributeValue<string>(xmlParameters.FieldMapping, "RepeatBusinessObjectFromDatabase", null);
            if (string.IsNullOrEmpty(businessObjectName))
            {
                return;
            }

            var condition = xmlParameters.FieldMapping.Attribute("DBCondition");
            var sort = xmlParameters.FieldMapping.Attribute("Sort");
            IList entityObjects = null;

            var baseColumn = xmlParameters.FieldMapping.Attribute("BaseColumn");
            if (condition != null && condition.Value.Contains("{") && baseColumn != null && !string.IsNullOrEmpty(baseColumn.Value))
            {
                var baseColumnValue = boParameters.EntityObject.GetPropertyPath(baseColumn.Value, false);
                if (baseColumnValue != null)
                {
                    // The base column value fills the {0} slot; for example, a DBCondition of
                    // "PatientId = {0}" with a value of 42 becomes "PatientId = 42".
                    var conditionValue = string.Format(condition.Value, baseColumnValue);

                    // A new attribute with the same name carries the filled-in condition, so the
                    // fetch helper reads it like any other condition attribute.
                    entityObjects = this.GetDbEntityObjectsMatchingCondition(boParameters.ObjectContext, businessObjectName, new XAttribute(condition.Name, conditionValue), sort);
                }
            }

            // When any of the preconditions fails, nothing is written for this mapping, not even
            // an empty element.
            if (entityObjects == null)
            {
                return;
            }

            foreach (var entityObject in entityObjects.Cast<IEntityObject>().Where(entityObject => entityObject != null))
            {
                var childElement = XmlElementBuilder.CreateParent(xmlParameters.FieldMapping.Name.LocalName, "Component");

                xmlParameters.Current.Add(childElement);

                // Passing a null hint leaves each child with the parent's hint.
                this.WalkFieldMappingChildren(entityObject, boParameters, xmlParameters, businessObjectName, null, childElement);
            }
        }

        /// <summary>
        /// Repeats over objects already loaded in the object context, filtered by Condition and
        /// ordered by Sort. The hint is left to the WalkFieldMappingChildren default; each object's
        /// children are written into its repeated element.
        /// </summary>
        private void RepeatOnBusinessObject(XmlWalkerBusinessObjectParameters boParameters, XmlWalkerXmlParameters xmlParameters)
        {
            var businessObjectName = XUtil.GetAttributeValue<string>(xmlParameters.FieldMapping, "RepeatBusinessObject", null);
            if (string.IsNullOrEmpty(businessObjectName))
            {
                return;
            }

            // Unlike DBCondition, Condition is used as written, with no placeholder substitution.
            var condition = xmlParameters.FieldMapping.Attribute("Condition");
            var sort = xmlParameters.FieldMapping.Attribute("Sort");

            // The lookup uses GetLocalObjects, while the database variant uses GetObjects; null
            // entries are dropped before any element is created.
            foreach (var entityObject in this.GetLocalEntityObjectsMatchingCondition(boParameters.ObjectContext, businessObjectName, condition, sort).Cast<IEntityObject>().Where(entityObject => entityObject != null))
            {
                var childElement = XmlElementBuilder.CreateParent(xmlParameters.FieldMapping.Name.LocalName, "Component");
                xmlParameters.Current.Add(childElement);

                this.WalkFieldMappingChildren(entityObject, boParameters, xmlParameters, businessObjectName, null, childElement);
            }
        }

        /// <summary>
        /// Repeats once per hint element matched by RepeatXPathChildren, keeping the current entity
        /// and business object name, so only the hint changes between repetitions; no
        /// processed-hint check is made here.
        /// </summary>
        private void RepeatOnXPathChildren(XmlWalkerBusinessObjectParameters boParameters, XmlWalkerXmlParameters xmlParameters)
        {
            var repeatXPath = this.GetRepeatXPathChildren(xmlParameters.FieldMapping);
            if (string.IsNullOrEmpty(repeatXPath))
            {
                return;
            }

            var hintChildren = this.GetHintChildElements(xmlParameters.Hint, repeatXPath);
            if (hintChildren == null || !hintChildren.Any())
            {
                return;
            }

            foreach (var hintChild in hintChildren)
            {
                var childElement = XmlElementBuilder.CreateParent(xmlParameters.FieldMapping.Name.LocalName, "Component");
                xmlParameters.Current.Add(childElement);

                this.WalkFieldMappingChildren(boParameters.EntityObject, boParameters, xmlParameters, boParameters.BusinessObjectName, hintChild, childElement);
            }
        }

        /*
            bool valid only for repeatable = false
            repeatable hints will always be considered as to be entered first time for a case like summary of care record,discharge document 
        */
        private bool ProcessHintEntryOnlyOnce(XElement eHint)
        {
            // A null hint is treated as one not to process.
            if (eHint == null)
            {
                return false;
            }

            // The first time a key is seen it is stored and the hint is processed; on later
            // sightings the answer is the hint's Repeatable attribute, which is false when absent.
            var key = new HintEntryKey(eHint.Name.LocalName, XUtil.GetAttributeValue<string>(eHint, "Uid", null), XUtil.GetAttributeValue<string>(eHint, "TopicIndicator", null));

            if (!this.processedHints.ContainsKey(key))
            {
                this.processedHints.Add(key, eHint);
                return true;
            }

            return XUtil.GetAttributeValue<bool>(eHint, "Repeatable", false);
        }

        private void WalkFieldMappingChildren(IEntityObject entityObject, XmlWalkerBusinessObjectParameters boParameters, XmlWalkerXmlParameters xmlParameters, string businessObjectName, XElement hintChild = null, XElement childElement = null)
        {
            // Each child mapping gets fresh parameter copies, so changes made for one child never
            // reach its siblings or the caller.
            foreach (var fieldMapping in xmlParameters.FieldMapping.Elements().Where(child => string.Compare(child.Name.LocalName, "#comment", StringComparison.Ordinal) != 0))
            {
                var valueXmlParameters = new XmlWalkerXmlParameters(xmlParameters) { FieldMapping = fieldMapping };

                // Hint and Current are replaced only when supplied; otherwise the parent's values
                // are inherited through the copy constructor.
                if (hintChild != null)
                {
                    valueXmlParameters.Hint = hintChild;
                }

                if (childElement != null)
                {
                    valueXmlParameters.Current = childElement;
                }

                // The entity object and business object name are always replaced, even with a null
                // entity.
                var parameters = new XmlWalkerBusinessObjectParameters(boParameters) { BusinessObjectName = businessObjectName, EntityObject = entityObject };

                this.Walk(parameters, valueXmlParameters);
            }
        }

        private string GetRepeatXPath(XElement xElement)
        {
            return XUtil.GetAttributeValue<string>(xElement, "RepeatXPath", null);
        }

        private string GetRepeatXPathChildren(XElement xElement)
        {
            return XUtil.GetAttributeValue<string>(xElement, "RepeatXPathChildren", null);
        }

        private string GetBusinessObjectName(XElement xElement)
        {
            // GetRepeatXPath returns null when the attribute is missing; the only caller reaches
            // this after confirming RepeatXPath is non-empty.
            return this.GetRepeatXPath(xElement).Split('/').Last();
        }

        private IList<XElement> GetHintChildElements(XElement currenteHint, string repeatXPath)
        {
            // ToList materializes the matches, so the caller's Any check and loop do not evaluate
            // the XPath twice.
            return currenteHint.XPathSelectElements(repeatXPath).Select(e => e).ToList();
        }

        private IEntityObject GetEntityObjectForHint(ObjectContext objectContext, string businessObjectName, XElement hint)
        {
            var uidString = XUtil.GetAttributeValue<string>(hint, "Uid", null);
            if (string.IsNullOrEmpty(uidString))
            {
                return null;
            }

            // A non-empty Uid must be a GUID string for the Guid constructor to accept it.
            var uid = new Guid(uidString);
            if (uid == Guid.Empty)
            {
                return null;
            }

            // Searches only objects already held in the context's object table for this business
            // object name.
            var entityObjects = objectContext.ObjectTable.GetObjects(businessObjectName);
            if (entityObjects == null || !entityObjects.Any())
            {
                return null;
            }

            // The hint maps to the first object whose GUID primary key equals the Uid, or to null.
            return entityObjects.FirstOrDefault(eo => eo.GetPrimaryKeyValue<Guid>() == uid);
        }

        /// <summary>
        /// Builds a fetch specification for the business object and reads the matching objects
        /// already loaded in the context.
        /// </summary>
        private IList GetLocalEntityObjectsMatchingCondition(ObjectContext objectContext, string businessObjectName, XAttribute condition, XAttribute sort)
        {
            var fs = new FetchSpecification(ObjectContext.EntityMapFactory.GetMap(businessObjectName));

            if (condition != null && !string.IsNullOrEmpty(condition.Value))
            {
                var qualifier = Qualifier.Format(condition.Value);
                fs.Qualifier = qualifier;
            }

            if (sort != null && !string.IsNullOrEmpty(sort.Value))
            {
                // Sort is a comma-separated list applied in order; for example,
                // "LastName,FirstName" gives two comparers. Parts are not trimmed, so a space
                // after a comma stays in the property name.
                var toBeSortedBy = sort.Value.Split(',');
                fs.SortOrderings = toBeSortedBy.Select(sortBy => new PropertyComparer(sortBy)).ToArray();
            }

            return objectContext.GetLocalObjects(fs);
        }

        /// <summary>
        /// Same specification as the local variant, but the objects come from GetObjects.
        /// </summary>
        private IList GetDbEntityObjectsMatchingCondition(ObjectContext objectContext, string businessObjectName, XAttribute condition, XAttribute sort)
        {
            var fs = new FetchSpecification(ObjectContext.EntityMapFactory.GetMap(businessObjectName));

            if (condition != null && !string.IsNullOrEmpty(condition.Value))
            {
                var qualifier = Qualifier.Format(condition.Value);
                fs.Qualifier = qualifier;
            }

            if (sort != null && !string.IsNullOrEmpty(sort.Value))
            {
                var toBeSortedBy = sort.Value.Split(',');
                fs.SortOrderings = toBeSortedBy.Select(sortBy => new PropertyComparer(sortBy)).ToArray();
            }

            return objectContext.GetObjects(fs);
        }
    }
}
