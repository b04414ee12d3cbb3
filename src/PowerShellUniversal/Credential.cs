/*
 * Plain holder pairing a user name with a password, with no validation.
 */
namespace PowerShellUniversal
{
    public class Credential
    {
        public string UserName { get; set; }

        public string Password { get; set; }
    }
}
