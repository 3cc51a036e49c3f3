using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace WelraRix.Eftpos.Base
{
    public delegate void BasicDelegate();

    /// <summary>
    /// What every EFTPOS controller shares: its settings, the current action, the dialogs that call
    /// back into it, the log file and the record of the last transaction on disk.
    /// </summary>
    public abstract class EftposControllerBase
    {
        public class SettingsObj
        {
            public string TillName { get; set; }
            public string ApiKey { get; set; }
            public string TerminalId { get; set; }
            public string PaymentMedia { get; set; }
            public string MerchantId { get; set; }
            public string ReceiptPrinterName { get; set; }
            public int MaxWaitPollSeconds { get; set; }
            public int PollIntervalMs { get; set; }
            public int DebugAction { get; set; }
            public bool PrintOnTerminal { get; set; }
            public bool PrintDuplicateEftposReceipt { get; set; }
        }

        private static readonly object LogLock = new object();

        protected EftposAction _EftposAction = new EftposAction();
        protected SimpleActionForm _SimpleActionForm;
        protected PurchaseRefundForm _PurchaseRefundForm;
        protected RecoverTransactionForm _RecoverTransactionForm;
        protected string _Message = "";

        protected EftposControllerBase(SettingsObj settings)
        {
            Settings = settings;
        }

        public SettingsObj Settings { get; }

        public int DebugAction => Settings.DebugAction;

        public bool HasLoggedOn { get; set; }

        /// <summary>
        /// The errors of the current action, as the error boxes show them.
        /// </summary>
        public string LastMessage => (_Message + _EftposAction?.Message).Trim();

        /// <summary>
        /// Beside the host program, named after the controller.
        /// </summary>
        public string LogFileName => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, GetType().Name + ".log");

        private string TransactionFileName => Path.ChangeExtension(LogFileName, ".xml");

        public abstract string VersionInfo { get; }

        public virtual void DoTransaction(EftposAction eftposAction)
        {
            _EftposAction = new EftposAction();
            CopyPropertiesFrom(_EftposAction, eftposAction);
        }

        public abstract void ExecuteSimpleAction();
        public abstract void ExecutePurchaseRefund();
        public abstract void CancelPurchaseRefund();
        public abstract void RecoverTransaction();
        public abstract void ExecuteRecovery(bool runInitialiseNow = false);

        public void Dispose()
        {
            // Nothing stays open: each log line and transaction record is written and closed at once.
        }

        public void LogAdd(string text, bool isError)
        {
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {(isError ? "ERROR" : "INFO ")} {text}{Environment.NewLine}";
            lock (LogLock)
            {
                File.AppendAllText(LogFileName, line);
            }
        }

        public void LogAdd(Exception ex)
        {
            LogAdd(ex.ToString(), true);
        }

        public static void CopyPropertiesFrom(EftposAction target, EftposAction source)
        {
            foreach (var property in typeof(EftposAction).GetProperties())
            {
                property.SetValue(target, property.GetValue(source));
            }
        }

        /// <summary>
        /// Keeps the current action as the last transaction and, once its outcome is known, as the
        /// last completed one too.
        /// </summary>
        protected void SaveTransaction()
        {
            var record = File.Exists(TransactionFileName) ? XElement.Load(TransactionFileName) : new XElement("Transactions");
            var saved = new XElement("Last", typeof(EftposAction).GetProperties()
                .Select(p => new XElement(p.Name, Convert.ToString(p.GetValue(_EftposAction), CultureInfo.InvariantCulture))));
            record.SetElementValue("Last", null);
            record.Add(saved);
            if (_EftposAction.EftposStatus == EftposAction.eStatus.successful || _EftposAction.EftposStatus == EftposAction.eStatus.unsuccessful)
            {
                record.SetElementValue("LastCompleted", null);
                record.Add(new XElement(saved) { Name = "LastCompleted" });
            }
            record.Save(TransactionFileName);
        }

        /// <summary>
        /// Replaces the current action with the last saved one; with none saved it stays as it is.
        /// </summary>
        protected void LoadLastTransaction()
        {
            _EftposAction = LoadTransaction("Last") ?? _EftposAction;
        }

        /// <summary>
        /// Replaces the current action with the last saved one whose outcome is known, or with null.
        /// </summary>
        protected void LoadLastCompletedTransaction()
        {
            _EftposAction = LoadTransaction("LastCompleted");
        }

        private EftposAction LoadTransaction(string name)
        {
            var saved = File.Exists(TransactionFileName) ? XElement.Load(TransactionFileName).Element(name) : null;
            if (saved == null)
            {
                return null;
            }
            var action = new EftposAction();
            foreach (var property in typeof(EftposAction).GetProperties())
            {
                var text = (string)saved.Element(property.Name) ?? "";
                property.SetValue(action, property.PropertyType.IsEnum
                    ? Enum.Parse(property.PropertyType, text)
                    : property.PropertyType == typeof(string) ? text : Convert.ChangeType(text, property.PropertyType, CultureInfo.InvariantCulture));
            }
            return action;
        }

        /// <summary>
        /// Appends the receipt to the receipt printer at Settings.ReceiptPrinterName; a wrong path throws.
        /// </summary>
        protected void PrintReceipt(string receiptText)
        {
            File.AppendAllText(Settings.ReceiptPrinterName, receiptText);
        }
    }
}
