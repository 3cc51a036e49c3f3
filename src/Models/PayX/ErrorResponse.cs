/*
 * Holds a single error message string, in the field named error.
 */
namespace WelraRix.Eftpos.PayXCloudLink.Models.PayX
{
    class ErrorResponse
    {
    
        public string error { get; set; }

    
    }
}
