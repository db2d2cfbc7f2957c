using System;

namespace RMSLib.AppData
{
    /// <summary>
    /// A truck known to the site.
    /// </summary>
    public class Truck
    {
        /// <summary>
        /// Number of the truck.
        /// </summary>
        [SQLite.PrimaryKey]
        public string TruckNumber { get; set; }

        /// <summary>
        /// Plate number.
        /// </summary>
        public string PlateNumber { get; set; }

        /// <summary>
        /// Customer owning the truck.
        /// </summary>
        public decimal CustomerNumber { get; set; }

        /// <summary>
        /// Comma separated container type codes the truck carries; empty: all.
        /// </summary>
        public string ContainerTypes { get; set; }

        /// <summary>
        /// Tare weight in kg.
        /// </summary>
        public decimal TareWeightInKg { get; set; }

        /// <summary>
        /// When the tare weight was taken.
        /// </summary>
        public DateTime? TareWeightDate { get; set; }

        /// <summary>
        /// When the tare weight expires.
        /// </summary>
        public DateTime? TareWeightExpiryDate { get; set; }

        /// <summary>
        /// Gross mass limit in tonnes.
        /// </summary>
        public decimal GrossMassLimitInTonne { get; set; }
    }
}
