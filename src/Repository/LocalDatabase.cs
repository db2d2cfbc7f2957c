using RMSLib.AppData;
using SQLite;
using WeighbridgeModule.Model;

namespace WeighbridgeModule.Repository
{
    /// <summary>
    /// The local SQLite database, named by Program.Settings.
    /// </summary>
    internal static class LocalDatabase
    {
        private static readonly string LogSource = "LocalDatabase";

        /// <summary>
        /// The open connection.
        /// </summary>
        public static SQLiteConnection Connection { get; private set; }

        /// <summary>
        /// Opens the database file, creating the tables that are missing.
        /// </summary>
        public static void Open(string path)
        {
            Connection?.Close();
            Connection = new SQLiteConnection(path);
            Connection.CreateTables(CreateFlags.None, typeof(Ticket), typeof(LogItem), typeof(Photo), typeof(SyncInfo), typeof(BillingInfo));
            Connection.CreateTables(CreateFlags.None, typeof(Truck), typeof(Customer), typeof(Booking), typeof(Vendor), typeof(ContainerType));
            Connection.CreateTables(CreateFlags.None, typeof(WasteInventory), typeof(ExtDriver));
            GenLib.Utils.Logger.Info(LogSource, string.Format("Opened {0}", path));
        }
    }
}
