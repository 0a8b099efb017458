using cyviRix.Framework.Interfaces;

namespace PQRSUtil.Cat1.Utility
{
    /// <summary>
    /// Runtime Errors regarding the value formatting.
    /// </summary>
    class FormatErrorEventMessage : IEventMessage
    {
        /// <summary>
        /// Value holds the text that failed formatting, kept apart from the message.
        /// </summary>
        public FormatErrorEventMessage(string text, string value)
        {
            MessageText = text;
            Value = value;
        }

        /// <summary>
        /// Description and primary key of the error.
        /// </summary>
        /// <remarks>Part of <see cref="IEventMessage"/> contract.</remarks>
        public string MessageText { get; set; }

        public string Value { get; set; }
    }

    /// <summary>
    /// Runtime errors relating to a missing required field.
    /// </summary>
    class MissingRequiredValueEventMessage : IEventMessage
    {
        public MissingRequiredValueEventMessage(string text)
        {
            MessageText = text;
        }

        /// <summary>
        /// Description and primary key of the error.
        /// </summary>
        /// <remarks>Part of <see cref="IEventMessage"/> contract.</remarks>
        public string MessageText { get; set; }
    }

    /// <summary>
    /// Runtime errors in which a lookup couldn't be found.
    /// </summary>
    class LookupErrorEventMessage : IEventMessage
    {
        /// <summary>
        /// Value holds the key that could not be looked up.
        /// </summary>
        public LookupErrorEventMessage(string text, string value)
        {
            MessageText = text;
            Value = value;
        }

        /// <summary>
        /// Description and primary key of the error.
        /// </summary>
        /// <remarks>Part of <see cref="IEventMessage"/> contract.</remarks>
        public string MessageText { get; set; }

        public string Value { get; set; }
    }
}
