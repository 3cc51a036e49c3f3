/*
 * Asks the controller for the outcome of the last transaction as soon as the dialog is shown, and
 * again on each Retry. Run clears the outcome, turns both buttons off and calls ExecuteRecovery.
 * The controller then reports progress through SetFeedbackText and the result through
 * UpdateDisplay. UpdateDisplay either closes the dialog with OK, offers Retry and Close, or offers
 * Close only.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace WelraRix.Eftpos.Base
{
    /// <summary>
    /// Finds out the outcome of the last transaction through the controller and shows it.
    /// </summary>
    public class RecoverTransactionForm : Form
    {
        private readonly EftposControllerBase _Controller;
        /// <summary>
        /// Passed on to every ExecuteRecovery call, including the ones made by Retry.
        /// </summary>
        private readonly bool _RunInitialiseNow;
        private readonly Label _Feedback = new Label { Dock = DockStyle.Top, Height = 60 };
        private readonly Label _Outcome = new Label { Dock = DockStyle.Top, Height = 90 };
        /// <summary>
        /// Both buttons start off, so the dialog can't be left until UpdateDisplay turns one on.
        /// </summary>
        private readonly Button _Retry = new Button { Text = "Retry", Enabled = false };
        private readonly Button _Close = new Button { Text = "Close", Enabled = false };

        public RecoverTransactionForm(EftposControllerBase controller, EftposAction action, bool runInitialiseNow)
        {
            _Controller = controller;
            _RunInitialiseNow = runInitialiseNow;
            Text = "EFTPOS recovery";
            ClientSize = new Size(420, 220);
            StartPosition = FormStartPosition.CenterScreen;
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 35 };
            buttons.Controls.AddRange(new Control[] { _Retry, _Close });
            Controls.Add(_Outcome);
            Controls.Add(_Feedback);
            // Names the reference of the action given at construction; a Retry does not refresh
            // it.
            Controls.Add(new Label { Dock = DockStyle.Top, Height = 30, Text = "Checking the outcome of the last EFTPOS transaction " + action.IbisTxnRef });
            Controls.Add(buttons);
            _Retry.Click += (sender, e) => Run();
            _Close.Click += (sender, e) => DialogResult = DialogResult.Cancel;
            Shown += (sender, e) => Run();
        }

        /// <summary>
        /// Raised on the worker thread too.
        /// </summary>
        public void SetFeedbackText(string text)
        {
            if (InvokeRequired)
            {
                // Queues the call on the UI thread without blocking the worker; the queued call
                // then sets the label.
                BeginInvoke(new Action<string>(SetFeedbackText), text);
                return;
            }
            _Feedback.Text = text;
        }

        public void UpdateDisplay(EftposAction action)
        {
            switch (action.EftposStatus)
            {
                case EftposAction.eStatus.successful:
                    _Outcome.Text = "The transaction was successful.";
                    // Setting DialogResult closes a modally shown dialog at once, with no button
                    // press.
                    DialogResult = DialogResult.OK;
                    break;
                case EftposAction.eStatus.pending:
                    _Outcome.Text = "The outcome of the transaction is still unknown.";
                    // Retry runs the recovery again, and Close lets the person give up while the
                    // outcome is unknown.
                    _Retry.Enabled = _Close.Enabled = true;
                    break;
                // Covers unsuccessful and also the 0 status of an action that was never set. A
                // null Message leaves only the first line.
                default:
                    _Outcome.Text = "The transaction failed." + Environment.NewLine + action.Message;
                    _Close.Enabled = true;
                    break;
            }
        }

        private void Run()
        {
            // The buttons stay off until UpdateDisplay turns them on, so no second recovery can
            // start from here while one is running.
            _Retry.Enabled = _Close.Enabled = false;
            _Outcome.Text = "";
            _Controller.ExecuteRecovery(_RunInitialiseNow);
        }
    }
}
