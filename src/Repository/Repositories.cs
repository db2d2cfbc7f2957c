using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using RMSLib.AppData;
using WeighbridgeModule.Model;

namespace WeighbridgeModule.Repository
{
    internal partial class TruckManager
    {
        public static decimal GrossMassLimitValiationThreshold { get { throw new NotImplementedException(); } }
        public Truck FindTruckInLocalDatabase(string truckNumber) { throw new NotImplementedException(); }
        public Task UpdateTruckTareWeight(Truck truck) { throw new NotImplementedException(); }
    }

    internal class CustomerManager
    {
        public Customer FindCustomer(string numberText, bool activeOnly) { throw new NotImplementedException(); }
    }

    internal static class BillingRepository
    {
        public static BillingInfo GetBillingInfo(Ticket ticket, BillingInfoSource source) { throw new NotImplementedException(); }
    }

    internal static class SessionRepository
    {
        public static IList<WasteInventory> GetWasteInventory(string wasteType, string subLocationId) { throw new NotImplementedException(); }
    }

    internal static class ExtDriverRepository
    {
        public static ExtDriver FindById(int id) { throw new NotImplementedException(); }
    }
}
