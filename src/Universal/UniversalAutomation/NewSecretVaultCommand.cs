/*
 * Builds a secret vault record from the parameters and copies the inherited read-only region flag
 * into ReadOnly. When Configuration is off, the vault is created through the Vault model service,
 * and the returned vault is written. Otherwise the local vault is written without being sent.
 */
using PowerShellUniversal;
using PowerShellUniversal.Platform;
using System;
using System.Management.Automation;
namespace UniversalAutomation
{
    [Cmdlet(VerbsCommon.New, "PSUSecretVault")]
    public class NewSecretVaultCommand : GrpcCommand
    {
        [Parameter(Mandatory = true)]
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// Defaults to "AzureKeyVault" when -Type is not given. Name and VaultUri are mandatory, so
        /// their empty-string initializers only matter when the class is used outside parameter
        /// binding.
        /// </summary>
        [Parameter]
        public string Type { get; set; } = "AzureKeyVault";

        [Parameter]
        public string Description { get; set; }

        [Parameter(Mandatory = true)]
        public string VaultUri { get; set; } = string.Empty;

        [Parameter]
        public VaultAuthenticationType AuthenticationType { get; set; }

        [Parameter]
        public string TenantId { get; set; }

        [Parameter]
        public string ClientId { get; set; }

        [Parameter]
        public string ClientSecretVariable { get; set; }

        [Parameter]
        public string ManagedIdentityClientId { get; set; }

        protected override void ProcessRecord()
        {
            // Each authentication-related string is copied as given. Which ones must be set for a
            // chosen AuthenticationType is not checked here.
            var vault = new Vault
            {
                Name = Name,
                Type = Type,
                Description = Description,
                VaultUri = VaultUri,
                AuthenticationType = AuthenticationType,
                TenantId = TenantId,
                ClientId = ClientId,
                ClientSecretVariable = ClientSecretVariable,
                ManagedIdentityClientId = ManagedIdentityClientId,
                ReadOnly = InReadonlyRegion
            };

            // On creation, the service result replaces the local vault before it is written.
            if (!Configuration)
            {
                vault = GetService<IModelService<Vault>>().CreateAsync(vault).ToResult();
            }

            WriteObject(vault);
        }
    }
}
