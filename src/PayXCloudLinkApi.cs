using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using HtmlAgilityPack;
using WelraRix.Eftpos.Base;
using WelraRix.Eftpos.PayXCloudLink.Extensions;
using WelraRix.Eftpos.PayXCloudLink.Models;
using WelraRix.Eftpos.PayXCloudLink.Models.PayX;
using Newtonsoft.Json;
using RestSharp;

namespace WelraRix.Eftpos.PayXCloudLink
{
    internal class PayXCloudLinkApi
    {
        private const string Format_Money = "F0";

        public event EventHandler<PayXCloudLinkController.TextEventArgs> LogEvent;

        public event EventHandler<PayXCloudLinkController.TextEventArgs> StatusUpdateEvent;

        public event EventHandler<PayXCloudLinkController.PrintReceiptEventArgs> PrintReceiptEvent;


        public enum eDuplicateReceiptText
        {
            NoDuplicateText = 0,
            DuplicateReceiptText
        }

        public enum eReceiptType
        {
            NotSet,
            MerchantCopyWithSig,
            CustomerCopy,
            MerchantCopy
        }

        #region Properties

        private string BaseUrl { get; set; }

        /// <summary>
        /// Eg TillA  We are told this can contain lower/upper case letters and numbers only
        /// </summary>
        private string TillName { get; set; }

        /// <summary>
        /// Set by PayX Cloud based on the 2 digit station Id provided to us.
        /// </summary>
        private string IbisSystemCode { get; set; }

        /// <summary>
        /// This contains the raw api key as given to us by PayX
        /// </summary>
        private string ApiKey { get; set; }

        /// <summary>
        /// This contains the encrypted Api Key that will be sent a the value in the x-api-key http header
        /// </summary>
        private string EncryptedApiKey { get; set; }

        /// <summary>
        /// This is the serial number of the terminal used
        /// </summary>
        private string UniqueTerminalId { get; set; }

        /// <summary>
        /// Set to 1 for a Credit Card or 3 for a Charge Account Card
        /// </summary>
        private string PaymentMediaCode { get; set; }

        /// <summary>
        /// Maximum number of seconds delay in the polling loop to check the transaction outcome has completed
        /// </summary>
        private int MaxWaitPollSeconds { get; set; }

        /// <summary>
        /// Number of milliseconds between each poll to check the transaction outcome
        /// </summary>
        private int PollIntervalMs { get; set; }
        /// <summary>
        ///     Merchant Id as specified in the settings
        /// </summary>
        private string MerchantId { get; set; }

        private bool PrintOnTerminal { get; set; } = false; 

        protected virtual void OnPrintReceipt(string receiptText)
        {
            var eventArgs = new PayXCloudLinkController.PrintReceiptEventArgs(receiptText, PrintOnTerminal);
            PrintReceiptEvent?.Invoke(this, eventArgs);
        }

        protected virtual void OnLog(string text)
        {
            var eventArgs = new PayXCloudLinkController.TextEventArgs(text, "", false);
            LogEvent?.Invoke(this, eventArgs);
        }

        protected virtual void OnStatusUpdate(CheckStatusArgs args)
        {
            var eventArgs =
                new PayXCloudLinkController.TextEventArgs(args.IbisText, args.PayXText, args.IsRecovery);
            StatusUpdateEvent?.Invoke(this, eventArgs);
        }

        #endregion

        #region Constructor

        public PayXCloudLinkApi(string baseUrl, EftposControllerBase.SettingsObj settings)
        {
            BaseUrl = baseUrl;
            TillName = settings.TillName;
            ApiKey = settings.ApiKey;
            UniqueTerminalId = settings.TerminalId;
            PaymentMediaCode = settings.PaymentMedia;
            MaxWaitPollSeconds = settings.MaxWaitPollSeconds;
            PollIntervalMs = settings.PollIntervalMs;
            MerchantId = settings.MerchantId;
            PrintOnTerminal = settings.PrintOnTerminal;
        }

        #endregion

      

        #region Methods

        /// <summary>
        ///     Calls the getTerminalData function on the EFTPOS api
        /// </summary>
        /// <param name="errorMsg"></param>
        /// <returns></returns>
        private TerminalDataResponse GetTerminalData(out string errorMsg)
        {
            try
            {
                var request = new TerminalDataRequest
                {
                    serialNumber = UniqueTerminalId
                };

                var response = ExecutePostRequest(request, "getTerminalData");
                if (response.HasError)
                {
                    errorMsg = response.ErrorMsg;
                    return null;
                }

                errorMsg = null;
                return JsonConvert.DeserializeObject<TerminalDataResponse>(response.RawJsonResponse);
            }
            catch (Exception ex)
            {
                errorMsg = "Unexpected error :" + ex.GetBaseException().Message;
                return null;
            }
        }

        /// <summary>
        ///     Calls the querytransaction function on the EFTPOS api
        /// </summary>
        /// <param name="ibisTxnRef">Ibis Transaction Reference</param>
        /// <param name="errorMsg"></param>
        /// <returns></returns>
        private TerminalDataResponse QueryTransaction(string ibisTxnRef, out string errorMsg)
        {
            try
            {
                var request = new QueryTransactionRequest
                {
                    serialNumber = UniqueTerminalId,
                    paymentMedia = PaymentMediaCode,
                    transId = ibisTxnRef
                };

                var response = ExecutePostRequest(request, "querytransaction");
                if (response.HasError)
                {
                    errorMsg = response.ErrorMsg;

                    //If the transaction has not been found then the payX cloud returns 404 (not found) and we 
                    //Were are to handle that as a valid result indicating the transacation was not pproceessed hence it has failed.
                    //This does not apply when requesting the getTerminalData function
                    var tmpResponse = new TerminalDataResponse();
                    if (response.StatusCode == HttpStatusCode.NotFound)
                        tmpResponse.TransactionNotFound = true;
                    return tmpResponse;
                }

                errorMsg = null;
                return JsonConvert.DeserializeObject<TerminalDataResponse>(response.RawJsonResponse);
            }
            catch (Exception ex)
            {
                errorMsg = "Unexpected error :" + ex.GetBaseException().Message;
                return null;
            }
        }

        /// <summary>
        ///     Request a Eftpos Refund
        /// </summary>
        /// <param name="refundAmount">Refund amount with cents</param>
        /// <param name="txnRef">Merchants invoice/transaction number</param>
        /// <param name="ibisSaleId">Ibis Sales Reference</param>
        /// <returns>Response from transaction.If IsComplete is true, the transaction is finished.Otherwise it is still in progress</returns>
        public IbisResponse Refund(decimal refundAmount, string txnRef, int ibisSaleId)
        {
            try
            {
                var request = new PaymentRequest
                {
                    serialNumber = UniqueTerminalId,
                    amount = (refundAmount * 100).ToString(Format_Money),
                    transId = txnRef,
                    paymentMedia = PaymentMediaCode,
                    audio = true, //The terminal to play sounds
                    merchant = MerchantId
                };
                return ExecutePostRequest(request, "refund");
            }
            catch (Exception ex)
            {
                return CreateErrorResponse(ex, HttpStatusCode.InternalServerError);
            }
        }

        /// <summary>
        ///     Request a Eftpos Payment
        /// </summary>
        /// <param name="purchaseAmount">Purchase amount with cents</param>
        /// <param name="cashoutAmount">CashOut amount with cents</param>
        /// <param name="surchargeAmount">Surcharge amount with cents</param>
        /// <param name="txnRef">3 Digit Ibis Station Id + Server Sales Reference</param>
        /// <param name="ibisSaleId">Ibis Sales Reference</param>
        /// <returns>Response from transaction.If IsComplete is true, the transaction is finished.Otherwise it is still in progress</returns>
        public IbisResponse Purchase(decimal purchaseAmount, decimal cashoutAmount, decimal surchargeAmount,
            string txnRef, int ibisSaleId)
        {
            try
            {
                var request = new PaymentRequest
                {
                    serialNumber = UniqueTerminalId,
                    amount = (purchaseAmount * 100).ToString(Format_Money),
                    transId = txnRef,
                    surcharge = (surchargeAmount * 100).ToString(Format_Money),
                    paymentMedia = PaymentMediaCode,
                    audio = true, //The terminal to play sounds
                    merchant = MerchantId
                };
                return ExecutePostRequest(request, "payment");
            }
            catch (Exception ex)
            {
                return CreateErrorResponse(ex, HttpStatusCode.InternalServerError);
            }
        }

        

        public IbisResponse Print(string printData)
        {
            try
            {
                var request = new PrintRequest
                {
                    serialNumber = UniqueTerminalId,
                    printData = printData
                };
                return ExecutePostRequest(request, "print");
            }
            catch (Exception ex)
            {
                return CreateErrorResponse(ex, HttpStatusCode.InternalServerError);
            }
        }

        /// <summary>
        ///     Checks the current settings and returns errors if they are not valid
        /// </summary>
        /// <returns></returns>
        public bool Initialise(out string errorMsg)
        {
            try
            {
                var sb = new StringBuilder();
                if (string.IsNullOrWhiteSpace(BaseUrl))
                    sb.AppendLine("The url for the PayX CloudLink api has not been specified.");
                else if (!IsValidBaseUrl())
                    sb.AppendLine($"The url for PayX CloudLink ({BaseUrl}) appears to be invalid.");
                if (string.IsNullOrWhiteSpace(ApiKey))
                    sb.AppendLine("The key for the PayX CloudLink api has not been specified.");
                else
                    EncryptApiKey();

                if (string.IsNullOrWhiteSpace(UniqueTerminalId))
                    sb.AppendLine("The serial number for the terminal that is being used has not been specified.");

                if (string.IsNullOrWhiteSpace(PaymentMediaCode))
                    sb.AppendLine(
                        "The payment media code for the terminal that is being used has not been specified.");

                if (string.IsNullOrWhiteSpace(MerchantId))
                    sb.AppendLine(
                        "The Merchant Id for the terminal that is being used has not been specified.");


                if (MaxWaitPollSeconds == 0)
                    sb.AppendLine(
                        "The maximum number of seconds to wait for a response has not been specified.");

                if (PollIntervalMs == 0)
                    sb.AppendLine(
                        "The number of milliseconds between each poll to check the response has not been specified.");

                if (sb.Length > 0)
                {
                    sb.Insert(0, $@"The following issues were found with the settings:{Environment.NewLine}");
                    errorMsg = sb.ToString();
                    return false;
                }

                errorMsg = "";
                return true;
            }
            catch (Exception ex)
            {
                errorMsg =
                    $@"An unexpected error occurred when initialising:{Environment.NewLine}{ex.GetBaseException().Message}";
                return false;
            }
        }

        #endregion

        #region Properties

        public string VersionInfo => "IBIS-PAYX-" + Assembly.GetExecutingAssembly().GetName().Version;

        #endregion

        #region Private Methods

        public bool IsValidBaseUrl()
        {
            if (Uri.TryCreate(BaseUrl, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp ||
                                                                          uri.Scheme == Uri.UriSchemeHttps))
                return true;
            return false;
        }

        public IbisResponse WaitForStatusComplete(CheckStatusArgs argument)
        {
            var stopWatch = Stopwatch.StartNew();

            var continueWait = true;
            var useQueryTransactionFunction = false;//If state is not complete after some time, then we need to use the query transaction function to see if the required transaction has been processed
            var numDots = 0;
            var currResponse = new IbisResponse
            {
                IbisTxnRef = argument.IbisTxnRef
            };

            string error = null;
            var lastReceiptText = "";
            Thread.Sleep(PollIntervalMs);
            while (continueWait)
            {
                currResponse.IsRecovery = argument.IsRecovery;
                TerminalDataResponse outcome;
                if (useQueryTransactionFunction)
                {
                    OnLog("In polling loop.Calling QueryTransaction.TransId:" + argument.IbisTxnRef);
                    outcome = QueryTransaction(argument.IbisTxnRef, out error);
                }
                else
                {
                    OnLog("In polling loop.Calling GetTerminalData");
                    outcome = GetTerminalData(out error);
                }
                if (error != null)
                {
                    //Something went wrong calling the terminal function
                    if (useQueryTransactionFunction && outcome != null && outcome.TransactionNotFound)
                    {
                        currResponse.ErrorMsg = "Transaction " + argument.IbisTxnRef + " was not received";
                        currResponse.IsTransactionComplete = true;
                        currResponse.IsTransactionSuccessful = false;
                        //This indicates that the transaction was never received.
                        //Since the transaction was not found, we can safely assume that the outcome was a failure.
                        OnLog(error + "Transaction not found indicates never received so failed.");
                        continueWait = false;
                    }
                    else
                    {
                        currResponse.ErrorMsg = error;
                        currResponse.IsTransactionComplete = false;
                        currResponse.IsTransactionSuccessful = false;
                        OnLog(error);
                    }
                }
                else
                {
                    currResponse.IsTransactionComplete = outcome.IsComplete;
                    OnLog(JsonConvert.SerializeObject(outcome));
                    if (outcome.IsComplete)
                    {
                        currResponse.TransactionResponse = outcome?.data?.Response?.Transaction?.ResponseText;

                        var ibisTxnRefFound = outcome?.data?.SessionId;
                        if (ibisTxnRefFound != argument.IbisTxnRef)
                        {
                            OnLog("Transactionfound (" + ibisTxnRefFound + ") does not match the transaction we are looking for " +
                                  argument.IbisTxnRef);
                            if (useQueryTransactionFunction)
                            {
                                //No point in repeating the call as we already used the query transaction option
                                if (string.IsNullOrEmpty(ibisTxnRefFound))
                                {
                                    OnLog("No reference found for transaction");
                                    this.ShowStatus(currResponse, "Transaction found has no ibis reference");
                                    currResponse.IsTransactionComplete = false;
                                    return currResponse;
                                }
                                else
                                {
                                    this.ShowStatus(currResponse, "Transaction found (" + ibisTxnRefFound +
                                                                  ") does not match the transaction we are looking for " +
                                                                  argument.IbisTxnRef);
                                    currResponse.IsTransactionComplete = false;
                                    return currResponse;
                                }
                            }
                            else
                            {
                                //Keeping looping but on the next iteration we need to use the transaction retrevial function
                                this.ShowStatus(currResponse, "Trying to retrieve transaction: " + argument.IbisTxnRef);
                                useQueryTransactionFunction = true;
                                continue;
                            }
                        }

                        if ((outcome?.data?.Response?.Transaction?.Success)._Int() == 1)
                        {
                            currResponse.IsTransactionSuccessful = true;
                        }
                        else
                        {
                            currResponse.IsTransactionSuccessful = false;
                            currResponse.ErrorMsg = currResponse.TransactionResponse;
                        }

                        currResponse.CardName = outcome?.data?.Response?.Transaction?.lszCardLogo._Trim();
                        currResponse.ProviderTxnRef = "TRAN " + outcome?.data?.Response?.Transaction?.lszSTAN;

                        currResponse.ReceiptText = this.ExtractReceiptText(outcome?.data?.Response?.Transaction?.ReceiptData);
                        currResponse.PrintOnTerminal = this.PrintOnTerminal;
                        OnLog("Response is Complete.Elapsed ms:" + stopWatch.Elapsed.TotalMilliseconds);
                        ShowStatus(currResponse);
                        break;
                    }
                    

                    if (!string.IsNullOrWhiteSpace(currResponse.ReceiptText) && currResponse.ReceiptText != lastReceiptText)
                    {
                        //The receipt text has been updated so we need to print it.
                        lastReceiptText = currResponse.ReceiptText;
                        OnPrintReceipt(currResponse.ReceiptText);
                    }

                    continueWait = true;
                }

                if (continueWait && argument.UseTimeout)
                    //We do not want to wait for a response if UseTimeOut is false as in this is the case when we are 
                    //doing an ibis retrieval mechanism.
                    if (stopWatch.Elapsed.TotalSeconds > MaxWaitPollSeconds)
                    {
                        //Try executing the query transaction function
                        if (!useQueryTransactionFunction)
                        {
                            useQueryTransactionFunction = true;
                            continueWait = true;
                        }
                        else
                        {
                            //We've waited the maximum time and it still not completed so we will just stop
                            ShowStatus(currResponse);
                            OnLog($@"Max Wait on polling of {MaxWaitPollSeconds} seconds reached.Stopping trying to retrieve the outcome");

                            continueWait = false;
                        }
                    }


                if (continueWait)
                {
                    if (argument.UseTimeout)
                    {
                        //Update screen to show time ticking away
                        var secondsLeft = MaxWaitPollSeconds - (int) stopWatch.Elapsed.TotalSeconds;
                        if (secondsLeft < 0)
                        {
                            secondsLeft = 0;
                            if (useQueryTransactionFunction) secondsLeft = MaxWaitPollSeconds;
                        }

                        var statusMsg = $@"Transaction outcome check will stop in {secondsLeft} seconds.";
                        ShowStatus(currResponse, statusMsg);
                    }
                    else
                    {
                        numDots++;
                        if (numDots > 10)
                            numDots = 0;
                        var statusMsg =
                            "The transaction is still in progress with an unknown outcome." +
                            new string('.', numDots);
                        ShowStatus(currResponse, statusMsg);
                    }


                    OnLog($@"In polling loop.Outcome still pending.Sleeping thread for {PollIntervalMs} ms.");
                    Thread.Sleep(PollIntervalMs);
                }
            }

            return currResponse;
        }

        private void ShowStatus(IbisResponse response, string extraMsg = null)
        {
            var args = new CheckStatusArgs
            {
                IbisText = extraMsg,
                PayXText = response.TransactionResponse,
                IsRecovery = response.IsRecovery
            };
            this.OnStatusUpdate(args);
        }

        private IbisResponse CreateErrorResponse(Exception ex, HttpStatusCode statusCode)
        {
            return new IbisResponse
            {
                ErrorMsg = ex.GetBaseException().Message + Environment.NewLine,
                StatusCode = statusCode
            };
        }

        /// <summary>
        ///     Executes a request to the Payment Terminals Api and returns back the response from the terminal
        /// </summary>
        /// <param name="request"></param>
        /// <param name="function"></param>
        /// <returns></returns>
        private IbisResponse ExecutePostRequest(object request, string function)
        {
            var tmpRequest = new RestRequest(Method.POST)
            {
                RequestFormat = DataFormat.Json
            };
            tmpRequest.AddHeader("x-api-key", EncryptedApiKey);
            tmpRequest.AddJsonBody(request);
            OnLog("Executing Request:" + function); 
            OnLog(JsonConvert.SerializeObject(request));
            return Execute(tmpRequest, function);
        }

        /// <summary>
        ///     Calls the api endpoint using the configured base url and the supplied request object
        /// </summary>
        /// <param name="request"></param>
        /// <param name="function"></param>
        /// <returns></returns>
        private IbisResponse Execute(RestRequest request, string function)
        {
            var url = new Uri(new Uri(BaseUrl), "/" + function);

            var restclient = new RestClient
            {
                BaseUrl = url,
                FailOnDeserializationError = true
            };
            OnLog($@"Calling {url}");
            var response = restclient.Execute(request);

            if (response.IsSuccessful)
                return new IbisResponse
                {
                    RawJsonResponse = response.Content,
                    StatusCode = response.StatusCode
                };

            ErrorResponse errorResponse = null;
            try
            {
                errorResponse = JsonConvert.DeserializeObject<ErrorResponse>(response.Content);
            }
            catch (JsonException)
            {
                //Not JSON, e.g. a plain not found page: the content itself is the error
            }


            var msg =
                $@"The response from PayX was not successful.{Environment.NewLine}Uri:{url}{Environment.NewLine}Error:{errorResponse?.error ?? response.ErrorMessage ?? response.Content}.StatusCode :{response.StatusCode}({response.StatusDescription})";
            return CreateErrorResponse(new Exception(msg), response.StatusCode);
        }

        /// <summary>
        ///     Given the a utc timestamp and the api key, encrypt the value using AES and store the encrypted
        ///     value
        /// </summary>
        private void EncryptApiKey()
        {
            var timeStamp = DateTime.UtcNow;
            var key = $@"{timeStamp:yyyy-MM-dd}-{timeStamp.Hour:D2}";
            var lKey = key.PadRight(32, '0');
            var vector = key.PadRight(16, '0');

            var keyAsBytes = Encoding.UTF8.GetBytes(lKey);
            var vectorAsBytes = Encoding.UTF8.GetBytes(vector);

            using (var aes = Aes.Create())
            {
                aes.Key = keyAsBytes;
                aes.IV = vectorAsBytes;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                using (var encryptor = aes.CreateEncryptor(aes.Key, aes.IV))
                {
                    var apiKey = Encoding.UTF8.GetBytes(ApiKey);
                    var result = encryptor.TransformFinalBlock(apiKey, 0, apiKey.Length);
                    EncryptedApiKey = Convert.ToBase64String(result);
                }
            }
        }

        private string ExtractReceiptText(string htmlReceipt)
        {
            if (htmlReceipt == null)
            {
                return "";
            }
            if (this.PrintOnTerminal)
            {
                return htmlReceipt;
            }

           

            var doc = new HtmlDocument();
            doc.LoadHtml(htmlReceipt);

            // Select all divs within the table cells
            var tableRows = doc.DocumentNode.SelectNodes("//tr/td//div")
                            ?? Enumerable.Empty<HtmlNode>();

            StringBuilder lReceiptText = new StringBuilder();
            // Iterate through each cell in tableRows.
            int i = 0;
            foreach (HtmlNode tableData in tableRows)
            {
                i = i + 1;
                string cellTxt = HtmlEntity.DeEntitize(tableData.InnerText).Trim();
                lReceiptText.Append(cellTxt).Append("\t");
                if ((i % 2 == 0) || (cellTxt.Contains("-------")))
                {
                    lReceiptText.AppendLine();
                }
            }
            return WebUtility.HtmlDecode(lReceiptText.ToString());
        }

        #endregion
    }
}
