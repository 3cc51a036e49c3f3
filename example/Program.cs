/*
 * Command-line host for PayXCloudLinkController, running one action per process and reporting it
 * through the exit code. Arguments containing '=' change settings; the rest are words: the action
 * name, then up to three amounts. Operator is started first, so the dialogs the controller shows
 * get answered. A failed logon returns 1. Otherwise the named action runs, and its status gives 0
 * for successful and 1 for anything else. The word recover is the exception and returns 0 whatever
 * it finds.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using WelraRix.Eftpos.Base;
using WelraRix.Eftpos.PayXCloudLink;

namespace Example
{
    /// <summary>
    /// Plays the POS program that hosts the plug-in: reads settings.json beside it (a Name=Value
    /// argument overrides a setting), logs on, then does the action named on the command line.
    /// Usage: Example.exe logon|purchase|refund|cancel|getdetails|recover|initialise|endofday|... [amount] [cashout] [surcharge] [Name=Value ...]
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// WinForms expects its UI thread to be a single-threaded apartment.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            var settingsJson = JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings.json")));
            foreach (var setting in args.Where(a => a.Contains('=')).Select(a => a.Split(new[] { '=' }, 2)))
            {
                settingsJson[setting[0]] = setting[1];
            }
            var words = args.Where(a => !a.Contains('=')).ToArray();
            // Override values are JSON strings and are converted here, e.g. "DebugAction=3003"
            // becomes the int 3003.
            var settings = settingsJson.ToObject<EftposControllerBase.SettingsObj>();
            // Its timer only ticks while this thread pumps messages, that is while a dialog is up.
            Operator.Start();

            // BaseUrl is not part of SettingsObj, so it is read from the JSON separately.
            using (var controller = new PayXCloudLinkController(settings, (string)settingsJson["BaseUrl"]))
            {
                Console.WriteLine("Version: " + controller.VersionInfo);
                var logon = new EftposAction { ActionToDo = EftposAction.eAction.logon };
                controller.DoTransaction(logon);
                Write(logon);
                // With no words, or with logon alone, the run ends after logon.
                if (logon.EftposStatus != EftposAction.eStatus.successful || words.Length == 0 || words[0] == "logon")
                {
                    return logon.EftposStatus == EftposAction.eStatus.successful ? 0 : 1;
                }
                if (words[0] == "recover")
                {
                    // recover is not an eAction, so it is handled before Enum.Parse; its result is
                    // only printed from LastMessage.
                    controller.RecoverTransaction();
                    Console.WriteLine("recover: " + controller.LastMessage);
                    return 0;
                }

                // One time stamp gives both references, e.g. 14:05:09.123 gives IbisTxnRef
                // "001140509123" and SaleID 140509123. The largest value, 235959999, fits in an
                // int.
                var stamp = DateTime.Now;
                // Enum.Parse is case-sensitive and throws on a word that isn't an eAction name.
                var action = new EftposAction
                {
                    ActionToDo = (EftposAction.eAction)Enum.Parse(typeof(EftposAction.eAction), words[0]),
                    IbisTxnRef = "001" + stamp.ToString("HHmmssfff"),
                    SaleID = int.Parse(stamp.ToString("HHmmssfff")),
                    AmountPayment = Amount(words, 1),
                    AmountCashout = Amount(words, 2),
                    AmountSurcharge = Amount(words, 3)
                };
                controller.DoTransaction(action);
                Write(action);
                return action.EftposStatus == EftposAction.eStatus.successful ? 0 : 1;
            }
        }

        private static decimal Amount(string[] words, int index)
        {
            // A missing amount is 0. The invariant culture means a point is the decimal separator,
            // e.g. "12.34".
            return words.Length > index ? decimal.Parse(words[index], CultureInfo.InvariantCulture) : 0;
        }

        private static void Write(EftposAction action)
        {
            Console.WriteLine($"{action.ActionToDo}: status={action.EftposStatus} message={action.Message?.Trim()} card={action.CardType} ref={action.ProviderTxnRef} txn={action.IbisTxnRef}");
        }
    }
}
