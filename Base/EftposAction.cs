namespace WelraRix.Eftpos.Base
{
    /// <summary>
    /// One request from the host to the EFTPOS controller, and its outcome.
    /// </summary>
    public class EftposAction
    {
        public enum eAction
        {
            logon,
            initialise,
            getdetails,
            purchase,
            refund,
            cancel,
            rolloverbatch,
            disabledoubleup,
            enabledoubleup,
            endofday,
            getlasttransactionadvice
        }

        /// <summary>
        /// Starts at 1, so a new action (0) is none of them until the controller sets it.
        /// </summary>
        public enum eStatus
        {
            successful = 1,
            unsuccessful,
            pending
        }

        public eAction ActionToDo { get; set; }
        public eStatus EftposStatus { get; set; }
        public string Message { get; set; }
        public string IbisTxnRef { get; set; }
        public int SaleID { get; set; }
        public decimal AmountPayment { get; set; }
        public decimal AmountCashout { get; set; }
        public decimal AmountSurcharge { get; set; }
        public bool InTransaction { get; set; }
        public string CardType { get; set; }
        public string ProviderTxnRef { get; set; }
        public bool IsSignedReceipt { get; set; }
    }
}
