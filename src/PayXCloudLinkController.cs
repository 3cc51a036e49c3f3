/*
 * Drives card purchases, refunds, cancels, logons, receipt reprints and recovery for a terminal
 * through PayXCloudLinkApi, showing modal forms. DoTransaction opens the form for the requested
 * action; ExecutePurchaseRefund sends a payment, saves it as pending and starts a BackgroundWorker
 * whose DoWork waits on WaitForStatusComplete, after which RunWorkerCompleted settles the status,
 * prints receipts and updates the forms. A payment still pending when its form closes goes through
 * RecoverTransaction, and ExecuteRecovery polls again with a time-out or takes over a poll still
 * running. Steps share state through _EftposAction, which each one reads and overwrites, and
 * LastPurchaseRefundFeedback, which carries outcome text between them.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Xml.Linq;
using System.Windows.Forms;
using WelraRix.Eftpos.Base;
using WelraRix.Eftpos.PayXCloudLink.Models;
using System.Threading;

namespace WelraRix.Eftpos.PayXCloudLink
{
    public class PayXCloudLinkController : EftposControllerBase, IDisposable
    {

        private PayXCloudLinkApi PayXCloudLinkApi { get; set; }
        /// <summary>
        /// Outcome text of the last purchase or refund, cleared before each new result is judged
        /// and extended with a print error note; the forms and the recovery message read it.
        /// </summary>
        private string LastPurchaseRefundFeedback { get; set; }
        /// <summary>
        /// One worker reused for every poll; it runs one job at a time, so starting it while busy
        /// throws InvalidOperationException, which ExecuteRecovery avoids by checking IsBusy.
        /// </summary>
        private BackgroundWorker BackgroundWorker { get; set; } = new BackgroundWorker();
        /// <summary>
        /// The purchase or refund poll last started on the worker. A reset while it still runs turns
        /// it into the recovery's poll.
        /// </summary>
        private CheckStatusArgs PurchaseRefundPoll { get; set; }

        public PayXCloudLinkController(EftposControllerBase.SettingsObj settings, string baseUrl) : base(settings)
        {
            PayXCloudLinkApi = new PayXCloudLinkApi(baseUrl, settings);
            this.PayXCloudLinkApi.LogEvent -= PayXCloudLinkApi_LogEvent;
            this.PayXCloudLinkApi.LogEvent += PayXCloudLinkApi_LogEvent;
            this.PayXCloudLinkApi.PrintReceiptEvent -= PayXCloudLinkApi_PrintReceiptEvent;
            this.PayXCloudLinkApi.PrintReceiptEvent += PayXCloudLinkApi_PrintReceiptEvent;
            this.PayXCloudLinkApi.StatusUpdateEvent -= PayXCloudLinkApi_StatusUpdateEvent;
            this.PayXCloudLinkApi.StatusUpdateEvent += PayXCloudLinkApi_StatusUpdateEvent;

            // The worker handlers are attached once here and serve every later poll, purchase or
            // recovery alike.
            this.BackgroundWorker.DoWork += BackgroundWorker_DoWork;
            this.BackgroundWorker.RunWorkerCompleted += BackgroundWorker_RunWorkerCompleted;
            this.BackgroundWorker.ProgressChanged += BackgroundWorker_ProgressChanged;
        }


        /// <summary>
        /// Receipt print requests raised by the API print at once; a failure is shown on the
        /// purchase or refund form rather than returned.
        /// </summary>
        private void PayXCloudLinkApi_PrintReceiptEvent(object sender, PrintReceiptEventArgs e)
        {
            string err;
            var printSuccessful = PrintReceiptNow(e.ReceiptText, e.PrintOnTerminal, out err);
            if (!printSuccessful)
            {
                _PurchaseRefundForm.FeedbackText = "An unexpected error occurred trying to print a receipt :" + err;
            }
        }
        /// <summary>
        /// Receipt text plus where to print it: on the terminal when PrintOnTerminal is true,
        /// otherwise on the local receipt printer.
        /// </summary>
        public class PrintReceiptEventArgs : EventArgs
        {
            public PrintReceiptEventArgs(string receiptText, bool printOnTerminal)
            {
                this.ReceiptText = receiptText;
                this.PrintOnTerminal = printOnTerminal;
            }

            public string ReceiptText { get; private set; }
            public bool PrintOnTerminal { get; private set; }
        }

        private void BackgroundWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
        }

        /// <summary>
        /// Finally do something after the worker has finished
        /// </summary>
        private void BackgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // If WaitForStatusComplete threw in DoWork, reading e.Result rethrows that error here
            // wrapped in a TargetInvocationException, so nothing below runs.
            IbisResponse ibisResponse = (IbisResponse)e.Result;
            // Sets _EftposAction.EftposStatus and LastPurchaseRefundFeedback and prints the
            // receipt; the switches below act on the status it leaves.
            CheckPurchaseRefundResponse(ibisResponse);
            //NOTE : NO RECEIPT is printed from PX here. WE Handle that in CheckPurchaseRefundResponse()
            if (ibisResponse.IsRecovery)
            {
                // Each recovery branch returns before SaveTransaction, so a result reached through
                // recovery is not saved by this method; the recover form is refreshed through
                // BeginInvoke so the update runs on that form's thread.
                switch (_EftposAction.EftposStatus)
                {
                    case EftposAction.eStatus.successful:
                        _EftposAction.Message = LastPurchaseRefundFeedback;
                        _RecoverTransactionForm?.BeginInvoke(new BasicDelegate(UpdateRecoverTransactionForm));
                        //RecoverTransactionForm already handles finishing.
                        return;
                    case EftposAction.eStatus.pending:
                        _RecoverTransactionForm?.BeginInvoke(new BasicDelegate(UpdateRecoverTransactionForm));
                        return;
                    case EftposAction.eStatus.unsuccessful:
                        _EftposAction.Message = LastPurchaseRefundFeedback;
                        _RecoverTransactionForm?.BeginInvoke(new BasicDelegate(UpdateRecoverTransactionForm));
                        return;
                    default:
                        // Reached for any status other than successful, pending or unsuccessful;
                        // the message points the user to the log file.
                        var message = string.Format("There were problems communicating with the EFTPOS hardware{0}See the Ibis eftpos log '{1}' for more details.{0}Check all your EFTPOS connections and try again.", Environment.NewLine, LogFileName);
                        _EftposAction.Message = message;
                        _RecoverTransactionForm?.BeginInvoke(new BasicDelegate(UpdateRecoverTransactionForm));
                        return;
                }
            }
            else //PurchaseRefund
            {
                switch (_EftposAction.EftposStatus)
                {
                    case EftposAction.eStatus.successful:
                        // Setting the dialog result to OK closes the modal form, ending ShowDialog
                        // in DoTransaction.
                        _PurchaseRefundForm.DialogResult = DialogResult.OK;
                        break;
                    // A pending result closes the form too; DoTransaction then sees pending and
                    // opens recovery.
                    case EftposAction.eStatus.pending:
                        _PurchaseRefundForm.DialogResult = DialogResult.OK;
                        break;
                    case EftposAction.eStatus.unsuccessful:
                        // A failed payment keeps the form open for another attempt: controls come
                        // back on and InTransaction is cleared before the save below.
                        _PurchaseRefundForm.BeginInvoke(new BasicDelegate(UpdatePurchaseRefundForm));
                        _EftposAction.InTransaction = false;
                        break;
                    default:
                        break;
                }
            }

            // Only the purchase and refund path reaches this save of the settled status.
            SaveTransaction();
        }

        /// <summary>
        ///  Worker Thread
        /// </summary>
        private void BackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // For a purchase or refund the argument is the very object stored in
            // PurchaseRefundPoll, not a copy, so flags ExecuteRecovery sets on it later are
            // visible to the running poll.
            var checkStatusArgs = (CheckStatusArgs)e.Argument;
            // Blocks this worker thread until the API returns an IbisResponse, which
            // RunWorkerCompleted receives as e.Result.
            e.Result = this.PayXCloudLinkApi.WaitForStatusComplete(checkStatusArgs);

        }

        /// <summary>
        /// Status text goes to whichever form matches the IsRecovery flag, and is dropped when that
        /// form is null, as after RecoverTransaction clears it.
        /// </summary>
        private void PayXCloudLinkApi_StatusUpdateEvent(object sender, TextEventArgs e)
        {
            if (!e.IsRecovery && _PurchaseRefundForm != null)
            {
                _PurchaseRefundForm.SetExtraFeedbackText(e.IbisText + Environment.NewLine);
            }
            if (e.IsRecovery && _RecoverTransactionForm != null)
            {
                _RecoverTransactionForm.SetFeedbackText(e.IbisText + Environment.NewLine);
            }
        }
        /// <summary>
        /// PayXText travels with each event, but the shown handlers use only IbisText and
        /// IsRecovery.
        /// </summary>
        public class TextEventArgs : EventArgs
        {
            public TextEventArgs(string ibisText, string payXText, bool isRecovery)
            {
                this.IbisText = ibisText;
                this.IsRecovery = isRecovery;
                this.PayXText = payXText;
            }
            public string IbisText { get; private set; }
            public string PayXText { get; private set; }
            public bool IsRecovery { get; private set; }
        }


        private void PayXCloudLinkApi_LogEvent(object sender, TextEventArgs e)
        {
            LogAdd(e.IbisText, true);
        }

        public override string VersionInfo => PayXCloudLinkApi.VersionInfo;

        public override void DoTransaction(EftposAction eftposAction)
        {
            base.DoTransaction(eftposAction);
            // _Message is cleared so text from an earlier action is not carried over.
            base._Message = "";


            switch (_EftposAction.ActionToDo)
            {
                case EftposAction.eAction.logon:
                    // The logon dialog is modal; when it closes the result is read from
                    // _EftposAction.EftposStatus, and only a failure shows a message box with
                    // LastMessage.
                    using (SimpleActionForm saf = _SimpleActionForm = new SimpleActionForm(this, _EftposAction))
                    {
                        saf.ShowDialog();
                    }
                    if (_EftposAction.EftposStatus != EftposAction.eStatus.successful)
                    {
                        MessageBox.Show("The EFTPOS Action could not be completed because of the following errors:" + Environment.NewLine + Environment.NewLine + LastMessage, "EFTPOS error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    break;

                case EftposAction.eAction.rolloverbatch:
                case EftposAction.eAction.disabledoubleup:
                case EftposAction.eAction.enabledoubleup:
                case EftposAction.eAction.endofday:
                case EftposAction.eAction.getlasttransactionadvice:
                    // These actions are not sent to the terminal at all; they are logged and
                    // reported successful so callers carry on.
                    LogAdd($"Skipped {_EftposAction.ActionToDo.ToString()} - not supported by Windcave HIT", false);
                    _EftposAction.EftposStatus = EftposAction.eStatus.successful;
                    break;

                case EftposAction.eAction.initialise: //Init
                    _EftposAction.EftposStatus = EftposAction.eStatus.successful;
                    // No request is made; the controller is only marked as logged on.
                    HasLoggedOn = true;
                    break;
                case EftposAction.eAction.getdetails:
                    using (SimpleActionForm saf = _SimpleActionForm = new SimpleActionForm(this, _EftposAction))
                    {
                        saf.ShowDialog();
                    }
                    if (_EftposAction.EftposStatus != EftposAction.eStatus.successful)
                    {
                        MessageBox.Show($"The EFTPOS Action could not be completed because of the following errors:{Environment.NewLine}{Environment.NewLine}{this.LastMessage}", "EFTPOS error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                
                    break;
                case EftposAction.eAction.cancel: 
                case EftposAction.eAction.purchase:
                case EftposAction.eAction.refund:
                    // Cancel, purchase and refund share one modal form; the using block disposes
                    // it once ShowDialog returns.
                    using (var pf = _PurchaseRefundForm = new PurchaseRefundForm(this, _EftposAction))
                    {
                        Cursor.Current = Cursors.Default;
                        pf.ShowDialog();
                    }
                    LogAdd("DoTransaction: form exited", false);
                    // A result still pending after the form closes, such as a poll that ended
                    // without completion, goes straight into recovery.
                    if (_EftposAction.EftposStatus == EftposAction.eStatus.pending)
                    {
                        LogAdd("DoTransaction: entering recover transaction after eftpos screen shown", false);
                        RecoverTransaction();
                        
                    }
                    break;
                default:
                    throw new ArgumentException($"ActionToDo: {_EftposAction.ActionToDo.ToString()} not implemented or incorrect value passed");
            }

            CopyPropertiesFrom(eftposAction, _EftposAction);
            // Debug action 3003 ends the process with exit code 0 straight after the copy,
            // skipping the closing log line.
            if (this.DebugAction == 3003)
            {
                LogAdd("EFTPOS debug action 3003 - 'ExitBeforeCommit'", false);
                MessageBox.Show("EFTPOS debug action 3003 - 'ExitBeforeCommit'");
                Environment.Exit(0);
            }

            LogAdd($"DoTransaction: exiting succesful={_EftposAction.EftposStatus.ToString()}", false);

        }

        public override void ExecuteSimpleAction()
        {

            
            // Handles logon, reprint and initialise for the simple action dialog; every case
            // except initialise closes the dialog with OK and reports through EftposStatus and
            // Message.
            switch (_EftposAction.ActionToDo)
            {
                case EftposAction.eAction.logon:
                    // Both outcomes close the dialog with OK; the caller tells success from
                    // failure only by EftposStatus, and the error text is also logged.
                    var result=this.PayXCloudLinkApi.Initialise(out var errMessage);
                    if (result)
                    {
                        _EftposAction.EftposStatus = EftposAction.eStatus.successful;
                        this._SimpleActionForm.DialogResult = DialogResult.OK;
                    }
                    else
                    {
                        _EftposAction.EftposStatus = EftposAction.eStatus.unsuccessful;
                        _EftposAction.Message = errMessage;
                        this._SimpleActionForm.DialogResult = DialogResult.OK;
                        LogAdd(errMessage, true);
                    }
                    break;

                case EftposAction.eAction.getdetails:
                    // LoadLastCompletedTransaction replaces _EftposAction and leaves it null when
                    // nothing was saved, so the requested action is kept here to restore.
                    var requested = _EftposAction;
                    LoadLastCompletedTransaction();
                    if (_EftposAction == null)
                    {
                        // None saved: the reprint fails on the caller's own action.
                        _EftposAction = requested;
                        _EftposAction.EftposStatus = EftposAction.eStatus.unsuccessful;
                        _EftposAction.Message = $"The details for the last Eftpos receipt could not be found.";
                        _SimpleActionForm.DialogResult = DialogResult.OK;
                        return;
                    }

                    // The reprint polls synchronously on the calling thread, untimed and with
                    // IbisSaleId left at 0, for the last completed transaction's reference.
                    var checkStatusArgs = new CheckStatusArgs
                    {
                        IbisTxnRef = _EftposAction.IbisTxnRef,
                        IsRecovery = false
                    };
                    var response = this.PayXCloudLinkApi.WaitForStatusComplete(checkStatusArgs);

                    // No receipt text counts as a failure even if the poll succeeded; the poll's
                    // ErrorMsg, possibly empty, follows the colon.
                    if (string.IsNullOrWhiteSpace(response.ReceiptText))
                    {
                        _EftposAction.EftposStatus = EftposAction.eStatus.unsuccessful;
                        _EftposAction.Message = $"There was a problem retrieving the Eftpos receipt :{response.ErrorMsg}";
                    }
                    else
                    {
                        // The reprint prints once, with no duplicate copy, unlike
                        // CheckPurchaseRefundResponse.
                        var printSuccessful=PrintReceiptNow(response.ReceiptText, response.PrintOnTerminal, out string err);
                        if (printSuccessful)
                        {
                            _EftposAction.EftposStatus = EftposAction.eStatus.successful;
                        }
                        else
                        {
                            _EftposAction.EftposStatus = EftposAction.eStatus.unsuccessful;
                            _EftposAction.Message = err;
                        }
                    }
                    _SimpleActionForm.DialogResult = DialogResult.OK;
                    break;

                // This case leaves _SimpleActionForm.DialogResult unchanged.
                case EftposAction.eAction.initialise:
                    HasLoggedOn = true;
                    LogAdd("No initial logon required", true);
                    _EftposAction.EftposStatus = EftposAction.eStatus.successful;
                    break;

                default:
                    _EftposAction.Message = "This function is not available for Pay X";
                    _EftposAction.EftposStatus = EftposAction.eStatus.unsuccessful;
                    _SimpleActionForm.DialogResult = DialogResult.OK;
                    break;

                    
            }
            
        }

        public override void ExecutePurchaseRefund()
        {

            // Amounts are made positive, so a refund of -12.50 is sent as 12.50 and the direction
            // comes only from ActionToDo.
            decimal cashoutAmount = Math.Abs(_EftposAction.AmountCashout);
            decimal purchaseRefundAmount = Math.Abs(_EftposAction.AmountPayment);
            decimal surchargeAmount = Math.Abs(_EftposAction.AmountSurcharge);

            // A zero total is logged and rejected before the status is set to pending or anything
            // is sent, except for a cancel, which may carry none.
            if ((purchaseRefundAmount + cashoutAmount) == 0 && _EftposAction.ActionToDo != EftposAction.eAction.cancel)
            {
                // For example a purchase with AmountPayment 0 and AmountCashout 0 stops here; a
                // surcharge alone does not count toward the total.
                this.LogAdd(new Exception("A transaction cannot be performed for $0"));
                return;
            }

            _PurchaseRefundForm.SetFeedbackText("Processing. Please Wait....");
            // Saving as pending and InTransaction before the request goes out leaves a saved
            // record of the transaction before its outcome is known.
            _EftposAction.EftposStatus = EftposAction.eStatus.pending;
            _EftposAction.InTransaction = true;
            SaveTransaction();

            IbisResponse initialResponse;
            switch (_EftposAction.ActionToDo)
            {
                case EftposAction.eAction.purchase:
                case EftposAction.eAction.cancel: //We use purchase, Cancel==0.
                    // Cancel travels as a purchase of whatever amounts it carries; cashout and
                    // surcharge are passed only on this path.
                    initialResponse = this.PayXCloudLinkApi.Purchase(purchaseRefundAmount, cashoutAmount, surchargeAmount, _EftposAction.IbisTxnRef, _EftposAction.SaleID);
                    break;
                case EftposAction.eAction.refund:
                    // A refund sends only the main amount; cashout and surcharge are not passed.
                    initialResponse = this.PayXCloudLinkApi.Refund(purchaseRefundAmount, _EftposAction.IbisTxnRef, _EftposAction.SaleID);
                    break;
                default:
                    throw new Exception($"{_EftposAction.ActionToDo} is not a valid action type for method DoPurchaseRefund");
            }

            LastPurchaseRefundFeedback = "";
            // An error on the first call means no poll is started; the form is re-enabled with the
            // failure text so the user can retry.
            if (initialResponse.HasError)
            {
                _EftposAction.EftposStatus = EftposAction.eStatus.unsuccessful;
                
                LastPurchaseRefundFeedback = "The transaction FAILED.An unexpected error was received :"+ initialResponse.ErrorMsg;

                LogAdd("Initial Response:" + LastPurchaseRefundFeedback, false);
                UpdatePurchaseRefundForm();
                return;
            }

            var checkStatusArgs = new CheckStatusArgs
            {
                IbisTxnRef = _EftposAction.IbisTxnRef,
                IbisSaleId = _EftposAction.SaleID,
                UseTimeout = false
            };
            SaveTransaction();
            // The poll arguments are kept in PurchaseRefundPoll before the worker starts so a
            // reset during the poll can switch it to recovery mode.
            PurchaseRefundPoll = checkStatusArgs;
            // Returns at once; the outcome arrives later in RunWorkerCompleted.
            BackgroundWorker.RunWorkerAsync(checkStatusArgs);
        }

        /// <summary>
        /// This method is called from both recovery and the form background process so it doesn't need to be a delegate. It also is the end point. it doesn't need to be called.
        /// </summary>
        private void CheckPurchaseRefundResponse( IbisResponse response)
        {
            // Debug action 2002 ends the process before any receipt is printed or status set.
            if (this.DebugAction == 2002)
            {
                LogAdd("EFTPOS debug action 2002 - 'ExitBeforeReturn'", false);
                MessageBox.Show("EFTPOS debug action 2002 - 'ExitBeforeReturn'");
                Environment.Exit(0);
            }

            // An empty receipt prints nothing and counts as success; the duplicate copy is only
            // tried when the first print worked.
            bool printSuccessful = PrintReceiptNow(response.ReceiptText, response.PrintOnTerminal, out string err);
            if (printSuccessful && Settings.PrintDuplicateEftposReceipt)
            {
                printSuccessful = PrintReceiptNow(response.ReceiptText, response.PrintOnTerminal, out err);
            }

            // Cleared here so text from an earlier result is not carried into this one.
            LastPurchaseRefundFeedback = "";
            if (response.IsTransactionComplete)
            {
                if (response.IsTransactionSuccessful)
                {
                    ResolveOKResponse(response);
                }
                else
                {
                    // The failed form is refreshed directly here, and for a purchase or refund
                    // RunWorkerCompleted refreshes it again through BeginInvoke, which then also
                    // shows any print error note added below.
                    _EftposAction.EftposStatus = EftposAction.eStatus.unsuccessful;
                    LastPurchaseRefundFeedback = "The Transaction FAILED. " + response.ErrorMsg;
                    if (response.IsRecovery)
                    {
                        UpdateRecoverTransactionForm();
                    }
                    else
                    {
                        UpdatePurchaseRefundForm();
                    }
                }
            }
            else
            {
                // An unfinished poll leaves the action pending, which for a purchase or refund
                // leads DoTransaction into recovery once the form closes.
                _EftposAction.EftposStatus = EftposAction.eStatus.pending;
            }

            if (!printSuccessful)
            {
                // The print note is added after the form may already show the failure text, so it
                // appears only where the feedback is read later.
                LastPurchaseRefundFeedback += " PRINT ERROR.See log.";
            }
        }


        private void ResolveOKResponse(IbisResponse response)
        {
            _EftposAction.EftposStatus = EftposAction.eStatus.successful;
            switch (_EftposAction.ActionToDo)
            {
                case EftposAction.eAction.purchase:
                case EftposAction.eAction.cancel:
                case EftposAction.eAction.refund:
                    _EftposAction.CardType = response.CardName;
                    // Both references are kept in one string; for example IbisTxnRef A1 and
                    // ProviderTxnRef 778 give TxnRef:A1|778.
                    _EftposAction.ProviderTxnRef = "TxnRef:" + response.IbisTxnRef + "|" + response.ProviderTxnRef;
                    break;
                default:
                    break;
            }
        }
        private void UpdateRecoverTransactionForm()
        {
            _RecoverTransactionForm?.UpdateDisplay(_EftposAction);
        }
        private void UpdatePurchaseRefundForm()
        {
            this._PurchaseRefundForm.ConfigureResetTimer();
            this._PurchaseRefundForm.FeedbackText = LastPurchaseRefundFeedback;
            this._PurchaseRefundForm.ControlsEnabled = true;

        }

        /// <summary>
        /// Returns true when the receipt printed or there was none, false with err set otherwise;
        /// it never throws to its caller.
        /// </summary>
        private bool PrintReceiptNow(string receiptText, bool printOnTerminal,out string err)
        {
            err = "";
            // A missing or blank receipt is treated as nothing to print, not as an error.
            if (string.IsNullOrWhiteSpace(receiptText))
            {
                return true;
            }

            //'Printing can throw an error if printer path is wrong
            try
            {
                if (printOnTerminal)
                {
                    // Terminal print failures return the API's ErrorMsg and are not logged here;
                    // only thrown exceptions reach the log below.
                    var response = PayXCloudLinkApi.Print(receiptText);
                    if (response.HasError)
                    {
                        err = response.ErrorMsg;
                        return false;
                    }
                }
                else
                {
                    receiptText = receiptText + Environment.NewLine;
                    // Any receipt containing the text WITH SIG marks the action as a signed
                    // receipt; local printing is the only path that sets this flag.
                    this._EftposAction.IsSignedReceipt = receiptText.Contains("WITH SIG");
                    base.PrintReceipt(receiptText);
                }
                return true;
            }
            catch (Exception ex)
            {
                // The caller gets a general message pointing to the log, while the log gets the
                // printer name and the innermost exception message.
                err = $"An unexpected error occured when printing a receipt.{Environment.NewLine}See the Ibis eftpos log '{LogFileName}' for more details.";
                LogAdd($"Error printing from PrintReceiptNow : '{Settings.ReceiptPrinterName}'{Environment.NewLine}{ex.GetBaseException().Message}", true);
                return false;
            }
        }

        public override void CancelPurchaseRefund()
        {//triggered by the user not the result of the purchase
            // A user reset does not drop the transaction; it is marked pending and its outcome is
            // sought through recovery.
            LogAdd("CancelPurchaseRefund: Reset clicked by user", true);
            _EftposAction.EftposStatus = EftposAction.eStatus.pending;
            RecoverTransaction();
        }
        public override void RecoverTransaction()
        {
            _EftposAction.EftposStatus = EftposAction.eStatus.pending;
            // The recovery dialog is modal; the field is set so the worker and status handlers can
            // reach the form while it is open.
            using (var rt = _RecoverTransactionForm = new RecoverTransactionForm(this, _EftposAction, false))
            {
                rt.ShowDialog();
            }
            // Clearing the field after the dialog closes makes the null checks in the status and
            // completion handlers skip it.
            _RecoverTransactionForm = null;
            if (_PurchaseRefundForm != null)
            {
                // Closing the purchase form with OK ends its ShowDialog once recovery is over.
                _PurchaseRefundForm.DialogResult = DialogResult.OK;
            }
        }
        public override void ExecuteRecovery(bool runInitialiseNow = false)
        {
            LogAdd("Beginning ExecuteRecovery", false);
            // Reloads the last saved transaction into _EftposAction; without a reference there is
            // nothing to poll.
            LoadLastTransaction(); //Get Transaction Reference
            if (string.IsNullOrWhiteSpace(_EftposAction.IbisTxnRef))
            {
                _EftposAction.EftposStatus = EftposAction.eStatus.unsuccessful;
                // The form shows the unsuccessful status and this explanation; no poll is started.
                _RecoverTransactionForm.BeginInvoke(new BasicDelegate(UpdateRecoverTransactionForm));
                _RecoverTransactionForm.SetFeedbackText("The Eftpos transaction reference could not be retrieved, so the outcome could not be determined.");
                return;
            }


            // Recovery polls are timed and flagged as recovery, so their status text and result go
            // to the recover form.
            var checkStatusArgs = new CheckStatusArgs
            {
                IbisTxnRef = _EftposAction.IbisTxnRef,
                IbisSaleId = _EftposAction.SaleID,
                UseTimeout = true,
                IsRecovery = true
            };
            SaveTransaction();
            if (BackgroundWorker.IsBusy)
            {
                // Reset while the untimed purchase or refund poll still runs on the worker: that
                // poll goes on as this recovery's, with the time-out.
                PurchaseRefundPoll.IsRecovery = PurchaseRefundPoll.UseTimeout = true;
                return;
            }
            // Otherwise a fresh timed poll starts; its arguments are not stored in
            // PurchaseRefundPoll.
            BackgroundWorker.RunWorkerAsync(checkStatusArgs);


        }

        
    }
}
