namespace WelraRix.Eftpos.PayXCloudLink.Extensions
{
    /// <summary>
    /// Reads values of the service's responses that may be missing.
    /// </summary>
    public static class ValueExtensions
    {
        /// <summary>
        /// A missing value gives 0.
        /// </summary>
        public static int _Int(this int? value)
        {
            return value ?? 0;
        }

        /// <summary>
        /// A missing text gives an empty one.
        /// </summary>
        public static string _Trim(this string value)
        {
            return (value ?? "").Trim();
        }
    }
}
