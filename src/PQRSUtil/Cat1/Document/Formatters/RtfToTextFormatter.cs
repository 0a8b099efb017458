/*
 * Converts RTF text to plain text by loading it into a Windows Forms RichTextBox and reading back
 * its Text property.
 */
namespace PQRSUtil.Cat1.Document.Formatters
{
    using System;
    using System.Threading;
    using System.Windows.Forms;
    using cyviRix.Framework.Interfaces;
    using Utility;

    internal class RtfToTextFormatter : ValueFormatterBase, IValueFormatter
    {
        private readonly string errorMsg;

        public RtfToTextFormatter(IEventAggregator eventAggregator, string errMsg)
            : base(eventAggregator)
        {
            this.errorMsg = errMsg;
        }

        public string Format(string valueToFormat)
        {
            // Null or empty input is returned as is, without starting a thread.
            if (string.IsNullOrEmpty(valueToFormat))
            {
                return valueToFormat;
            }

            string text = string.Empty;
            // The conversion runs on its own thread because Windows Forms controls need a
            // single-threaded apartment, and the calling thread may not be one; the result reaches
            // the caller through the captured text variable.
            var t = new Thread(() =>
            {
                text = this.FormatThread(valueToFormat);
            });

            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            // Join blocks until the conversion finishes, so the method stays synchronous for
            // callers.
            t.Join();

            return text;
        }

        private string FormatThread(string valueToFormat)
        {
            RichTextBox richTextBox = null;
            try
            {
                richTextBox = new RichTextBox { Rtf = valueToFormat };
                return richTextBox.Text;
            }
            catch (ArgumentException) // rtf is malformed
            {
                var eventMsg = new FormatErrorEventMessage(this.errorMsg, valueToFormat);
                this.OnError(eventMsg);

                return "";
            }
            finally
            {
                // The control is disposed on both the success and error paths.
                if (richTextBox != null)
                {
                    richTextBox.Dispose();
                }
            }
        }
    }
}
