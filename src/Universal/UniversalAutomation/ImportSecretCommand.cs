/*
 * Asks the public secret manager service to import secrets. Each returned secret is written to the
 * pipeline as a separate object.
 */
using PowerShellUniversal;
using System.Management.Automation;

namespace UniversalAutomation
{
    [Cmdlet(VerbsData.Import, "PSUSecret")]
    public class ImportSecretCommand : GrpcCommand
    {
        protected override void ProcessRecord()
        {
            var service = GetService<IPublicSecretManagerService>()!;

            var secrets = service.ImportSecrets().ToResult();
            WriteObject(secrets, enumerateCollection: true);
        }
    }
}
