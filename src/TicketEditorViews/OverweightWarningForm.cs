/*
 * A dialog that shows the ticket's gross weight beside the truck's gross mass limit. Refresh reads
 * the truck and the ticket from ViewModel, so ViewModel has to be set before Refresh runs. The
 * Close button or Escape dismisses it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using GenLib.Periphery.Scale;
using WeighbridgeModule.Utils;

namespace WeighbridgeModule.TicketEditorViews
{
    /// <summary>
    /// Warns that the ticket's gross weight exceeds the truck's gross mass limit.
    /// </summary>
    public class OverweightWarningForm : Form
    {
        private readonly FormLogger m_formLogger = new FormLogger("OverweightWarningForm");

        private Label labGross;
        private Label labLimit;
        private Button btnClose;

        /// <summary>
        /// Creates the warning.
        /// </summary>
        public OverweightWarningForm()
        {
            InitializeComponent();
            m_formLogger.AttachButtonLogging(this);
            m_formLogger.AttachFormLifeCycleLogging(this);
        }

        internal ViewModel.TicketViewModel ViewModel { get; set; }

        private void InitializeComponent()
        {
            var labTitle = new Label { Text = FormTranslator.T("Gross weight exceeds the truck's max weight."), Location = new Point(12, 12), Size = new Size(276, 20), ForeColor = Color.Red };
            var labGrossTitle = new Label { Text = FormTranslator.T("Gross weight:"), Location = new Point(12, 40), AutoSize = true };
            var labLimitTitle = new Label { Text = FormTranslator.T("Max weight:"), Location = new Point(12, 64), AutoSize = true };
            labGross = new Label { Name = "labGross", Location = new Point(120, 40), Size = new Size(168, 20) };
            labLimit = new Label { Name = "labLimit", Location = new Point(120, 64), Size = new Size(168, 20) };
            btnClose = new Button { Name = "btnClose", Text = "Close", Location = new Point(213, 92) };
            btnClose.Click += (sender, e) => Close();

            Name = "OverweightWarningForm";
            Text = FormTranslator.T("Overweight");
            ClientSize = new Size(300, 126);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            CancelButton = btnClose;
            Controls.AddRange(new Control[] { labTitle, labGrossTitle, labLimitTitle, labGross, labLimit, btnClose });
        }

        /// <summary>
        /// Shows the current gross weight and the truck's limit.
        /// </summary>
        public override void Refresh()
        {
            var truck = ViewModel.Truck;
            // A ticket without a truck shows a limit of zero. Otherwise the limit, held in tonnes,
            // becomes a tonne weight, so 40 gives 40 t.
            var limit = truck == null ? WeightData.Zero : new WeightData(Convert.ToSingle(truck.GrossMassLimitInTonne), UnitOfMessure.Tonne);
            labGross.Text = ViewModel.FormatWeightText(ViewModel.Ticket.WeightGross);
            labLimit.Text = ViewModel.FormatWeightText(limit);
            base.Refresh();
        }
    }
}
