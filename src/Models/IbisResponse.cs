/*
 * Holds one outcome passed back to the controller: completion and approval flags, error text,
 * receipt text with its print destination, card name and both transaction references.
 */
using WelraRix.Eftpos.PayXCloudLink.Models.PayX;
using System.Net;

namespace WelraRix.Eftpos.PayXCloudLink.Models
{
    class IbisResponse
    {

        public bool IsTransactionSuccessful { get; set; }

        public bool IsTransactionComplete { get; set; }
        public string ErrorMsg { get; set; }

        /// <summary>
        /// True for any ErrorMsg that is not null or empty; a message of only spaces still counts
        /// as an error.
        /// </summary>
        public bool HasError
        {
            get
            {
                return !string.IsNullOrEmpty(ErrorMsg);
            }
        }

        public bool IsRecovery { get; set; }

        public string RawJsonResponse { get; set; }
        public string ReceiptText { get; set; }
        public bool PrintOnTerminal { get; set; }
        public string CardName { get; set; }
        public string IbisTxnRef { get; set; }
        public string ProviderTxnRef { get; set; }
        public string TransactionResponse { get; set; }//Authorisation code, declined reason
        public HttpStatusCode StatusCode { get; set; }
    }
}
