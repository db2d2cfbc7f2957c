using System;
using System.Threading.Tasks;
using RMSLib.AppData;

namespace WeighbridgeModule.Repository
{
    /// <summary>
    /// The trucks known to the site.
    /// </summary>
    internal partial class TruckManager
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

        public Task UpdateTruckTareWeight(Truck truck) { throw new NotImplementedException(); }
    }
}
