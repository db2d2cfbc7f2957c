using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using GenLib.Periphery.Scale;
using GenLib.Utils;

namespace WeighbridgeModule.TicketEditorViews
{
    /// <summary>
    /// Shows each scale's name and live weight side by side; when selectable, a click selects a scale.
    /// </summary>
    public class MultiScaleView : UserControl
    {
        private static readonly string LogSource = "MultiScaleView";
        private static readonly Color ScaleBackColor = Color.DimGray;
        private static readonly Color SelectedScaleBackColor = Color.SeaGreen;

        private readonly List<ScaleView> m_scaleViews = new List<ScaleView>();
        private ScaleView m_selectedScale;

        /// <summary>
        /// Creates a panel for each scale of <see cref="Device.Instance"/> (none in design mode).
        /// </summary>
        public MultiScaleView()
        {
            if (LicenseManager.UsageMode == LicenseUsageMode.Designtime)
            {
                return;
            }
            foreach (var scale in Device.Instance.Scales)
            {
                var settings = Program.Settings.FindScale(scale.Id);
                var view = new ScaleView(scale, settings == null ? scale.Id : settings.Name);
                view.BackColor = ScaleBackColor;
                view.Click += ScaleView_Click;
                m_scaleViews.Add(view);
                Controls.Add(view);
            }
        }

        /// <summary>
        /// Whether a click selects a scale.
        /// </summary>
        public bool Selectable { get; set; }

        /// <summary>
        /// The selected scale's panel; null when none.
        /// </summary>
        public ScaleView SelectedScale
        {
            get { return m_selectedScale; }
        }

        /// <summary>
        /// Raised when another scale (or none) is selected.
        /// </summary>
        public event EventHandler SelectedScaleChanged;

        /// <summary>
        /// Selects the scale with the id; a null or unknown id selects none.
        /// </summary>
        public void SelectScale(string id)
        {
            SetSelectedScale(m_scaleViews.Find(x => id != null && x.Scale.Id == id));
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            for (int i = 0; i < m_scaleViews.Count; i++)
            {
                var width = ClientSize.Width / m_scaleViews.Count;
                m_scaleViews[i].SetBounds(i * width + 2, 2, width - 4, ClientSize.Height - 4);
            }
        }

        private void ScaleView_Click(object sender, EventArgs e)
        {
            if (!Selectable)
            {
                return;
            }
            var view = (ScaleView)sender;
            Logger.Info(LogSource, string.Format("Scale {0} clicked.", view.Scale.Id));
            SetSelectedScale(view);
        }

        private void SetSelectedScale(ScaleView view)
        {
            if (view == m_selectedScale)
            {
                return;
            }
            if (m_selectedScale != null)
            {
                m_selectedScale.BackColor = ScaleBackColor;
            }
            m_selectedScale = view;
            if (view != null)
            {
                view.BackColor = SelectedScaleBackColor;
            }
            SelectedScaleChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// The panel of one scale: its name and live weight.
    /// </summary>
    public class ScaleView : Panel
    {
        private static readonly Font WeightFont = new Font(FontFamily.GenericSansSerif, 16F, FontStyle.Bold);

        private readonly Label m_weightLabel;

        /// <summary>
        /// Creates the panel and follows the scale's readings.
        /// </summary>
        public ScaleView(ScaleDevice scale, string name)
        {
            Scale = scale;
            m_weightLabel = new Label { Dock = DockStyle.Fill, Font = WeightFont, ForeColor = Color.White, TextAlign = ContentAlignment.MiddleCenter };
            var nameLabel = new Label { Dock = DockStyle.Top, Height = 18, ForeColor = Color.White, Text = name };
            m_weightLabel.Click += Label_Click;
            nameLabel.Click += Label_Click;
            Controls.Add(m_weightLabel);
            Controls.Add(nameLabel);
            ShowWeight();
            scale.WeightUpdated += Scale_WeightUpdated;
        }

        /// <summary>
        /// The scale shown.
        /// </summary>
        public new ScaleDevice Scale { get; private set; }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Scale.RemoveAllEventHandlersdSubscribedBySubscriber(this);
            }
            base.Dispose(disposing);
        }

        private void Label_Click(object sender, EventArgs e)
        {
            OnClick(e);
        }

        private void Scale_WeightUpdated(object sender, WeightUpdatedEventArgs e)
        {
            if (!InvokeRequired)
            {
                ShowWeight();
            }
            else if (IsHandleCreated)
            {
                BeginInvoke(new MethodInvoker(ShowWeight));
            }
        }

        private void ShowWeight()
        {
            m_weightLabel.Text = WeightData.GetStandardWeightText(Scale.LatestWeight.Weight, true);
        }
    }
}
