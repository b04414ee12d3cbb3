/*
 * Builds a login page definition from optional colors, text, links, stylesheets and images. In a
 * configuration script the object is written as built. Otherwise it is sent with
 * Client.NewLoginPage and the server's reply is written. ReadOnly records whether the call came
 * from a PSUHeader or PSUFooter region of the running script.
 */
using System.Management.Automation;
using PowerShellUniversal;

namespace UniversalAutomation
{
    [Cmdlet(VerbsCommon.New, "PSULoginPage")]
    public class NewLoginPageCommand : RemoteCommand
    {
        [Parameter()]
        public string Image { get; set; }

        [Parameter()]
        public string Title { get; set; }

        [Parameter()]
        public string PrimaryColor { get; set; }

        [Parameter()]
        public string SecondaryColor { get; set; }    
        
        [Parameter()]
        public string PrimaryFontColor { get; set; }  
        
        [Parameter()]
        public string SecondaryFontColor { get; set; }

        [Parameter()]
        public string HeaderColor { get; set; }
        
        [Parameter()]
        public string HeaderFontColor { get; set; }

        [Parameter()]
        public string Copyright { get; set; }

        /// <summary>
        /// Items come from New-PSULoginPageLink, which returns LoginPageLink objects.
        /// </summary>
        [Parameter()]
        public PowerShellUniversal.LoginPageLink[] Links { get; set; }

        [Parameter()]
        public string[] CssStylesheet { get; set; }

        [Parameter()]
        public string AppBarLogo { get; set; }

       protected override void ProcessRecord()
       {
            // Every property is copied, including nulls for parameters that were not bound;
            // nothing is merged with an existing page.
            var loginPage = new global::PowerShellUniversal.LoginPage()
            {
                Image = this.Image,
                Title = this.Title,
                PrimaryColor = this.PrimaryColor,
                SecondaryColor = this.SecondaryColor,
                PrimaryFontColor = this.PrimaryFontColor,
                SecondaryFontColor = this.SecondaryFontColor,
                HeaderColor = this.HeaderColor,
                HeaderFontColor = this.HeaderFontColor,
                Copyright = this.Copyright,
                Links = this.Links,
                CssStylesheet = this.CssStylesheet,
                AppBarLogo = this.AppBarLogo,
                ReadOnly = this.InReadonlyRegion
            };

            if (!Configuration)
            {
                // The returned object replaces the local one, so what is written reflects the
                // server's reply.
                loginPage = Client.NewLoginPage(loginPage).ToResult();
            }

            WriteObject(loginPage);
        }
    }
}
