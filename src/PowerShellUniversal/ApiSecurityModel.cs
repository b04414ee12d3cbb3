/*
 * Three API security levels; High is 0, so it is the default value.
 */
namespace PowerShellUniversal
{
    public enum ApiSecurityModel
    {
        High,
        Medium,
        Low,
    }
}
