/*
 * Runs a purchase, refund or cancel through the controller as soon as the dialog is shown, and
 * again on each Retry. Run turns Retry and Close off, calls ExecutePurchaseRefund synchronously on
 * the UI thread, and turns them back on only once the action it was given is no longer pending.
 * The controller drives the rest from outside: it reports progress through SetFeedbackText and
 * SetExtraFeedbackText, and it calls ConfigureResetTimer to offer Reset after MaxWaitPollSeconds.
 * Reset then calls back into CancelPurchaseRefund.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace WelraRix.Eftpos.Base
{
    /// <summary>
    /// Shows a purchase, refund or cancel while the controller runs it. Retry and Close stay off
    /// while the action is pending; Reset is offered once the reset timer has run out.
    /// </summary>
    public class PurchaseRefundForm : Form
    {
        private readonly EftposControllerBase _Controller;
        private readonly EftposAction _Action;
        private readonly Label _Feedback = new Label { Dock = DockStyle.Top, Height = 90 };
        private readonly Label _ExtraFeedback = new Label { Dock = DockStyle.Top, Height = 40 };
        private readonly Button _Retry = new Button { Text = "Retry" };
        private readonly Button _Close = new Button { Text = "Close" };
        private readonly Button _Reset = new Button { Text = "Reset", Visible = false };
        /// <summary>
        /// A WinForms timer, so its Tick runs on the UI thread and may show _Reset directly.
        /// </summary>
        private readonly Timer _ResetTimer = new Timer();

        public PurchaseRefundForm(EftposControllerBase controller, EftposAction action)
        {
            _Controller = controller;
            _Action = action;
            Text = "EFTPOS " + action.ActionToDo;
            ClientSize = new Size(420, 200);
            StartPosition = FormStartPosition.CenterScreen;
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 35 };
            buttons.Controls.AddRange(new Control[] { _Retry, _Close, _Reset });
            Controls.Add(_ExtraFeedback);
            Controls.Add(_Feedback);
            // Heading with the sum of the three amounts to two places, e.g. 10 + 20 + 0.5 shows
            // "purchase 30.50". It is set once here and does not follow later changes to the
            // action.
            Controls.Add(new Label { Dock = DockStyle.Top, Height = 30, Text = $"{action.ActionToDo} {action.AmountPayment + action.AmountCashout + action.AmountSurcharge:0.00}" });
            Controls.Add(buttons);
            // Both buttons start off, so the person can't leave before the first Run has finished.
            ControlsEnabled = false;
            _Retry.Click += (sender, e) => Run();
            _Close.Click += (sender, e) => DialogResult = DialogResult.Cancel;
            // Reset hides itself before the call, so it is offered once for each run of the reset
            // timer.
            _Reset.Click += (sender, e) => { _Reset.Visible = false; _Controller.CancelPurchaseRefund(); };
            // Stopping on the first tick makes each ConfigureResetTimer call offer Reset only
            // once.
            _ResetTimer.Tick += (sender, e) => { _ResetTimer.Stop(); _Reset.Visible = true; };
            // Shown fires once the dialog is first displayed, so the action starts with the dialog
            // visible.
            Shown += (sender, e) => Run();
        }

        public string FeedbackText
        {
            get => _Feedback.Text;
            set => _Feedback.Text = value;
        }

        public bool ControlsEnabled
        {
            get => _Close.Enabled;
            // Retry and Close always change together; the getter reads Close alone.
            set => _Retry.Enabled = _Close.Enabled = value;
        }

        public void SetFeedbackText(string text)
        {
            // Unlike SetExtraFeedbackText, this does not marshal, so it must be called on the
            // form's UI thread.
            FeedbackText = text;
        }

        /// <summary>
        /// The poll's status line; raised on the worker thread.
        /// </summary>
        public void SetExtraFeedbackText(string text)
        {
            if (InvokeRequired)
            {
                // BeginInvoke queues the call on the UI thread and returns without waiting; there
                // InvokeRequired is false and the label is set.
                BeginInvoke(new Action<string>(SetExtraFeedbackText), text);
                return;
            }
            _ExtraFeedback.Text = text;
        }

        /// <summary>
        /// Offers Reset once the longest wait for a response has passed.
        /// </summary>
        public void ConfigureResetTimer()
        {
            // Math.Max keeps the interval at least one second: 0 or a negative setting gives 1000
            // ms, and 5 gives 5000 ms.
            _ResetTimer.Interval = Math.Max(1, _Controller.Settings.MaxWaitPollSeconds) * 1000;
            _ResetTimer.Start();
        }

        private void Run()
        {
            ControlsEnabled = false;
            _Controller.ExecutePurchaseRefund();
            // A finished outcome gives the buttons back; while the action is still pending, only
            // Reset or the controller can move on.
            ControlsEnabled = _Action.EftposStatus != EftposAction.eStatus.pending;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The timer is not one of the form's Controls, so the form's own disposal would
                // not release it.
                _ResetTimer.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
