/*
 * Writes user interaction with Windows Forms screens to GenLib.Utils.Logger under one source name
 * per instance. The name is the constructor argument plus "_UALog". Message boxes go through a
 * wrapper that logs the title and text before showing the box and logs the button result after it
 * closes. AttachFormLifeCycleLogging hooks a form's load and close events. AttachButtonLogging
 * walks the control tree, hooks click or selection handlers onto matching controls, and descends
 * into every other control. Each subscription adds a handler, so attaching twice to the same form
 * or control produces duplicate log entries.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace WeighbridgeModule.Utils
{
	public class FormLogger
    {
        /// <summary>
        /// Only used to build LogSource; the constructor overwrites the empty initial value.
        /// </summary>
        private readonly string targetLogSource = "";

        public FormLogger(string targetLogSource)
        {
            this.targetLogSource = targetLogSource;

            // For example, "MainForm" gives "MainForm_UALog". A null argument gives "_UALog",
            // because string.Format renders null as empty.
            LogSource = string.Format("{0}_UALog", this.targetLogSource);
        }

        public string LogSource { get; private set; } // Equals to form control name plus '_UALog'

        #region Log helper methods

        /// <summary>
        /// LogSource always ends in "_UALog", so it is never empty and the parent-name fallback in
        /// the static method is not used from here.
        /// </summary>
        public DialogResult ShowMessageBox(Control parent, string msg, string title = "", MessageBoxButtons buttons = MessageBoxButtons.OK, MessageBoxIcon icon = MessageBoxIcon.Information, MessageBoxDefaultButton defaultButton = MessageBoxDefaultButton.Button1)
        {
            return ShowMessageBoxWithLog(parent, msg, title, buttons, icon, defaultButton, LogSource);
        }

        public static DialogResult ShowMessageBoxWithLog(Control parent, string msg, string title = "", MessageBoxButtons buttons = MessageBoxButtons.OK, MessageBoxIcon icon = MessageBoxIcon.Information, MessageBoxDefaultButton defaultButton = MessageBoxDefaultButton.Button1, string logSource = "FormLogger")
        {
            var uaLogSource = logSource;
            // The fallback applies only when a caller passes null or an empty string explicitly
            // with a parent. Omitting the argument keeps "FormLogger". With no parent and an empty
            // source, the source stays empty.
            if ((parent != null) && (string.IsNullOrEmpty(logSource)))
            {
                uaLogSource = string.Format("{0}_UALog", parent.Name);
            }

            // Logged before the modal box blocks, so the entry exists even while it waits for the
            // user.
            GenLib.Utils.Logger.Info(uaLogSource, string.Format("ShowMessageBox: \"{0}\", \"{1}\"", title, msg));
            var result = MessageBox.Show(parent, msg, title, buttons, icon, defaultButton);
            GenLib.Utils.Logger.Info(uaLogSource, string.Format("ShowMessageBox result: \"{0}\"", result));

            return result;
        }

        #endregion

        #region Log form

        public void AttachFormLifeCycleLogging(Form form)
        {
            // The hash code separates several open instances of the same form name. A null form
            // throws here, before any handler is attached.
            GenLib.Utils.Logger.Info(LogSource, string.Format("Logging atttached to form \"{0}\", \"{1}\"", form.Name, form.GetHashCode()));

            form.Load += Form_Load;
            form.FormClosing += Form_FormClosing;
            form.FormClosed += Form_FormClosed;
        }

        private void Form_FormClosed(object sender, FormClosedEventArgs e)
        {
            // If the sender is not a Form, the Result part is empty.
            GenLib.Utils.Logger.Info(LogSource, string.Format("Closed (Result={0}, Reason={1})", (sender as Form)?.DialogResult, e.CloseReason));
        }

        private void Form_FormClosing(object sender, FormClosingEventArgs e)
        {
            GenLib.Utils.Logger.Info(LogSource, string.Format("OnClosing"));
        }

        private void Form_Load(object sender, EventArgs e)
        {
            GenLib.Utils.Logger.Info(LogSource, string.Format("OnLoad"));
        }

        #endregion

        #region Log UI controls

        private void LogAttached(Control control)
        {
            GenLib.Utils.Logger.Debug(LogSource, string.Format("Logging attached to \"{0}\" (\"{1}\")", control.Name, control.Text));
        }

        /// <summary>
        /// Attach event logging on all child controls that might 
        /// Do not recurse for Lists (might be a few thousands items)
        /// </summary>
        /// <param name="form"></param>
        public void AttachButtonLogging(Control form)
        {
            // Stops the recursion at leaf controls and tolerates a null root.
            if ((form == null) || (!form.HasChildren))
            {
                return;
            }

            foreach (var control in form.Controls.Cast<Control>())
            {
                var isLogAttached = true;

                // A matched control gets a handler and is not descended into, so its own children
                // are never visited.
                if (control is Button)
                {
                    (control as Button).Click += LogButtonClick;
                }
                else if (control is ComboBox)
                {
                    (control as ComboBox).SelectedIndexChanged += ComboBox_SelectedIndexChanged;
                }
                else if (control is CheckBox)
                {
                    (control as CheckBox).CheckedChanged += Checkbox_CheckedChanged;
                }
                else if (control is RadioButton)
                {
                    (control as RadioButton).CheckedChanged += RadioButton_CheckedChanged;
                }
                else if (control is ListView)
                {
                    (control as ListView).SelectedIndexChanged += ListView_SelectedIndexChanged;
                }
                else
                {
                    // Panels, group boxes and other containers are searched so that nested inputs
                    // are hooked too. The non-matching control itself is not announced.
                    AttachButtonLogging(control);
                    isLogAttached = false;
                }

                if (isLogAttached) 
                {
                    LogAttached(control);
                }
            }
        }

        private void ListView_SelectedIndexChanged(object sender, EventArgs e)
        {
            var lv = (sender as ListView);
            string selectedIdx = string.Empty;

            // In virtual mode, items are looked up by selected index instead of through the
            // selected-item collection.
            if (lv.VirtualMode)
            {
                if (lv.SelectedIndices != null && lv.SelectedIndices.Count > 0)
                {
                    foreach (var idx in lv.SelectedIndices)
                    {
                        if (!string.IsNullOrEmpty(selectedIdx))
                        {
                            selectedIdx += ", ";
                        }
                        // Entries are joined with ", ", so two selections read like #3, "A", #7,
                        // "B". The non-virtual branch uses line breaks instead.
                        selectedIdx += string.Format("#{0}, \"{1}\"", idx, lv.Items[(int)idx].Text);
                    }
                }
            }
            else
            {
                if (lv.SelectedItems != null && lv.SelectedItems.Count > 0)
                {
                    foreach (var item in lv.SelectedItems)
                    {
                        if (!string.IsNullOrEmpty(selectedIdx))
                        {
                            selectedIdx += Environment.NewLine;
                        }
                        
                        selectedIdx += string.Format("#{0}, \"{1}\"", (item as ListViewItem).Index, (item as ListViewItem).Text);
                    }
                }
            }

            // A deselection also raises this event, so an empty Selected value records that
            // nothing is selected.
            GenLib.Utils.Logger.Info(LogSource, string.Format("SelectedIndexChanged: \"{0}\", Selected:\"{1}\"", lv.Name, selectedIdx));
        }

        private void Checkbox_CheckedChanged(object sender, EventArgs e)
        {
            var checkbox = (sender as CheckBox);
            // Check boxes and radio buttons share the same message text and differ only by control
            // name.
            GenLib.Utils.Logger.Info(LogSource, string.Format("CheckedChanged: \"{0}\", Checked:\"{1}\"", checkbox.Name, checkbox.Checked));
        }

        private void RadioButton_CheckedChanged(object sender, EventArgs e)
        {
            var radioButton = (sender as RadioButton);
            // Within a group, both the button that becomes unchecked and the one that becomes
            // checked raise this event, giving two entries per choice.
            GenLib.Utils.Logger.Info(LogSource, string.Format("CheckedChanged: \"{0}\", Checked:\"{1}\"", radioButton.Name, radioButton.Checked));
        }

        private void ComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            var comboBox = (sender as ComboBox);
            // Records the displayed text rather than the index, so the logged value matches what
            // the user saw.
            GenLib.Utils.Logger.Info(LogSource, string.Format("SelectedIndexChanged: \"{0}\", Text:\"{1}\"", comboBox.Name, comboBox.Text));
        }

        /// <summary>
        /// Handle UI buttons click events and log them.
        /// Usage: 
        /// 1) Subscribe on this eventif we are developing a new UI component
        /// 2) Add this event directly in Forms Design Button.Click properties
        /// </summary>
        public void LogButtonClick(object sender, EventArgs e)
        {
            // Casting to Control lets this serve any clickable control wired up in the designer. A
            // non-Control sender logs empty name and text.
            var button = sender as Control;
            var name = button?.Name;
            var text = button?.Text;
            GenLib.Utils.Logger.Info(LogSource, string.Format("Clicked: \"{0}\" (\"{1}\")", name, text));
        }

        public void LogUserAction(object control, string actionDesc)
        {
            // For actions the automatic handlers do not cover. A non-Control object logs an empty
            // name and text but still records the description.
            var name = (control as Control)?.Name;
            var text = (control as Control)?.Text;
            GenLib.Utils.Logger.Info(LogSource, string.Format("Control: \"{0}\" (\"{1}\"), Action:\"{2}\"", name, text, actionDesc));
        }

        #endregion
    }
}
