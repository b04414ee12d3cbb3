/*
 * Reads secret vaults from the vault model service and writes them to the pipeline. It looks them
 * up by Id or by Name, or returns every vault when neither is given, since "All" is the default
 * parameter set. The work runs once in EndProcessing because no parameter takes pipeline input.
 */
using System.Linq;
using System.Management.Automation;
using System.Security;
using PowerShellUniversal;
using PowerShellUniversal.Platform;

namespace UniversalAutomation
{
    [Cmdlet(VerbsCommon.Get, "PSUSecretVault", DefaultParameterSetName = "All")]
    public class GetSecretVaultCommand : GrpcCommand
    {
        [Parameter(Mandatory = true, ParameterSetName = "Id", Position = 0)]
        public long Id { get; set; }

        [Parameter(Mandatory = true, ParameterSetName = "Name", Position = 0)]
        public string Name { get; set; } = string.Empty;

        protected override void EndProcessing()
        {
            var client = GetService<IModelService<Vault>>();

            if (ParameterSetName == "Id")
            {
                WriteObject(client.Get(Id).ToResult());
            }
            else if (ParameterSetName == "Name")
            {
                WriteObject(GetByName(client, Name));
            }
            else
            {
                // The true argument makes PowerShell enumerate the collection, so each vault is
                // written as its own object rather than as one array.
                WriteObject(client.GetAll().ToResult(), true);
            }
        }

        /// <summary>
        /// Loads all vaults and keeps the first whose Name matches through EqualsIgnoreCase. It
        /// throws ItemNotFoundException instead of returning null when nothing matches.
        /// </summary>
        internal static Vault GetByName(IModelService<Vault> service, string name)
        {
            var result = service.GetAll().ToResult().FirstOrDefault(vault => vault.Name.EqualsIgnoreCase(name));

            if (result is null)
            {
                throw new ItemNotFoundException($"Secret vault '{name}' was not found.");
            }

            return result;
        }
    }
}
