/*
 * Pairs a terminal serial number with a payment media value.
 */
namespace WelraRix.Eftpos.PayXCloudLink.Models.PayX
{
    class MerchantListRequest
    {
        public string serialNumber { get; set; }
        public string paymentMedia { get; set; } //CREDIT_CARD / DEBIT_CARD / QPR_PASS / RESIPAY
    }
}
