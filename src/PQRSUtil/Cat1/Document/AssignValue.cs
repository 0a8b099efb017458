/*
 * Turns one field-mapping element into string elements appended to the current intermediate XML
 * node. Assign wraps both walker parameter objects in one AssignValueParameters and stops early
 * when the mapping has no attributes. It then handles the PHI and Constant shortcuts and requires
 * a business object name and a Field attribute. Otherwise it gathers values from the Field,
 * Field1, Field2 and codeSystem attributes, optionally formats them, and appends the result. The
 * gathered values reach AssignCurrentValueToElement only through avp.CurrentValues, which is set
 * after formatting. A missing required value is published as a MissingRequiredValueEventMessage
 * when an event aggregator was supplied.
 */
using FrameworkBO.Util.Cat1Config;
using cyviRix.Framework.Interfaces;
using cyviRix.Framework.Xml;
using cyviRix.Prm.BusinessObject;
using Neo.Core;
using PQRSUtil.Cat1.Document.Formatters;
using PQRSUtil.Cat1.Utility;
using System;
using System.Linq;
using System.Xml.Linq;

namespace PQRSUtil.Cat1.Document
{
    internal class AssignValue
    {
        /// <summary>
        /// When false, a codeSystem mapping still emits its DisplayName element, but the raw Value
        /// is kept and the Field1 value is used as the display name.
        /// </summary>
        private readonly bool codeSystemLookupEnabled;
        private readonly IEventAggregator eventAggregator;
        /// <summary>
        /// Built once per instance from the same aggregator and shared by every Assign call.
        /// </summary>
        private readonly ValueFormatters valueFormatters;

        public AssignValue(IEventAggregator eventAggregator, bool codeSystemLookupEnabled)
        {
            this.eventAggregator = eventAggregator;
            this.codeSystemLookupEnabled = codeSystemLookupEnabled;

            valueFormatters = new ValueFormatters(this.eventAggregator);
        }

        public void Assign(XmlWalkerBusinessObjectParameters boParameters, XmlWalkerXmlParameters xmlParameters)
        {
            var avp = new AssignValueParameters(boParameters, xmlParameters);

            if (avp.XmlParameters.FieldMapping == null || !avp.XmlParameters.FieldMapping.Attributes().Any())
            {
                return;
            }
            // Special cases run before the business object name and Field checks, so PHI and
            // Constant mappings produce output even without either.
            if (HandleIfSpecialCase(avp))
            {
                return;
            }
            // Only mappings that name a business object and carry a Field attribute go on to value
            // lookup; all other mappings add nothing.
            if (string.IsNullOrEmpty(avp.BoParameters.BusinessObjectName) || avp.XmlParameters.FieldMapping.Attribute("Field") == null)
            {
                return;
            }

            var values = GetCurrentValues(avp);
            // Storing the formatted values on avp is what makes them visible to
            // AssignCurrentValueToElement, which reads nothing else.
            avp.CurrentValues = ApplyFormatting(avp, values);
            AssignCurrentValueToElement(avp);
        }

        private static bool HandleIfSpecialCase(AssignValueParameters avp)
        {
            // A PHI flag that converts to true emits an empty element instead of looking up data;
            // text other than true or false makes Convert.ToBoolean throw FormatException.
            if (avp.XmlParameters.FieldMapping.Attribute("PHI") != null && Convert.ToBoolean(avp.XmlParameters.FieldMapping.GetAttributeValue<string>("PHI", null)))
            {
                avp.XmlParameters.Current.Add(XmlElementBuilder.CreateElement(avp.XmlParameters.FieldMapping.Name.LocalName, "Element", "string", ""));
                return true;
            }
            // Checked after PHI, so PHI wins when a mapping carries both attributes; the constant
            // text is emitted as given.
            if (avp.XmlParameters.FieldMapping.Attribute("Constant") != null)
            {
                avp.XmlParameters.Current.Add(XmlElementBuilder.CreateElement(avp.XmlParameters.FieldMapping.Name.LocalName, "Element", "string",
                    avp.XmlParameters.FieldMapping.GetAttributeValue<string>("Constant", null)));
                return true;
            }
            return false;
        }

        private CurrentValues GetCurrentValues(AssignValueParameters avp)
        {
            var values = new CurrentValues();

            // Repeats Assign's guard, so an attribute-less mapping yields an empty CurrentValues
            // when this is called directly.
            if (!avp.XmlParameters.FieldMapping.Attributes().Any())
            {
                return values;
            }

            // Field1 must be read before GetCodeSystemValue, which uses Value1 as the default
            // display name and may replace Value.
            GetFieldValue(avp, values);
            GetField1Value(avp, values);
            GetField2Value(avp, values);
            GetCodeSystemValue(avp, values);

            return values;
        }

        /// <summary>
        /// Adds a sibling element named after the mapping plus "DisplayName"; for example, a
        /// mapping "Problem" gives "ProblemDisplayName". This element is added before the main
        /// element, which is appended later in AssignCurrentValueToElement.
        /// </summary>
        private void GetCodeSystemValue(AssignValueParameters avp, CurrentValues values)
        {
            if (avp.XmlParameters.FieldMapping.Attribute("codeSystem") == null)
            {
                return;
            }
            string displayName = values.Value1;
            if (codeSystemLookupEnabled)
            {
                // The lookup may replace both Value and, through the ref argument, the display
                // name written below.
                var lv = new LookupValue(eventAggregator, null);
                values.Value = lv.GetCodeSystemValue(avp.BoParameters.ObjectContext, values.Value, avp.XmlParameters.FieldMapping.Attribute("codeSystem").Value,
                    ref displayName);
            }

            avp.XmlParameters.Current.Add(XmlElementBuilder.CreateElement(string.Format("{0}{1}", avp.XmlParameters.FieldMapping.Name.LocalName, "DisplayName"), "Element", "string",
                displayName));
        }

        private void GetField2Value(AssignValueParameters avp, CurrentValues values)
        {
            if (avp.XmlParameters.FieldMapping.Attribute("Field2") == null)
            {
                return;
            }

            // Field2 is resolved through the same prefix rules as Field, using the mapping's
            // Field2 attribute.
            var avl = new AttributeValueLookup(avp.BoParameters.ObjectContext, eventAggregator);
            values.Value2 = avl.Lookup("Field2", avp.XmlParameters.FieldMapping, avp.XmlParameters.Hint, avp.BoParameters.BusinessObjectName, avp.BoParameters.EntityObject);
        }

        private void GetField1Value(AssignValueParameters avp, CurrentValues values)
        {
            if (avp.XmlParameters.FieldMapping.Attribute("Field1") == null)
            {
                return;
            }

            // Field1 is resolved the same way and also supplies the default display name for
            // codeSystem mappings.
            var avl = new AttributeValueLookup(avp.BoParameters.ObjectContext, eventAggregator);
            values.Value1 = avl.Lookup("Field1", avp.XmlParameters.FieldMapping, avp.XmlParameters.Hint, avp.BoParameters.BusinessObjectName, avp.BoParameters.EntityObject);
        }

        private void GetFieldValue(AssignValueParameters avp, CurrentValues values)
        {
            // Business object names starting with "##" are resolved by GetSpecialObjectValue under
            // the name "Field" rather than by the mapping's attribute rules.
            if (avp.BoParameters.BusinessObjectName.StartsWith("##"))
            {
                var lv = new LookupValue(eventAggregator, "GetCurrentValues");
                values.Value = lv.GetSpecialObjectValue(avp.BoParameters.ObjectContext, avp.BoParameters.BusinessObjectName, "Field",
                    avp.BoParameters.EntityObject);
                return;
            }

            var avl = new AttributeValueLookup(avp.BoParameters.ObjectContext, eventAggregator);
            values.Value = avl.Lookup("Field", avp.XmlParameters.FieldMapping, avp.XmlParameters.Hint, avp.BoParameters.BusinessObjectName, avp.BoParameters.EntityObject);
        }

        /// <summary>
        /// Joins the extra values onto Value with pipes before formatting; for example, Value "A",
        /// Value1 "B" and Value2 "C" give "A|B|C". ActualValue keeps "A" unjoined, but only when a
        /// Format attribute exists.
        /// </summary>
        private CurrentValues ApplyFormatting(AssignValueParameters avp, CurrentValues values)
        {
            if (avp.XmlParameters.FieldMapping.Attribute("Format") == null)
            {
                return values;
            }

            var errorMessage = "";
            if (avp.XmlParameters.FieldMapping.Attribute("errMessage") != null)
            {
                errorMessage = avp.XmlParameters.FieldMapping.GetAttributeValue<string>("errMessage", null);
            }

            values.ActualValue = values.Value;
            if (values.Value1 != null)
            {
                values.Value = string.Format("{0}|{1}", values.Value, values.Value1);
            }
            if (values.Value2 != null)
            {
                values.Value = string.Format("{0}|{1}", values.Value, values.Value2);
            }

            // An empty joined value skips the formatter. A blank Value with Value1 "B" still
            // becomes "|B" and is formatted.
            if (string.IsNullOrEmpty(values.Value))
            {
                return values;
            }

            string format = avp.XmlParameters.FieldMapping.GetAttributeValue<string>("Format", null);
            // Format failures are expected to be reported by the formatter with errorMessage as
            // their text; an absent errMessage passes an empty string.
            values.Value = valueFormatters.FormatValue(format, values.Value, errorMessage);

            return values;
        }

        /// <summary>
        /// The element is skipped only when Required is present and false and the value is non-null
        /// but blank. A null value with Required false is still emitted, and a blank value with
        /// Required true is emitted and then reported.
        /// </summary>
        private void AssignCurrentValueToElement(AssignValueParameters avp)
        {
            var skip = false;
            if (avp.XmlParameters.FieldMapping.Attribute("Required") != null
                && !Convert.ToBoolean(avp.XmlParameters.FieldMapping.GetAttributeValue<string>("Required", null))
                && avp.CurrentValues.Value != null && string.IsNullOrEmpty(avp.CurrentValues.Value.Trim()))
            {
                skip = true;
            }

            if (!skip)
            {
                avp.XmlParameters.Current.Add(XmlElementBuilder.CreateElement(avp.XmlParameters.FieldMapping.Name.LocalName, "Element", "string", avp.CurrentValues.Value));
            }

            // Uses the typed overload, so a missing Required attribute counts as false and no
            // validation runs.
            if (avp.XmlParameters.FieldMapping.GetAttributeValue("Required", false))
            {
                ValidateThatRequiredValueIsPresent(avp.BoParameters.BusinessObjectName, avp.XmlParameters.FieldMapping, avp.CurrentValues.Value, avp.XmlParameters.FieldMapping.Name.LocalName
                    );
            }
        }

        private void OnError(MissingRequiredValueEventMessage eventMsg)
        {
            // Without an aggregator, missing-value errors are dropped with no other signal.
            if (ReferenceEquals(eventAggregator, null))
            {
                return;
            }
            eventAggregator.Publish(eventMsg);
        }

        /// <summary>
        /// Builds the message from errMessage. An empty errMessage gives "Order.Code ", the text
        /// "Code missing" gives "Code missing (Order.Code) ", and no errMessage gives "Missing
        /// field Code". Non-blank values return before any message is built.
        /// </summary>
        private void ValidateThatRequiredValueIsPresent(string businessObjectName, XElement element, string value, string elementName)
        {
            if (value != null && !string.IsNullOrEmpty(value.Trim()))
            {
                return;
            }

            MissingRequiredValueEventMessage eMissingRequiredValue;
            if (element.Attribute("errMessage") != null)
            {
                string addMessage = element.GetAttributeValue<string>("errMessage", null);
                if (string.IsNullOrEmpty(addMessage))
                {
                    addMessage = string.Format("{0}.{1} ", businessObjectName, elementName);
                }
                else
                {
                    addMessage = string.Format("{0} ({1}.{2}) ", addMessage, businessObjectName, elementName);
                }
                eMissingRequiredValue = new MissingRequiredValueEventMessage(addMessage);
            }
            else
            {
                eMissingRequiredValue = new MissingRequiredValueEventMessage(string.Format("Missing field " + element.Name.LocalName));
            }
            OnError(eMissingRequiredValue);
        }

        /// <summary>
        /// Carries both walker parameter objects, plus the gathered values, between the steps of a
        /// single Assign call.
        /// </summary>
        internal class AssignValueParameters
        {
            public AssignValueParameters(XmlWalkerBusinessObjectParameters boParameters, XmlWalkerXmlParameters xmlParameters)
            {
                BoParameters = boParameters;
                XmlParameters = xmlParameters;
            }

            public XmlWalkerBusinessObjectParameters BoParameters { get; set; }
            public CurrentValues CurrentValues { get; set; }
            public XmlWalkerXmlParameters XmlParameters { get; set; }
        }
    }
}
