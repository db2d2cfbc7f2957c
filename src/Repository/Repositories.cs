using System;
using System.Collections.Generic;
using System.Linq;
using RMSLib.AppData;
using WeighbridgeModule.Helper;
using WeighbridgeModule.Model;

namespace WeighbridgeModule.Repository
{
    /// <summary>
    /// The customers of the site.
    /// </summary>
    internal class CustomerManager
    {
        /// <summary>
        /// The customer of that number, or null; with activeOnly, only an active one.
        /// </summary>
        public Customer FindCustomer(string numberText, bool activeOnly)
        {
            decimal number;
            if (!decimal.TryParse(numberText, out number))
            {
                return null;
            }
            var customer = LocalDatabase.Connection.Find<Customer>(number);
            return (customer != null && activeOnly && customer.Status != CustomerStatus.Active) ? null : customer;
        }
    }

    /// <summary>
    /// The local price rows.
    /// </summary>
    internal static class BillingRepository
    {
        /// <summary>
        /// The most specific price row of that source for the ticket, or null.
        /// </summary>
        public static BillingInfo GetBillingInfo(Ticket ticket, BillingInfoSource source)
        {
            var date = (ticket.GenerationTime ?? DateTime.Now).Date;
            return LocalDatabase.Connection.Table<BillingInfo>()
                .Where(x => x.Source == source && x.WasteType == ticket.WasteType && x.ServiceFunction == ticket.ServiceFunction)
                .ToList()
                .Where(x => (SiteNumHelper.IsEmpty(x.SiteNumber) || SiteNumHelper.IsSame(x.SiteNumber, ticket.SiteNumber))
                    && (string.IsNullOrEmpty(x.ContainerType) || x.ContainerType == ticket.ContainerType)
                    && (source != BillingInfoSource.Customer || (x.CustomerNumber == ticket.CustomerNumber && (x.HaulerNumber == 0 || x.HaulerNumber == ticket.HaulerNumber)))
                    && (source != BillingInfoSource.CustomerClass || x.CustomerClass == ticket.CustomerClass)
                    && (Shared.ParseDateString(x.StartDate) ?? date) <= date
                    && (Shared.ParseDateString(x.EndDate) ?? date) >= date)
                .OrderByDescending(x => (SiteNumHelper.IsEmpty(x.SiteNumber) ? 0 : 1) + (string.IsNullOrEmpty(x.ContainerType) ? 0 : 1) + (x.HaulerNumber == 0 ? 0 : 1))
                .FirstOrDefault();
        }
    }

    /// <summary>
    /// Look-ups of the session's other records.
    /// </summary>
    internal static class SessionRepository
    {
        /// <summary>
        /// The active inventory rows of the waste type, and of the sub-location when it is not null.
        /// </summary>
        public static IList<WasteInventory> GetWasteInventory(string wasteType, string subLocationId)
        {
            return LocalDatabase.Connection.Table<WasteInventory>().Where(x => x.Active && x.WasteTypeCode == wasteType).ToList()
                .Where(x => subLocationId == null || SiteNumHelper.IsSame(x.SubLocationVendorId, subLocationId)).ToList();
        }
    }

    /// <summary>
    /// The drivers from outside the site.
    /// </summary>
    internal static class ExtDriverRepository
    {
        /// <summary>
        /// The driver of that id, or null.
        /// </summary>
        public static ExtDriver FindById(int id)
        {
            return LocalDatabase.Connection.Find<ExtDriver>(id);
        }
    }
}
