using System;

namespace WeighbridgeModule.Model
{
    /// <summary>
    /// Synchronisation state of a record.
    /// </summary>
    [Serializable]
    public class SyncInfo
    {
        /// <summary>
        /// Database identifier.
        /// </summary>
        [SQLite.PrimaryKey, SQLite.AutoIncrement]
        public int Id { get; set; }

        /// <summary>
        /// Synchronisation status.
        /// </summary>
        public SyncStatus Status { get; set; }

        /// <summary>
        /// When the record was last changed here.
        /// </summary>
        public DateTime? LocalModifiedTimeUTC { get; set; }

        /// <summary>
        /// The last synchronisation error.
        /// </summary>
        public string LastError { get; set; }

        /// <summary>
        /// Whether the last error needs the user.
        /// </summary>
        public bool LastErrorIsCritical { get; set; }

        public override string ToString()
        {
            return string.Format("[{0}, modified {1:s}, error: {2}]", Status, LocalModifiedTimeUTC, LastError);
        }
    }

    /// <summary>
    /// A file attached to a ticket.
    /// </summary>
    [Serializable]
    public class Photo
    {
        /// <summary>
        /// Database identifier.
        /// </summary>
        [SQLite.PrimaryKey, SQLite.AutoIncrement]
        public int Id { get; set; }

        /// <summary>
        /// Ticket the file belongs to.
        /// </summary>
        public string TicketNumber { get; set; }

        /// <summary>
        /// Path of the attached file.
        /// </summary>
        public string FileName { get; set; }

        /// <summary>
        /// Description given by the user.
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Category of the attachment.
        /// </summary>
        public string Category { get; set; }
    }
}
