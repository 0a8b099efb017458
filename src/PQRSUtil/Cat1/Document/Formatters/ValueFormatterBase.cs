/*
 * Base for value formatters that routes format errors to an optional event aggregator.
 */
namespace PQRSUtil.Cat1.Document.Formatters
{
    using cyviRix.Framework.Interfaces;
    using Utility;

    internal class ValueFormatterBase
    {
        private readonly IEventAggregator eventAggregator;

        public ValueFormatterBase(IEventAggregator eventAggregator)
        {
            this.eventAggregator = eventAggregator;
        }

        protected void OnError(FormatErrorEventMessage eventMsg)
        {
            // A null aggregator makes errors silent, as with DateTimeFormatter, which passes null.
            if (this.eventAggregator == null)
            {
                return;
            }

            this.eventAggregator.Publish(eventMsg);
        }
    }
}
