/*
 * Checks that a FormLogger attached to a form logs a button click to the log file. The line
 * carries the logger's name, the button's name and its text. The log file lives in a temporary
 * TestEnvironment.
 */
using System.Windows.Forms;
using WeighbridgeModule.Utils;
using Xunit;

namespace WeighbridgeModule.Tests
{
    public class FormLoggerTests
    {
        [Fact]
        public void LoggedButtonClickIsWrittenToTheLogFile()
        {
            using (var env = new TestEnvironment())
            using (var form = new Form())
            {
                // The button sits inside a panel rather than directly on the form, so
                // AttachButtonLogging has to reach buttons nested in child containers for this
                // assertion to pass.
                var panel = new Panel();
                var button = new Button { Name = "btnSave", Text = "Save" };
                panel.Controls.Add(button);
                form.Controls.Add(panel);
                new FormLogger("EditorForm").AttachButtonLogging(form);
                // The form is shown first because Button.PerformClick raises Click only when the
                // button can be selected, which needs it to be visible.
                form.Show();

                button.PerformClick();

                Assert.Contains("EditorForm_UALog: Clicked: \"btnSave\" (\"Save\")", env.ReadLog());
            }
        }
    }
}
