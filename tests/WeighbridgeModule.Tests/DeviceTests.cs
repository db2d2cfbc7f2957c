/*
 * Drives the scales and the weight editor through opened Device objects. Each test registers
 * scales in Program.Settings, with a reading file for each in the test folder, and opens Device.
 * Readings are fed either straight to ScaleDevice.OnWeightReceived or through the file. xUnit
 * makes a new instance for each test, so each test gets its own TestEnvironment and disposes it
 * afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using GenLib.Periphery.Scale;
using RMSLib.AppData;
using WeighbridgeModule.Config.Scale;
using WeighbridgeModule.Model;
using WeighbridgeModule.TicketEditorViews;
using WeighbridgeModule.ViewModel;
using Xunit;

namespace WeighbridgeModule.Tests
{
    public class DeviceTests : IDisposable
    {
        private readonly TestEnvironment m_env = new TestEnvironment();

        public void Dispose()
        {
            m_env.Dispose();
        }

        private void OpenScales(params string[] ids)
        {
            foreach (var id in ids)
            {
                // Each scale reads from <id>.txt in the test folder. The settings are filled
                // before Device.Open is called.
                Program.Settings.Scales.Add(new ScaleSettings { Id = id, Name = "Scale " + id, IndicatorConnection = Path.Combine(m_env.Folder, id + ".txt") });
            }
            Device.Open();
        }

        private static TicketViewModel NewInTicket()
        {
            var session = new Session();
            var vm = new TicketViewModel(session, session.CreateNewTicket());
            vm.Init();
            // An in ticket, so live readings of the in scale appear as its weight in.
            vm.UpdateWasteType(new WasteType { Code = "GW", ServiceFunction = TicketServiceFunction.In });
            return vm;
        }

        private static Form ShowEditor(TicketViewModel vm)
        {
            var form = new Form();
            form.Controls.Add(new WeightEditorView { ViewModel = vm, Dock = DockStyle.Fill });
            form.Show();
            return form;
        }

        [Fact]
        public void ReadingReachesWeightInUntilUpdateInTakesIt()
        {
            OpenScales("S1");
            var vm = NewInTicket();
            using (var form = ShowEditor(vm))
            {
                var scale = Device.Instance.FindScale("S1");
                var weightIn = form.Controls.Find("txtWeightIn", true)[0];

                // While the ticket captures live data the reading is shown with a thousands
                // separator. The update click takes 12,340 and ends capture, so the later 15000
                // reading leaves the text alone.
                scale.OnWeightReceived(new WeightData(12340));
                Assert.Equal("12,340 kg", weightIn.Text);

                ((Button)form.Controls.Find("btnUpdateWeightIn", true)[0]).PerformClick();
                scale.OnWeightReceived(new WeightData(15000));

                Assert.Equal("12,340 kg", weightIn.Text);
                Assert.False(vm.CaptureLiveDataFromInScale);
            }
        }

        [Fact]
        public void ClickingAScaleSelectsItInTheViewModel()
        {
            OpenScales("S1", "S2");
            var vm = NewInTicket();
            using (var form = ShowEditor(vm))
            {
                var scales = (MultiScaleView)form.Controls.Find("multiScaleView1", true)[0];
                var second = (ScaleView)scales.Controls[1];

                // Control.OnClick is protected and ScaleView is no button, so it is invoked by
                // reflection to raise Click as a user's click would.
                typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(second, new object[] { EventArgs.Empty });

                Assert.Equal("S2", vm.SelectedScaleId);
                Assert.Same(second, scales.SelectedScale);
            }
        }

        [Fact]
        public void TrafficLightOfTheScaleUsedTurnsGreen()
        {
            OpenScales("S1", "S2");
            var vm = NewInTicket();
            // Only S1 has a reading. Only its inbound light is expected to go green; S1 outbound
            // and S2 stay red.
            Device.Instance.FindScale("S1").OnWeightReceived(new WeightData(12340));

            vm.TurnTrafficLightToGreen();

            var lights = Device.Instance.TrafficLights;
            Assert.True(lights.IsGreen("S1", ScaleDirection.Inbound));
            Assert.False(lights.IsGreen("S1", ScaleDirection.Outbound));
            Assert.False(lights.IsGreen("S2", ScaleDirection.Inbound));

            // A scale id that no device has switches no light and is only logged.
            vm.AnprScaleId = "unknown";
            vm.AnprScaleDirection = ScaleDirection.Inbound;
            vm.TurnTrafficLightToGreen();

            Assert.False(lights.IsGreen("unknown", ScaleDirection.Inbound));
            Assert.Contains("Unknown scale \"unknown\": no traffic light switched.", m_env.ReadLog());
        }

        [Fact]
        public void ReadingWrittenToTheScaleFileReachesTheScale()
        {
            OpenScales("S1");
            // The indicator polls this file every 200 ms and hands on text that changed and
            // parses. The loop waits up to 5 s, in 50 ms steps, for the weight to leave zero.
            File.WriteAllText(Program.Settings.Scales[0].IndicatorConnection, "12340 kg");

            var scale = Device.Instance.FindScale("S1");
            var watch = Stopwatch.StartNew();
            while (scale.LatestWeight.Weight.IsZero && watch.ElapsedMilliseconds < 5000)
            {
                Thread.Sleep(50);
            }

            Assert.Equal(new WeightData(12340), scale.LatestWeight.Weight);
        }
    }
}
