using System.Threading.Tasks;
using PowerShellUniversal.Models;
using System.ServiceModel;
using PowerShellUniversal.Platform;
using PowerShellUniversal;

namespace PowerShellUniversal
{
    /// <summary>
    /// Git settings service; operations marked OperationContract are also exposed on the service
    /// contract.
    /// </summary>
    [ServiceContract]
    public interface IGitSettingsService : IModelService<GitSettings>
    {
        /// <summary>
        /// Reads from a pre-existing appsettings.json for Git settings
        /// </summary>
        [OperationContract]
        Task ReadAppsettingsAsync();

        /// <summary>
        /// Changes the current branch for the repository
        /// </summary>
        [OperationContract]
        Task ChangeBranchAsync(string branch);

        /// <summary>
        /// Changes the remote for the repository
        /// </summary>
        [OperationContract]
        Task ChangeRemoteAsync(GitSettings settings);

        /// <summary>
        /// Gets the overridden settings given its current runtime environment and other overridable settings from
        /// the current computer
        /// </summary>
        [OperationContract]
        GitSettings GetSettingsForComputer(Computer computer = null);

        /// <summary>
        /// Gets the overridden settings given its current runtime environment and other overridable settings from
        /// the current computer
        /// </summary>
        Task<GitSettings> GetSettingsForComputerAsync(Computer computer = null);

        /// <summary>
        /// Invoked when the settings are changed on a computer
        /// </summary>
        Task UpdateComputerAsync();

        /// <summary>
        /// Gets the correct SSH key during a git operation.
        /// </summary>
        Models.SshKey GetSshKeyForComputer();

        /// <summary>
        /// Gets the correct SSH key during a git operation.
        /// </summary>
        Task<Models.SshKey> GetSshKeyForComputerAsync();
    }
}
