using System;
using System.Collections.ObjectModel;
using System.Management.Automation;
using System.Management.Automation.Provider;

namespace PowerShellUniversal
{
    /// <summary>
    /// The Secret: drive of the runspaces the module is loaded in: $Secret:Name reads the secret variable Name from its vault through the runspace's server
    /// connection, as the roles of the job ($Roles) allow. Secrets are not written through it.
    /// </summary>
    [CmdletProvider("Secret", ProviderCapabilities.None)]
    public class SecretProvider : ContainerCmdletProvider, IContentCmdletProvider
    {
        protected override bool IsValidPath(string path) => !string.IsNullOrEmpty(path);

        // Each name stands for a secret; a missing one reads as null.
        protected override bool ItemExists(string path) => !string.IsNullOrEmpty(path);

        protected override Collection<PSDriveInfo> InitializeDefaultDrives()
        {
            return new Collection<PSDriveInfo> { new PSDriveInfo("Secret", ProviderInfo, string.Empty, "Secret variables", null) };
        }

        public IContentReader GetContentReader(string path) => CreateReaderWriter(path);

        public IContentWriter GetContentWriter(string path) => CreateReaderWriter(path);

        public void ClearContent(string path) => throw new NotSupportedException();

        public object GetContentReaderDynamicParameters(string path) => null;

        public object GetContentWriterDynamicParameters(string path) => null;

        public object ClearContentDynamicParameters(string path) => null;

        private SecretReaderWriter CreateReaderWriter(string path)
        {
            var client = GrpcServices.GetUniversalClient(Host, SessionState) ?? throw new InvalidOperationException("The Secret: drive is read in PowerShell Universal's runspaces only.");
            return new SecretReaderWriter(path.Trim('/', '\\'), client, SessionState.PSVariable.GetValue("Roles") as string[], null);
        }
    }
}
