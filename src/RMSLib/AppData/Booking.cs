using GenLib.Periphery.Scale;
using WeighbridgeModule.Model;

namespace RMSLib.AppData
{
    /// <summary>
    /// A booking of a customer's disposal.
    /// </summary>
    public class Booking
    {
        /// <summary>
        /// Number of the booking.
        /// </summary>
        [SQLite.PrimaryKey]
        public string BookingNum { get; set; }

        /// <summary>
        /// Customer who booked.
        /// </summary>
        public decimal CustomerNumber { get; set; }

        /// <summary>
        /// Container type code.
        /// </summary>
        public string ContainerType { get; set; }

        /// <summary>
        /// Waste type code.
        /// </summary>
        public string WasteType { get; set; }

        /// <summary>
        /// In or out.
        /// </summary>
        public TicketServiceFunction ServiceFunction { get; set; }

        /// <summary>
        /// Purchase order number.
        /// </summary>
        public string PurchaseOrderNum { get; set; }

        /// <summary>
        /// Whether a purchase order number is needed.
        /// </summary>
        public bool PurchaseOrderRequired { get; set; }

        /// <summary>
        /// Billing unit of the booking.
        /// </summary>
        public string WeightUom { get; set; }

        /// <summary>
        /// Scheduled weight as text, the way tickets keep their weights.
        /// </summary>
        public string ScheduledWeightText
        {
            get { return ScheduledWeight.IsZero ? string.Empty : ScheduledWeight.ToString(); }
            set
            {
                WeightData w;
                WeightData.TryParse(value, out w);
                ScheduledWeight = w;
            }
        }

        /// <summary>
        /// The weight the booking expects.
        /// </summary>
        [SQLite.Ignore]
        public WeightData ScheduledWeight { get; set; }

        /// <summary>
        /// Tolerance of the scheduled weight in percent.
        /// </summary>
        public decimal ScheduledWeightTolerance { get; set; }

        /// <summary>
        /// True when a scheduled weight is set.
        /// </summary>
        public bool ScheduledWeightIsValid
        {
            get { return !ScheduledWeight.IsZero; }
        }

        /// <summary>
        /// Text of a tolerance such as "±5%"; empty when 0 or less.
        /// </summary>
        public static string GetScheduledWeightToleranceText(decimal tolerance)
        {
            return tolerance > 0 ? string.Format("±{0:0.##}%", tolerance) : string.Empty;
        }

        /// <summary>
        /// True, with a message, when the net weight lies outside the scheduled weight ± tolerance.
        /// </summary>
        public static bool GetScheduledWeightWarning(WeightData net, WeightData scheduled, decimal tolerance, out string message)
        {
            message = string.Empty;
            if (tolerance <= 0)
            {
                return false;
            }
            var margin = scheduled.AmountInKg * (float)tolerance / 100f;
            if (net.AmountInKg >= scheduled.AmountInKg - margin && net.AmountInKg <= scheduled.AmountInKg + margin)
            {
                return false;
            }
            message = string.Format("Net weight ({0}) is outside the scheduled weight ({1} {2}).",
                WeightData.GetStandardWeightText(net, true), WeightData.GetStandardWeightText(scheduled, true), GetScheduledWeightToleranceText(tolerance));
            return true;
        }
    }
}
