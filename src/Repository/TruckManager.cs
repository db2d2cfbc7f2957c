using System.Threading.Tasks;
using RMSLib.AppData;
using WeighbridgeModule.com.wastedge.www2;

namespace WeighbridgeModule.Repository
{
    /// <summary>
    /// The trucks known to the site.
    /// </summary>
    internal class TruckManager
    {
        /// <summary>
        /// Gross mass limits (tonnes) below this are not checked.
        /// </summary>
        public static decimal GrossMassLimitValiationThreshold
        {
            get { return Program.Settings.GrossMassLimitValiationThreshold; }
        }

        /// <summary>
        /// The truck of that number, or null.
        /// </summary>
        public Truck FindTruckInLocalDatabase(string truckNumber)
        {
            return string.IsNullOrEmpty(truckNumber) ? null : LocalDatabase.Connection.Find<Truck>(truckNumber);
        }

        /// <summary>
        /// Sends the truck's new tare weight to the server, then stores the truck locally; a server failure throws.
        /// </summary>
        public Task UpdateTruckTareWeight(Truck truck)
        {
            new TruckTrackerService().UpdateTruckTareWeight(truck.TruckNumber, truck.TareWeightInKg, truck.TareWeightDate, truck.TareWeightExpiryDate);
            LocalDatabase.Connection.InsertOrReplace(truck);
            return Task.FromResult(0);
        }
    }
}
