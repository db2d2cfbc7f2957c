/*
 * A modal dialog for typing a weight by hand. The caller sets Weight, which fills the text box and
 * the unit label. OK parses the text and refuses non-numbers and amounts of zero or less with a
 * message, leaving the dialog open. Otherwise it stores the amount with the unit of the earlier
 * weight and closes with DialogResult.OK. Cancel closes without touching Weight.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using GenLib.Periphery.Scale;
using WeighbridgeModule.Utils;

namespace WeighbridgeModule.TicketEditorViews
{
    /// <summary>
    /// Asks for a weight typed by hand, in the unit of the weight set.
    /// </summary>
    public class ManualWeightInputForm : Form
    {
        private readonly FormLogger m_formLogger = new FormLogger("ManualWeightInputForm");

        private WeightData m_weight;

        private TextBox txtWeight;
        private Label labUnit;
        private Label labMessage;
        private Button btnOK;
        private Button btnCancel;

        /// <summary>
        /// Creates the dialog.
        /// </summary>
        public ManualWeightInputForm()
        {
            InitializeComponent();
            m_formLogger.AttachButtonLogging(this);
            m_formLogger.AttachFormLifeCycleLogging(this);
        }

        /// <summary>
        /// The weight shown, and the one accepted by OK.
        /// </summary>
        public WeightData Weight
        {
            get { return m_weight; }
            set
            {
                m_weight = value;
                txtWeight.Text = WeightData.GetStandardWeightText(value, false);
                labUnit.Text = WeightData.GetStandardUomText(value.Unit);
            }
        }

        private void InitializeComponent()
        {
            txtWeight = new TextBox { Name = "txtWeight", Location = new Point(12, 12), Width = 120 };
            labUnit = new Label { Name = "labUnit", Location = new Point(138, 15), AutoSize = true };
            labMessage = new Label { Name = "labMessage", Location = new Point(12, 40), Size = new Size(200, 20), ForeColor = Color.Red };
            btnOK = new Button { Name = "btnOK", Text = "OK", Location = new Point(56, 64) };
            btnCancel = new Button { Name = "btnCancel", Text = "Cancel", Location = new Point(137, 64), DialogResult = DialogResult.Cancel };
            btnOK.Click += btnOK_Click;

            Name = "ManualWeightInputForm";
            Text = FormTranslator.T("Enter Weight");
            ClientSize = new Size(224, 98);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            AcceptButton = btnOK;
            CancelButton = btnCancel;
            Controls.AddRange(new Control[] { txtWeight, labUnit, labMessage, btnOK, btnCancel });
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            WeightData typed;
            if (!WeightData.TryParse(txtWeight.Text, null, out typed))
            {
                labMessage.Text = FormTranslator.T("Please enter a number.");
                return;
            }
            // Zero and negative amounts are refused here, after parsing succeeded.
            if (typed.Amount <= 0f)
            {
                labMessage.Text = FormTranslator.T("The weight must be above 0.");
                return;
            }
            // Only the parsed amount is kept and paired with the unit of the weight set earlier.
            // Whatever unit the parse yields is dropped, and the amount is not converted.
            m_weight = new WeightData(typed.Amount, m_weight.Unit);
            DialogResult = DialogResult.OK;
        }
    }
}
