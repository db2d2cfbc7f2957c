namespace WeighbridgeModule.Model
{
    /// <summary>
    /// Represents information of an inventory tracker.
    /// </summary>
    public class WasteInventory
    {
        /// <summary>
        /// Globally unique ID for the record on the server.
        /// </summary>
        [SQLite.PrimaryKeyAttribute]
        [SQLite.UniqueAttribute]
        public string Id { get; set; }

        /// <summary>
        /// Site to which this inventory record belongs.
        /// </summary>
        public string SiteId { get; set; }

        /// <summary>
        /// The Waste type this record is associated with according to DG_WASTETYPE
        /// </summary>
        public string WasteTypeCode { get; set; }

        /// <summary>
        /// The subLocation to which this record is associated with.
        /// </summary>
        public string SubLocationVendorId { get; set; }

        /// <summary>
        /// Maximum bin capacity.
        /// </summary>
        public decimal Capacity { get; set; }

        /// <summary>
        /// If the inventory has exceeded this percentage (compared to <see cref="Capacity"/>),
        /// a warning should show up on the UI.
        /// </summary>
        public int CapacityWarningPercent { get; set; }

        /// <summary>
        /// Calculate if the current stock has reached the <see cref="CapacityWarningPercent"/> (0-100) level.
        /// </summary>
        /// <returns> Returns true if the current stock level exceeds or equals to the warning capacity level.</returns>
        public bool HasExceededWarningPercent()
        {
            if (Capacity <= 0 || Stock <= 0)
            {
                return false;
            }

            return Stock / Capacity * 100 >= CapacityWarningPercent;
        }

        /// <summary>
        /// The total stock level due to tippings.
        /// </summary>
        public decimal Stock { get; set; }

        /// <summary>
        /// The percentage (0-100) of the current <see cref="Stock"/> out of the total <see cref="Capacity"/>.
        /// </summary>
        public decimal UsedPercentage
        {
            get
            {
                if (Capacity <= 0)
                {
                    return 0;
                }
                else
                {
                    return (Stock / Capacity) * 100;
                }
            }
        }

        /// <summary>
        /// The unit of measurement, either weight (kg) or volume (m).
        /// </summary>
        public string Uom { get; set; }

        /// <summary>
        /// Determines if this record is active. If the record is inactive, it should
        /// not show up on the UI because it is no longer in use.
        /// </summary>
        public bool Active { get; set; } = true;
    }
}
