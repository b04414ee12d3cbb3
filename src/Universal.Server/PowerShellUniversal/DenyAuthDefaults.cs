/*
 * Provides one shared constant naming the Deny authentication scheme.
 */
namespace PowerShellUniversal
{
    public abstract class DenyAuthDefaults
    {
        public const string SchemeName = "Deny";
    }
}
