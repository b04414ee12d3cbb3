/*
 * Packs the repository path, connection string and certificate into a ServerSettings object and
 * writes it out. Nothing is sent to a server and no configuration check runs.
 */
using System.Management.Automation;
using UniversalAutomation;
using PowerShellUniversal;

namespace Universal
{
    [Cmdlet(VerbsCommon.New, "PSUServerSettings")]
    public class NewServerSettingsCommand : RemoteCommand
    {
        [Parameter]
        public string RepositoryPath { get; set; }

        [Parameter]
        public string ConnectionString { get; set; }

        [Parameter]
        public System.Security.Cryptography.X509Certificates.X509Certificate2 Certificate { get; set; }

       protected override void ProcessRecord()
       {
            // Parameters left unbound stay null on the resulting settings.
            var serverSettings = new ServerSettings()
            {
                RepositoryPath = this.RepositoryPath,
                ConnectionString = this.ConnectionString,
                Certificate = this.Certificate
            };

            WriteObject(serverSettings);
        }
    }
}
