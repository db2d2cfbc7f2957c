using System;

namespace GenLib.Utils
{
    /// <summary>
    /// Kind of a status message.
    /// </summary>
    public enum StatusMessageType
    {
        Debug,
        Info,
        Error
    }

    /// <summary>
    /// A status message raised as an event.
    /// </summary>
    public class StatusMessageEventArgs : EventArgs
    {
        /// <summary>
        /// Creates a status message.
        /// </summary>
        public StatusMessageEventArgs(StatusMessageType type, string message)
        {
            Type = type;
            Message = message;
        }

        /// <summary>
        /// Kind of the message.
        /// </summary>
        public StatusMessageType Type { get; private set; }

        /// <summary>
        /// Text of the message.
        /// </summary>
        public string Message { get; private set; }
    }
}
