/*
 * A plain data holder for a user name and a password string.
 */
namespace UniversalDashboard.Controllers
{
    public class Credential
    {
        public string UserName { get; set; }
        public string Password { get; set; }
    }
}
