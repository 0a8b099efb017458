/*
 * Collects three kinds of reported problems, namely format errors, lookup errors and missing
 * required fields, into one growing string each. In HTML mode each message becomes a table row
 * numbered by its own counter, and otherwise it becomes comma-separated text. Each counter rises
 * for every message received, including ones with empty text that are not written, so row numbers
 * can skip. For example, a blank message followed by "X" produces a single row numbered 2.
 */
using PQRSUtil.Cat1.Utility;

namespace PQRSUtil.Cat1.Document
{
    internal class Cat1DocumentErrors
    {
        private readonly string documentTypeName;
        private readonly bool formatAsHtml;
        private int formatErrorCount;
        private string formatErrors;
        private int lookupErrorCount;
        private string lookupErrors;
        private int missingRequiredFieldCount;
        private string missingRequiredFields;

        public Cat1DocumentErrors(string documentTypeName, bool formatAsHtml)
        {
            this.documentTypeName = documentTypeName;
            this.formatAsHtml = formatAsHtml;
            // Start as empty strings so the += appends below never concatenate onto null.
            formatErrors = "";
            missingRequiredFields = "";
            lookupErrors = "";
        }

        public string FormatErrors
        {
            get { return formatErrors; }
        }

        public string LookupErrors
        {
            get { return lookupErrors; }
        }

        public string MissingRequiredFields
        {
            get { return missingRequiredFields; }
        }

        public void FormatError(FormatErrorEventMessage eventMessage)
        {
            FormatErrorsError(eventMessage);
        }

        public void MissingRequiredFieldError(MissingRequiredValueEventMessage eventMessage)
        {
            MissingRequiredFieldsError(eventMessage);
        }

        public void LookupError(LookupErrorEventMessage eventMessage)
        {
            LookupErrorsError(eventMessage);
        }

        private void LookupErrorsError(LookupErrorEventMessage eventMessage)
        {
            lookupErrorCount++;
            if (string.IsNullOrEmpty(eventMessage.MessageText))
            {
                return;
            }
            if (formatAsHtml)
            {
                lookupErrors += string.Format("<tr bgcolor='#FFFFFF'><td halign='center'>{0}</td><td> {1} </td><td>{2}</td></tr>", lookupErrorCount,
                    eventMessage.MessageText, eventMessage.Value);
            }
            else
            {
                // Each entry ends with ", ", so the finished text carries a trailing separator.
                lookupErrors += string.Format("{0} [{1}], ", eventMessage.MessageText, eventMessage.Value);
            }
        }

        private void FormatErrorsError(FormatErrorEventMessage eventMessage)
        {
            formatErrorCount++;
            if (string.IsNullOrEmpty(eventMessage.MessageText))
            {
                return;
            }
            if (formatAsHtml)
            {
                formatErrors += string.Format("<tr bgcolor='#FFFFFF'><td halign='center'>{0}</td><td> {1} </td><td>{2}</td></tr>", formatErrorCount, eventMessage.MessageText,
                    eventMessage.Value);
            }
            else
            {
                formatErrors += string.Format("{0} [{1}], ", eventMessage.MessageText, eventMessage.Value);
            }
        }

        private void MissingRequiredFieldsError(MissingRequiredValueEventMessage eventMessage)
        {
            missingRequiredFieldCount++;
            if (string.IsNullOrEmpty(eventMessage.MessageText))
            {
                return;
            }
            if (formatAsHtml)
            {
                // Missing-field rows have two columns, with no value column, unlike the lookup and
                // format rows.
                missingRequiredFields += string.Format(
                    "<tr bgcolor='#FFFFFF'><td halign='center'>{0}</td> <td>{1}</td></tr>", missingRequiredFieldCount, eventMessage.MessageText);
            }
            else
            {
                missingRequiredFields += string.Format("{0}, ", eventMessage.MessageText);
            }
        }
    }
}
