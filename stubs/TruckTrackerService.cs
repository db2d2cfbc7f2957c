// Stand-in for the Wastedge TruckTrackerService web service (setting WeighbridgeModule_com_wastedge_www2_TruckTrackerService), which can't be reached here: it keeps the server's prices and trucks in the local JSON file its Url names.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GenLib.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using RMSLib.AppData;
using WeighbridgeModule.Helper;
using WeighbridgeModule.Model;

namespace WeighbridgeModule.com.wastedge.www2
{
    /// <summary>
    /// The server's calls the program makes, answered from a JSON file on this machine.
    /// </summary>
    internal class TruckTrackerService
    {
        private static readonly string LogSource = "TruckTrackerService";

        /// <summary>
        /// Path of the server's JSON file; a relative one lies beside the exe.
        /// </summary>
        public string Url { get; set; } = Properties.Settings.Default.WeighbridgeModule_com_wastedge_www2_TruckTrackerService;

        /// <summary>
        /// The price rows of the site, and those for any site.
        /// </summary>
        public BillingInfo[] GetPrices(string siteNumber)
        {
            return Read().Prices.Where(x => SiteNumHelper.IsEmpty(x.SiteNumber) || SiteNumHelper.IsSame(x.SiteNumber, siteNumber)).ToArray();
        }

        /// <summary>
        /// Stores a truck's new tare weight; the truck must be known to the server.
        /// </summary>
        public void UpdateTruckTareWeight(string truckNumber, decimal tareWeightInKg, DateTime? tareWeightDate, DateTime? tareWeightExpiryDate)
        {
            var data = Read();
            var truck = data.Trucks.Find(x => x.TruckNumber == truckNumber);
            if (truck == null)
            {
                throw new InvalidOperationException(string.Format("Truck {0} is unknown to the server.", truckNumber));
            }
            truck.TareWeightInKg = tareWeightInKg;
            truck.TareWeightDate = tareWeightDate;
            truck.TareWeightExpiryDate = tareWeightExpiryDate;
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(data, Formatting.Indented, new StringEnumConverter()));
            Logger.Info(LogSource, string.Format("Truck {0}: tare weight {1} kg stored.", truckNumber, tareWeightInKg));
        }

        private string FilePath
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Url); }
        }

        private ServerData Read()
        {
            return JsonConvert.DeserializeObject<ServerData>(File.ReadAllText(FilePath));
        }

        private class ServerData
        {
            public List<BillingInfo> Prices { get; set; } = new List<BillingInfo>();

            public List<Truck> Trucks { get; set; } = new List<Truck>();
        }
    }
}
