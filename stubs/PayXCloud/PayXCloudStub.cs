// Stand-in for the PayX cloud payment service and the card terminal it drives, which can't be had
// here. It answers the calls that PayXCloudLinkApi makes (payment, refund, getTerminalData,
// querytransaction, print) on 127.0.0.1 only, for one API key and one terminal serial number.
// The terminal moves a transaction one status step on each poll (2, 4, 5, then 1 = complete) and
// approves it, unless the amount's cents end in 51, which it declines. Printing on the terminal
// writes the print data to this program's output.
// Start: mono PayXCloud.exe <port> <apiKey> <terminalSerial>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PayXCloud
{
    public class PayXCloudStub
    {
        private static readonly int[] Steps = { 2, 4, 5, 1 };
        private readonly HttpListener _Listener = new HttpListener();
        private readonly string _ApiKey;
        private readonly string _Serial;
        private readonly DateTime _StartedAt = DateTime.UtcNow;
        private readonly Dictionary<string, TerminalTransaction> _Transactions = new Dictionary<string, TerminalTransaction>();
        private readonly HashSet<string> _Merchants = new HashSet<string>();
        private TerminalTransaction _Latest;
        private int _LastStan;

        private class TerminalTransaction
        {
            public string TransId, Type, Merchant;
            public long Amount, Surcharge;
            public int Step, Stan;
        }

        public PayXCloudStub(int port, string apiKey, string serial)
        {
            _ApiKey = apiKey;
            _Serial = serial;
            _Listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        }

        public static void Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.WriteLine("usage: PayXCloud.exe <port> <apiKey> <terminalSerial>");
                Environment.Exit(2);
            }
            var stub = new PayXCloudStub(int.Parse(args[0]), args[1], args[2]);
            stub.Start();
            Console.WriteLine($"PayX cloud stand-in listening on http://127.0.0.1:{args[0]}/ for terminal {args[2]}");
            System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
        }

        public void Start()
        {
            _Listener.Start();
            _Listener.BeginGetContext(OnRequest, null);
        }

        public void Stop()
        {
            _Listener.Close();
        }

        private void OnRequest(IAsyncResult result)
        {
            HttpListenerContext context;
            try
            {
                context = _Listener.EndGetContext(result);
                _Listener.BeginGetContext(OnRequest, null);
            }
            catch (Exception ex) when (ex is HttpListenerException || ex is ObjectDisposedException)
            {
                return;
            }
            int status;
            object answer;
            try
            {
                var body = JObject.Parse(new StreamReader(context.Request.InputStream).ReadToEnd());
                lock (_Transactions)
                {
                    (status, answer) = Answer(context.Request.Url.AbsolutePath.Trim('/'), context.Request.Headers["x-api-key"], body);
                }
            }
            catch (JsonException ex)
            {
                (status, answer) = (400, new { error = "The request is not valid JSON: " + ex.Message });
            }
            var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(answer));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private (int, object) Answer(string function, string encryptedKey, JObject body)
        {
            if (!IsKeyValid(encryptedKey))
            {
                return (401, new { error = "The x-api-key header is not valid." });
            }
            if ((string)body["serialNumber"] != _Serial)
            {
                return (404, new { error = $"Terminal '{body["serialNumber"]}' is not known." });
            }
            switch (function)
            {
                case "payment":
                case "refund":
                    var transaction = new TerminalTransaction
                    {
                        TransId = (string)body["transId"],
                        Type = function == "payment" ? "PURCHASE" : "REFUND",
                        Merchant = (string)body["merchant"],
                        Amount = long.Parse((string)body["amount"]),
                        Surcharge = long.TryParse((string)body["surcharge"], out var surcharge) ? surcharge : 0,
                        Stan = ++_LastStan
                    };
                    _Merchants.Add(transaction.Merchant);
                    _Transactions[transaction.TransId] = _Latest = transaction;
                    return (200, new { transId = transaction.TransId, status = Steps[0] });
                case "getTerminalData":
                    return (200, TerminalData(_Latest));
                case "querytransaction":
                    return _Transactions.TryGetValue((string)body["transId"] ?? "", out var found)
                        ? (200, TerminalData(found))
                        : (404, (object)new { error = $"Transaction '{body["transId"]}' was not found." });
                case "print":
                    Console.WriteLine($"Terminal {_Serial} prints:{Environment.NewLine}{body["printData"]}");
                    return (200, new { printed = true });
                default:
                    return (404, new { error = $"Function '{function}' is not known." });
            }
        }

        /// <summary>
        /// The key is encrypted with a key and vector made of the UTC hour; the current and the
        /// previous hour are accepted.
        /// </summary>
        private bool IsKeyValid(string encryptedKey)
        {
            if (string.IsNullOrEmpty(encryptedKey))
            {
                return false;
            }
            var now = DateTime.UtcNow;
            return new[] { now, now.AddHours(-1) }.Any(hour =>
            {
                var hourKey = $"{hour:yyyy-MM-dd}-{hour.Hour:D2}";
                try
                {
                    using (var aes = Aes.Create())
                    {
                        aes.Mode = CipherMode.CBC;
                        aes.Padding = PaddingMode.PKCS7;
                        var cipher = Convert.FromBase64String(encryptedKey);
                        var plain = aes.CreateDecryptor(Encoding.UTF8.GetBytes(hourKey.PadRight(32, '0')), Encoding.UTF8.GetBytes(hourKey.PadRight(16, '0')))
                            .TransformFinalBlock(cipher, 0, cipher.Length);
                        return Encoding.UTF8.GetString(plain) == _ApiKey;
                    }
                }
                catch (Exception ex) when (ex is CryptographicException || ex is FormatException)
                {
                    return false;
                }
            });
        }

        /// <summary>
        /// The terminal's state showing the given transaction, which moves on one step.
        /// </summary>
        private object TerminalData(TerminalTransaction transaction)
        {
            object data = null;
            if (transaction != null)
            {
                transaction.Step = Math.Min(transaction.Step + 1, Steps.Length - 1);
                var complete = Steps[transaction.Step] == 1;
                data = new
                {
                    SessionId = transaction.TransId,
                    StatusCode = 200,
                    ResponseType = transaction.Type,
                    Response = new { Status = Steps[transaction.Step], Transaction = complete ? Outcome(transaction) : null }
                };
            }
            var started = (int)(_StartedAt - new DateTime(1970, 1, 1)).TotalSeconds;
            var now = (int)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
            return new
            {
                createdAt = new { _seconds = started, _nanoseconds = 0 },
                data,
                hbVersion = "1",
                lastSeen = new { _seconds = now, _nanoseconds = 0 },
                merchantList = _Merchants.Select(m => new { Mode = "ACTIVE", Id = m, Name = m }),
                paymentAPP = "PayX stand-in",
                status = "ONLINE"
            };
        }

        private object Outcome(TerminalTransaction transaction)
        {
            var approved = transaction.Amount % 100 != 51;
            var rows = new[]
            {
                ("Merchant", transaction.Merchant),
                ("Terminal", _Serial),
                ("Transaction", transaction.Type),
                ("Amount", Money(transaction.Amount)),
                ("Surcharge", Money(transaction.Surcharge)),
                ("Total", Money(transaction.Amount + transaction.Surcharge)),
                ("Card", "VISA"),
                ("STAN", transaction.Stan.ToString()),
                ("Result", approved ? "APPROVED" : "DECLINED")
            };
            return new
            {
                ResponseText = approved ? "APPROVED" : "DECLINED",
                Success = approved ? 1 : 0,
                lszCardLogo = "VISA",
                lszSTAN = transaction.Stan.ToString(),
                ReceiptData = "<table>" + string.Concat(rows.Select(r => $"<tr><td><div>{WebUtility.HtmlEncode(r.Item1)}</div></td><td><div>{WebUtility.HtmlEncode(r.Item2)}</div></td></tr>")) + "</table>"
            };
        }

        private static string Money(long cents)
        {
            return (cents / 100m).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
