/*
 * Turns a "from|to" pair of date strings into "Active" or "No longer Active" depending on where
 * today falls. An empty or unparsable part becomes DateTime.MinValue, which the checks treat as
 * not given.
 */
namespace PQRSUtil.Cat1.Document.Formatters
{
    using System;
    using cyviRix.Framework.Interfaces;
    using Utility;

    internal class DateBetweenFormatter : ValueFormatterBase, IValueFormatter
    {
        /// <summary>
        /// Text of the error event published when a date part cannot be parsed.
        /// </summary>
        private readonly string errorMsg;

        public DateBetweenFormatter(IEventAggregator eventAggregator, string errMsg)
            : base(eventAggregator)
        {
            this.errorMsg = errMsg;
        }

        public string Format(string valueToFormat)
        {
            // Index 0 is the range start and index 1 the range end.
            var valueToFormatArray = valueToFormat.Split('|');
            var rangeFrom = DateTime.MinValue;
            var rangeTo = DateTime.MinValue;

            if (!String.IsNullOrEmpty(valueToFormatArray[0]))
            {
                rangeFrom = this.GetDateTimeIfValidFormat(valueToFormatArray[0]);
            }

            if (!String.IsNullOrEmpty(valueToFormatArray[1]))
            {
                rangeTo = this.GetDateTimeIfValidFormat(valueToFormatArray[1]);
            }

            // From > Today AND To not available
            if (rangeFrom.CompareTo(DateTime.Today) > 0 && rangeTo == DateTime.MinValue)
            {
                return "No longer Active";
            }

            // To < Today AND From not available
            if (rangeFrom == DateTime.MinValue && rangeTo != DateTime.MinValue && rangeTo.CompareTo(DateTime.Today) < 0)
            {
                return "No longer Active";
            }

            // Covers both ends being set: a start later than today or an end earlier than today
            // means inactive. For example, an end of yesterday with a start of last month gives
            // "No longer Active".
            if ((rangeFrom != DateTime.MinValue && rangeFrom.CompareTo(DateTime.Today) > 0) || (rangeTo != DateTime.MinValue && rangeTo.CompareTo(DateTime.Today) < 0))
            {
                return "No longer Active";
            }

            // Either From or To or both are not available or From <= Today <= To
            return "Active";
        }

        /// <summary>
        /// Returns MinValue for empty input or for input that DateTime.Parse rejects with
        /// FormatException; a rejected value also publishes a FormatErrorEventMessage.
        /// </summary>
        private DateTime GetDateTimeIfValidFormat(string dateToValidate)
        {
            if (string.IsNullOrEmpty(dateToValidate))
            {
                return DateTime.MinValue;
            }

            try
            {
                return DateTime.Parse(dateToValidate);
            }
            catch (FormatException)
            {
                var eventMsg = new FormatErrorEventMessage(this.errorMsg, dateToValidate);
                this.OnError(eventMsg);

                return DateTime.MinValue;
            }
        }
    }
}
