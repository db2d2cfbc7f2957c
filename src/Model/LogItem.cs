using System;

namespace WeighbridgeModule.Model
{
    /// <summary>
    /// A log entry associated with a ticket.
    /// </summary>
    [Serializable]
    public class LogItem
    {
        public LogItem()
        {
            LogType = LogType.Info;
            GenerationTimeUTC = DateTime.UtcNow;
        }

        /// <summary>
        /// Database identifier of this log entry.
        /// </summary>
        [SQLite.PrimaryKeyAttribute]
        [SQLite.AutoIncrementAttribute]
        public int? Id { get; set; }

        /// <summary>
        /// Number of the ticket which this log entry belongs to.
        /// </summary>
        public string TicketNumber { get; set; }

        /// <summary>
        /// The UTC time when this log entry is generated.
        /// </summary>
        public DateTime GenerationTimeUTC { get; set; }

        /// <summary>
        /// Type of this log entry.
        /// </summary>
        public LogType LogType { get; set; }

        private string m_message;
        /// <summary>
        /// Log message.
        /// </summary>
        public string Message
        {
            get { return m_message; }
            set { m_message = value; }
        }
    }
}
