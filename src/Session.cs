/*
 * Keeps the weighbridge's tickets and look-ups in the local database shared through
 * LocalDatabase.Connection. A new ticket carries a temporary "NEW-" number. AddTicket replaces it
 * with the site's next number, renumbers the sub-tickets and removes rows stored under the old
 * number. Store writes a ticket and its sub-tickets in one transaction. It marks each pending for
 * sync, flattens trailer weights into four columns, and writes logs and photos under the current
 * number. FindTicket and LoadRelations rebuild that shape on load. The constructor opens the
 * database, so Program.Settings must be loaded first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GenLib.Utils;
using RMSLib.AppData;
using WeighbridgeModule.Model;
using WeighbridgeModule.Repository;

namespace WeighbridgeModule
{
    /// <summary>
    /// The weighbridge's working session: its tickets and look-ups, kept in the local database.
    /// </summary>
    internal partial class Session
    {
        private static readonly string LogSource = "Session";

        /// <summary>
        /// The prefix marks a ticket that has not been numbered yet. IsTemporaryTicketNumber and
        /// AddTicket rely on it.
        /// </summary>
        private static readonly string TemporaryNumberPrefix = "NEW-";

        /// <summary>
        /// Opens the local database that Program.Settings names.
        /// </summary>
        public Session()
        {
            // Opening closes any earlier connection, so a second Session replaces the connection
            // that every member uses.
            LocalDatabase.Open(Program.Settings.DatabaseFile);
            Trucks = new TruckManager();
            Customers = new CustomerManager();
            InvoiceSetting = new InvoiceSetting { TaxCode = Program.Settings.TaxCode };
        }

        /// <summary>
        /// The trucks.
        /// </summary>
        public TruckManager Trucks { get; private set; }

        /// <summary>
        /// The customers.
        /// </summary>
        public CustomerManager Customers { get; private set; }

        /// <summary>
        /// The container types.
        /// </summary>
        public List<ContainerType> ContainerTypes
        {
            // Each read queries the database again and returns a new list.
            get { return LocalDatabase.Connection.Table<ContainerType>().ToList(); }
        }

        /// <summary>
        /// The haulers.
        /// </summary>
        public List<Vendor> HaulerNumbers
        {
            get { return LocalDatabase.Connection.Table<Vendor>().Where(x => x.IsHauler).ToList(); }
        }

        /// <summary>
        /// The site itself (Id "0") first, then its sub-locations.
        /// </summary>
        public List<Vendor> SubLocations
        {
            get
            {
                // The site entry is built on every read and is not stored. It takes its
                // SubLocationMandatory value from the settings.
                var root = new Vendor { Id = "0", Name = "Site", SubLocationMandatory = Program.Settings.SubLocationMandatory };
                var list = new List<Vendor> { root };
                list.AddRange(LocalDatabase.Connection.Table<Vendor>().Where(x => x.IsSubLocation));
                return list;
            }
        }

        /// <summary>
        /// The site and the sub-locations that take the waste type.
        /// </summary>
        public List<Vendor> GetSubLocations(string wasteType)
        {
            // Index 0, the site itself, is always kept. A sub-location with no waste types takes
            // every type. Otherwise the comma list is matched exactly after trimming, so "A, B"
            // matches "B" but not "b".
            return SubLocations.Where((x, i) => i == 0
                || string.IsNullOrEmpty(x.WasteTypes)
                || x.WasteTypes.Split(',').Any(w => w.Trim() == wasteType)).ToList();
        }

        /// <summary>
        /// The invoicing settings.
        /// </summary>
        public InvoiceSetting InvoiceSetting { get; private set; }

        /// <summary>
        /// Whether bookings' scheduled weights are checked.
        /// </summary>
        public bool ScheduledWeightEnabled
        {
            get { return Program.Settings.ScheduledWeightEnabled; }
        }

        /// <summary>
        /// The container type chosen as default in this session.
        /// </summary>
        public string DefaultContainerTypeId { get; set; }

        /// <summary>
        /// The booking of that number, or null.
        /// </summary>
        public Booking FindBooking(string bookingNum, bool localOnly)
        {
            // An empty number returns null without a query.
            return string.IsNullOrEmpty(bookingNum) ? null : LocalDatabase.Connection.Find<Booking>(bookingNum);
        }

        /// <summary>
        /// An open ticket of the site, with a temporary number until it is added.
        /// </summary>
        public Ticket CreateNewTicket()
        {
            // A GUID in "N" form keeps unsaved tickets from sharing a number.
            return new Ticket
            {
                TicketNumber = TemporaryNumberPrefix + Guid.NewGuid().ToString("N"),
                SiteNumber = Program.Settings.SiteNumber,
                Status = TicketStatus.Open
            };
        }

        /// <summary>
        /// True while the ticket has not been given the site's next number.
        /// </summary>
        public bool IsTemporaryTicketNumber(Ticket ticket)
        {
            // A null or empty number also counts as temporary.
            return string.IsNullOrEmpty(ticket.TicketNumber) || ticket.TicketNumber.StartsWith(TemporaryNumberPrefix);
        }

        /// <summary>
        /// An extra item of the master ticket, added to its sub-tickets.
        /// </summary>
        public Ticket CreateNewSubTicket(Ticket master)
        {
            // Only the truck, customer, booking, suburb, hauler and container fields are copied.
            // Weights and waste type start empty.
            var sub = new Ticket
            {
                SiteNumber = master.SiteNumber,
                TruckNumber = master.TruckNumber,
                TruckPlateNumber = master.TruckPlateNumber,
                CustomerNumber = master.CustomerNumber,
                CustomerName = master.CustomerName,
                CustomerAddress = master.CustomerAddress,
                CustomerClass = master.CustomerClass,
                PriceHidden = master.PriceHidden,
                BookingNum = master.BookingNum,
                LinkedToExistingBooking = master.LinkedToExistingBooking,
                SuburbName = master.SuburbName,
                SuburbState = master.SuburbState,
                SuburbPostCode = master.SuburbPostCode,
                HaulerNumber = master.HaulerNumber,
                ContainerType = master.ContainerType
            };
            // Renumbering after the add names every sub-tickets master.NN. Under a temporary
            // master these numbers are temporary too, and AddTicket renumbers them.
            master.SubTickets.Add(sub);
            NumberSubTickets(master);
            return sub;
        }

        /// <summary>
        /// Stores a ticket, giving a new one the site's next number.
        /// </summary>
        public void AddTicket(Ticket ticket)
        {
            if (IsTemporaryTicketNumber(ticket))
            {
                var oldNumber = ticket.TicketNumber;
                // Numbers that do not parse as integers count as 0. This covers temporary numbers
                // and sub-ticket numbers such as "12.01". Stored numbers 7, 12, "12.01" and
                // "NEW-…" give 13. A site with no tickets gives 1.
                var numbers = LocalDatabase.Connection.Table<Ticket>().Where(x => x.SiteNumber == ticket.SiteNumber).ToList()
                    .Select(x => { int n; return int.TryParse(x.TicketNumber, out n) ? n : 0; });
                ticket.TicketNumber = (numbers.DefaultIfEmpty(0).Max() + 1).ToString();
                // The sub-tickets take the new number before they are stored.
                NumberSubTickets(ticket);
                // The primary key has changed, so rows saved earlier under the temporary number
                // would otherwise stay beside the new ones. Logs and photos follow because Store
                // rewrites their ticket number.
                DeleteTicketRows(oldNumber);
                Logger.Info(LogSource, string.Format("Ticket {0} numbered {1}.", oldNumber, ticket.TicketNumber));
            }
            Store(ticket);
        }

        /// <summary>
        /// Stores a ticket as completed.
        /// </summary>
        public void AddTicketAndComplete(Ticket ticket)
        {
            // The status is set first, so the row written by AddTicket is already completed.
            ticket.Status = TicketStatus.Completed;
            AddTicket(ticket);
        }

        /// <summary>
        /// Completes a stored ticket.
        /// </summary>
        public void CompleteOpenTicket(Ticket ticket)
        {
            // No numbering happens here. A ticket still holding a temporary number is stored under
            // it.
            ticket.Status = TicketStatus.Completed;
            Store(ticket);
        }

        /// <summary>
        /// Stores the changes of a ticket.
        /// </summary>
        public void ModifyOpenTicket(Ticket ticket)
        {
            Store(ticket);
        }

        /// <summary>
        /// Stores a ticket as it is.
        /// </summary>
        public void SaveTicketWithoutChecking(Ticket ticket)
        {
            Store(ticket);
        }

        /// <summary>
        /// The stored ticket of that number with its sub-tickets, logs, photos and trailers, or null.
        /// </summary>
        public Ticket FindTicket(string ticketNumber)
        {
            var ticket = LocalDatabase.Connection.Find<Ticket>(ticketNumber);
            if (ticket != null)
            {
                LoadRelations(ticket);
                // Sub-tickets are found by their master number, in the order the query returns
                // them.
                foreach (var sub in LocalDatabase.Connection.Table<Ticket>().Where(x => x.MasterTicketNumber == ticketNumber).ToList())
                {
                    LoadRelations(sub);
                    ticket.SubTickets.Add(sub);
                }
            }
            return ticket;
        }

        /// <summary>
        /// Copies (or moves) a file into the attachments folder and adds it to the ticket's photos.
        /// </summary>
        public Photo AddAttachmentToTicket(Ticket ticket, string sourceFilename, string description, string category, bool moveFile)
        {
            Directory.CreateDirectory(Program.Settings.AttachmentsFolder);
            // A GUID name, keeping the source extension, stops two attachments from clashing in
            // the folder.
            var target = Path.Combine(Program.Settings.AttachmentsFolder, Guid.NewGuid().ToString("N") + Path.GetExtension(sourceFilename));
            if (moveFile)
            {
                File.Move(sourceFilename, target);
            }
            else
            {
                File.Copy(sourceFilename, target);
            }
            // The photo is only added to the ticket in memory. It reaches the database when the
            // ticket is next stored.
            var photo = new Photo { TicketNumber = ticket.TicketNumber, FileName = target, Description = description, Category = category };
            ticket.Photos.Add(photo);
            Logger.Info(LogSource, string.Format("Attached {0} to ticket {1} as {2}.", sourceFilename, ticket.TicketNumber, target));
            return photo;
        }

        private static void NumberSubTickets(Ticket master)
        {
            for (int i = 0; i < master.SubTickets.Count; i++)
            {
                master.SubTickets[i].MasterTicketNumber = master.TicketNumber;
                // Master 13 with three sub-tickets gives 13.01, 13.02 and 13.03. A tenth would be
                // 13.10.
                master.SubTickets[i].TicketNumber = string.Format("{0}.{1:00}", master.TicketNumber, i + 1);
            }
        }

        private static void DeleteTicketRows(string ticketNumber)
        {
            var db = LocalDatabase.Connection;
            // One statement removes both the ticket row and its sub-ticket rows under the old
            // number.
            db.Execute("DELETE FROM Ticket WHERE TicketNumber = ? OR MasterTicketNumber = ?", ticketNumber, ticketNumber);
        }

        private static void Store(Ticket ticket)
        {
            // The master and its sub-tickets are written together or not at all.
            LocalDatabase.Connection.RunInTransaction(() =>
            {
                StoreRow(ticket);
                foreach (var sub in ticket.SubTickets)
                {
                    StoreRow(sub);
                }
            });
            Logger.Info(LogSource, string.Format("Stored {0}", ticket));
        }

        private static void StoreRow(Ticket ticket)
        {
            var db = LocalDatabase.Connection;
            // Every store marks the row pending and stamps it in UTC. The SyncInfo row is written
            // first so that its auto-increment Id can be kept in SyncInfoId.
            ticket.Sync.Status = SyncStatus.Pending;
            ticket.Sync.LocalModifiedTimeUTC = DateTime.UtcNow;
            ticket.SyncStatus = SyncStatus.Pending;
            if (ticket.Sync.Id == 0)
            {
                db.Insert(ticket.Sync);
            }
            else
            {
                db.Update(ticket.Sync);
            }
            ticket.SyncInfoId = ticket.Sync.Id;

            var uom = ticket.GetBillingUnitForWeight();
            var gross = new float[4];
            var tare = new float[4];
            // Trailer weights are stored in the billing unit. Only the first four trailers fit,
            // and unused columns are 0.
            for (int i = 0; i < Math.Min(4, ticket.TrailerTickets.Count); i++)
            {
                gross[i] = ticket.TrailerTickets[i].WeightGross.ConvertTo(uom).Amount;
                tare[i] = ticket.TrailerTickets[i].WeightTare.ConvertTo(uom).Amount;
            }
            ticket.WeightGrossTrailer1 = gross[0];
            ticket.WeightGrossTrailer2 = gross[1];
            ticket.WeightGrossTrailer3 = gross[2];
            ticket.WeightGrossTrailer4 = gross[3];
            ticket.WeightTareTrailer1 = tare[0];
            ticket.WeightTareTrailer2 = tare[1];
            ticket.WeightTareTrailer3 = tare[2];
            ticket.WeightTareTrailer4 = tare[3];
            db.InsertOrReplace(ticket);

            foreach (var log in ticket.Logs)
            {
                // Logs and photos are moved to the ticket's current number, so they follow a
                // renumbered ticket.
                log.TicketNumber = ticket.TicketNumber;
                db.InsertOrReplace(log);
            }
            foreach (var photo in ticket.Photos)
            {
                photo.TicketNumber = ticket.TicketNumber;
                // A photo with Id 0 has not been stored yet and is inserted. Any other photo is
                // updated.
                if (photo.Id == 0)
                {
                    db.Insert(photo);
                }
                else
                {
                    db.Update(photo);
                }
            }
        }

        private static void LoadRelations(Ticket ticket)
        {
            var db = LocalDatabase.Connection;
            var ticketNumber = ticket.TicketNumber;
            // When the SyncInfo row is missing, a fresh one with Id 0 is used, and the next store
            // inserts a new row.
            ticket.Sync = db.Find<SyncInfo>(ticket.SyncInfoId) ?? new SyncInfo();
            ticket.Logs = db.Table<LogItem>().Where(x => x.TicketNumber == ticketNumber).OrderBy(x => x.Id).ToList();
            ticket.Photos = db.Table<Photo>().Where(x => x.TicketNumber == ticketNumber).ToList();

            var uom = ticket.GetBillingUnitForWeight();
            var gross = new[] { ticket.WeightGrossTrailer1, ticket.WeightGrossTrailer2, ticket.WeightGrossTrailer3, ticket.WeightGrossTrailer4 };
            var tare = new[] { ticket.WeightTareTrailer1, ticket.WeightTareTrailer2, ticket.WeightTareTrailer3, ticket.WeightTareTrailer4 };
            // Reading stops at the first slot whose gross and tare are both 0. The weights are
            // read back in the billing unit they were stored in.
            for (int i = 0; i < 4 && (gross[i] != 0f || tare[i] != 0f); i++)
            {
                ticket.TrailerTickets.Add(Ticket.CreateTrailerTicket(ticket, gross[i], tare[i], uom));
            }
        }
    }
}
