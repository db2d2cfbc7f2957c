using System;
using System.IO;
using System.Windows.Forms;
using GenLib.Utils;
using WeighbridgeModule.Config;
using WeighbridgeModule.TicketEditorViews;
using WeighbridgeModule.ViewModel;

namespace WeighbridgeModule
{
    /// <summary>
    /// The start of the program.
    /// </summary>
    internal static class Program
    {
        private static readonly string LogSource = "Program";

        /// <summary>
        /// The program's settings.
        /// </summary>
        public static AppConfig Settings { get; set; } = new AppConfig();

        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.Run(Start(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WeighbridgeModule.json"), args));
        }

        /// <summary>
        /// Reads the settings, opens the session and the scales, and makes the window of the ticket
        /// whose number is the first argument, or of a new ticket.
        /// </summary>
        internal static Form Start(string settingsFile, string[] args)
        {
            Settings = AppConfig.Load(settingsFile);
            Logger.LogFile = Settings.LogFile;
            Logger.Info(LogSource, string.Format("Started with {0}", settingsFile));

            var session = new Session();
            Device.Open();
            var ticket = args.Length > 0 ? session.FindTicket(args[0]) : session.CreateNewTicket();
            if (ticket == null)
            {
                throw new ArgumentException(string.Format("Ticket #{0} is not found.", args[0]));
            }

            var viewModel = new TicketViewModel(session, ticket);
            viewModel.Init();
            var view = new WeightEditorView { ViewModel = viewModel };
            var form = new Form { Text = string.Format("Ticket #{0}", viewModel.TicketNumber), ClientSize = view.Size };
            view.Dock = DockStyle.Fill;
            form.Controls.Add(view);
            form.FormClosed += (sender, e) => viewModel.Dispose();
            return form;
        }
    }
}
