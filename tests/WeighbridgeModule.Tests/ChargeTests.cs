/*
 * Checks how a ticket's charge is worked out from price rows. Each test makes a fresh
 * TestEnvironment and stores price rows in the local database or in a server JSON file. It then
 * takes a ticket weighed to 4 t net from SessionTests.WeighedInTicket and recalculates. Price
 * fills in the fields every row shares, so each case's JSON carries only the billing terms. Server
 * writes the JSON file and points the service setting at it. Amounts are compared as currency
 * text, and tax and grand total follow the 10% rate every row carries.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using GenLib.Periphery.Scale;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RMSLib.AppData;
using WeighbridgeModule.Model;
using WeighbridgeModule.Repository;
using WeighbridgeModule.ViewModel;
using Xunit;

namespace WeighbridgeModule.Tests
{
    public class ChargeTests
    {
        // A site price row for the ticket of SessionTests.WeighedInTicket (GW, in, 4 t net), 10% tax.
        static BillingInfo Price(string id, string json, string wasteType = "GW")
        {
            // Newtonsoft reads the single-quoted, unquoted-key JSON of the cases; the fields set
            // below then fill in what every case shares.
            var row = JsonConvert.DeserializeObject<BillingInfo>(json);
            row.Source = BillingInfoSource.ScaleSite;
            row.IdFromServer = id;
            row.SiteNumber = "0";
            row.WasteType = wasteType;
            row.ServiceFunction = TicketServiceFunction.In;
            row.TaxRate = 0.1m;
            return row;
        }

        // Points the server stand-in at a file in the test folder holding these records.
        internal static string Server(TestEnvironment env, BillingInfo[] prices, Truck[] trucks)
        {
            // The setting is written before any service object is made, because the service's Url
            // takes the setting's value when the object is created. Path.Combine with the exe
            // folder keeps this absolute path as it is.
            var path = Path.Combine(env.Folder, "server.json");
            // The anonymous object's Prices and Trucks names match the properties the service
            // reads back.
            File.WriteAllText(path, JsonConvert.SerializeObject(new { Prices = prices, Trucks = trucks }));
            Properties.Settings.Default["WeighbridgeModule_com_wastedge_www2_TruckTrackerService"] = path;
            return path;
        }

        static string Money(decimal value)
        {
            // Both sides of each assert are formatted with the current culture, so the asserts
            // hold on any culture.
            return value.ToString("c");
        }

        /// <summary>
        /// Each case prices the 4 t net ticket. 4 t at 50 is 200. 4000 kg is raised to the 6000 kg
        /// minimum, and 6000 x 0.05 = 300. Quantity 3 is raised to the minimum of 5, and 5 x 15 =
        /// 75. MinPrice lifts 200 to 250, and MaxPrice cuts it to 150. detail is text the billing
        /// details must contain.
        /// </summary>
        [Theory]
        [InlineData("{BillingUnit:'t',BillingRate1:50}", 0, 0, 200, "- Billing Rate")]
        [InlineData("{BillingUnit:'kg',BillingRate1:0.05,MinWeight:6000}", 0, 0, 300, "- Min. Weight")]
        [InlineData("{BillingUnit:'each',BillingRate1:15,MinQty:5}", 3, 0, 75, "- Billing Unit")]
        [InlineData("{BillingUnit:'t',BillingRate1:100,BillingRate2:50,BillingRate3:20,MaxQty1:1,MaxQty2:3}", 0, 0, 220, "\"Tier\":3")]
        [InlineData("{BillingUnit:'t',BillingRate1:100,BillingRate2:50,MaxQty1:1}", 0, 0, 250, "\"Tier\":2")]
        [InlineData("{BillingUnit:'t',SwingRateEnabled:true,SwingDensity:1.5,SwingRatePerM3:40,SwingRateExcessPerTonne:30}", 0, 2, 110, "Excess weight")]
        [InlineData("{BillingUnit:'t',BillingRate1:50,MinPrice:250}", 0, 0, 250, "- Min. Price")]
        [InlineData("{BillingUnit:'t',BillingRate1:50,MaxPrice:150}", 0, 0, 150, "- Max. Price")]
        public async Task ChargeFollowsTheSitePrice(string rate, int quantity, double volume, double expected, string detail)
        {
            using (new TestEnvironment())
            {
                var session = new Session();
                LocalDatabase.Connection.Insert(Price("P1", rate));
                var vm = SessionTests.WeighedInTicket(session);
                // Quantity and volume stay 0 except in the cases billed by the unit or by swing
                // rate.
                vm.UpdateQuantity(quantity);
                vm.UpdateVolume((decimal)volume);

                await vm.RecalculateTotalChargeAsync(false);

                // The tiered cases fill the tiers in turn: 1 t at 100, 2 t at 50 up to 3 t, then 1
                // t at 20, which gives 220 in tier 3. With two tiers, 100 + 3 x 50 = 250. The
                // swing case bills 2 m3 x 40 = 80. The volume covers 2 x 1.5 = 3 t, so 1 t is
                // excess, and 1 x 30 = 30, for 110 in all.
                var charge = (decimal)expected;
                Assert.Equal(Money(charge), vm.TotalChargeExcTax);
                Assert.Equal(Money(charge * 0.1m), vm.Tax);
                Assert.Equal(Money(charge * 1.1m), vm.GrandTotalChargeIncTax);
                Assert.Contains(detail, vm.BillingDetails);
            }
        }

        [Fact]
        public async Task ExtraItemsAddToTheGrandTotal()
        {
            using (new TestEnvironment())
            {
                var session = new Session();
                LocalDatabase.Connection.InsertAll(new[]
                {
                    Price("P1", "{BillingUnit:'t',BillingRate1:50}"),
                    Price("P2", "{BillingUnit:'each',BillingRate1:10}", "TYRE")
                });
                var vm = SessionTests.WeighedInTicket(session);
                // The extra item is a TYRE in-item of quantity 2, priced by the P2 row at 10 each.
                using (var item = vm.AddSubTicket())
                {
                    item.UpdateWasteType(new WasteType { Code = "TYRE", ServiceFunction = TicketServiceFunction.In });
                    item.UpdateQuantity(2);
                }

                await vm.RecalculateTotalChargeAsync(false);

                // The ticket's 200 (4 t x 50) and the item's 20 (2 x 10) make 220 before tax, or
                // 242 with 10% tax.
                Assert.Equal(Money(200), vm.TotalChargeExcTax);
                Assert.Equal(Money(20), vm.ExtraItemChargeExcTax);
                Assert.Equal(Money(242), vm.GrandTotalChargeIncTax);
            }
        }

        [Fact]
        public async Task OverriddenPriceIsKeptWhenTheTicketIsReopened()
        {
            using (new TestEnvironment())
            {
                var session = new Session();
                LocalDatabase.Connection.Insert(Price("P1", "{BillingUnit:'t',BillingRate1:50}"));
                var vm = SessionTests.WeighedInTicket(session);
                await vm.RecalculateTotalChargeAsync(false);
                Assert.Equal(Money(200), vm.TotalChargeExcTax);

                // The overridden rate applies at once, without a recalculation: 4 t x 30 = 120.
                vm.OverridePrice(new BillingInfo { BillingUnit = "t", BillingRate1 = 30, TaxRate = 0.1m, WasteType = "GW", ServiceFunction = TicketServiceFunction.In });
                Assert.Equal(Money(120), vm.TotalChargeExcTax);
                vm.Save();

                // The saved ticket "1" is reopened with weights of 12000 and 8000, again 4 t net.
                // The charge stays 120 from the override instead of 200 from the site row.
                var reopened = new TicketViewModel(session, session.FindTicket("1"));
                reopened.Init();
                reopened.UseManualWeightIn(new WeightData(12000));
                reopened.UseManualWeightOut(new WeightData(8000));
                await reopened.RecalculateTotalChargeAsync(false);

                Assert.Equal(Money(120), reopened.TotalChargeExcTax);
                Assert.Contains("Using OVERRIDDEN price.", reopened.BillingDetails);
            }
        }

        [Fact]
        public async Task ForcedReloadTakesTheServersPricesForTheSite()
        {
            using (var env = new TestEnvironment())
            {
                var session = new Session();
                // Nothing is inserted locally, so with reload true the prices can only come from
                // the server file.
                Server(env, new[] { Price("P1", "{BillingUnit:'t',BillingRate1:50}") }, new Truck[0]);
                var vm = SessionTests.WeighedInTicket(session);
                await vm.RecalculateTotalChargeAsync(true);
                Assert.Equal(Money(200), vm.TotalChargeExcTax);

                Server(env, new[] { Price("P1", "{BillingUnit:'t',BillingRate1:60}") }, new Truck[0]);
                // Without a reload the file's new rate of 60 is not read and the charge stays 200.
                // The forced reload then gives 4 x 60 = 240.
                await vm.RecalculateTotalChargeAsync(false);
                Assert.Equal(Money(200), vm.TotalChargeExcTax);

                await vm.RecalculateTotalChargeAsync(true);
                Assert.Equal(Money(240), vm.TotalChargeExcTax);
            }
        }

        [Fact]
        public async Task TruckTareIsSavedThroughTheServerAndRestoredWhenItFails()
        {
            using (var env = new TestEnvironment())
            {
                var session = new Session();
                LocalDatabase.Connection.Insert(new Truck { TruckNumber = "T1", TareWeightInKg = 8000 });
                var vm = SessionTests.WeighedInTicket(session);
                vm.SetTruckNumber("T1");

                // The server file knows no trucks, so the server update throws
                // InvalidOperationException. The view model and the local database must then be
                // back at the 8000 tare.
                Server(env, new BillingInfo[0], new Truck[0]);
                await Assert.ThrowsAsync<InvalidOperationException>(() => vm.SaveTruckTareWeight(new WeightData(8500)));
                Assert.Equal(new WeightData(8000), vm.TruckTareWeight);
                Assert.Equal(8000m, session.Trucks.FindTruckInLocalDatabase("T1").TareWeightInKg);

                // Once the server knows T1, the 8500 tare must reach the view model, the local
                // database and the server file.
                var path = Server(env, new BillingInfo[0], new[] { new Truck { TruckNumber = "T1", TareWeightInKg = 8000 } });
                await vm.SaveTruckTareWeight(new WeightData(8500));

                Assert.Equal(new WeightData(8500), vm.TruckTareWeight);
                Assert.Equal(8500m, session.Trucks.FindTruckInLocalDatabase("T1").TareWeightInKg);
                Assert.Equal(8500m, (decimal)JObject.Parse(File.ReadAllText(path))["Trucks"][0]["TareWeightInKg"]);
            }
        }
    }
}
