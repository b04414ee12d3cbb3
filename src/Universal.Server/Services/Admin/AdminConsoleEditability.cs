/*
 * Decides whether the admin console may edit configuration. Demo mode or the
 * read-only-until-git-sync setting blocks edits first, then git sync settings are checked, then
 * the current node's database record must be writable and carry no deployment version.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using PowerShellUniversal;
using UniversalAutomation;

namespace Universal.Server.Services.Admin;

internal static class AdminConsoleEditability
{
    internal static async Task<bool> CanEditAsync(IConfigurationService configuration, IGitSyncService gitSync, IGitSettingsService gitSettingsService, INodeNameService nodeName, IDatabase database)
    {
        bool demoMode = configuration.GetSetting(ConfigurationSetting.Mode) == "Demo";
        bool readOnlyUntilGitSync = configuration.GetSetting(ConfigurationSetting.ReadOnlyUntilGitSync) == "true";

        if (demoMode || readOnlyUntilGitSync)
        {
            return false;
        }

        bool editingAllowed = await GitAllowsEditingAsync(gitSync, gitSettingsService);

        if (!editingAllowed)
        {
            return false;
        }

        var computer = database.First<Computer>(item => item.Name == nodeName.GetNodeName());

        // The property pattern also yields false when computer is null.
        return computer is { ReadOnly: false, DeploymentVersion: null };
    }

    internal static async Task<bool> GitAllowsEditingAsync(IGitSyncService gitSync, IGitSettingsService gitSettingsService)
    {
        // With git sync disabled, git places no restriction on editing.
        if (!gitSync.IsEnabled)
        {
            return true;
        }

        var settings = await gitSettingsService.GetSettingsForComputerAsync(null);

        // If settings is null, both lifted comparisons are true, so editing is allowed; in Manual
        // mode, gitSync.IsEditing() decides.
        return settings?.SyncBehavior != GitSyncBehavior.OneWay &&
               (settings?.Mode != GitMode.Manual || (bool)gitSync.IsEditing());
    }

}
