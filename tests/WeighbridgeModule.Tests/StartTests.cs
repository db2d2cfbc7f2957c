/*
 * End-to-end start-up test. It saves a ticket, writes a settings file that adds a scale whose
 * indicator connection points at a text file holding a reading, then calls Program.Start. On the
 * returned form it waits for the weigh-in box to show that reading, formatted with a thousands
 * separator.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json;
using RMSLib.AppData;
using WeighbridgeModule.Config;
using WeighbridgeModule.Config.Scale;
using WeighbridgeModule.Model;
using WeighbridgeModule.ViewModel;
using Xunit;

namespace WeighbridgeModule.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartShowsTheScaleReadingAsTheSavedInTicketsWeightIn()
        {
            using (var env = new TestEnvironment())
            {
                var session = new Session();
                using (var vm = new TicketViewModel(session, session.CreateNewTicket()))
                {
                    vm.Init();
                    vm.UpdateWasteType(new WasteType { Code = "GW", ServiceFunction = TicketServiceFunction.In });
                    vm.Save();
                }
                // The scale's indicator connection is a plain file containing the reading "12340
                // kg".
                var readingFile = Path.Combine(env.Folder, "Scale1.txt");
                File.WriteAllText(readingFile, "12340 kg");
                var settingsFile = Path.Combine(env.Folder, "WeighbridgeModule.json");
                var settings = Program.Settings;
                settings.Scales.Add(new ScaleSettings { Id = "1", Name = "Scale 1", IndicatorConnection = readingFile });
                // The in-memory settings, now with the added scale, are serialized to the file
                // that Start is given.
                File.WriteAllText(settingsFile, JsonConvert.SerializeObject(settings));

                using (var form = Program.Start(settingsFile, new[] { "1" }))
                {
                    form.Show();
                    var weightIn = form.Controls.Find("txtWeightIn", true).Single();
                    var watch = Stopwatch.StartNew();
                    // The reading appears after Start returns, so the loop pumps window messages
                    // for up to 5 seconds until the box shows it. The assertion after the loop
                    // still reports the last text on timeout.
                    while (weightIn.Text != "12,340 kg" && watch.ElapsedMilliseconds < 5000)
                    {
                        Application.DoEvents();
                        Thread.Sleep(20);
                    }
                    Assert.Equal("Ticket #1", form.Text);
                    Assert.Equal("12,340 kg", weightIn.Text);
                    form.Close();
                }
            }
        }
    }
}
