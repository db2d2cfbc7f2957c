using System;
using GenLib.Periphery.Scale;

namespace WeighbridgeModule.Model
{
    /// <summary>
    /// A driver from outside the site.
    /// </summary>
    public class ExtDriver
    {
        /// <summary>Database identifier.</summary>
        [SQLite.PrimaryKey]
        public int Id { get; set; }

        /// <summary>Name.</summary>
        public string Name { get; set; }

        /// <summary>Driver's licence number.</summary>
        public string LicenceNumber { get; set; }
    }

    /// <summary>
    /// An overweight offence, as its notice prints it.
    /// </summary>
    public class ExtDriverOffence
    {
        /// <summary>The driver.</summary>
        public ExtDriver Driver { get; set; }

        /// <summary>The ticket of the weighing.</summary>
        public string TicketNumber { get; set; }

        /// <summary>The truck.</summary>
        public string TruckNumber { get; set; }

        /// <summary>Plate of the truck.</summary>
        public string PlateNumber { get; set; }

        /// <summary>The gross weight.</summary>
        public WeightData GrossWeight { get; set; }

        /// <summary>The truck's gross mass limit.</summary>
        public WeightData GrossMassLimit { get; set; }

        /// <summary>When it happened.</summary>
        public DateTime OffenceTime { get; set; }
    }
}
