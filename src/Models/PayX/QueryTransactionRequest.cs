/*
 * Names the terminal, transaction id and payment media of a transaction whose status is asked for.
 */
namespace WelraRix.Eftpos.PayXCloudLink.Models.PayX
{
    class QueryTransactionRequest
    {
    
        public string serialNumber { get; set; }
        public string transId { get; set; }
        public string paymentMedia { get; set; } //CREDIT_CARD / DEBIT_CARD / QPR_PASS / RESIPAY

    }
}
