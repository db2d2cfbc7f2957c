using System;
using System.Windows.Forms;
using GenLib.Periphery.Scale;

namespace WeighbridgeModule.TicketEditorViews
{
    public class MultiScaleView : UserControl
    {
        public bool Selectable { get; set; }
        public ScaleView SelectedScale { get { throw new NotImplementedException(); } }
        public event EventHandler SelectedScaleChanged;
        public void SelectScale(string id) { throw new NotImplementedException(); }
    }

    public class ScaleView : Panel
    {
        public ScaleDevice Scale { get; set; }
    }
}
