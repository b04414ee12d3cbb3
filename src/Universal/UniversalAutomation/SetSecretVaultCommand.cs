/*
 * Updates a secret vault without fetching it first. The command wraps a stub Vault that carries
 * only identity in a ModelOperationContext, assigns each bound parameter onto that stub, and
 * records the name of each assigned property in ModifiedProperties. The context goes to
 * UpdateAsync, and the returned result is written to the pipeline. An invalid NewName throws
 * before anything is sent.
 */
using System;
using System.Collections.Generic;
using System.Management.Automation;
using System.Security;
using PowerShellUniversal;
using PowerShellUniversal.Platform;

namespace UniversalAutomation
{
    [Cmdlet(VerbsCommon.Set, "PSUSecretVault")]
    public class SetSecretVaultCommand : GrpcCommand
    {
        [Parameter(Mandatory = true, ParameterSetName = "Id", Position = 0)]
        public long Id { get; set; }

        /// <summary>
        /// Name only locates the vault, through LookupName. Renaming uses NewName, which writes the
        /// vault's Name property.
        /// </summary>
        [Parameter(Mandatory = true, ParameterSetName = "Name", Position = 0)]
        public string Name { get; set; } = string.Empty;

        [Parameter(Mandatory = true, ValueFromPipeline = true, Position = 0, ParameterSetName = "Vault")]
        public Vault Vault { get; set; } = null!;

        [Parameter]
        public string? NewName { get; set; }

        [Parameter]
        public string? Type { get; set; }

        [Parameter]
        public string? Description { get; set; }

        [Parameter]
        public string? VaultUri { get; set; }

        [Parameter]
        public VaultAuthenticationType AuthenticationType { get; set; }

        [Parameter]
        public string? TenantId { get; set; }

        [Parameter]
        public string? ClientId { get; set; }

        [Parameter]
        public string? ClientSecretVariable { get; set; }

        [Parameter]
        public string? ManagedIdentityClientId { get; set; }

        protected override void ProcessRecord()
        {
            var client = GetService<IModelService<Vault>>();
            // The Id and Vault sets put an Id on the stub, while the Name set leaves the stub
            // empty and passes the name as LookupName. Each arm starts with an empty
            // ModifiedProperties list, so only properties assigned below are listed.
            var output = ParameterSetName switch
            {
                "Id" => new ModelOperationContext<Vault>(new Vault
                {
                    Id = Id
                })
                {
                    ModifiedProperties = new List<string>()
                },
                "Name" => new ModelOperationContext<Vault>(new Vault())
                {
                    LookupName = Name,
                    ModifiedProperties = new List<string>()
                },
                "Vault" => new ModelOperationContext<Vault>(new Vault
                {
                    Id = Vault.Id
                })
                {
                    ModifiedProperties = new List<string>()
                },
                _ => throw new InvalidOperationException($"Unknown parameter set '{ParameterSetName}'.")
            };

            // Worked example: -Id 3 -Description 'x' -TenantId 't' gives a stub with Id 3. It
            // assigns Description 'x' and TenantId 't' on vault and lists Description, then
            // TenantId, in ModifiedProperties. Every other property keeps its default.
            var vault = output.Item;

            if (MyInvocation.BoundParameters.ContainsKey(nameof(NewName)))
            {
                // IsNullOrWhiteSpace rejects null, empty and blank names such as '  ', so a vault
                // cannot be renamed to nothing.
                if (string.IsNullOrWhiteSpace(NewName))
                {
                    throw new ArgumentException("Secret vault name must not be empty.", nameof(NewName));
                }

                vault.Name = NewName;
                // Names come from nameof, so each entry matches the Vault property name exactly,
                // for example 'Name' rather than 'NewName'.
                output.ModifiedProperties?.Add(nameof(vault.Name));
            }

            if (MyInvocation.BoundParameters.ContainsKey(nameof(Type)))
            {
                vault.Type = Type;
                output.ModifiedProperties?.Add(nameof(vault.Type));
            }

            if (MyInvocation.BoundParameters.ContainsKey(nameof(Description)))
            {
                vault.Description = Description;
                output.ModifiedProperties?.Add(nameof(vault.Description));
            }

            if (MyInvocation.BoundParameters.ContainsKey(nameof(VaultUri)))
            {
                vault.VaultUri = VaultUri;
                output.ModifiedProperties?.Add(nameof(vault.VaultUri));
            }

            // AuthenticationType is an enum. The bound check lets its default value be set on
            // purpose, while an omitted parameter is neither assigned nor listed.
            if (MyInvocation.BoundParameters.ContainsKey(nameof(AuthenticationType)))
            {
                vault.AuthenticationType = AuthenticationType;
                output.ModifiedProperties?.Add(nameof(vault.AuthenticationType));
            }

            if (MyInvocation.BoundParameters.ContainsKey(nameof(TenantId)))
            {
                vault.TenantId = TenantId;
                output.ModifiedProperties?.Add(nameof(vault.TenantId));
            }

            if (MyInvocation.BoundParameters.ContainsKey(nameof(ClientId)))
            {
                vault.ClientId = ClientId;
                output.ModifiedProperties?.Add(nameof(vault.ClientId));
            }

            if (MyInvocation.BoundParameters.ContainsKey(nameof(ClientSecretVariable)))
            {
                vault.ClientSecretVariable = ClientSecretVariable;
                output.ModifiedProperties?.Add(nameof(vault.ClientSecretVariable));
            }

            if (MyInvocation.BoundParameters.ContainsKey(nameof(ManagedIdentityClientId)))
            {
                vault.ManagedIdentityClientId = ManagedIdentityClientId;
                output.ModifiedProperties?.Add(nameof(vault.ManagedIdentityClientId));
            }

            WriteObject(client.UpdateAsync(output).ToResult());
        }
    }
}
