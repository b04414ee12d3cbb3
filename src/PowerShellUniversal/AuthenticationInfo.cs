/*
 * Holds a method name and a flag for whether default settings apply.
 */
namespace PowerShellUniversal
{
    public class AuthenticationInfo
    {
        public string Method { get; set; }

        public bool DefaultSettings { get; set; }
    }
}
