/*
 * Makes one LoginPageLink from a text and a URL and writes it, for passing to New-PSULoginPage
 * -Links. It derives from PSCmdlet, so it takes no connection parameters and contacts no server.
 */
using System.Management.Automation;
using UniversalAutomation;

namespace UniversalAutomation
{
    [Cmdlet(VerbsCommon.New, "PSULoginPageLink")]
    public class NewLoginPageLinkCommand : PSCmdlet
    {
        [Parameter(Mandatory = true)]
        public string Text { get; set; }

        [Parameter(Mandatory = true)]
        public string Url { get; set; }

       protected override void ProcessRecord()
       {
            var loginPageLink = new PowerShellUniversal.LoginPageLink()
            {
                Text = this.Text,
                Url = this.Url,
            };

            WriteObject(loginPageLink);
        }
    }
}
