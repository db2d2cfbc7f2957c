using System.Threading.Tasks;
using RMSLib.AppData;
using WeighbridgeModule.com.wastedge.www2;

namespace WeighbridgeModule.Repository
{
    internal partial class TruckManager
    {
        /// <summary>
        /// Sends the truck's new tare weight to the server, then stores the truck locally; a server failure throws.
        /// </summary>
        public async Task UpdateTruckTareWeight(Truck truck)
        {
            await Task.Run(() => new TruckTrackerService().UpdateTruckTareWeight(truck.TruckNumber, truck.TareWeightInKg, truck.TareWeightDate, truck.TareWeightExpiryDate));
            LocalDatabase.Connection.InsertOrReplace(truck);
        }
    }
}
