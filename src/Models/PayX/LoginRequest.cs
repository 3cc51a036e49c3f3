/*
 * Pairs a terminal serial number with a merchant value.
 */
namespace WelraRix.Eftpos.PayXCloudLink.Models.PayX
{
    class LoginRequest
    {
        public string serialNumber { get; set; }
        public string merchant { get; set; }
    }
}
