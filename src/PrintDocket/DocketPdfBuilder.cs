/*
 * Builds the PDFs of a docket and of an overweight notice. Each public method gathers an ordered
 * list of label and text pairs from the ticket, customer and driver, or from the offence. Render
 * then puts the pairs into the Jasper template and writes a timestamped file in the output folder.
 * A failure is returned as a null path with the reason in the out message, and it is logged. Money
 * amounts are replaced by the hidden-price mask when either the ticket or its customer hides
 * prices.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GenLib.Periphery.Scale;
using GenLib.Utils;
using WeighbridgeModule.JasperPrinting;
using WeighbridgeModule.Model;
using WeighbridgeModule.ViewModel;

namespace WeighbridgeModule.PrintDocket
{
    /// <summary>
    /// Makes the PDFs of dockets and overweight notices from their Jasper templates.
    /// </summary>
    internal static class DocketPdfBuilder
    {
        private static readonly string LogSource = "DocketPdfBuilder";

        /// <summary>
        /// Writes the ticket's docket into the output folder and returns its path; message is null, else why there is no file.
        /// </summary>
        public static string CreatePdf(Session session, Ticket ticket, Customer customer, ExtDriver driver, string jasperFile, out string message)
        {
            // With no customer, only the ticket's own flag decides whether prices are hidden.
            bool priceHidden = ticket.PriceHidden || (customer != null && customer.PriceHidden);
            string gross, tare, net;
            TicketViewModel.GetWeightQuantityText(ticket, out gross, out tare, out net);
            // The tax code is part of several labels. A code "X" gives "Charge exc. X", "X" and
            // "Charge inc. X".
            string taxCode = session.InvoiceSetting.TaxCode;

            // A list of pairs keeps the labels in the order they are added.
            var fields = new List<KeyValuePair<string, string>>();
            Add(fields, "Site", ticket.SiteNumber);
            Add(fields, "Ticket number", TicketViewModel.GetTicketNumberString(ticket));
            Add(fields, "Ticket time", TicketViewModel.GetTicketTimeString(ticket));
            Add(fields, "Weight in time", string.Format("{0:g}", ticket.WeightInTime));
            Add(fields, "Weight out time", string.Format("{0:g}", ticket.WeightOutTime));
            Add(fields, "Truck", ticket.TruckNumber);
            Add(fields, "Plate", ticket.TruckPlateNumber);
            Add(fields, "Driver", driver?.Name);
            Add(fields, "Licence", driver?.LicenceNumber);
            // The customer record comes first. The name and address kept on the ticket are used
            // only when no customer is passed. A customer with no address parts gives an empty
            // address, not the ticket's.
            Add(fields, "Customer", customer?.Name ?? ticket.CustomerName);
            Add(fields, "Address", customer?.GetFormatedAddress() ?? ticket.CustomerAddress);
            Add(fields, "Waste type", ticket.WasteType);
            Add(fields, "Container", ticket.ContainerType);
            Add(fields, "Gross", gross);
            Add(fields, "Tare", tare);
            // Each trailer gets a gross and a tare field, numbered from 1, between the truck's
            // tare and the net. Two trailers give "Trailer 1 gross", "Trailer 1 tare", "Trailer 2
            // gross" and "Trailer 2 tare".
            for (int i = 0; i < ticket.TrailerTickets.Count; i++)
            {
                var trailer = ticket.TrailerTickets[i];
                Add(fields, string.Format("Trailer {0} gross", i + 1), TicketViewModel.GetWeightText(trailer.WeightGross));
                Add(fields, string.Format("Trailer {0} tare", i + 1), TicketViewModel.GetWeightText(trailer.WeightTare));
            }
            Add(fields, "Net", net);
            Add(fields, "Charge exc. " + taxCode, Money(ticket.TotalChargeExcTax, priceHidden));
            Add(fields, taxCode, Money(ticket.Tax, priceHidden));
            Add(fields, "Charge inc. " + taxCode, Money(ticket.TotalChargeIncTax, priceHidden));
            Add(fields, "Grand total exc. " + taxCode, Money(ticket.GrandTotalChargeExcTax, priceHidden));
            Add(fields, "Grand total " + taxCode, Money(ticket.GrandTax, priceHidden));
            Add(fields, "Grand total inc. " + taxCode, Money(ticket.GrandTotalChargeIncTax, priceHidden));
            // With no customer this is null, which Add turns into an empty field.
            Add(fields, "Payment method", customer?.PaymentMethod.ToString());
            Add(fields, "Paid", Money(ticket.PaymentAmount, priceHidden));
            Add(fields, "Cash", Money(ticket.CashPayment, priceHidden));
            Add(fields, "Card", Money(ticket.CardPayment, priceHidden));
            Add(fields, "Voucher", Money(ticket.VoucherPayment, priceHidden));
            return Render(jasperFile, fields, "Docket-" + ticket.TicketNumber, out message);
        }

        /// <summary>
        /// Writes the overweight notice into the output folder and returns its path; message is null, else why there is no file.
        /// </summary>
        public static string CreatePdfForOverweightNotice(ExtDriverOffence offence, string jasperFile, out string message)
        {
            var fields = new List<KeyValuePair<string, string>>();
            Add(fields, "Driver", offence.Driver?.Name);
            Add(fields, "Licence", offence.Driver?.LicenceNumber);
            Add(fields, "Truck", offence.TruckNumber);
            Add(fields, "Plate", offence.PlateNumber);
            Add(fields, "Ticket number", offence.TicketNumber);
            Add(fields, "Gross weight", WeightData.GetStandardWeightText(offence.GrossWeight, true));
            Add(fields, "Gross mass limit", WeightData.GetStandardWeightText(offence.GrossMassLimit, true));
            Add(fields, "Time", offence.OffenceTime.ToString("g"));
            return Render(jasperFile, fields, "OverweightNotice-" + offence.TicketNumber, out message);
        }

        private static void Add(List<KeyValuePair<string, string>> fields, string name, string value)
        {
            // A null value becomes an empty string, so the template never gets a null.
            fields.Add(new KeyValuePair<string, string>(name, value ?? string.Empty));
        }

        private static string Money(decimal amount, bool hidden)
        {
            // "c" formats the amount as currency in the current culture. When prices are hidden,
            // every money field shows the same mask.
            return hidden ? TicketViewModel.HiddenPriceMask : amount.ToString("c");
        }

        private static string Render(string jasperFile, List<KeyValuePair<string, string>> fields, string name, out string message)
        {
            // The file name is the given name followed by the local time to the millisecond, in
            // the form name-yyyyMMdd-HHmmss-fff.pdf.
            string path = Path.Combine(Program.Settings.OutputFolder, string.Format("{0}-{1:yyyyMMdd-HHmmss-fff}.pdf", name, DateTime.Now));
            try
            {
                // The folder is created inside the try, so a failure to create it is reported like
                // a failed render.
                Directory.CreateDirectory(Program.Settings.OutputFolder);
                // The renderer's non-null result is treated as an error message. Null means the
                // file was written.
                message = JasperRenderer.Render(jasperFile, fields, path);
            }
            catch (Exception ex)
            {
                // Any exception becomes the message, so callers only need to check for a null
                // path.
                message = ex.Message;
            }
            if (message != null)
            {
                Logger.Error(LogSource, string.Format("No PDF made from \"{0}\": {1}", jasperFile, message));
                return null;
            }
            return path;
        }
    }
}
