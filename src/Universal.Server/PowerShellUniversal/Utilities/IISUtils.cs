/*
 * Reports IIS hosting when either of these environment variables exists, even if its value is
 * empty.
 */
namespace PowerShellUniversal.Utilities
{
    public static class IISUtils
    {
        public static bool RunningInIis()
        {
            return System.Environment.GetEnvironmentVariable("APP_POOL_ID") != null || System.Environment.GetEnvironmentVariable("ASPNETCORE_IIS_PHYSICAL_PATH") != null;
        }
    }
}
