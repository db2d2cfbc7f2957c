/*
 * A dialog listing the truck's tare with its date and expiry, the container's tare and the total
 * tare, all read from ViewModel, which must be set before the form loads. Its button saves the
 * selected scale's current reading as the truck's tare through the view model, then rereads the
 * values. TareWeightUpdated tells the caller a save succeeded. OK and Cancel only close the dialog
 * with their result.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using GenLib.Utils;
using WeighbridgeModule.Utils;

namespace WeighbridgeModule.TicketEditorViews
{
    /// <summary>
    /// Shows the truck's and the container's tare weights and saves the scale's weight as the truck's tare.
    /// </summary>
    public class TareWeightForm : Form
    {
        private static readonly string LogSource = "TareWeightForm";

        private readonly FormLogger m_formLogger = new FormLogger("TareWeightForm");

        private Label labTruckTare;
        private Label labTareDate;
        private Label labTareExpiry;
        private Label labContainerTare;
        private Label labTotalTare;
        private Label labMessage;
        private Button btnSaveTare;
        private Button btnOK;
        private Button btnCancel;

        /// <summary>
        /// Creates the dialog.
        /// </summary>
        public TareWeightForm()
        {
            InitializeComponent();
            m_formLogger.AttachButtonLogging(this);
            m_formLogger.AttachFormLifeCycleLogging(this);
        }

        internal ViewModel.TicketViewModel ViewModel { get; set; }

        /// <summary>
        /// True once the scale's weight has been saved as the truck's tare.
        /// </summary>
        public bool TareWeightUpdated { get; private set; }

        private void InitializeComponent()
        {
            labTruckTare = AddRow("Truck tare:", "labTruckTare", 0);
            labTareDate = AddRow("Taken:", "labTareDate", 1);
            labTareExpiry = AddRow("Expires:", "labTareExpiry", 2);
            labContainerTare = AddRow("Container tare:", "labContainerTare", 3);
            labTotalTare = AddRow("Total tare:", "labTotalTare", 4);
            labMessage = new Label { Name = "labMessage", Location = new Point(12, 132), Size = new Size(296, 20), ForeColor = Color.Red };
            btnSaveTare = new Button { Name = "btnSaveTare", Text = FormTranslator.T("Save scale weight as truck tare"), Location = new Point(12, 156), Size = new Size(296, 23) };
            btnOK = new Button { Name = "btnOK", Text = "OK", Location = new Point(152, 188), DialogResult = DialogResult.OK };
            btnCancel = new Button { Name = "btnCancel", Text = "Cancel", Location = new Point(233, 188), DialogResult = DialogResult.Cancel };
            btnSaveTare.Click += btnSaveTare_Click;

            Name = "TareWeightForm";
            Text = FormTranslator.T("Tare Weight");
            ClientSize = new Size(320, 222);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            AcceptButton = btnOK;
            CancelButton = btnCancel;
            Controls.AddRange(new Control[] { labMessage, btnSaveTare, btnOK, btnCancel });
        }

        /// <summary>
        /// Adds a translated caption and an empty value label on the given row, with rows 24 pixels
        /// apart starting at y 12, so row 3 sits at y 84. Returns the value label so it can be
        /// filled in later.
        /// </summary>
        private Label AddRow(string title, string name, int row)
        {
            var y = 12 + row * 24;
            Controls.Add(new Label { Text = FormTranslator.T(title), Location = new Point(12, y), AutoSize = true });
            var value = new Label { Name = name, Location = new Point(120, y), Size = new Size(188, 20) };
            Controls.Add(value);
            return value;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            RefreshValues();
            // Without a truck there is nothing to save a tare to, so saving is disabled and the
            // reason is shown.
            if (ViewModel.Truck == null)
            {
                labMessage.Text = FormTranslator.T("The ticket has no truck.");
                btnSaveTare.Enabled = false;
            }
        }

        private void RefreshValues()
        {
            var m = ViewModel;
            labTruckTare.Text = m.FormatWeightText(m.TruckTareWeight) + (m.TruckTareWeightExpired ? " " + FormTranslator.T("(expired)") : string.Empty);
            labTareDate.Text = FormatDate(m.Truck == null ? null : m.Truck.TareWeightDate);
            labTareExpiry.Text = FormatDate(m.Truck == null ? null : m.Truck.TareWeightExpiryDate);
            labContainerTare.Text = m.FormatWeightText(m.ContainerTareWeight);
            labTotalTare.Text = m.FormatWeightText(m.TotalTareWeight);
        }

        private static string FormatDate(DateTime? date)
        {
            // Missing dates show as N/A. Others are converted to local time and shown with the
            // current culture's short date and time pattern.
            return date == null ? "N/A" : Shared.EnsureLocalTime(date).Value.ToString("g");
        }

        private async void btnSaveTare_Click(object sender, EventArgs e)
        {
            var scale = ViewModel.SelectedScale;
            // A missing scale or a zero reading is refused before anything is saved.
            if (scale == null || scale.LatestWeight.Weight.IsZero)
            {
                labMessage.Text = FormTranslator.T("The selected scale shows no weight.");
                return;
            }

            // The button stays disabled while the save runs, so a second click cannot start
            // another save.
            btnSaveTare.Enabled = false;
            try
            {
                await ViewModel.SaveTruckTareWeight(scale.LatestWeight.Weight);
                TareWeightUpdated = true;
                labMessage.Text = string.Empty;
            }
            catch (Exception ex)
            {
                // A failed save is logged and its message shown, and TareWeightUpdated keeps its
                // earlier value.
                Logger.Error(LogSource, "Saving the truck's tare weight failed: " + ex);
                labMessage.Text = FormTranslator.T("Saving failed: ") + ex.Message;
            }
            btnSaveTare.Enabled = true;
            // The values are reread after success or failure, so the labels show the tare as it
            // now stands.
            RefreshValues();
        }
    }
}
