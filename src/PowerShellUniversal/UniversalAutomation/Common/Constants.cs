namespace UniversalAutomation.Common
{
    public static class Constants
    {
        /// <summary>
        /// Key to cache the list of user claims for a given login
        /// </summary>        
        public static string ClaimsCacheKey = "Claims_{0}_{1}";
    }
}
