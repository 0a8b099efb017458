/*
 * Reformats any date string DateTime.TryParse accepts, using the configured format or "yyyyMMdd"
 * when none is given.
 */
namespace PQRSUtil.Cat1.Document.Formatters
{
    using System;

    internal class DateTimeFormatter : ValueFormatterBase, IValueFormatter
    {
        private readonly string format;

        /// <summary>
        /// Passing null to the base means no error events are ever published by this formatter.
        /// </summary>
        public DateTimeFormatter(string format)
            : base(null)
        {
            this.format = format;
        }

        /// <summary>
        /// Returns an empty string for an unparsable value; a parsable one such as a full date with
        /// a time becomes eight digits of year, month and day under the default format.
        /// </summary>
        public string Format(string valueToFormat)
        {
            DateTime dt;
            if (!DateTime.TryParse(valueToFormat, out dt))
            {
                return "";
            }

            var dateFormat = !string.IsNullOrEmpty(this.format) ? this.format : "yyyyMMdd";

            return dt.ToString(dateFormat);
        }

        /// <summary>
        /// Same conversion as Format, except an unparsable value is returned unchanged instead of
        /// as an empty string.
        /// </summary>
        public string FormatReturnValueToFormatOnError(string valueToFormat)
        {
            DateTime dt;
            if (!DateTime.TryParse(valueToFormat, out dt))
            {
                return valueToFormat;
            }

            var dateFormat = !string.IsNullOrEmpty(this.format) ? this.format : "yyyyMMdd";

            return dt.ToString(dateFormat);
        }
    }
}
