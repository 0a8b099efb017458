/*
 * Decides whether a pregnancy case counts as "Active" from a "caseXml|edd|deliveryDate" string,
 * returning an empty string when it does not. An expected delivery date of today or later makes it
 * active; otherwise a delivery date within the last ten months does.
 */
namespace PQRSUtil.Cat1.Document.Formatters
{
    using System;
    using System.Xml.Linq;
    using System.Xml.XPath;
    using cyviRix.Framework.Interfaces;
    using cyviRix.Framework.Xml;
    using Utility;

    internal class PregnacyFormatter : ValueFormatterBase, IValueFormatter
    {
        private readonly string errorMsg;

        public PregnacyFormatter(IEventAggregator eventAggregator, string errorMsg)
            : base(eventAggregator)
        {
            this.errorMsg = errorMsg;
        }

        public string Format(string valueToFormat)
        {
            // Index 0 holds the case XML, index 1 the expected delivery date, and index 2 the
            // delivery date.
            var valueToFormatArray = valueToFormat.Split('|');

            // EDD > today; EDD value is in case data
            if (!string.IsNullOrEmpty(valueToFormatArray[1]))
            {
                // open
                var edd = DateTime.Parse(valueToFormatArray[1]);
                // An EDD that is already past does not end the check; control falls through to the
                // delivery-date test below.
                if (edd.CompareTo(DateTime.Today) >= 0)
                {
                    return "Active";
                }
            }
            else if (!string.IsNullOrEmpty(valueToFormatArray[0]))
            {
                // recently closed
                var cedXmlDocument = XDocument.Parse(valueToFormatArray[0]);
                // The XML is consulted only when the EDD part is empty; the date is read from the
                // Value attribute of the control named prmTextBoxFinalEDD.
                var finalEddElement = cedXmlDocument.XPathSelectElement("//CaseTypeModule/Control[@Name='prmTextBoxFinalEDD']");

                if (finalEddElement != null)
                {
                    var finalEDDValue = finalEddElement.Attribute("Value") != null ? XUtil.GetAttributeValue<string>(finalEddElement, "Value", null) : null;
                    // The literal "Undetermined", in any case, is treated as no date.
                    if (!string.IsNullOrEmpty(finalEDDValue) && string.Compare(finalEDDValue, "Undetermined", StringComparison.OrdinalIgnoreCase) != 0)
                    {
                        var edd = DateTime.Parse(finalEDDValue);
                        if (edd.CompareTo(DateTime.Today) >= 0)
                        {
                            return "Active";
                        }
                    }
                }
            }

            // case is recently delivered
            if (!string.IsNullOrEmpty(valueToFormatArray[2]))
            {
                // The delivery date is pushed ten months ahead; for example, a delivery three
                // months ago stays active, while one eleven months ago does not.
                var deliveryDate = DateTime.Parse(valueToFormatArray[2]).AddMonths(10);
                if (deliveryDate.CompareTo(DateTime.Today) >= 0)
                {
                    return "Active";
                }
            }

            return "";
        }
    }
}
