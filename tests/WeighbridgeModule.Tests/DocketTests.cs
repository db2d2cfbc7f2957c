/*
 * Checks the dockets a ticket view model prints. MakeViewModel names a template for each docket
 * kind and builds an in ticket weighed 12000 kg in and 4000 kg out, which the test may then
 * change. Docket generates the PDF and returns its text. The template returned shows which docket
 * kind the ticket's state chose. PDF text is written as literals in parentheses, so each expected
 * line is searched together with them.
 */
using System;
using System.IO;
using System.Text;
using GenLib.Periphery.Scale;
using WeighbridgeModule.Model;
using WeighbridgeModule.Repository;
using WeighbridgeModule.ViewModel;
using Xunit;

namespace WeighbridgeModule.Tests
{
    public class DocketTests
    {
        // A view model made as the program does, its ticket weighed and filled by hand, and the templates named.
        static TicketViewModel MakeViewModel(Action<Ticket> fill)
        {
            // The template names are set before the view model is made.
            var s = Program.Settings;
            s.DocketTemplaetForFirstTicket = "first.jasper";
            s.DocketTemplaetForTaxInvoice = "tax.jasper";
            s.DocketTemplaetForBillByQuantity = "qty.jasper";
            s.DocketTemplaetForBillByVolume = "vol.jasper";
            s.DocketTemplaetForOverweightNotice = "overweight.jasper";
            var session = new Session();
            var vm = new TicketViewModel(session, session.CreateNewTicket());
            vm.Init();
            var ticket = vm.Ticket;
            ticket.ServiceFunction = TicketServiceFunction.In;
            ticket.WeightIn = new WeightData(12000);
            ticket.WeightOut = new WeightData(4000);
            fill(ticket);
            return vm;
        }

        // The PDF's text (its content stream is written uncompressed).
        static string Docket(TicketViewModel vm, string expectedTemplate)
        {
            string pdf, jasper;
            // GeneratePrintDocket returns null on success and a message otherwise; jasper receives
            // the template it chose.
            Assert.Null(vm.GeneratePrintDocket(out pdf, out jasper));
            Assert.Equal(expectedTemplate, jasper);
            // ISO-8859-1 maps every byte to one character, so the PDF reads without loss and its
            // text can be searched.
            var text = File.ReadAllText(pdf, Encoding.GetEncoding("ISO-8859-1"));
            Assert.Contains("(Template: " + expectedTemplate + ")", text);
            return text;
        }

        [Fact]
        public void TaxInvoiceHoldsNumberNetWeightAndTotal()
        {
            using (new TestEnvironment())
            {
                var vm = MakeViewModel(t =>
                {
                    // The trailer's 9000 in and 3000 out add 6000 kg to the ticket's 12000 - 4000
                    // = 8000, giving a net of 14,000. 100 plus 10% tax gives 110.
                    t.TrailerTickets.Add(Ticket.CreateTrailerTicket(t, 9000, 3000, UnitOfMessure.Kg));
                    t.TotalChargeExcTax = 100M;
                    t.TaxRate = 0.1M;
                });
                var text = Docket(vm, "tax.jasper");
                Assert.Contains("(Ticket number: " + vm.TicketNumber + ")", text);
                Assert.Contains("(Trailer 1 gross: 9,000 kg)", text);
                Assert.Contains("(Net: 14,000 kg)", text);
                Assert.Contains("(Grand total inc. GST: " + 110M.ToString("c") + ")", text);
            }
        }

        [Fact]
        public void HiddenPricesOfTheCustomerAreMasked()
        {
            using (new TestEnvironment())
            {
                var vm = MakeViewModel(t =>
                {
                    t.CustomerNumber = 7;
                    t.TotalChargeExcTax = 100M;
                });
                // The customer is stored after the view model is made but before the docket. Its
                // PriceHidden flag masks the charge, so the 100 amount must appear nowhere.
                LocalDatabase.Connection.Insert(new Customer { Number = 7, Name = "Acme", Suburb = "Ashby", PriceHidden = true });
                var text = Docket(vm, "tax.jasper");
                Assert.Contains("(Customer: Acme)", text);
                Assert.Contains("(Address: Ashby)", text);
                Assert.Contains("(Charge exc. GST: " + TicketViewModel.HiddenPriceMask + ")", text);
                Assert.DoesNotContain(100M.ToString("c"), text);
            }
        }

        [Fact]
        public void FirstWeightGetsItsTemplate()
        {
            using (new TestEnvironment())
            {
                // A zero weight out makes this a first-weight docket.
                Docket(MakeViewModel(t => t.WeightOut = WeightData.Zero), "first.jasper");
            }
        }

        [Fact]
        public void BillByQuantityAndByVolumeTakeTheirTemplates()
        {
            using (new TestEnvironment())
            {
                // The billing unit picks the template and the net line: "each" shows the quantity,
                // and "m3" shows the volume with three decimals.
                var text = Docket(MakeViewModel(t =>
                {
                    t.BillingUnit = "each";
                    t.Quantity = 3;
                }), "qty.jasper");
                Assert.Contains("(Net: Quantity: 3)", text);

                text = Docket(MakeViewModel(t =>
                {
                    t.BillingUnit = "m3";
                    t.VolumeAmount = 2.5M;
                }), "vol.jasper");
                Assert.Contains("(Net: 2.500 m3)", text);
            }
        }

        [Fact]
        public void MissingTemplateGivesMessageAndNoFile()
        {
            using (var env = new TestEnvironment())
            {
                var vm = MakeViewModel(t => { });
                // A template name that is only whitespace counts as missing. The result is a
                // message, no path and no PDF anywhere under the test folder.
                Program.Settings.DocketTemplaetForTaxInvoice = " ";
                string pdf, jasper;
                Assert.Contains("no Jasper file", vm.GeneratePrintDocket(out pdf, out jasper));
                Assert.Null(pdf);
                Assert.Empty(Directory.GetFiles(env.Folder, "*.pdf", SearchOption.AllDirectories));
            }
        }

        [Fact]
        public void OverweightNoticeHoldsDriverAndLimit()
        {
            using (new TestEnvironment())
            {
                var offence = new ExtDriverOffence
                {
                    Driver = new ExtDriver { Name = "Jo Bloggs", LicenceNumber = "DL123" },
                    TicketNumber = "42",
                    GrossWeight = new WeightData(45.2f, UnitOfMessure.Tonne),
                    GrossMassLimit = new WeightData(42.5f, UnitOfMessure.Tonne),
                };
                string pdf, jasper;
                Assert.Null(MakeViewModel(t => { }).GeneratePrintDocketForOverweightNotice(offence, out pdf, out jasper));
                // The notice's file name is built from the output folder and the offence's ticket
                // number. The limit is printed in tonnes with two decimals.
                Assert.StartsWith(Path.Combine(Program.Settings.OutputFolder, "OverweightNotice-42"), pdf);
                var text = File.ReadAllText(pdf, Encoding.GetEncoding("ISO-8859-1"));
                Assert.Contains("(Template: overweight.jasper)", text);
                Assert.Contains("(Driver: Jo Bloggs)", text);
                Assert.Contains("(Gross mass limit: 42.50 t)", text);
            }
        }
    }
}
