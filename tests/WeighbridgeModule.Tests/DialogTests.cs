/*
 * Drives the ticket dialogs through real WinForms controls found by name. A test shows a
 * WeightEditorView or a dialog on a form and opens a modal dialog by clicking a button. Drive then
 * feeds the dialog steps from a timer while the modal loop runs. The checks cover manual weight
 * entry and its refusal, saving a truck's tare from a scale reading, the tare dialog without a
 * truck, and a single overweight warning. NewInTicket prepares the truck, the ticket and the
 * devices before the view model is made.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using GenLib.Periphery.Scale;
using RMSLib.AppData;
using WeighbridgeModule.Config.Scale;
using WeighbridgeModule.Model;
using WeighbridgeModule.Repository;
using WeighbridgeModule.TicketEditorViews;
using WeighbridgeModule.ViewModel;
using Xunit;
using Timer = System.Windows.Forms.Timer;

namespace WeighbridgeModule.Tests
{
    public class DialogTests
    {
        [Fact]
        public void HandEnteredWeightInReachesTheTicketMarkedManual()
        {
            using (new TestEnvironment())
            using (var form = new Form())
            {
                var vm = NewInTicket(null);
                var view = ShowEditor(form, vm);

                // The click opens the manual weight dialog modally. The one step types 12340 and
                // presses OK, which closes it.
                Drive<ManualWeightInputForm>(() => Click(view, "btnModifyWeightIn"), d => Enter(d, "12340"));

                Assert.Equal(new WeightData(12340f), vm.Ticket.WeightIn);
                Assert.Equal(TicketWeightSource.ManualInput, vm.Ticket.WeightInSource);
                Assert.True(Find(view, "labWeightInManual").Visible);
            }
        }

        [Fact]
        public void EmptyNonNumericOrZeroWeightIsRefused()
        {
            using (new TestEnvironment())
            using (var form = new Form())
            {
                var vm = NewInTicket(null);
                var view = ShowEditor(form, vm);
                var before = vm.Ticket.WeightIn;
                string message = null;

                // Each Enter returns true after pressing OK, so the three refused entries count as
                // steps. The fourth step runs only if the dialog is still visible, so a count of 4
                // shows it never closed. That step reads the refusal message before cancelling.
                var stepsRun = Drive<ManualWeightInputForm>(() => Click(view, "btnModifyWeightIn"),
                    d => Enter(d, ""), d => Enter(d, "abc"), d => Enter(d, "0"),
                    d => { message = Find(d, "labMessage").Text; return Click(d, "btnCancel"); });

                Assert.Equal(4, stepsRun); // the dialog stayed open after each refused entry
                Assert.NotEmpty(message);
                Assert.Equal(before, vm.Ticket.WeightIn);
                Assert.NotEqual(TicketWeightSource.ManualInput, vm.Ticket.WeightInSource);
            }
        }

        [Fact]
        public void TareSavedFromTheScaleBecomesTheTicketsWeightOut()
        {
            using (var env = new TestEnvironment())
            using (var form = new Form())
            {
                // The server file knows T1, so storing its tare succeeds. S1 is put in the
                // settings before NewInTicket calls Device.Open.
                ChargeTests.Server(env, new BillingInfo[0], new[] { new Truck { TruckNumber = "T1" } });
                Program.Settings.Scales.Add(new ScaleSettings { Id = "S1", Name = "Scale 1" });
                var vm = NewInTicket(new Truck { TruckNumber = "T1", PlateNumber = "ABC123" });
                var view = ShowEditor(form, vm);
                vm.UseManualWeightIn(new WeightData(20000f));
                // The 8000 reading on S1 is the tare the dialog saves, against a weight in of
                // 20000.
                Device.Instance.FindScale("S1").OnWeightReceived(new WeightData(8000f));
                string shown = null;

                Drive<TareWeightForm>(() => Click(view, "btnTareWeight"),
                    d => Click(d, "btnSaveTare"),
                    d =>
                    {
                        // Saving may finish after the click. This step therefore returns false,
                        // and runs again each tick, until TareWeightUpdated is set. Then it reads
                        // the shown tare and closes with OK.
                        if (!d.TareWeightUpdated)
                        {
                            return false;
                        }
                        shown = Find(d, "labTruckTare").Text;
                        return Click(d, "btnOK");
                    });

                // The saved tare becomes the weight out, marked TruckTareWeight and shown in the
                // editor.
                var tare = vm.FormatWeightText(new WeightData(8000f));
                Assert.Equal(tare, shown);
                Assert.Equal(new WeightData(8000f), vm.Ticket.WeightOut);
                Assert.Equal(TicketWeightSource.TruckTareWeight, vm.Ticket.WeightOutSource);
                Assert.Equal(tare, Find(view, "txtWeightOut").Text);
            }
        }

        [Fact]
        public void TareDialogWithoutTruckSaysSoAndCannotSave()
        {
            using (new TestEnvironment())
            using (var dialog = new TareWeightForm { ViewModel = NewInTicket(null) })
            {
                // Show rather than a modal open, so the checks run directly without Drive.
                dialog.Show();

                Assert.False(Find(dialog, "btnSaveTare").Enabled);
                Assert.NotEmpty(Find(dialog, "labMessage").Text);
            }
        }

        [Fact]
        public void OverweightGrossOpensOneWarningShowingTheLimit()
        {
            using (new TestEnvironment())
            using (var form = new Form())
            {
                // The limit is 40 t and both weights exceed it. Yet only one warning form may be
                // open, showing the limit and the latest gross of 46000.
                var vm = NewInTicket(new Truck { TruckNumber = "T1", GrossMassLimitInTonne = 40M });
                ShowEditor(form, vm);

                vm.UseManualWeightIn(new WeightData(45000f));
                vm.UseManualWeightIn(new WeightData(46000f));

                var warnings = Application.OpenForms.OfType<OverweightWarningForm>().ToList();
                Assert.Single(warnings);
                Assert.Equal(vm.FormatWeightText(new WeightData(40f, UnitOfMessure.Tonne)), Find(warnings[0], "labLimit").Text);
                Assert.Equal(vm.FormatWeightText(new WeightData(46000f)), Find(warnings[0], "labGross").Text);
                Click(warnings[0], "btnClose");
                Assert.Empty(Application.OpenForms.OfType<OverweightWarningForm>());
            }
        }

        private static TicketViewModel NewInTicket(Truck truck)
        {
            var session = new Session();
            if (truck != null)
            {
                // The truck is stored before the ticket names it. Device.Open runs after any scale
                // settings the test added.
                LocalDatabase.Connection.Insert(truck);
            }
            var ticket = session.CreateNewTicket();
            ticket.ServiceFunction = TicketServiceFunction.In;
            ticket.TruckNumber = truck?.TruckNumber;
            Device.Open();
            var vm = new TicketViewModel(session, ticket);
            vm.Init();
            return vm;
        }

        private static WeightEditorView ShowEditor(Form form, TicketViewModel vm)
        {
            var view = new WeightEditorView { ViewModel = vm };
            form.Controls.Add(view);
            form.Show();
            return view;
        }

        private static Control Find(Control root, string name)
        {
            // Single throws if the name is missing or found twice, so a renamed control fails the
            // test at once.
            return root.Controls.Find(name, true).Single();
        }

        private static bool Click(Control root, string name)
        {
            ((Button)Find(root, name)).PerformClick();
            // Returns true so that a click can end a Drive step.
            return true;
        }

        private static bool Enter(ManualWeightInputForm dialog, string text)
        {
            Find(dialog, "txtWeight").Text = text;
            return Click(dialog, "btnOK");
        }

        /// <summary>
        /// Calls open, which shows a modal T, and runs one step a timer tick while a T is shown (a step returning
        /// false runs again); closes every modal form after 100 ticks so that a failing test cannot hang.
        /// Returns the number of steps done.
        /// </summary>
        private static int Drive<T>(Action open, params Func<T, bool>[] steps) where T : Form
        {
            var done = 0;
            var ticks = 0;
            Exception error = null;
            // A WinForms timer ticks on the UI thread and keeps ticking inside the modal loop that
            // open starts. Steps therefore run while open is blocked.
            using (var timer = new Timer { Interval = 30 })
            {
                timer.Tick += (s, e) =>
                {
                    // Only a visible T is handed to a step. With none shown, the tick only counts.
                    var dialog = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible);
                    try
                    {
                        // After 100 ticks, about 3 s at 30 ms, or after a step threw, every modal
                        // form is closed so that open returns.
                        if (++ticks > 100 || error != null)
                        {
                            Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList().ForEach(f => f.Close());
                        }
                        else if (dialog != null && done < steps.Length && steps[done](dialog))
                        {
                            done++;
                        }
                    }
                    catch (Exception ex)
                    {
                        // The exception is kept instead of thrown from the tick, and is rethrown
                        // after open has returned.
                        error = ex;
                    }
                };
                timer.Start();
                open();
            }
            if (error != null)
            {
                throw error;
            }
            return done;
        }
    }
}
