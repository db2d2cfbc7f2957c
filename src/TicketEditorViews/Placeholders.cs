using System;
using System.Windows.Forms;
using GenLib.Periphery.Scale;

namespace WeighbridgeModule.TicketEditorViews
{
    public class ManualWeightInputForm : Form
    {
        public WeightData Weight { get; set; }
    }

    public class TareWeightForm : Form
    {
        internal ViewModel.TicketViewModel ViewModel { get; set; }
        public bool TareWeightUpdated { get; set; }
    }

    public class OverweightWarningForm : Form
    {
        internal ViewModel.TicketViewModel ViewModel { get; set; }
    }
}
