using System;
using System.Collections.Generic;
using RMSLib.AppData;
using WeighbridgeModule.Model;
using WeighbridgeModule.Repository;

namespace WeighbridgeModule
{
    /// <summary>
    /// The weighbridge's working session over the local database.
    /// </summary>
    internal partial class Session
    {
        public TruckManager Trucks { get { throw new NotImplementedException(); } }
        public CustomerManager Customers { get { throw new NotImplementedException(); } }
        public List<ContainerType> ContainerTypes { get { throw new NotImplementedException(); } }
        public List<Vendor> HaulerNumbers { get { throw new NotImplementedException(); } }
        public List<Vendor> SubLocations { get { throw new NotImplementedException(); } }
        public InvoiceSetting InvoiceSetting { get { throw new NotImplementedException(); } }
        public bool ScheduledWeightEnabled { get { throw new NotImplementedException(); } }
        public string DefaultContainerTypeId { get; set; }
        public List<Vendor> GetSubLocations(string wasteType) { throw new NotImplementedException(); }
        public Booking FindBooking(string bookingNum, bool localOnly) { throw new NotImplementedException(); }
        public Ticket CreateNewTicket() { throw new NotImplementedException(); }
        public Ticket FindTicket(string ticketNumber) { throw new NotImplementedException(); }
        public bool IsTemporaryTicketNumber(Ticket ticket) { throw new NotImplementedException(); }
        public Ticket CreateNewSubTicket(Ticket master) { throw new NotImplementedException(); }
        public void AddTicket(Ticket ticket) { throw new NotImplementedException(); }
        public void AddTicketAndComplete(Ticket ticket) { throw new NotImplementedException(); }
        public void CompleteOpenTicket(Ticket ticket) { throw new NotImplementedException(); }
        public void ModifyOpenTicket(Ticket ticket) { throw new NotImplementedException(); }
        public void SaveTicketWithoutChecking(Ticket ticket) { throw new NotImplementedException(); }
        public Photo AddAttachmentToTicket(Ticket ticket, string sourceFilename, string description, string category, bool keepSourceFile) { throw new NotImplementedException(); }
        public TicketChargeInfo RecaculateTotalCharge(Ticket ticket, BillingInfo rate) { throw new NotImplementedException(); }
        public void LoadPrices() { throw new NotImplementedException(); }
    }
}
