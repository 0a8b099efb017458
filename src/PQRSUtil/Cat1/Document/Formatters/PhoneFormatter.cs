/*
 * Turns a "number|type" string into a URI-style value: "fax:" when the type is fax, otherwise
 * "tel:+1" followed by the number.
 */
namespace PQRSUtil.Cat1.Document.Formatters
{
    using cyviRix.Framework.Interfaces;
    using Utility;

    internal class PhoneFormatter : ValueFormatterBase, IValueFormatter
    {
        private readonly string errorMsg;

        public PhoneFormatter(IEventAggregator eventAggregator, string errMsg)
            : base(eventAggregator)
        {
            this.errorMsg = errMsg;
        }

        public string Format(string valueToFormat)
        {
            var valueToFormatArray = valueToFormat.Split('|');
            // An empty number part yields an empty string whatever the type says.
            if (string.IsNullOrEmpty(valueToFormatArray[0]))
            {
                return "";
            }

            // With no type part the value is treated as a telephone number; for example, "N" gives
            // "tel:+1N".
            if (valueToFormatArray.Length < 2)
            {
                return string.Format("tel:+1{0}", valueToFormatArray[0]);
            }

            // The type comparison ignores case, so "N|Fax" gives "fax:N" and "N|Home" gives
            // "tel:+1N".
            return string.Format(string.Compare(valueToFormatArray[1], "fax", System.StringComparison.OrdinalIgnoreCase) == 0 ? "fax:{0}" : "tel:+1{0}", valueToFormatArray[0]);
        }
    }
}
