using System.Drawing;
using System.Windows.Forms;

namespace WelraRix.Eftpos.Base
{
    /// <summary>
    /// Shown while an action without amounts runs; the controller closes it through DialogResult.
    /// </summary>
    public class SimpleActionForm : Form
    {
        public SimpleActionForm(EftposControllerBase controller, EftposAction action)
        {
            Text = "EFTPOS";
            ClientSize = new Size(360, 100);
            StartPosition = FormStartPosition.CenterScreen;
            Controls.Add(new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Text = $"Please wait: {action.ActionToDo}..." });
            Shown += (sender, e) => controller.ExecuteSimpleAction();
        }
    }
}
