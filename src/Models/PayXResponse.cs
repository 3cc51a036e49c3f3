/*
 * Describes the shape of a terminal's data record: its creation and last-seen times, merchant
 * list, status text and a nested Data block whose Response holds the current transaction status
 * and, inside Transaction, the approval flag, response text, card logo and receipt. IsComplete
 * reads that nested status and treats any missing level as not complete. PayXResponse is an empty
 * class, and TerminalDataRequest names a terminal by its serial number.
 */
using System.Collections.Generic;
using System.Linq;

namespace WelraRix.Eftpos.PayXCloudLink.Models
{
    public class PayXResponse
    {
    }
}

namespace WelraRix.Eftpos.PayXCloudLink.Models.PayX
{
    class TerminalDataRequest
    {
        public string serialNumber { get; set; }
    }
    public class TerminalDataResponse
    {
        public CreatedAt createdAt { get; set; }
        public Data data { get; set; }
        public string hbVersion { get; set; }
        public LastSeen lastSeen { get; set; }
        public List<MerchantList> merchantList { get; set; }
        public string paymentAPP { get; set; }
        public string status { get; set; }

        /// <summary>
        /// Only Status 1 (TransactionCompleted) gives true; for example a Status of 7,
        /// TransactionProcessed, still gives false.
        /// </summary>
        public bool IsComplete
        {
            get
            {
                // A missing data or Response gives false.
                return data?.Response?.Status == (int)eResponseStatus.TransactionCompleted;
            }

        }

        /// <summary>
        /// Plain settable flag with no link to the other fields; nothing in this class sets it.
        /// </summary>
        public bool TransactionNotFound { get; set; }

        
        /// <summary>
        /// Codes for Response.Status, each with a readable Description attribute; the values run
        /// from 0 to 13 with no gaps.
        /// </summary>
        public enum eResponseStatus
        {
            [System.ComponentModel.Description("No response")]
            Unknown = 0,
            [System.ComponentModel.Description("Transaction completed")]
            TransactionCompleted = 1,
            [System.ComponentModel.Description("Initializing transaction")]
            Initialize = 2,
            [System.ComponentModel.Description("Awaiting user interaction")]
            AwaitingUserInteraction = 3,
            [System.ComponentModel.Description("Waiting for card")]
            WaitingForCard = 4,
            [System.ComponentModel.Description("Processing card")]
            CardProcessing = 5,
            [System.ComponentModel.Description("Processing transaction")]
            TransactionProcessing = 6,
            [System.ComponentModel.Description("Processed transaction")]
            TransactionProcessed = 7,
            [System.ComponentModel.Description("Waiting for card remove")]
            WaitingForCardRemove = 8,
            [System.ComponentModel.Description("Waiting for merchant card")]
            WaitingForMerchantCard = 9,
            [System.ComponentModel.Description("Waiting for signature confirmation")]
            WaitingForSignatureConfirmation = 10,
            [System.ComponentModel.Description("Waiting for signature confirmation from client")]
            WaitingForSignatureConfirmationFromClient = 11,
            [System.ComponentModel.Description("Getting signature from customer")]
            GettingSignatureFromCustomer = 12,
            [System.ComponentModel.Description("Dynamic currency conversion selecting")]
            DCCSelecting = 13
        }


    }

    /// <summary>
    /// A moment split into whole seconds and a nanosecond part, the same shape as LastSeen.
    /// </summary>
    public class CreatedAt
    {
        public int _seconds { get; set; }
        public int _nanoseconds { get; set; }
    }

    /// <summary>
    /// Wrapper around the transaction Response, with a session id, a numeric status code and a
    /// response type string.
    /// </summary>
    public class Data
    {
        public Response Response { get; set; }
        public string SessionId { get; set; }
        public int StatusCode { get; set; }
        public string ResponseType { get; set; }
    }

    public class Response
    {
        /// <summary>
        /// One of eResponseStatus; 1 when the transaction is complete.
        /// </summary>
        public int Status { get; set; }
        public Transaction Transaction { get; set; }
    }

    /// <summary>
    /// Result details of one transaction, including the approval flag and the receipt.
    /// </summary>
    public class Transaction
    {
        public string ResponseText { get; set; }
        /// <summary>
        /// 1 when the transaction was approved.
        /// </summary>
        public int Success { get; set; }
        public string lszCardLogo { get; set; }
        public string lszSTAN { get; set; }
        /// <summary>
        /// The receipt as an HTML table of label and value cells.
        /// </summary>
        public string ReceiptData { get; set; }
    }
    public class LastSeen
    {
        public int _seconds { get; set; }
        public int _nanoseconds { get; set; }
    }
    /// <summary>
    /// One merchant entry of a terminal, with its mode, id and name as strings.
    /// </summary>
    public class MerchantList
    {
        public string Mode { get; set; }
        public string Id { get; set; }
        public string Name { get; set; }
    }


}
