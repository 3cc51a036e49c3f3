/*
 * Carries the fields of one refund; unlike PaymentRequest it has no surcharge field, only an
 * amount.
 */
namespace WelraRix.Eftpos.PayXCloudLink.Models.PayX
{
    class RefundRequest
    {
        public string serialNumber { get; set; }
        public string transId { get; set; }
        public string amount { get; set; }
        public string merchant { get; set; }
        public bool audio { get; set; }
        public string paymentMedia { get; set; } //CREDIT_CARD / DEBIT_CARD / QPR_PASS / RESIPAY
    }
}
