/*
 * Carries the fields of one payment: terminal serial, transaction id, amount and surcharge as
 * strings, merchant, audio flag and payment media.
 */
namespace WelraRix.Eftpos.PayXCloudLink.Models.PayX
{
    class PaymentRequest
    {
        public string serialNumber { get; set; }
        public string transId { get; set; }
        public string amount { get; set; }
        public string surcharge { get; set; }
        public string merchant { get; set; }
        public bool audio { get; set; }
        public string paymentMedia { get; set; } //CREDIT_CARD / DEBIT_CARD / QPR_PASS / RESIPAY
    }
}
