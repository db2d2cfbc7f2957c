using System;
using GenLib.Periphery.Scale;

namespace WeighbridgeModule.Model
{
    /// <summary>
    /// A price row: how a waste type is charged.
    /// </summary>
    [Serializable]
    public class BillingInfo
    {
        /// <summary>
        /// Creates a price row of the ticket's own source.
        /// </summary>
        public BillingInfo()
        {
        }

        /// <summary>
        /// Creates a price row of the given source.
        /// </summary>
        public BillingInfo(BillingInfoSource source)
        {
            Source = source;
        }

        /// <summary>Where the row comes from.</summary>
        public BillingInfoSource Source { get; set; }

        /// <summary>Identifier of the row on the server.</summary>
        [SQLite.PrimaryKey]
        public string IdFromServer { get; set; }

        /// <summary>Service identifier.</summary>
        public string ServiceID { get; set; }

        /// <summary>Price code.</summary>
        public string PriceCode { get; set; }

        /// <summary>Site of the row; empty or "0": any.</summary>
        public string SiteNumber { get; set; }

        /// <summary>Container type; empty: any.</summary>
        public string ContainerType { get; set; }

        /// <summary>Waste type.</summary>
        public string WasteType { get; set; }

        /// <summary>In or out.</summary>
        public TicketServiceFunction ServiceFunction { get; set; }

        /// <summary>Hauler of a customer's row; 0: any.</summary>
        public decimal HaulerNumber { get; set; }

        /// <summary>Customer of a customer's row.</summary>
        public decimal CustomerNumber { get; set; }

        /// <summary>Customer class of a class row.</summary>
        public string CustomerClass { get; set; }

        /// <summary>Booking of a booking's rate.</summary>
        public string BookingNum { get; set; }

        /// <summary>Purchase order of a booking.</summary>
        public string PurchaseOrder { get; set; }

        /// <summary>Whether a purchase order is needed.</summary>
        public bool PurchaseOrderRequired { get; set; }

        /// <summary>Whether the user may override the price.</summary>
        public bool AllowManualOverride { get; set; }

        /// <summary>Billing unit: a weight unit, m3, or a unit of quantity.</summary>
        public string BillingUnit { get; set; }

        /// <summary>Rate, or the first tier's rate.</summary>
        public decimal BillingRate1 { get; set; }

        /// <summary>Second tier's rate.</summary>
        public decimal BillingRate2 { get; set; }

        /// <summary>Third tier's rate.</summary>
        public decimal BillingRate3 { get; set; }

        /// <summary>Upper bound of the first tier.</summary>
        public decimal MaxQty1 { get; set; }

        /// <summary>Upper bound of the second tier.</summary>
        public decimal MaxQty2 { get; set; }

        /// <summary>Upper bound of the third tier; 0: none.</summary>
        public decimal MaxQty3 { get; set; }

        /// <summary>Minimum quantity charged.</summary>
        public decimal MinQty { get; set; }

        /// <summary>Minimum weight charged.</summary>
        public decimal MinWeight { get; set; }

        /// <summary>Minimum price.</summary>
        public decimal MinPrice { get; set; }

        /// <summary>Maximum price.</summary>
        public decimal MaxPrice { get; set; }

        /// <summary>Tax rate, such as 0.1.</summary>
        public decimal TaxRate { get; set; }

        /// <summary>Whether the swing rate applies.</summary>
        public bool SwingRateEnabled { get; set; }

        /// <summary>Tonnes per m3 covered by the swing rate.</summary>
        public decimal SwingDensity { get; set; }

        /// <summary>Rate per m3.</summary>
        public decimal SwingRatePerM3 { get; set; }

        /// <summary>Rate per tonne above the swing density.</summary>
        public decimal SwingRateExcessPerTonne { get; set; }

        /// <summary>First day of the row; empty: always.</summary>
        public string StartDate { get; set; }

        /// <summary>Last day of the row; empty: always.</summary>
        public string EndDate { get; set; }

        /// <summary>
        /// What the row bills by.
        /// </summary>
        public TicketBillingType BillingUnitType
        {
            get { return GetBillingUnitType(BillingUnit); }
        }

        /// <summary>
        /// True when the tiers' bounds rise: the first above 0, each later one unset or above the one before.
        /// </summary>
        public bool HasValidTieredPricing
        {
            get
            {
                return MaxQty1 > 0
                    && (MaxQty2 == 0 ? MaxQty3 == 0 : MaxQty2 > MaxQty1)
                    && (MaxQty3 == 0 || MaxQty3 > MaxQty2);
            }
        }

        /// <summary>
        /// Rounds money, midpoints away from zero.
        /// </summary>
        public static decimal RoundMoney(decimal value, int decimals)
        {
            return Math.Round(value, decimals, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Weight for a weight unit or none, Volume for m3, else Quantity.
        /// </summary>
        public static TicketBillingType GetBillingUnitType(string unit)
        {
            UnitOfMessure uom;
            if (string.IsNullOrWhiteSpace(unit) || WeightData.TryParseUnitOfMeasurement(unit, out uom))
            {
                return TicketBillingType.Weight;
            }
            if (string.Equals(unit.Trim(), "m3", StringComparison.OrdinalIgnoreCase))
            {
                return TicketBillingType.Volume;
            }
            return TicketBillingType.Quantity;
        }
    }

    /// <summary>
    /// The charge of a ticket, excluding tax.
    /// </summary>
    public class TicketChargeInfo
    {
        /// <summary>Charge excluding tax.</summary>
        public decimal TotalChargeExcTax { get; set; }

        /// <summary>The highest tier used; 0: none.</summary>
        public int MaxTieredPriceApplied { get; set; }

        /// <summary>JSON list of the tiers' intervals, rates and amounts.</summary>
        public string TieredPriceDetail { get; set; }

        /// <summary>How the swing rate was applied.</summary>
        public string SwingRateDetail { get; set; }
    }
}
