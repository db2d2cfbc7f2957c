/*
 * Unit tests for the model's building blocks, with no database. They cover weight parsing,
 * conversion and arithmetic; billing unit types and money rounding; ValidationResult combining,
 * filtering and error text; and scheduled-weight tolerance warnings. They also check that a copied
 * ticket stays separate until written back, and how Pay and Refund record rounded amounts,
 * transaction IDs, receipts and logs. Only the payment tests open a TestEnvironment, since they
 * write a ticket log.
 */
using System;
using System.Globalization;
using System.Threading;
using GenLib.Periphery.Scale;
using GenLib.Utils;
using RMSLib.AppData;
using WeighbridgeModule.Model;
using Xunit;

namespace WeighbridgeModule.Tests
{
    public class FoundationTests
    {
        /// <summary>
        /// Runs the action under a chosen thread culture. The finally block restores the old
        /// culture even when an assertion throws, so a failing test cannot leave de-DE behind for
        /// later tests.
        /// </summary>
        private static void InCulture(string name, Action action)
        {
            var saved = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo(name);
            try
            {
                action();
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = saved;
            }
        }

        /// <summary>
        /// Gross is entered in tonnes and tare in kilograms, then read back through a second ticket
        /// in the billing unit. Under de-DE the decimal separator would be a comma, so the dotted
        /// output shows the text is culture-invariant. For "t", 4500 kg reads as "4.5 t"; for "kg",
        /// 12.34 t reads as "12340 kg".
        /// </summary>
        [Theory]
        [InlineData("t", "12.34 t", "4.5 t")]
        [InlineData("kg", "12340 kg", "4500 kg")]
        public void TicketWeightTextRoundTripsInvariantlyInTheBillingUnit(string billingUnit, string gross, string tare)
        {
            InCulture("de-DE", () =>
            {
                var ticket = new Ticket { BillingUnit = billingUnit, WeightGrossText = "12.34 t", WeightTareText = "4500 kg" };
                // The second ticket gets only the text of the first, so a value that did not
                // round-trip through its own text would show up here.
                var stored = new Ticket { BillingUnit = billingUnit, WeightGrossText = ticket.WeightGrossText, WeightTareText = ticket.WeightTareText };

                Assert.Equal(gross, stored.WeightGrossText);
                Assert.Equal(tare, stored.WeightTareText);
                // Net is 12340 kg minus 4500 kg, which is 7840 kg. The comparison allows two
                // decimal places for float error.
                Assert.Equal(7840f, stored.WeightNet.AmountInKg, 2);
            });
        }

        /// <summary>
        /// An empty unit is read as kilograms, and 2 t gives 2000 kg. A volume unit (m3) or a
        /// non-numeric amount fails and leaves AmountInKg at 0.
        /// </summary>
        [Theory]
        [InlineData("2", "t", true, 2000f)]
        [InlineData("750", "", true, 750f)]
        [InlineData("2", "m3", false, 0f)]
        [InlineData("x", "kg", false, 0f)]
        public void TryParseReadsAnAmountWithAUnit(string amount, string uom, bool ok, float expectedKg)
        {
            WeightData w;
            Assert.Equal(ok, WeightData.TryParse(amount, uom, out w));
            Assert.Equal(expectedKg, w.AmountInKg);
        }

        /// <summary>
        /// The unit text is trimmed and matched without regard to case, and "tonne" and "Tonnes"
        /// count as tonnes. On failure the out value is left as Kg.
        /// </summary>
        [Theory]
        [InlineData("kg", true, UnitOfMessure.Kg)]
        [InlineData(" T ", true, UnitOfMessure.Tonne)]
        [InlineData("tonne", true, UnitOfMessure.Tonne)]
        [InlineData("Tonnes", true, UnitOfMessure.Tonne)]
        [InlineData("m3", false, UnitOfMessure.Kg)]
        [InlineData("junk", false, UnitOfMessure.Kg)]
        public void TryParseUnitOfMeasurementTakesWeightUnitsOnly(string text, bool ok, UnitOfMessure expected)
        {
            UnitOfMessure unit;
            Assert.Equal(ok, WeightData.TryParseUnitOfMeasurement(text, out unit));
            Assert.Equal(expected, unit);
        }

        /// <summary>
        /// A sum or difference takes the left operand's unit: 2 t + 500 kg = 2.5 t, and 500 kg −
        /// 0.2 t = 300 kg. Equality compares across units, so 2 t equals 2000 kg.
        /// </summary>
        [Fact]
        public void WeightsConvertAndAddInTheLeftOperandsUnit()
        {
            var tonnes = new WeightData(2f, UnitOfMessure.Tonne);
            var kg = new WeightData(500f);

            Assert.Equal(2000f, tonnes.ConvertTo(UnitOfMessure.Kg).Amount);
            Assert.Equal(0.5f, kg.ConvertTo(UnitOfMessure.Tonne).Amount);
            var sum = tonnes + kg;
            Assert.Equal(UnitOfMessure.Tonne, sum.Unit);
            Assert.Equal(2.5f, sum.Amount);
            var difference = kg - new WeightData(0.2f, UnitOfMessure.Tonne);
            Assert.Equal(UnitOfMessure.Kg, difference.Unit);
            // Three decimal places of tolerance, because 0.2 t does not convert exactly in float
            // arithmetic.
            Assert.Equal(300f, difference.Amount, 3);
            Assert.True(tonnes == new WeightData(2000f));
            Assert.True(tonnes != kg);
        }

        /// <summary>
        /// A null unit counts as weight billing, like "t". A volume unit and a count unit map to
        /// their own types.
        /// </summary>
        [Theory]
        [InlineData(null, TicketBillingType.Weight)]
        [InlineData("t", TicketBillingType.Weight)]
        [InlineData("m3", TicketBillingType.Volume)]
        [InlineData("each", TicketBillingType.Quantity)]
        public void BillingUnitTypeFollowsTheUnit(string unit, TicketBillingType expected)
        {
            Assert.Equal(expected, BillingInfo.GetBillingUnitType(unit));
        }

        /// <summary>
        /// Midpoints round away from zero in both signs: 2.345 gives 2.35 and -2.345 gives -2.35,
        /// where banker's rounding would give 2.34.
        /// </summary>
        [Theory]
        [InlineData(2.345, 2.35)]
        [InlineData(-2.345, -2.35)]
        public void RoundMoneyRoundsMidpointsAwayFromZero(double value, double expected)
        {
            Assert.Equal((decimal)expected, BillingInfo.RoundMoney((decimal)value, 2));
        }

        /// <summary>
        /// Builds an error item with a fixed field name. Category stays null unless one is given,
        /// which is what FilterByCategory(null) selects on.
        /// </summary>
        private static ValidationResultItem Error(string message, string category = null)
        {
            return new ValidationResultItem(ValidationResultType.Error, "Field", message) { Category = category };
        }

        /// <summary>
        /// The same item instance is added to both results. With duplicate-skipping on, A appears
        /// once; with it off, it appears twice. A null first argument counts as empty, and two
        /// nulls give a result with no error.
        /// </summary>
        [Fact]
        public void CombineKeepsOrderAndSkipsDuplicatesOnlyWhenAsked()
        {
            var shared = Error("A");
            var a = new ValidationResult();
            a.Add(shared);
            a.Add(Error("B"));
            var b = new ValidationResult();
            b.Add(shared);
            b.Add(Error("C"));

            // Error messages are joined with "\n" in insertion order, the first result's items
            // first.
            Assert.Equal("A\nB\nC", ValidationResult.Combine(a, b, true).GetAllErrorMessages());
            Assert.Equal("A\nB\nA\nC", ValidationResult.Combine(a, b, false).GetAllErrorMessages());
            Assert.Equal("A\nC", ValidationResult.Combine(null, b, true).GetAllErrorMessages());
            Assert.False(ValidationResult.Combine(null, null, true).HasError);
        }

        /// <summary>
        /// A null category keeps only the uncategorised item. A category string keeps only the
        /// items with exactly that string, so "Trailer 2: " is dropped.
        /// </summary>
        [Theory]
        [InlineData(null, "Main")]
        [InlineData("Trailer 1: ", "First trailer")]
        public void FilterByCategoryKeepsThatCategory(string category, string expected)
        {
            var r = new ValidationResult();
            r.Add(Error("Main"));
            r.Add(Error("First trailer", "Trailer 1: "));
            r.Add(Error("Second trailer", "Trailer 2: "));

            Assert.Equal(expected, r.FilterByCategory(category).GetAllErrorMessages());
        }

        /// <summary>
        /// Warnings count neither toward HasError nor toward the error text, and with no errors the
        /// text is the empty string rather than null.
        /// </summary>
        [Fact]
        public void ErrorMessagesLeaveWarningsOut()
        {
            var r = new ValidationResult();
            r.Add(new ValidationResultItem(ValidationResultType.Warning, "CreditLimit", "Near the limit"));
            Assert.False(r.HasError);
            Assert.Equal(string.Empty, r.GetAllErrorMessages());

            r.Add(Error("A"));
            r.Add(Error("B"));
            Assert.True(r.HasError);
            Assert.Equal("A\nB", r.GetAllErrorMessages());
        }

        /// <summary>
        /// Against a scheduled 10 t with 5% tolerance the band is 9500–10500 kg. So 10400 kg
        /// passes, while 10600 kg and 9400 kg warn. A tolerance of 0 turns the check off, even at
        /// 20000 kg.
        /// </summary>
        [Theory]
        [InlineData(10400f, 5, false)]
        [InlineData(10600f, 5, true)]
        [InlineData(9400f, 5, true)]
        [InlineData(20000f, 0, false)]
        public void ScheduledWeightWarnsOutsideTheTolerance(float netKg, int tolerance, bool expected)
        {
            string message;
            var warned = Booking.GetScheduledWeightWarning(new WeightData(netKg), new WeightData(10f, UnitOfMessure.Tonne), tolerance, out message);

            Assert.Equal(expected, warned);
            // The message names the tolerance only when a warning is raised.
            Assert.Equal(expected, message.Contains("±5%"));
        }

        /// <summary>
        /// With no tolerance the text is empty rather than "±0%".
        /// </summary>
        [Theory]
        [InlineData(5, "±5%")]
        [InlineData(0, "")]
        public void ToleranceTextIsEmptyWithoutATolerance(int tolerance, string expected)
        {
            Assert.Equal(expected, Booking.GetScheduledWeightToleranceText(tolerance));
        }

        /// <summary>
        /// CopyFrom has to copy the sub-ticket list, its items and the embedded rate, not share
        /// them. OverwriteFieldValues then writes all of them back into the original.
        /// </summary>
        [Fact]
        public void CopyOfATicketIsIndependentUntilWrittenBack()
        {
            var original = new Ticket { TicketNumber = "10", BillingUnit = "t", WeightGrossText = "12 t" };
            original.SubTickets.Add(new Ticket { TicketNumber = "10.01" });
            original.SetEmbeddedRate(new BillingInfo { BillingRate1 = 10m });

            var copy = (Ticket)original.CopyFrom();
            copy.SubTickets[0].TicketNumber = "changed";
            copy.SubTickets.Add(new Ticket { TicketNumber = "10.02" });
            copy.WeightGrossText = "9 t";
            copy.SetEmbeddedRate(new BillingInfo { BillingRate1 = 99m });

            // After editing the copy, the original still has its single sub-ticket, its weight
            // text and its rate 10.
            Assert.Equal("10.01", Assert.Single(original.SubTickets).TicketNumber);
            Assert.Equal("12 t", original.WeightGrossText);
            Assert.Equal(10m, original.GetEmbeddedRate().BillingRate1);

            copy.OverwriteFieldValues(original);

            // After the write-back the original has the edited sub-ticket, the added one, the new
            // weight and rate 99.
            Assert.Equal(new[] { "changed", "10.02" }, original.SubTickets.ConvertAll(x => x.TicketNumber));
            Assert.Equal("9 t", original.WeightGrossText);
            Assert.Equal(99m, original.GetEmbeddedRate().BillingRate1);
        }

        /// <summary>
        /// Total including tax is 100 × 1.1 = 110. In row one the voucher is 10% of 110 = 11.00,
        /// cash 50.555 rounds to 50.56 and card 48.444 to 48.44, which sum to 110. In row two a
        /// flat 5 voucher plus 105 card is also 110.
        /// </summary>
        [Theory]
        [InlineData(10, true, 50.555, 48.444, 11.00, 50.56, 48.44)]
        [InlineData(5, false, 0, 105, 5.00, 0, 105)]
        public void PayRecordsTheRoundedAmounts(double voucher, bool inPercent, double cash, double card, double voucherAmt, double cashAmt, double cardAmt)
        {
            // Runs in a fresh environment so the settings and log file Pay may use point into a
            // temporary folder.
            using (new TestEnvironment())
            {
                var ticket = new Ticket { TicketNumber = "7", TotalChargeExcTax = 100m, TaxRate = 0.1m };

                ticket.Pay((decimal)voucher, inPercent, (decimal)cash, (decimal)card, "T1", "R1");

                Assert.Equal((decimal)voucherAmt, ticket.VoucherPayment);
                Assert.Equal((decimal)cashAmt, ticket.CashPayment);
                Assert.Equal((decimal)cardAmt, ticket.CardPayment);
                Assert.Equal(110m, ticket.PaymentAmount);
                // The last log entry is the success entry written by Pay.
                var log = ticket.Logs[ticket.Logs.Count - 1];
                Assert.Equal(LogType.Succ, log.LogType);
                Assert.StartsWith("Paid successfully", log.Message);
                Assert.Equal("T1", ticket.TransactionIDs);
                Assert.Equal(new[] { "R1" }, ticket.GetReceipts());
            }
        }

        /// <summary>
        /// 100 is paid and 100.01 is refused with ArgumentException, leaving the payment at 100. A
        /// 30 refund then brings it to 70. Transaction IDs are comma-joined in order, and receipts
        /// are appended.
        /// </summary>
        [Fact]
        public void RefundLowersThePaymentAndRefusesMoreThanWasPaid()
        {
            using (var env = new TestEnvironment())
            {
                var ticket = new Ticket { TicketNumber = "8", TotalChargeExcTax = 100m };
                ticket.Pay(0m, false, 100m, 0m, "T1", "R1");

                // The refused refund passes no receipt and must add neither a transaction ID nor a
                // receipt, as the later "T1,T2" and two-receipt checks show.
                Assert.Throws<ArgumentException>(() => ticket.Refund(100.01m, "T2"));
                Assert.Equal(100m, ticket.PaymentAmount);

                ticket.Refund(30m, "T2", "R2");

                Assert.Equal(70m, ticket.PaymentAmount);
                Assert.Equal("T1,T2", ticket.TransactionIDs);
                Assert.Equal(new[] { "R1", "R2" }, ticket.GetReceipts());
                Assert.Equal(LogType.Succ, ticket.Logs[ticket.Logs.Count - 1].LogType);
                // Besides the ticket's own log entry, the refund is also written to the shared log
                // file.
                Assert.Contains("Refund successfully", env.ReadLog());
            }
        }
    }
}
