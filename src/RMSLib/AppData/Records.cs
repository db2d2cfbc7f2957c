using WeighbridgeModule.Model;

namespace RMSLib.AppData
{
    /// <summary>
    /// A container type.
    /// </summary>
    public class ContainerType
    {
        /// <summary>
        /// Code of the type.
        /// </summary>
        [SQLite.PrimaryKey]
        public string Code { get; set; }

        /// <summary>
        /// Tare weight of the container.
        /// </summary>
        public decimal TareWeight { get; set; }

        /// <summary>
        /// Unit of the tare weight.
        /// </summary>
        public string TareWeightUom { get; set; }
    }

    /// <summary>
    /// Invoicing settings of the site.
    /// </summary>
    public class InvoiceSetting
    {
        /// <summary>
        /// Name of the tax, such as GST.
        /// </summary>
        public string TaxCode { get; set; }
    }

    /// <summary>
    /// A suburb.
    /// </summary>
    public class Suburb
    {
        /// <summary>
        /// Name of the suburb.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// State.
        /// </summary>
        public string State { get; set; }

        /// <summary>
        /// Post code.
        /// </summary>
        public string PostCode { get; set; }
    }

    /// <summary>
    /// A waste type.
    /// </summary>
    public class WasteType
    {
        /// <summary>
        /// Code of the waste type.
        /// </summary>
        public string Code { get; set; }

        /// <summary>
        /// In or out.
        /// </summary>
        public TicketServiceFunction ServiceFunction { get; set; }

        /// <summary>
        /// Whether a waste id is needed.
        /// </summary>
        public bool WasteIdRequired { get; set; }
    }
}
