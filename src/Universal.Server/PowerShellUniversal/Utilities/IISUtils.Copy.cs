/*
 * Reports IIS hosting when either of two environment variables is set, whatever its value.
 */
namespace PowerShellUniversal.Utilities;

public static class IISUtils
{
    public static bool RunningInIis()
    {
        return Environment.GetEnvironmentVariable("APP_POOL_ID") != null || Environment.GetEnvironmentVariable("ASPNETCORE_IIS_PHYSICAL_PATH") != null;
    }
}
