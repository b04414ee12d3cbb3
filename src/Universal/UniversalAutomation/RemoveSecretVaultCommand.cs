/*
 * Deletes secret vaults through the vault model service, one pipeline record at a time. The chosen
 * parameter set decides how the vault is identified: a stub Vault holding only the given Id or
 * Name, or the piped Vault object as it is. Id is the default set.
 */
using System;
using System.Management.Automation;
using System.Security;
using PowerShellUniversal;
using PowerShellUniversal.Platform;

namespace UniversalAutomation
{
    [Cmdlet(VerbsCommon.Remove, "PSUSecretVault", DefaultParameterSetName = "Id", ConfirmImpact = ConfirmImpact.High)]
    public class RemoveSecretVaultCommand : GrpcCommand
    {
        [Parameter(Mandatory = true, ParameterSetName = "Id", Position = 0)]
        public long Id { get; set; }

        [Parameter(Mandatory = true, ParameterSetName = "Name", Position = 0)]
        public string Name { get; set; } = string.Empty;

        [Parameter(Mandatory = true, ValueFromPipeline = true, Position = 0, ParameterSetName = "Vault")]
        public Vault Vault { get; set; } = null!;

        protected override void ProcessRecord()
        {
            var client = GetService<IModelService<Vault>>();

            // A stub fills just one identifying property, and every other property keeps its
            // default value. The last arm covers any set name not listed here.
            var vault = ParameterSetName switch
            {
                "Id" => new Vault
                {
                    Id = Id
                },
                "Name" => new Vault
                {
                    Name = Name
                },
                "Vault" => Vault,
                _ => throw new InvalidOperationException($"Unknown parameter set '{ParameterSetName}'.")
            };

            client.DeleteAsync(vault).ToResult();
        }
    }
}
