/*
 * Shows and edits the weights of the ticket held by a TicketViewModel: the in and out readings,
 * net weight, the combined truck-and-trailer net, the tare, and the scheduled weight of a linked
 * booking. OnLoad subscribes to the view model's events and draws the first state. Weight, billing
 * and booking changes all lead to RefreshWeight, and validation changes lead to
 * ViewModel_ValidationResultChanged. Buttons either call view model update methods or open modal
 * input forms. The truck and trailer labels act as tabs: each sets SelectedTrailer and then
 * redraws the values and re-filters validation.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using GenLib.Utils;
using RMSLib.AppData;
using WeighbridgeModule.Model;
using WeighbridgeModule.Properties;
using WeighbridgeModule.Utils;

namespace WeighbridgeModule.TicketEditorViews
{
    public partial class WeightEditorView : UserControl
    {
        /// <summary>
        /// Comes before InitializeComponent in the constructor, but it is only attached to the
        /// control afterwards, once the child controls exist.
        /// </summary>
        private readonly FormLogger m_formLogger = new FormLogger("WeightEditorView");

        private ViewModel.TicketViewModel _viewModel;

        /// <summary>
        /// Holds the one modeless overweight warning form while it is open. It is null when no form
        /// is open; OverweightWarningForm_FormClosed clears it.
        /// </summary>
        private OverweightWarningForm m_overweightWarningForm = null;
        /// <summary>
        /// Set the first time the warning form is shown. After that, RefreshWeight no longer forces
        /// the form open and only refreshes one that is already showing. Nothing in this class
        /// resets it.
        /// </summary>
        private bool m_haveShownOverweightWarning = false;


        public WeightEditorView()
        {
            InitializeComponent();
            m_formLogger.AttachButtonLogging(this);
        }

        /// <summary>
        /// Must be assigned before the control loads, because OnLoad and every handler dereference
        /// it without a null check.
        /// </summary>
        internal WeighbridgeModule.ViewModel.TicketViewModel ViewModel { 
            get { return _viewModel; } 
            set { _viewModel = value; } 
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            // The designer supplies no view model, so wiring is skipped there to avoid
            // dereferencing null.
            if (this.DesignMode)
                return;
            
            // Scale picking is allowed only while the ticket's critical fields are editable.
            multiScaleView1.Selectable = !ViewModel.CriticalFieldsReadOnly;
            // Subscribed before the initial SelectScale, so a selection change raised by that call
            // already reaches the view model.
            multiScaleView1.SelectedScaleChanged += MultiScaleView1_SelectedScaleChanged;
            if (!string.IsNullOrEmpty(ViewModel.SelectedScaleId))
                multiScaleView1.SelectScale(ViewModel.SelectedScaleId);
            ViewModel.WeightUpdated += ViewModel_WeightUpdated;
            ViewModel.BillingUpdated += ViewModel_BillingUpdated;
            ViewModel.LinkedBookingChanged += ViewModel_LinkedBookingChanged;
            ViewModel.ValidationResultUpdated += ViewModel_ValidationResultChanged;
            ViewModel.WeightCaptureStatusChanged += ViewModel_WeightCaptureStatusChanged;
            ViewModel.SelectedScaleIdChanged += ViewModel_SelectedScaleIdChanged;

            // The handlers ignore sender and args, so calling them with nulls just paints the
            // current state once.
            ViewModel_WeightCaptureStatusChanged(null, null);

            // Refresh selected scale
            ViewModel_SelectedScaleIdChanged(null, null);

            // Refresh trailer selection
            OnSelectedTrailerChanged();
        }

        /// <summary>
        /// A value box gets a frame, and its IN/OUT tag turns black, only while live data is
        /// captured from that scale. Otherwise the frame is removed and the tag stays dark gray.
        /// </summary>
        void ViewModel_WeightCaptureStatusChanged(object sender, EventArgs e)
        {
            var m = this.ViewModel;

            txtWeightIn.BorderStyle = (m.CaptureLiveDataFromInScale ? BorderStyle.FixedSingle : BorderStyle.None);
            txtWeightOut.BorderStyle = (m.CaptureLiveDataFromOutScale ? BorderStyle.FixedSingle : BorderStyle.None);
            labScaleIn.BackColor = (m.CaptureLiveDataFromInScale ? Color.Black : Color.DarkGray);
            labScaleOut.BackColor = (m.CaptureLiveDataFromOutScale ? Color.Black : Color.DarkGray);
        }

        void ViewModel_LinkedBookingChanged(object sender, Booking e)
        {
            RefreshWeight();
        }

        void ViewModel_WeightUpdated(object sender, EventArgs e)
        {
            RefreshWeight();
        }

        void ViewModel_BillingUpdated(object sender, StatusMessageEventArgs e)
        {
            RefreshWeight();
        }

        /// <summary>
        /// Writes the selection back as a scale id, or null when nothing is selected. An Update
        /// button is then enabled only when its side is editable and the view model resolves a
        /// scale, which is the same rule UpdateAmendableFields uses.
        /// </summary>
        private void MultiScaleView1_SelectedScaleChanged(object sender, EventArgs e)
        {
            ViewModel.SelectedScaleId = multiScaleView1.SelectedScale == null ? null : multiScaleView1.SelectedScale.Scale.Id;
            btnUpdateWeightIn.Enabled = ViewModel.WeightInEnabled && ViewModel.SelectedScale != null;
            btnUpdateWeightOut.Enabled = ViewModel.WeightOutEnabled && ViewModel.SelectedScale != null;
        }

        void ViewModel_SelectedScaleIdChanged(object sender, EventArgs e)
        {
            var id = ViewModel.SelectedScaleId;
            multiScaleView1.SelectScale(id);
        }

        /// <summary>
        /// Save and complete validation are merged, then narrowed to the selected tab.
        /// SelectedTrailer below zero means the truck, whose messages have a null category.
        /// Otherwise the category is that trailer's field-name prefix. Each value field turns pink
        /// when a message names it.
        /// </summary>
        void ViewModel_ValidationResultChanged(object sender, EventArgs e)
        {
            // Update button status
            UpdateButtonStatus();

            var r = ValidationResult.Combine(ViewModel.ValidationResultForSaving, ViewModel.ValidationResultForCompleting, true);

            // Get validation result for the selected trailer
            var selectedTrailer = ViewModel.SelectedTrailer;
            var aboutSelectedTrailer = new ValidationResult();
            if (selectedTrailer < 0)
                aboutSelectedTrailer = r.FilterByCategory(null);
            else
                aboutSelectedTrailer = r.FilterByCategory(WeighbridgeModule.ViewModel.TicketViewModel.GetTrailerValidationFieldnamePrefix(selectedTrailer));

            SetTextBoxColor(txtWeightIn, (aboutSelectedTrailer.FindByFieldName("WeightInText") != null));
            SetTextBoxColor(txtWeightOut, (aboutSelectedTrailer.FindByFieldName("WeightOutText") != null));
            SetTextBoxColor(labNetWeight, (aboutSelectedTrailer.FindByFieldName("WeightNet") != null));

            // Update trailer/truck button status
            UpdateTrailerButtonStatus(r, labTruckWeight, -1);
            // Only trailer index 0 has a tab; the truck uses -1.
            UpdateTrailerButtonStatus(r, labTrailerWeight, 0);
        }

        /// <summary>
        /// Updates the validation result of the button that allows users to switch between the truck weight and the trailer weight.
        /// </summary>
        private bool UpdateTrailerButtonStatus(ValidationResult validation, Label label, int trailerIndex)
        {
            // The truck tab filters by the null category. Trailer 0 with no trailer ticket yet
            // returns false and leaves the label untouched.
            if (trailerIndex < 0)
            {
                validation = validation.FilterByCategory(null);
            }
            else if (trailerIndex < ViewModel.Ticket.TrailerTickets.Count)
            {
                validation = validation.FilterByCategory(WeighbridgeModule.ViewModel.TicketViewModel.GetTrailerValidationFieldnamePrefix(trailerIndex));
            }
            else
            {
                return false;
            }

            string errorMessage = validation.GetAllErrorMessages();
            bool hasError = !string.IsNullOrEmpty(errorMessage);
            // Any message sets the error icon and puts all the messages in the tooltip. With no
            // error, the truck tab's image is cleared, which also removes the designer's initial
            // icon.
            label.Image = hasError ? Resources.Error : null;
            toolTip1.SetToolTip(label, errorMessage);

            // A trailer with no error shows DeviceConnected once either weight is non-zero. For
            // example, WeightIn 0 and WeightOut 12 t give the icon, while 0 and 0 give none.
            if (!hasError && trailerIndex >= 0)
            {
                var t = this.ViewModel.Ticket.TrailerTickets[trailerIndex];
                label.Image = (t.WeightIn.IsZero && t.WeightOut.IsZero) ? null : Resources.DeviceConnected;
            }

            return hasError;
        }

        /// <summary>
        /// The scale Update buttons need both an editable side and a selected scale. The manual
        /// Modify buttons need only the editable side.
        /// </summary>
        public void UpdateAmendableFields()
        {
            var m = this.ViewModel;

            btnUpdateWeightIn.Enabled = m.WeightInEnabled && m.SelectedScale != null;
            btnUpdateWeightOut.Enabled = m.WeightOutEnabled && m.SelectedScale != null;

            btnModifyWeightIn.Enabled = m.WeightInEnabled;
            btnModifyWeightOut.Enabled = m.WeightOutEnabled;
        }

        /// <summary>
        /// Goes through the button rather than the view model, so it acts like a user click on
        /// Update.
        /// </summary>
        public void ClickWeightInButton()
        {
            btnUpdateWeightIn.PerformClick();
        }

        public void ClickWeightOutButton()
        {
            btnUpdateWeightOut.PerformClick();
        }

        private void SetTextBoxColor(Control box, bool hasError)
        {
            // Pink marks a validation error; otherwise the default control color is restored.
            box.BackColor = (hasError ? Color.Pink : SystemColors.Control);
        }

        /// <summary>
        /// Read-only critical fields hide the scale strip and all four in/out edit buttons.
        /// btnTareWeight is handled in RefreshWeight instead.
        /// </summary>
        public void UpdateButtonStatus()
        {
            var hide = ViewModel.CriticalFieldsReadOnly;
            multiScaleView1.Visible = !hide;
            btnUpdateWeightIn.Visible = !hide;
            btnUpdateWeightOut.Visible = !hide;
            btnModifyWeightIn.Visible = !hide;
            btnModifyWeightOut.Visible = !hide;
        }


        /// <summary>
        /// ServiceFunction decides which row holds the gross reading. For In, the In row is gross
        /// and the Out row is tare; for Out, they swap. weightLabel is the gross value, which gets
        /// the overweight marking. weightBox is the tare value, which the tare button covers.
        /// </summary>
        public void RefreshWeight()
        {
            var ticket = _viewModel.Ticket;
            var weighingTicket = _viewModel.WeighingTicket;

            var billingUnit = ticket.GetBillingUnitForWeight();

            // which weight textbox to show warning triangle ( XOR type)
            Control weightBox = null;
            Label weightLabel = null;

            var grossIcon = weighingTicket.IsTrailerTicket ? Resources.WeightGrossTrailer : Resources.WeightGross;
            var tareIcon = weighingTicket.IsTrailerTicket ? Resources.WeightTareTrailer : Resources.WeightTare;
            if (ticket.ServiceFunction == TicketServiceFunction.In)
            {
                labWeightIn.Text = "Gross:";
                labWeightOut.Text = "Tare:";

                labWeightIn.Image = grossIcon;
                labWeightOut.Image = tareIcon;

                weightLabel = txtWeightIn;
                weightBox = txtWeightOut;
                btnTareWeight.Enabled = _viewModel.WeightOutEnabled;
            }
            else if (ticket.ServiceFunction == TicketServiceFunction.Out)
            {
                labWeightIn.Text = "Tare:";
                labWeightOut.Text = "Gross:";

                labWeightIn.Image = tareIcon;
                labWeightOut.Image = grossIcon;

                weightLabel = txtWeightOut;
                weightBox = txtWeightIn;
                btnTareWeight.Enabled = _viewModel.WeightInEnabled;
            }
            else
            {
                labWeightIn.Text = string.Empty;
                labWeightOut.Text = string.Empty;
                labWeightIn.Image = null;
                labWeightOut.Image = null;
            }

            // The combined net is always shown, whichever tab is selected.
            labCombinedNetWeight.Text = ViewModel.FormatWeightText(ticket.WeightNetCombined);

            if (weightLabel != null)
            {
                // On overweight, the gross value gets an error icon, a wheat background and a
                // tooltip. The warning form is forced open only if it has never been shown. The
                // hand cursor signals that clicking the value reopens the form.
                if (ViewModel.GrossWeightExceedsLimit)
                {
                    weightLabel.Image = Resources.Error;
                    weightLabel.BackColor = Color.Wheat;

                    toolTip1.SetToolTip(weightLabel, "Gross weight exceeds the truck's max weight.");

                    ShowOrUpdateOverWeightWarningForm(!m_haveShownOverweightWarning);
                    weightLabel.Cursor = Cursors.Hand;
                }
                else
                {
                    weightLabel.Image = null;
                    // Restores this control's own background color.
                    weightLabel.BackColor = BackColor;
                    toolTip1.SetToolTip(weightLabel, string.Empty);

                    weightLabel.Cursor = Cursors.Default;
                }
            }

            Booking linkedBooking;

            // The tare button is hidden with no tare row, and for trailer or sub-tickets.
            if ((weightBox == null) || (weighingTicket.IsTrailerTicket) || (weighingTicket.IsSubTicket))
            {
                btnTareWeight.Visible = false;
            }
            else
            {
                // A zero tare reads "Modify"; otherwise the tare is shown in TonNZ units, whatever
                // the billing unit. The button then sits exactly over the tare value. For example,
                // with txtWeightOut at (128,36) and height 25, the button moves to (128,36) with
                // height 25 and covers the left 76 of its 183 pixels.
                var tareWeight = _viewModel.TotalTareWeight;

                btnTareWeight.Visible = true;

                if (tareWeight.IsZero)
                    btnTareWeight.Text = "Modify";
                else
                    btnTareWeight.Text = GenLib.Periphery.Scale.WeightData.GetStandardWeightText(
                        tareWeight.ConvertTo(GenLib.Periphery.Scale.UnitOfMessure.TonNZ), true);

                btnTareWeight.Location = new Point(weightBox.Location.X, weightBox.Location.Y);
                btnTareWeight.Height = weightBox.Height;
            }

            txtWeightIn.Text = _viewModel.WeightInText;
            // The "*" markers show only for weights whose source is manual input.
            labWeightInManual.Visible = (weighingTicket.WeightInSource == TicketWeightSource.ManualInput);
            txtWeightOut.Text = _viewModel.WeightOutText;
            labWeightOutManual.Visible = (weighingTicket.WeightOutSource == TicketWeightSource.ManualInput);
            labNetWeight.Text = _viewModel.FormatWeightText(weighingTicket.WeightNet);

            linkedBooking = _viewModel.LinkedBooking;
            // The icon and tooltip are cleared first, so a warning from a previous booking or
            // weight does not linger.
            labSchWeight.Image = null;
            toolTip1.SetToolTip(labSchWeight, null);

            // The scheduled strip is shown only with a linked booking and scheduled weight enabled
            // for the session. An invalid scheduled weight shows "N/A" with no tolerance.
            if ((linkedBooking != null) && ViewModel.Session.ScheduledWeightEnabled)
            {
                labSchWeightTitle.Visible = true;
                labSchWeight.Visible = true;
                labTolerance.Visible = true;
                if (linkedBooking.ScheduledWeightIsValid)
                {
                    labSchWeight.Text =
                        GenLib.Periphery.Scale.WeightData.GetStandardWeightText(linkedBooking.ScheduledWeight, true);
                    labTolerance.Text = Booking.GetScheduledWeightToleranceText(linkedBooking.ScheduledWeightTolerance);
                    // The warning check runs only when the tolerance text is non-empty. It
                    // compares the combined truck-and-trailer net, not the selected ticket's net.
                    if (!string.IsNullOrEmpty(labTolerance.Text))
                    {
                        var scheduledWeightWarningMessage = string.Empty;

                        var isWarningNeeded = Booking.GetScheduledWeightWarning(
                            ticket.WeightNetCombined, linkedBooking.ScheduledWeight,
                            linkedBooking.ScheduledWeightTolerance,
                            out scheduledWeightWarningMessage);
                        if (isWarningNeeded)
                        {
                            labSchWeight.Image = Resources.Error;
                            toolTip1.SetToolTip(labSchWeight, scheduledWeightWarningMessage);
                        }
                    }
                }
                else
                {
                    labSchWeight.Text = "N/A";
                    labTolerance.Text = string.Empty;
                }
            }
            else
            {
                labSchWeightTitle.Visible = false;
                labSchWeight.Visible = false;
                labTolerance.Visible = false;
            }
        }

        /// <summary>
        /// With no open form and forceShow false, nothing happens and the flag stays unset.
        /// Otherwise the form is created once, owned by this control and shown modelessly. Each
        /// later call only refreshes it.
        /// </summary>
        private void ShowOrUpdateOverWeightWarningForm(bool forceShow = true)
        {
            if (m_overweightWarningForm == null)
            {
                if (!forceShow)
                    return;

                m_overweightWarningForm = new OverweightWarningForm();
                m_overweightWarningForm.FormClosed += OverweightWarningForm_FormClosed;
                m_overweightWarningForm.ViewModel = this.ViewModel;

                m_overweightWarningForm.Show(this);
            }

            m_overweightWarningForm.Refresh();
            m_haveShownOverweightWarning = true;
        }

        /// <summary>
        /// Disposes the form and clears the field, so the next warning builds a new form.
        /// </summary>
        private void OverweightWarningForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            m_overweightWarningForm.Dispose();
            m_overweightWarningForm = null;
        }

        #region Event handlers (for editing weight)

        private void btnUpdateWeightIn_Click(object sender, EventArgs e)
        {
            ViewModel.UpdateWeightInUsingSelectedScale();
        }

        private void btnUpdateWeightOut_Click(object sender, EventArgs e)
        {
            ViewModel.UpdateWeightOutUsingSelectedScale();
        }

        /// <summary>
        /// Opens a modal input form whose right edge lines up with the button's right edge, 2 px
        /// below it. With a button 31 wide, the x offset is 31 minus the form width. The current
        /// weight is prefilled in the ticket's billing unit and applied only on OK. The form is
        /// disposed afterwards, since ShowDialog does not dispose it.
        /// </summary>
        private void btnModifyWeightIn_Click(object sender, EventArgs e)
        {
            var button = (Button)sender;
            var frm = new ManualWeightInputForm();
            frm.StartPosition = FormStartPosition.Manual;
            frm.Location = button.PointToScreen(new Point(button.Width - frm.Width, button.Height + 2));

            frm.Weight = ViewModel.WeighingTicket.WeightIn.ConvertTo(ViewModel.Ticket.GetBillingUnitForWeight());
            if (frm.ShowDialog(this) == DialogResult.OK)
            {
                ViewModel.UseManualWeightIn(frm.Weight);
            }
            frm.Dispose();
        }

        private void btnModifyWeightOut_Click(object sender, EventArgs e)
        {
            var button = (Button)sender;
            var frm = new ManualWeightInputForm();
            frm.StartPosition = FormStartPosition.Manual;
            frm.Location = button.PointToScreen(new Point(button.Width - frm.Width, button.Height + 2));

            frm.Weight = ViewModel.WeighingTicket.WeightOut.ConvertTo(ViewModel.Ticket.GetBillingUnitForWeight());
            if (frm.ShowDialog(this) == DialogResult.OK)
            {
                ViewModel.UseManualWeightOut(frm.Weight);
            }
            frm.Dispose();
        }

        /// <summary>
        /// The truck tare is applied on OK, and also when the form reports that the tare was
        /// updated even though the dialog was not confirmed with OK.
        /// </summary>
        private void btnTareWeight_Click(object sender, EventArgs e)
        {
            var button = (Button)sender;
            var frm = new TareWeightForm();
            frm.StartPosition = FormStartPosition.Manual;
            frm.Location = button.PointToScreen(new Point(button.Width - frm.Width, button.Height + 2));

            frm.ViewModel = ViewModel;
            if ((frm.ShowDialog(this) == DialogResult.OK) || frm.TareWeightUpdated)
            {
                _viewModel.UseTruckTareWeight();
            }
            frm.Dispose();
        }
        #endregion

        /// <summary>
        /// Reopens the warning form whenever the limit is exceeded, whichever of the two value
        /// boxes is clicked.
        /// </summary>
        private void txtWeightOut_Click(object sender, EventArgs e)
        {
            if (ViewModel.GrossWeightExceedsLimit == true)
            {   // show a pop-up warning box about exceeding weight limits
                ShowOrUpdateOverWeightWarningForm();
            }
        }

        private void txtWeightIn_Click(object sender, EventArgs e)
        {
            if (ViewModel.GrossWeightExceedsLimit == true)
            {   // show a pop-up warning box about exceeding weight limits
                ShowOrUpdateOverWeightWarningForm();
            }
        }

        /// <summary>
        /// Restyles both tabs, then redraws the values and re-filters validation for the new
        /// selection. Validation runs last, so SetTextBoxColor's pink or default color replaces the
        /// wheat background RefreshWeight gave an overweight gross value.
        /// </summary>
        private void OnSelectedTrailerChanged()
        {
            UpdateTrailerSelectionButton(labTruckWeight, (ViewModel.SelectedTrailer < 0));
            UpdateTrailerSelectionButton(labTrailerWeight, (ViewModel.SelectedTrailer == 0));
            RefreshWeight();
            ViewModel_ValidationResultChanged(null, null);
        }

        /// <summary>
        /// The selected tab takes panel2's background and loses its border, so it merges with the
        /// weight panel. An unselected tab keeps panel1's gray with a border.
        /// </summary>
        private void UpdateTrailerSelectionButton(Label button, bool selected, Image statusIcon = null)
        {
            button.ForeColor = (selected ? SystemColors.ControlText : panel2.BackColor);
            button.BackColor = (selected ? panel2.BackColor : panel1.BackColor);
            button.BorderStyle = (selected ? BorderStyle.None : BorderStyle.FixedSingle);
        }

        private void labTruckWeight_Click(object sender, EventArgs e)
        {
            ViewModel.SelectedTrailer = -1;
            OnSelectedTrailerChanged();
        }

        /// <summary>
        /// Selecting trailer 0 creates the first trailer ticket when none exists. For example, with
        /// Count 0, the check 0 &gt;= 0 calls AddTrailerTicket before the redraw.
        /// </summary>
        private void labTrailerWeight_Click(object sender, EventArgs e)
        {
            ViewModel.SelectedTrailer = 0;

            if (ViewModel.SelectedTrailer >= ViewModel.Ticket.TrailerTickets.Count)
            {
                ViewModel.AddTrailerTicket();
            }

            OnSelectedTrailerChanged();
        }
    }
}
