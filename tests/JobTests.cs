/*
 * Runs each job of PayXCloudLinkController, made as the host makes it, against a PayXCloudStub on
 * a free loopback port in this process. Each test starts with no log, no saved transaction record,
 * no printer file and an empty Operator transcript. The checks read the action's status, the
 * printer file, what the dialogs showed when they closed, the controller's log and the stub's
 * console output. The DebugAction test instead runs the example host in its own processes against
 * the same stub.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Example;
using Newtonsoft.Json;
using PayXCloud;
using WelraRix.Eftpos.Base;
using WelraRix.Eftpos.PayXCloudLink;
using WelraRix.Eftpos.PayXCloudLink.Models;
using WelraRix.Eftpos.PayXCloudLink.Models.PayX;
using Xunit;

// Mono's WinForms serves one UI thread per process: the tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// The jobs of the plug-in, through PayXCloudLinkController as the host creates it, against the
    /// stand-in service; Example.Operator answers the dialogs that wait for a person.
    /// </summary>
    public class JobTests : IDisposable
    {
        /// <summary>
        /// The stub is started with these two values, so a setting that differs is refused (see the
        /// wrong-key and PX9 cases).
        /// </summary>
        private const string ApiKey = "test-key";
        private const string Serial = "PX1000";
        /// <summary>
        /// Binding port 0 lets the system pick a free loopback port, which is then released for the
        /// stub to use.
        /// </summary>
        private static readonly int Port = FreePort();
        private static readonly string BaseUrl = $"http://127.0.0.1:{Port}/";
        private static readonly StringWriter StubOutput = new StringWriter();
        /// <summary>
        /// Static initialisers run in order of declaration, so Port, BaseUrl and StubOutput are set
        /// before StartStub needs them. The stub is started once for all tests.
        /// </summary>
        private static readonly PayXCloudStub Stub = StartStub();
        /// <summary>
        /// Static, so every action in the run gets a different SaleID and reference.
        /// </summary>
        private static int _Reference;
        private readonly System.Windows.Forms.Timer _Operator;
        /// <summary>
        /// GetTempFileName creates the file, and the constructor deletes it, so Receipts reads ""
        /// until the controller prints.
        /// </summary>
        private readonly string _Printer = Path.GetTempFileName();

        public JobTests()
        {
            // Tests such as Reprint_WithNothingSaved and Recovery_WithNoSavedReference rely on
            // starting with no saved record. Deleting the log also means each test reads only its
            // own lines.
            File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PayXCloudLinkController.xml"));
            File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PayXCloudLinkController.log"));
            File.Delete(_Printer);
            Operator.Transcript.Clear();
            // A fresh watching timer for each test, disposed again in Dispose.
            _Operator = Operator.Start();
        }

        public void Dispose()
        {
            _Operator.Dispose();
            File.Delete(_Printer);
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static PayXCloudStub StartStub()
        {
            // Console.SetOut redirects output for the whole process, so the stub's print lines
            // land in StubOutput. The writer is synchronized because the listener writes from its
            // own threads.
            Console.SetOut(TextWriter.Synchronized(StubOutput));
            var stub = new PayXCloudStub(Port, ApiKey, Serial);
            stub.Start();
            return stub;
        }

        /// <summary>
        /// Every setting that logon checks is filled in; the short wait and poll interval keep the
        /// tests quick.
        /// </summary>
        private EftposControllerBase.SettingsObj Settings() => new EftposControllerBase.SettingsObj
        {
            TillName = "Till1", ApiKey = ApiKey, TerminalId = Serial, PaymentMedia = "1", MerchantId = "M1",
            ReceiptPrinterName = _Printer, MaxWaitPollSeconds = 5, PollIntervalMs = 100
        };

        private static PayXCloudLinkController LoggedOn(EftposControllerBase.SettingsObj settings)
        {
            var controller = new PayXCloudLinkController(settings, BaseUrl);
            // The logon outcome is not checked here; tests that need a failure check the later
            // action.
            controller.DoTransaction(new EftposAction { ActionToDo = EftposAction.eAction.logon });
            return controller;
        }

        private static EftposAction Run(PayXCloudLinkController controller, EftposAction.eAction actionToDo, decimal amount = 0)
        {
            var reference = ++_Reference;
            // The counter keeps the reference unique even for two actions within one tick.
            var action = new EftposAction { ActionToDo = actionToDo, AmountPayment = amount, IbisTxnRef = "T" + DateTime.Now.Ticks + reference, SaleID = reference };
            controller.DoTransaction(action);
            return action;
        }

        private string Receipts => File.Exists(_Printer) ? File.ReadAllText(_Printer) : "";

        private static string Shown => string.Join(Environment.NewLine, Operator.Transcript);

        /// <summary>
        /// Regex.Escape makes characters such as '|' or '.' count literally; the count is of
        /// non-overlapping matches.
        /// </summary>
        private static int Count(string text, string part) => Regex.Matches(text, Regex.Escape(part)).Count;

        [Fact]
        public void Logon_ChecksTheSettings()
        {
            var good = new EftposAction { ActionToDo = EftposAction.eAction.logon };
            new PayXCloudLinkController(Settings(), BaseUrl).DoTransaction(good);
            Assert.Equal(EftposAction.eStatus.successful, good.EftposStatus);

            var empty = new EftposAction { ActionToDo = EftposAction.eAction.logon };
            // Empty settings and an empty URL; the single message is expected to name every
            // missing setting.
            new PayXCloudLinkController(new EftposControllerBase.SettingsObj(), "").DoTransaction(empty);
            Assert.Equal(EftposAction.eStatus.unsuccessful, empty.EftposStatus);
            foreach (var problem in new[] { "url", "key", "serial number", "payment media", "Merchant Id", "maximum number of seconds", "milliseconds" })
            {
                Assert.Contains(problem, empty.Message);
            }
        }

        [Fact]
        public void Purchase_Approved_SetsCardAndReferenceAndPrints()
        {
            // 12.34 ends in 34 cents, so the stub approves it.
            var action = Run(LoggedOn(Settings()), EftposAction.eAction.purchase, 12.34m);

            Assert.Equal(EftposAction.eStatus.successful, action.EftposStatus);
            Assert.Equal("VISA", action.CardType);
            // The reference is expected to combine the host's reference with the stub's STAN.
            Assert.Matches($"^TxnRef:{action.IbisTxnRef}\\|TRAN \\d+$", action.ProviderTxnRef);
            // The printed receipt is expected to hold each row of the stub's table as name, tab,
            // value.
            Assert.Equal(1, Count(Receipts, "Result\tAPPROVED"));
            Assert.Contains("Total\t12.34", Receipts);
            // A terminal state whose data holds no response yet is not complete.
            Assert.False(JsonConvert.DeserializeObject<TerminalDataResponse>("{\"data\":{\"SessionId\":\"T1\"}}").IsComplete);
        }

        [Fact]
        public void Purchase_Declined_ShowsTheTerminalsTextAndPrints()
        {
            // An amount whose cents end in 51 is one the stub declines.
            var action = Run(LoggedOn(Settings()), EftposAction.eAction.purchase, 10.51m);

            Assert.Equal(EftposAction.eStatus.unsuccessful, action.EftposStatus);
            Assert.Contains("The Transaction FAILED. DECLINED", Shown);
            Assert.Contains("Result\tDECLINED", Receipts);
        }

        [Fact]
        public void Purchase_RefusedBeforeThePoll()
        {
            var controller = LoggedOn(Settings());
            // A zero amount is refused before any request, so the log holds no "Executing
            // Request".
            var zero = Run(controller, EftposAction.eAction.purchase, 0m);
            Assert.NotEqual(EftposAction.eStatus.successful, zero.EftposStatus);
            Assert.DoesNotContain("Executing Request", File.ReadAllText(controller.LogFileName));

            var settings = Settings();
            settings.ApiKey = "wrong-key";
            var refused = Run(LoggedOn(settings), EftposAction.eAction.purchase, 5m);
            Assert.Equal(EftposAction.eStatus.unsuccessful, refused.EftposStatus);
            // The stub answers a key it can't match with 401 and this text, which the dialog is
            // expected to show.
            Assert.Contains("The x-api-key header is not valid.", Shown);

            // No service answers: the transport's error is shown.
            var unreachableUrl = $"http://127.0.0.1:{FreePort()}/";
            // A free port with nothing listening on it.
            var unreachable = Run(new PayXCloudLinkController(Settings(), unreachableUrl), EftposAction.eAction.purchase, 5m);
            Assert.Equal(EftposAction.eStatus.unsuccessful, unreachable.EftposStatus);
            Assert.Contains($"Uri:{unreachableUrl}payment", Shown);
        }

        [Fact]
        public void Refund_GoesThroughRefund()
        {
            var action = Run(LoggedOn(Settings()), EftposAction.eAction.refund, 7.25m);

            Assert.Equal(EftposAction.eStatus.successful, action.EftposStatus);
            Assert.Contains("Transaction\tREFUND", Receipts);
        }

        [Fact]
        public void Cancel_GoesThroughPurchase()
        {
            var action = Run(LoggedOn(Settings()), EftposAction.eAction.cancel, 3m);

            Assert.Equal(EftposAction.eStatus.successful, action.EftposStatus);
            // A cancel reaches the stub as a payment, so its receipt reads PURCHASE.
            Assert.Contains("Transaction\tPURCHASE", Receipts);

            // Unlike a zero purchase, a cancel with no amounts is still expected to succeed.
            var noAmounts = Run(LoggedOn(Settings()), EftposAction.eAction.cancel);
            Assert.Equal(EftposAction.eStatus.successful, noAmounts.EftposStatus);
        }

        [Fact]
        public void Purchase_PrintsADuplicateWhenAsked()
        {
            var settings = Settings();
            settings.PrintDuplicateEftposReceipt = true;
            Run(LoggedOn(settings), EftposAction.eAction.purchase, 4m);

            // Asking for a duplicate prints the same receipt twice.
            Assert.Equal(2, Count(Receipts, "Result\tAPPROVED"));
        }

        [Fact]
        public void Purchase_PrintsOnTheTerminal()
        {
            var settings = Settings();
            settings.PrintOnTerminal = true;
            var action = Run(LoggedOn(settings), EftposAction.eAction.purchase, 6m);

            Assert.Equal(EftposAction.eStatus.successful, action.EftposStatus);
            // Printing on the terminal leaves the printer file untouched.
            Assert.Equal("", Receipts);
            Assert.Contains($"Terminal {Serial} prints:", StubOutput.ToString());
            // The STAN the stub prints matches the last word of ProviderTxnRef.
            Assert.Contains($"<td><div>STAN</div></td><td><div>{action.ProviderTxnRef.Split(' ').Last()}</div></td>", StubOutput.ToString());
        }

        [Fact]
        public void Reprint_PrintsTheLastCompletedReceipt()
        {
            var controller = LoggedOn(Settings());
            var purchase = Run(controller, EftposAction.eAction.purchase, 9m);
            // getdetails reprints the last completed transaction, here the purchase just made.
            var reprint = Run(controller, EftposAction.eAction.getdetails);

            Assert.Equal(EftposAction.eStatus.successful, reprint.EftposStatus);
            Assert.Equal(purchase.IbisTxnRef, reprint.IbisTxnRef);
            // Two copies: the purchase's receipt and the reprint.
            Assert.Equal(2, Count(Receipts, "Total\t9.00"));
        }

        [Fact]
        public void Reprint_WithNothingSaved_SaysSo()
        {
            var controller = LoggedOn(Settings());
            var reprint = Run(controller, EftposAction.eAction.getdetails);

            Assert.Equal(EftposAction.eStatus.unsuccessful, reprint.EftposStatus);
            Assert.Equal("The details for the last Eftpos receipt could not be found.", reprint.Message);
            // LastMessage carries the action's message when the controller has no message of its
            // own.
            Assert.Equal(reprint.Message, controller.LastMessage);
        }

        [Fact]
        public void Recovery_FindsTheOutcomeOfTheLastTransaction()
        {
            Run(LoggedOn(Settings()), EftposAction.eAction.purchase, 11m);

            var settings = Settings();
            // With no service to answer and a one-second wait, recovery gives up and reports the
            // outcome as unknown.
            settings.MaxWaitPollSeconds = 1;
            new PayXCloudLinkController(settings, $"http://127.0.0.1:{FreePort()}/").RecoverTransaction();
            Assert.Contains("The outcome of the transaction is still unknown.", Shown);

            // The same saved record, now checked against the stub, which still holds the
            // transaction.
            LoggedOn(Settings()).RecoverTransaction();
            Assert.Contains("The transaction was successful.", Shown);
        }

        [Fact]
        public void Recovery_AfterResetWhileThePurchasePollRuns()
        {
            var settings = Settings();
            // Each poll advances the stub one step, and completion takes three polls after the
            // payment (statuses 4, 5, then 1). At 500 ms per poll, that leaves time for the 100 ms
            // reset timer to react before the purchase completes.
            settings.PollIntervalMs = 500;
            var controller = LoggedOn(settings);
            // The person presses Reset once the payment has been sent and the terminal is working.
            var reset = new System.Windows.Forms.Timer { Interval = 100 };
            // This timer only ticks while a dialog pumps messages. It disposes itself so that
            // Reset is pressed only once.
            reset.Tick += (sender, e) =>
            {
                if (File.ReadAllText(controller.LogFileName).Contains("Executing Request:payment"))
                {
                    reset.Dispose();
                    controller.CancelPurchaseRefund();
                }
            };
            reset.Start();
            var action = Run(controller, EftposAction.eAction.purchase, 12m);

            // After the reset, recovery is expected to find the transaction and report it
            // successful.
            Assert.Equal(EftposAction.eStatus.successful, action.EftposStatus);
            Assert.Contains("The transaction was successful.", Shown);
        }

        [Fact]
        public void Recovery_OfATransactionTheServiceNeverHad_Fails()
        {
            var unknownTerminal = Settings();
            unknownTerminal.TerminalId = "PX9";
            // The stub refuses the unknown terminal before storing anything, so it never holds
            // this transaction.
            Run(LoggedOn(unknownTerminal), EftposAction.eAction.purchase, 5m);
            Assert.Contains("Terminal 'PX9' is not known.", Shown);

            var settings = Settings();
            settings.MaxWaitPollSeconds = 1;
            // Recovery asks the stub about the saved reference, which the stub never stored.
            LoggedOn(settings).RecoverTransaction();

            Assert.Contains("was not received", Shown);
        }

        [Fact]
        public void Recovery_WithNoSavedReference_SaysSo()
        {
            // The constructor deleted the record, so there is no reference to recover.
            LoggedOn(Settings()).RecoverTransaction();

            Assert.Contains("The Eftpos transaction reference could not be retrieved", Shown);
        }

        [Fact]
        public void InitialiseAndUnsupportedActions_SucceedWithNothingSent()
        {
            var controller = LoggedOn(Settings());
            foreach (var actionToDo in new[] { EftposAction.eAction.initialise, EftposAction.eAction.rolloverbatch, EftposAction.eAction.disabledoubleup, EftposAction.eAction.enabledoubleup, EftposAction.eAction.endofday, EftposAction.eAction.getlasttransactionadvice })
            {
                // Each of these is expected to succeed without sending any request.
                Assert.Equal(EftposAction.eStatus.successful, Run(controller, actionToDo).EftposStatus);
            }
            var log = File.ReadAllText(controller.LogFileName);
            Assert.Contains("Skipped getlasttransactionadvice", log);
            Assert.DoesNotContain("Executing Request", log);
        }

        [Fact]
        public void ResponseCodes_AreDescribed()
        {
            var nl = Environment.NewLine;
            // A known code is expected to give its description followed by the terminal's text on
            // a new line.
            Assert.Equal("Invalid Station Id" + nl + "Declined", ResponseCodeDictionary.GetResponseDescriptionForCode("PO", "Declined"));
            // The text is expected to be dropped when it equals the description ignoring case.
            Assert.Equal("Invalid Station Id", ResponseCodeDictionary.GetResponseDescriptionForCode("PO", "invalid station id"));
            // An unknown code is expected to be shown quoted.
            Assert.Equal("Response Code :'ZZ'" + nl + "Declined", ResponseCodeDictionary.GetResponseDescriptionForCode("ZZ", "Declined"));
            // A null code is expected to leave only the trimmed text.
            Assert.Equal("Declined", ResponseCodeDictionary.GetResponseDescriptionForCode(null, " Declined "));
        }

        [Fact]
        public void Version_NamesTheAssembly()
        {
            Assert.Equal("IBIS-PAYX-" + typeof(PayXCloudLinkController).Assembly.GetName().Version, new PayXCloudLinkController(Settings(), BaseUrl).VersionInfo);
        }

        [Fact]
        public void Log_HoldsRequestsResponsesAndPollSteps()
        {
            var controller = LoggedOn(Settings());
            Run(controller, EftposAction.eAction.purchase, 2m);

            var log = File.ReadAllText(controller.LogFileName);
            Assert.Contains("Executing Request:payment", log);
            Assert.Contains("\"serialNumber\":\"PX1000\"", log);
            Assert.Contains("In polling loop.Calling GetTerminalData", log);
            // Status 4 is the stub's answer to the first poll after a payment.
            Assert.Contains("\"Status\":4", log);
            Assert.Contains("Response is Complete", log);
        }

        [Fact]
        public void DebugActions_ExitTheHost()
        {
            // DebugAction 2002 makes the host exit during the purchase, before it prints the
            // status. A new process then recovers the outcome from the saved record.
            var crashed = RunExample("purchase", "8", "DebugAction=2002");
            Assert.DoesNotContain("purchase: status", crashed);
            Assert.Contains("The transaction was successful.", RunExample("recover"));

            // DebugAction 3003 ends the host during logon.
            var exited = RunExample("logon", "DebugAction=3003");
            Assert.DoesNotContain("logon: status", exited);
        }

        /// <summary>
        /// The example as the host, in its own process, against this stand-in; it exits with 0 on a debug action.
        /// </summary>
        private string RunExample(params string[] args)
        {
            // The child also reads settings.json beside it; these overrides point it at this stub
            // and this printer file.
            var overrides = $"BaseUrl={BaseUrl} ApiKey={ApiKey} TerminalId={Serial} ReceiptPrinterName={_Printer} PollIntervalMs=100";
            var start = new ProcessStartInfo("mono", $"Example.exe {string.Join(" ", args)} {overrides}")
            {
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            using (var process = Process.Start(start))
            {
                // Reading all output before WaitForExit keeps a full output pipe from blocking the
                // child.
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
                return output;
            }
        }
    }
}
