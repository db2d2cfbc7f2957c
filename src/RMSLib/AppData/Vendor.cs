namespace RMSLib.AppData
{
    /// <summary>
    /// A hauler or a sub-location of the site.
    /// </summary>
    public class Vendor
    {
        /// <summary>
        /// Identifier of the vendor.
        /// </summary>
        [SQLite.PrimaryKey]
        public string Id { get; set; }

        /// <summary>
        /// Vendor number.
        /// </summary>
        public decimal VendorNumber { get; set; }

        /// <summary>
        /// Name of the vendor.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// True for a hauler.
        /// </summary>
        public bool IsHauler { get; set; }

        /// <summary>
        /// True for a sub-location of the site.
        /// </summary>
        public bool IsSubLocation { get; set; }

        /// <summary>
        /// Comma separated waste types a sub-location takes; empty: all.
        /// </summary>
        public string WasteTypes { get; set; }

        /// <summary>
        /// Whether a sub-location must be chosen.
        /// </summary>
        public bool SubLocationMandatory { get; set; }
    }
}
