/*
 * Carries the inputs for one status poll: which transaction to follow, whether to time out, and
 * whether it serves recovery.
 */
namespace WelraRix.Eftpos.PayXCloudLink.Models
{
    public class CheckStatusArgs
    {
        public string IbisTxnRef { get; set; }
        public int IbisSaleId { get; set; }
        public bool UseTimeout { get; set; }
        public string PayXText { get; set; }
        public string IbisText { get; set; }
        public bool IsRecovery { get; set; }

    }
}
