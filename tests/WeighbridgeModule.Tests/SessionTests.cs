/*
 * Integration tests that drive TicketViewModel through a Session over a temporary local database.
 * They build a weighed ticket, save it, and read it back through Session.FindTicket. Between them
 * they cover sub-tickets, trailers, attachments and logs; completion and read-only state; payment
 * and refund; booking links and scheduled-weight warnings; customer, suburb, hauler and quantity
 * details; corrections of accepted tickets; price lookup; and sub-location and inventory
 * validation. Each test opens its own TestEnvironment, so ticket numbering restarts at "1".
 */
using System;
using System.IO;
using System.Linq;
using GenLib.Periphery.Scale;
using GenLib.Utils;
using RMSLib.AppData;
using WeighbridgeModule.Model;
using WeighbridgeModule.Repository;
using WeighbridgeModule.ViewModel;
using Xunit;

namespace WeighbridgeModule.Tests
{
    public class SessionTests
    {
        /// <summary>
        /// Shared helper, also used by other test classes, that returns a new ticket for waste type
        /// GW (In) in container BIN. It is weighed in at 12000 kg and out at 8000 kg, a net of 4000
        /// kg. Init must run before the updates. The caller owns the returned view model.
        /// </summary>
        internal static TicketViewModel WeighedInTicket(Session session)
        {
            var vm = new TicketViewModel(session, session.CreateNewTicket());
            vm.Init();
            vm.UpdateWasteType(new WasteType { Code = "GW", ServiceFunction = TicketServiceFunction.In });
            vm.UpdateContainerType("BIN");
            vm.UseManualWeightIn(new WeightData(12000));
            vm.UseManualWeightOut(new WeightData(8000));
            return vm;
        }

        [Fact]
        public void NewTicketIsSavedAndReadBack()
        {
            using (var env = new TestEnvironment())
            {
                var session = new Session();
                var vm = WeighedInTicket(session);
                // Selecting trailer 0 sends the next manual weights to that trailer (5000 in, 3000
                // out, net 2000). Setting -1 switches back to the main ticket before anything else
                // is added.
                vm.SelectedTrailer = 0;
                vm.UseManualWeightIn(new WeightData(5000));
                vm.UseManualWeightOut(new WeightData(3000));
                vm.SelectedTrailer = -1;
                // AddSubTicket returns a disposable object, disposed at once here. The sub-ticket
                // it adds still has to be saved, as the read-back shows.
                vm.AddSubTicket().Dispose();
                var file = Path.Combine(env.Folder, "front.jpg");
                File.WriteAllText(file, "jpeg");
                // The attachment's content must still be readable after reading back, through the
                // photo's stored file name.
                vm.AddAttachmentToTicket(file, "front");
                vm.Ticket.AppendLog(LogType.Info, "checked");
                vm.Save();

                // A second Session reads the ticket back. Sub-tickets are numbered from the master
                // as "1.01", and the combined net is the main 4000 plus the trailer's 2000 = 6000.
                // A saved ticket is left with sync status Pending.
                var back = new Session().FindTicket("1");
                Assert.Equal("1.01", back.SubTickets.Single().TicketNumber);
                Assert.Equal("1", back.SubTickets.Single().MasterTicketNumber);
                Assert.Equal("checked", back.Logs.Last().Message);
                Assert.Equal("jpeg", File.ReadAllText(back.Photos.Single().FileName));
                Assert.Equal(new WeightData(12000), back.WeightIn);
                Assert.Equal(new WeightData(2000), back.TrailerTickets.Single().WeightNet);
                Assert.Equal(new WeightData(6000), back.WeightNetCombined);
                Assert.Equal(SyncStatus.Pending, back.Sync.Status);

                // A second saved ticket must get the next number, "2".
                WeighedInTicket(session).Save();
                Assert.NotNull(session.FindTicket("2"));
            }
        }

        /// <summary>
        /// SaveAsCompleted marks the ticket Completed. A view model reopened over the stored ticket
        /// then makes every field read-only and disables weigh-in and waste-type entry.
        /// </summary>
        [Fact]
        public void TicketSavedAsCompletedIsReadOnly()
        {
            using (new TestEnvironment())
            {
                var session = new Session();
                WeighedInTicket(session).SaveAsCompleted();

                var reopened = new TicketViewModel(session, session.FindTicket("1"));
                Assert.Equal(TicketStatus.Completed, reopened.Ticket.Status);
                Assert.True(reopened.CriticalFieldsReadOnly);
                Assert.True(reopened.AllFieldsReadOnly);
                Assert.False(reopened.WeightInEnabled);
                Assert.False(reopened.WasteTypeEnabled);
            }
        }

        /// <summary>
        /// Paying 50 in cash completes and stores the ticket. Refunding 20 from a reopened view
        /// model stores 30 and both transaction IDs, and leaves one success log entry for the
        /// payment and one for the refund.
        /// </summary>
        [Fact]
        public void PaymentAndRefundAreStored()
        {
            using (new TestEnvironment())
            {
                var session = new Session();
                WeighedInTicket(session).PayAndSave(0, false, 50, 0, "T1");

                var reopened = new TicketViewModel(session, session.FindTicket("1"));
                Assert.Equal(TicketStatus.Completed, reopened.Ticket.Status);
                Assert.Equal(50m, reopened.Ticket.PaymentAmount);
                reopened.RefundAndSave(20, "T2");

                var back = session.FindTicket("1");
                Assert.Equal(30m, back.PaymentAmount);
                Assert.Equal("T1,T2", back.TransactionIDs);
                Assert.Equal(2, back.Logs.Count(x => x.LogType == LogType.Succ));
            }
        }

        [Fact]
        public void BookingIsLinkedCheckedAgainstItsScheduledWeightAndUnlinked()
        {
            using (new TestEnvironment())
            {
                // The scheduled-weight check is switched on in settings before the Session is
                // created.
                Program.Settings.ScheduledWeightEnabled = true;
                var session = new Session();
                LocalDatabase.Connection.Insert(new Booking
                {
                    BookingNum = "B1", CustomerNumber = 7, ContainerType = "SKIP", WasteType = "CONC", ServiceFunction = TicketServiceFunction.In,
                    PurchaseOrderNum = "PO9", ScheduledWeight = new WeightData(4000), ScheduledWeightTolerance = 10
                });
                var vm = WeighedInTicket(session);
                // Linking the booking copies its number, customer, container, waste type and PO
                // onto the ticket and marks it as linked. The customer number comes back as a
                // decimal, 7m.
                vm.SetBooking(session.FindBooking("B1", true));
                Assert.Equal(new object[] { "B1", 7m, "SKIP", "CONC", "PO9", true },
                    new object[] { vm.Ticket.BookingNum, vm.Ticket.CustomerNumber, vm.Ticket.ContainerType, vm.Ticket.WasteType, vm.PONumber, vm.Ticket.LinkedToExistingBooking });
                // The net is 12000 − 8000 = 4000 kg, exactly the scheduled 4000 kg, so no
                // ScheduledWeight item is expected.
                vm.Validate();
                Assert.Null(vm.ValidationResultForSaving.FindByFieldName("ScheduledWeight"));

                // Weighing out at 7000 leaves a net of 5000 kg, 25% over schedule and outside the
                // 10% band, so validation adds a warning, not an error.
                vm.UseManualWeightOut(new WeightData(7000));
                vm.Validate();
                Assert.Equal(ValidationResultType.Warning, vm.ValidationResultForSaving.FindByFieldName("ScheduledWeight").Type);

                // Unlinking with null clears the booking number and the link flag, and resets the
                // PO to an empty string rather than null.
                vm.SetBooking(null);
                Assert.Null(vm.Ticket.BookingNum);
                Assert.False(vm.Ticket.LinkedToExistingBooking);
                Assert.Equal(string.Empty, vm.PONumber);
            }
        }

        /// <summary>
        /// Sets customer, suburb, hauler, quantity, volume, PO and ticket time through the view
        /// model, then checks that all of them survive a save and read-back.
        /// </summary>
        [Fact]
        public void TicketDetailsAreSavedAndReadBack()
        {
            using (new TestEnvironment())
            {
                var session = new Session();
                LocalDatabase.Connection.InsertAll(new object[]
                {
                    new Customer { Number = 7, Name = "Acme Waste", Class = "TRADE" },
                    new Vendor { Id = "H1", VendorNumber = 42, IsHauler = true }
                });
                var vm = WeighedInTicket(session);
                vm.SetCustomer("7", session.Customers.FindCustomer("7", false));
                vm.SetSuburb(new Suburb { Name = "Ryde", State = "NSW", PostCode = "2112" });
                // Passing 0 ends with HaulerNumber 42 stored, the VendorNumber of the only hauler
                // inserted above.
                vm.UpdateHaulerNumber(0);
                int quantity;
                // ValidateQuantityInput returns an error message for bad text and null for a valid
                // number, which it also puts in the out parameter.
                Assert.Equal("Invalid number.", vm.ValidateQuantityInput("x", out quantity));
                Assert.Null(vm.ValidateQuantityInput("3", out quantity));
                vm.UpdateQuantity(quantity);
                vm.UpdateVolume(2.5m);
                // The PO number is trimmed before it is stored, as the read-back "PO1" shows.
                vm.PONumber = " PO1 ";
                var time = new DateTime(2026, 12, 1, 8, 30, 0);
                vm.ModifyTicketTime(time);
                vm.Save();

                var back = session.FindTicket("1");
                Assert.Equal(new object[] { 7m, "Acme Waste", "TRADE", "Ryde", "NSW", "2112", 42m, 3, 2.5m, "PO1", time },
                    new object[] { back.CustomerNumber, back.CustomerName, back.CustomerClass, back.SuburbName, back.SuburbState, back.SuburbPostCode,
                        back.HaulerNumber, back.Quantity, back.VolumeAmount, back.PONumber, back.GenerationTime });
            }
        }

        /// <summary>
        /// A ticket saved as AcceptedBySpotter opens with weigh-out disabled. MakeCorrection
        /// enables it, and the new weight of 9000 gives a net of 12000 − 9000 = 3000 when
        /// completed.
        /// </summary>
        [Fact]
        public void CorrectionOfAnAcceptedTicketCompletesItWithTheNewWeight()
        {
            using (new TestEnvironment())
            {
                var session = new Session();
                var vm = WeighedInTicket(session);
                vm.Ticket.Status = TicketStatus.AcceptedBySpotter;
                session.AddTicket(vm.Ticket);

                var reopened = new TicketViewModel(session, session.FindTicket("1"));
                reopened.Init();
                Assert.True(reopened.MakeCorrectionEnabled);
                Assert.False(reopened.WeightOutEnabled);
                reopened.MakeCorrection();
                Assert.True(reopened.WeightOutEnabled);
                reopened.UseManualWeightOut(new WeightData(9000));
                reopened.SaveAsCompleted();

                var back = session.FindTicket("1");
                Assert.Equal(TicketStatus.Completed, back.Status);
                Assert.Equal(new WeightData(9000), back.WeightOut);
                Assert.Equal(new WeightData(3000), back.WeightNet);
            }
        }

        /// <summary>
        /// Three price rows match GW (In) for each billing source. An expired site-1 BIN row at 30,
        /// a general row (site "0", no container) at 10, and a site-1 BIN row at 20. The lookup
        /// must take the specific row that is still valid.
        /// </summary>
        [Theory]
        [InlineData(BillingInfoSource.Customer)]
        [InlineData(BillingInfoSource.CustomerClass)]
        [InlineData(BillingInfoSource.ScaleSite)]
        public void PriceLookupPrefersTheSpecificRowAndSkipsAnExpiredOne(BillingInfoSource source)
        {
            using (new TestEnvironment())
            {
                var session = new Session();
                Func<string, string, string, decimal, BillingInfo> row = (id, site, container, rate) => new BillingInfo(source)
                {
                    IdFromServer = id, SiteNumber = site, ContainerType = container, BillingRate1 = rate, BillingUnit = "kg",
                    WasteType = "GW", ServiceFunction = TicketServiceFunction.In, CustomerNumber = 7, CustomerClass = "TRADE"
                };
                var expired = row("expired", "1", "BIN", 30);
                // The end date is written as a yyyy-MM-dd string set to yesterday, so the row is
                // already expired today.
                expired.EndDate = DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd");
                LocalDatabase.Connection.InsertAll(new[] { expired, row("any", "0", "", 10), row("specific", "1", "BIN", 20) });

                var vm = WeighedInTicket(session);
                // The customer class is set only for the CustomerClass case, so the other cases
                // cannot match through the class.
                vm.SetCustomer(source == BillingInfoSource.ScaleSite ? "1" : "7", new Customer { Class = source == BillingInfoSource.CustomerClass ? "TRADE" : null });
                // The recalculation is awaited by blocking with Wait, so CurrentRate is set before
                // the assertion.
                vm.RecalculateTotalChargeAsync(false).Wait();

                Assert.Equal("specific", vm.CurrentRate.IdFromServer);
            }
        }

        /// <summary>
        /// Sub-location is made mandatory. V1 takes GW and V2 only CONC, and GW stock at V1 is 95
        /// of 100 against a 90% warning level.
        /// </summary>
        [Fact]
        public void ValidateChecksSubLocationAndInventory()
        {
            using (new TestEnvironment())
            {
                Program.Settings.SubLocationMandatory = true;
                var session = new Session();
                LocalDatabase.Connection.InsertAll(new object[]
                {
                    new Vendor { Id = "V1", IsSubLocation = true, WasteTypes = "GW,CONC" },
                    new Vendor { Id = "V2", IsSubLocation = true, WasteTypes = "CONC" },
                    new WasteInventory { Id = "I1", WasteTypeCode = "GW", SubLocationVendorId = "V1", Capacity = 100, Stock = 95, CapacityWarningPercent = 90 },
                    new BillingInfo(BillingInfoSource.ScaleSite) { IdFromServer = "P1", WasteType = "GW", ServiceFunction = TicketServiceFunction.In, BillingRate1 = 1 }
                });
                var vm = WeighedInTicket(session);
                // WeighedInTicket already leaves a validation result, so the missing sub-location
                // is reported without an explicit Validate.
                Assert.Equal("Sub Location is mandatory.", vm.ValidationResultForSaving.FindByFieldName("SubLocationId").Message);

                vm.UpdateSubLocation("V2");
                vm.Validate();
                // V2 does not list GW among its waste types, so it is rejected.
                Assert.Equal("Sub Location (V2) is invalid.", vm.ValidationResultForSaving.FindByFieldName("SubLocationId").Message);

                vm.UpdateSubLocation("V1");
                vm.Validate();
                // V1 accepts GW, but its stock of 95% is above the 90% warning level, so the item
                // drops to a warning.
                Assert.Equal(ValidationResultType.Warning, vm.ValidationResultForSaving.FindByFieldName("SubLocationId").Type);
            }
        }
    }
}
