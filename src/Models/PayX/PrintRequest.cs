/*
 * Pairs a terminal serial number with the text to print.
 */
namespace WelraRix.Eftpos.PayXCloudLink.Models.PayX
{
    class PrintRequest
    {
    
        public string serialNumber { get; set; }
        public string printData { get; set; }
    }
}
