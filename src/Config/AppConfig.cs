using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using WeighbridgeModule.Config.Scale;

namespace WeighbridgeModule.Config
{
    /// <summary>
    /// The program's settings, read from the JSON settings file beside the exe.
    /// </summary>
    public class AppConfig
    {
        /// <summary>Site this weighbridge belongs to.</summary>
        public string SiteNumber { get; set; } = "1";

        /// <summary>The local database file.</summary>
        public string DatabaseFile { get; set; } = "Weighbridge.db";

        /// <summary>The log file.</summary>
        public string LogFile { get; set; } = "WeighbridgeModule.log";

        /// <summary>Folder the attachments are copied into.</summary>
        public string AttachmentsFolder { get; set; } = "Attachments";

        /// <summary>Folder the dockets are written into.</summary>
        public string OutputFolder { get; set; } = "Output";

        /// <summary>The scales of the site.</summary>
        public List<ScaleSettings> Scales { get; set; } = new List<ScaleSettings>();

        /// <summary>The printer used when no scale names one.</summary>
        public string DefaultPrinter { get; set; }

        /// <summary>Docket template of a first weight.</summary>
        public string DocketTemplaetForFirstTicket { get; set; }

        /// <summary>Docket template of a tax invoice.</summary>
        public string DocketTemplaetForTaxInvoice { get; set; }

        /// <summary>Docket template of a ticket billed by quantity.</summary>
        public string DocketTemplaetForBillByQuantity { get; set; }

        /// <summary>Docket template of a ticket billed by volume.</summary>
        public string DocketTemplaetForBillByVolume { get; set; }

        /// <summary>Template of the overweight notice.</summary>
        public string DocketTemplaetForOverweightNotice { get; set; }

        /// <summary>How many days back bookings are searched.</summary>
        public int SearchBookingsInLastDays { get; set; } = 7;

        /// <summary>Whether a ticket needs a suburb.</summary>
        public bool SuburbMandatory { get; set; }

        /// <summary>Days a truck's tare weight stays valid.</summary>
        public int TruckTareWeightExpiryDays { get; set; } = 365;

        /// <summary>Gross mass limits (tonnes) below this are not checked; 0: all are.</summary>
        public decimal GrossMassLimitValiationThreshold { get; set; }

        /// <summary>Whether a ticket needs a sub-location.</summary>
        public bool SubLocationMandatory { get; set; }

        /// <summary>Name of the tax.</summary>
        public string TaxCode { get; set; } = "GST";

        /// <summary>Whether bookings' scheduled weights are checked.</summary>
        public bool ScheduledWeightEnabled { get; set; }

        /// <summary>
        /// The settings of a scale, or null.
        /// </summary>
        public ScaleSettings FindScale(string id)
        {
            return Scales.Find(x => x.Id == id);
        }

        /// <summary>
        /// Reads the settings file.
        /// </summary>
        public static AppConfig Load(string path)
        {
            return JsonConvert.DeserializeObject<AppConfig>(File.ReadAllText(path));
        }
    }
}
