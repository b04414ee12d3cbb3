/*
 * Groups three settable strings for the admin console's loading title, description and logo.
 */
namespace PowerShellUniversal{
    public class AdminConsoleOptions
    {
        public string LoadingTitle { get; set; }
        public string LoadingDescription { get; set; }
        public string LoadingLogo { get; set; }
    }
}
