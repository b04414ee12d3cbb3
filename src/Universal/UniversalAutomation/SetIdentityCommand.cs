/*
 * Updates an existing identity in three steps. It loads the identity by id, taking the id from a
 * piped Identity when one is given. It then changes only the fields whose parameters were
 * explicitly bound. Finally it sends the whole object back through UpdateAsync. Because the code
 * checks BoundParameters instead of testing for null, passing a null Role clears the role.
 * SecureStringToString is shared with NewIdentityCommand to turn SecureString passwords into plain
 * strings.
 */
using System;
using System.Management.Automation;
using System.Runtime.InteropServices;
using PowerShellUniversal;
using PowerShellUniversal.Clients;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal.Platform;

namespace UniversalAutomation
{
    [Cmdlet(VerbsCommon.Set, "PSUIdentity")]
    public class SetIdentityCommand : GrpcCommand
    {
        private const string ScriptBlockParameterSet = "ScriptBlock";

        [Parameter(Mandatory = true, ParameterSetName = "Id", Position = 0)]
        public long Id { get; set; }

        [Parameter(Mandatory = true, ValueFromPipeline = true, Position = 0, ParameterSetName = "Identity")]
        public Identity Identity { get; set; }

        [Parameter]
        public string Name { get; set; }

		[Parameter]
		public Role Role { get; set; }

        [Parameter]
        public System.Security.SecureString Password { get; set; }

        [Parameter]
        public string CredentialVault { get; set; }

        protected override void ProcessRecord()
        {
            var client = GetService<IIdentityClient>();

            if (ParameterSetName == "Identity")
            {
                // Only the Id of a piped identity is used. The identity is reloaded from the
                // client, so any other values on the piped object are ignored.
                Id = Identity.Id;
            }

			var identity = client.GetByIdAsync(Id).ToResult();

			// A Name that is explicitly bound but null or empty is rejected before anything is
			// sent.
			if (MyInvocation.BoundParameters.ContainsKey(nameof(Name)))
			{
				if (string.IsNullOrEmpty(this.Name))
				{
					throw new Exception("Identity Name must not be null");
				}
				identity.Name = Name;
			}
            if (MyInvocation.BoundParameters.ContainsKey(nameof(Password)))
            {
                // Password and credential vault changes are refused for identities that are not
                // local accounts. Throwing here means UpdateAsync is never reached, so no change
                // from this call is saved.
                if(!identity.LocalAccount)
                {
                    throw new Exception("Identity is not a local account.");
                }
                identity.Password = SecureStringToString(Password);
            }
            if (MyInvocation.BoundParameters.ContainsKey(nameof(CredentialVault)))
            {
                if (!identity.LocalAccount)
                {
                    throw new Exception("Identity is not a local account.");
                }

                identity.CredentialVault = CredentialVault;
            }

			if (MyInvocation.BoundParameters.ContainsKey(nameof(Role)))
			{
				// Binding Role to null sets RoleName to null.
				identity.RoleName = this.Role?.Name;
			}

			client.UpdateAsync(identity).ToResult();
        }

        /// <summary>
        /// Copies the SecureString into unmanaged memory as UTF-16 and reads it into a managed
        /// string. The finally block then zeroes and frees the unmanaged copy, even when reading
        /// fails.
        /// </summary>
        internal static string SecureStringToString(System.Security.SecureString value)
        {
            var valuePtr = IntPtr.Zero;
            try
            {
                valuePtr = Marshal.SecureStringToGlobalAllocUnicode(value);
                return Marshal.PtrToStringUni(valuePtr);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(valuePtr);
            }
        }
    }
}
