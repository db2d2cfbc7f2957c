/*
 * Works out a ticket's charge excluding tax from a price row and loads the price rows from the
 * server. RecaculateTotalCharge copies the rate onto the ticket and finds the billable quantity.
 * It then prices the ticket by tiers, by swing rate or by a flat rate, clamps the total to the
 * minimum and maximum price, and rounds it. The tier and swing helpers also write a breakdown into
 * the returned TicketChargeInfo.
 */
using System;
using System.Collections.Generic;
using GenLib.MCalc;
using GenLib.Periphery.Scale;
using GenLib.Utils;
using Newtonsoft.Json;
using WeighbridgeModule.com.wastedge.www2;
using WeighbridgeModule.Model;
using WeighbridgeModule.Repository;

namespace WeighbridgeModule
{
    internal partial class Session
    {
        /// <summary>
        /// Applies the rate (null: the ticket's own) to the ticket and returns the ticket's charge excluding tax.
        /// </summary>
        public TicketChargeInfo RecaculateTotalCharge(Ticket ticket, BillingInfo rate)
        {
            // With no rate passed, the ticket is priced again by the rate it embedded last time.
            if (rate == null)
            {
                rate = ticket.GetEmbeddedRate();
            }
            // The rate is copied onto the ticket before any pricing, so the ticket keeps it even
            // when the charge comes back empty.
            ticket.BillingUnit = rate.BillingUnit;
            ticket.BillingRate = rate.BillingRate1;
            ticket.BillingMinWeight = rate.MinWeight;
            ticket.TaxRate = rate.TaxRate;
            ticket.SetEmbeddedRate(rate);

            var charge = new TicketChargeInfo();
            decimal qty;
            if (rate.BillingUnitType == TicketBillingType.Weight)
            {
                qty = Convert.ToDecimal(ticket.WeightNetCombined.ConvertTo(ticket.GetBillingUnitForWeight()).Amount);
                // A negative net weight returns a charge with nothing set, without applying the
                // minimum price.
                if (qty < 0M)
                {
                    return charge;
                }
                // The minimum weight is a floor. A net of 0.4 with MinWeight 1 is billed as 1.
                qty = Math.Max(qty, rate.MinWeight);
            }
            else
            {
                // Any billing type other than weight or quantity is billed by volume, with MinQty
                // as the floor.
                qty = Math.Max(rate.BillingUnitType == TicketBillingType.Quantity ? ticket.Quantity : ticket.VolumeAmount, rate.MinQty);
            }

            decimal total;
            // Tiered pricing takes precedence over a swing rate when both are set.
            if (rate.HasValidTieredPricing)
            {
                total = ChargeTiers(rate, qty, charge);
            }
            else if (rate.SwingRateEnabled)
            {
                // The swing rate works from the net tonnes and the volume, not from qty, so the
                // minimum weight and minimum quantity floors do not apply to it.
                total = ChargeSwingRate(ticket, rate, charge);
            }
            else
            {
                total = qty * rate.BillingRate1;
            }
            // A limit of 0 means no limit. A total of 30 with MinPrice 50 becomes 50. The maximum
            // is applied last, so it wins when the minimum is above it.
            if (rate.MinPrice > 0M && total < rate.MinPrice)
            {
                total = rate.MinPrice;
            }
            if (rate.MaxPrice > 0M && total > rate.MaxPrice)
            {
                total = rate.MaxPrice;
            }
            charge.TotalChargeExcTax = BillingInfo.RoundMoney(total, 2);
            return charge;
        }

        /// <summary>
        /// Replaces the local price rows with the server's prices for this site.
        /// </summary>
        public void LoadPrices()
        {
            // The server is called before anything is deleted, so a failed call leaves the local
            // prices as they were.
            var prices = new TruckTrackerService().GetPrices(Program.Settings.SiteNumber);
            // The delete and the insert share one transaction, so an error rolls back both and the
            // old rows stay.
            LocalDatabase.Connection.RunInTransaction(() =>
            {
                LocalDatabase.Connection.DeleteAll<BillingInfo>();
                LocalDatabase.Connection.InsertAll(prices);
            });
            Logger.Info(LogSource, string.Format("Loaded {0} prices for site {1}.", prices.Length, Program.Settings.SiteNumber));
        }

        // Each tier charges its part of the quantity; a tier without an upper bound, and the third, take all the rest.
        private static decimal ChargeTiers(BillingInfo rate, decimal qty, TicketChargeInfo charge)
        {
            var bounds = new[] { rate.MaxQty1, rate.MaxQty2, rate.MaxQty3 };
            var rates = new[] { rate.BillingRate1, rate.BillingRate2, rate.BillingRate3 };
            var details = new List<object>();
            decimal total = 0M;
            decimal from = 0M;
            for (int i = 0; i < 3 && qty > from; i++)
            {
                // The bounds are cumulative quantities. With MaxQty1 10, MaxQty2 20, rates 5, 4
                // and 3, and qty 25, the tiers are 0–10 = 50, 10–20 = 40 and 20–25 = 15, a total
                // of 105. With qty 8 the loop stops after the first tier. A bound of 0 takes the
                // rest, so no later tier runs.
                decimal to = (i == 2 || bounds[i] == 0M) ? qty : Math.Min(qty, bounds[i]);
                // Each tier is rounded on its own before the tiers are added up.
                decimal amount = BillingInfo.RoundMoney((to - from) * rates[i], 2);
                details.Add(new { Tier = i + 1, From = from, To = to, Rate = rates[i], Amount = amount });
                total += amount;
                charge.MaxTieredPriceApplied = i + 1;
                from = to;
            }
            charge.TieredPriceDetail = JsonConvert.SerializeObject(details);
            return total;
        }

        // The volume at the rate per m3, and the tonnes above what the volume covers at the excess rate.
        private static decimal ChargeSwingRate(Ticket ticket, BillingInfo rate, TicketChargeInfo charge)
        {
            // With 10 m3, a density of 0.5 t/m3 and a net of 7 t, 5 t is covered and 2 t is
            // excess. At 20 per m3 and 50 per tonne, that is 200 + 100 = 300. A net at or below
            // the covered weight gives an excess of 0.
            decimal tonnes = Convert.ToDecimal(ticket.WeightNetCombined.ConvertTo(UnitOfMessure.Tonne).Amount);
            decimal covered = ticket.VolumeAmount * rate.SwingDensity;
            decimal excess = Math.Max(0M, tonnes - covered);
            decimal volumeCharge = ticket.VolumeAmount * rate.SwingRatePerM3;
            decimal excessCharge = excess * rate.SwingRateExcessPerTonne;
            charge.SwingRateDetail = string.Join(Environment.NewLine,
                BillingDetail.FormatField("Volume", string.Format("{0:0.###} m3 x {1:c} = {2:c}", ticket.VolumeAmount, rate.SwingRatePerM3, volumeCharge)),
                BillingDetail.FormatField("Covered weight", string.Format("{0:0.###} m3 x {1:0.###} t/m3 = {2:0.###} t", ticket.VolumeAmount, rate.SwingDensity, covered)),
                BillingDetail.FormatField("Excess weight", string.Format("{0:0.###} t - {1:0.###} t = {2:0.###} t x {3:c} = {4:c}", tonnes, covered, excess, rate.SwingRateExcessPerTonne, excessCharge)));
            return volumeCharge + excessCharge;
        }
    }
}
