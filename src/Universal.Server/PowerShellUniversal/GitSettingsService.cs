/*
 * Stores Git connection settings and ties them to computers. CreateAsync, UpdateAsync and
 * DeleteAsync write GitSettings rows through IDatabase, and encrypt passwords with
 * ISecretManagerService before they are saved. Deletes and branch or remote changes also rewrite
 * the GitSettings and GitBranch fields of Computer rows. The lookup methods pick a settings row
 * for a computer: when exactly one row exists it is used whatever its name, and otherwise the row
 * is matched by name, ignoring case. ReadAppsettingsAsync copies configuration values into a
 * read-only row named after the current computer, and removes that row when the configured branch
 * is gone.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PowerShellUniversal.Git;
using PowerShellUniversal.Models;
using PowerShellUniversal.Platform;
using UniversalAutomation;
using SshKey = PowerShellUniversal.Models.SshKey;

namespace PowerShellUniversal;
[Authorize]
public class GitSettingsService : IGitSettingsService, IModelService<GitSettings>
{
    private IConfigurationService _configurationService;
    private IDatabase _database;
    private ILogger<IGitSettingsService> _logger;
    private ISecretManagerService _secretManagerService;
    /// <summary>
    /// Used only to create a short-lived scope inside a method, from which IComputerService is
    /// resolved; the scope is disposed when that method returns.
    /// </summary>
    private IServiceProvider _serviceProvider;

    public GitSettingsService(IConfigurationService configurationService, IDatabase database, ILogger<IGitSettingsService> logger, ISecretManagerService secretManagerService, IServiceProvider serviceProvider)
    {
        _configurationService = configurationService;
        _database = database;
        _logger = logger;
        _secretManagerService = secretManagerService;
        _serviceProvider = serviceProvider;
    }

    public async Task<GitSettings> CreateAsync(ModelOperationContext<GitSettings> context)
    {
        // An empty remote is stored as null, so the duplicate lookup below and the inserted row
        // use the same value.
        if (context.Item.Remote.IsNullOrEmpty())
        {
            // This is a work around for issues with the settings.
            context.Item.Remote = null;
        }

        if (await _database.GetTable<GitSettings>().FirstOrDefaultAsync(m => m.Remote == context.Item.Remote!) is not null)
        {
            throw new Exception("Git settings already exist for this remote.");
        }

        // Only a supplied password is encrypted. The ciphertext is what gets stored, and
        // UpdateAsync later compares incoming passwords against that stored ciphertext.
        if (context.Item.Password is not null)
        {
            context.Item.Password = _secretManagerService.EncryptString(context.Item.Password);
        }

        return await _database.GetTable<GitSettings>().InsertAsync(context.Item);
    }

    public async Task DeleteAsync(ModelOperationContext<GitSettings> context)
    {
        _logger.LogDebug("Removing Git settings.");

        // The row is deleted before the remaining settings are read, so the count below never
        // includes it.
        await _database.GetTable<GitSettings>().DeleteAsync(context.Item);

        var settings = (await _database.GetTable<GitSettings>().GetAsync()).ToArray();

        // Each computer that pointed at the deleted name loses all of its GitStatus rows and is
        // repointed. If exactly one settings row remains, the computer takes that row's name and
        // branch; otherwise both fields are cleared. For example, deleting one of three rows
        // leaves two, so linked computers end up with no Git settings.
        foreach (var computer in (await _database.GetTable<Computer>().WhereAsync(m => m.GitSettings == context.Item.Name)).ToArray())
        {
            foreach (var otherStatus in (await _database.GetTable<GitStatus>().WhereAsync(m => m.ComputerName == computer.Name)).ToArray())
            {
                await _database.GetTable<GitStatus>().DeleteAsync(otherStatus);
            }

            if (settings.Length == 1)
            {
                computer.GitBranch = settings.First().Branch;
                computer.GitSettings = settings.First().Name;
            }
            else
            {
                computer.GitBranch = null;
                computer.GitSettings = null;
            }
            await _database.GetTable<Computer>().UpdateAsync(computer);
        }
    }

    public async Task<GitSettings> UpdateAsync(ModelOperationContext<GitSettings> context)
    {
        var existing = await _database.GetTable<GitSettings>().GetAsync(context.Item.Id);

        if (context.Item.Remote.IsNullOrEmpty())
        {
            // This is a work around for issues with model validation with ? properties
            context.Item.Remote = null;
        }

        // A password equal to the stored value means the client sent back the stored ciphertext
        // unchanged. If that happens while the remote moves to a different endpoint according to
        // GitRemoteUrl.HasSameEndpoint, the update is refused and new credentials are required. A
        // null remote skips this check.
        if (existing is not null && !string.IsNullOrEmpty(existing.Password)
            && context.Item.Password == existing.Password
            && context.Item.Remote is not null
            && !GitRemoteUrl.HasSameEndpoint(existing.Remote, context.Item.Remote))
        {
            throw new InvalidOperationException("Re-enter the Git credentials when the remote host changes.");
        }

        // A password that differs from the stored one is treated as new plaintext and encrypted.
        // An equal one is kept as it is, so stored ciphertext is never encrypted twice. When no
        // existing row is found, any non-null password is encrypted.
        if (context.Item.Password is not null && (context.Item.Password != existing?.Password))
        {
            context.Item.Password = _secretManagerService.EncryptString(context.Item.Password);
        }

        await _database.GetTable<GitSettings>().UpdateAsync(context.Item);

        // Returns the caller's item as modified here, with the normalized remote and the password
        // in its stored form.
        return context.Item;
    }

    public async Task<GitSettings> Get(LongRequest id)
    {
        // Yields the first row whose Id matches, or the default value when none does.
        return await _database.GetTable<GitSettings>().FirstOrDefaultAsync(m => m.Id == id.Value);
    }

    public async Task<IEnumerable<GitSettings>> GetAll()
    {
        return await _database.GetTable<GitSettings>().GetAsync();
    }

    /// <summary>
    /// If the computer doesn't have GitSettings, and only one repo is defined, change the configuration automatically
    /// </summary>
    public async Task UpdateComputerAsync()
    {
        using var scope = _serviceProvider.CreateScope();
        var computerService = scope.ServiceProvider.GetRequiredService<IComputerService>();
        var computer = await computerService.GetThisComputerAsync();

        // A computer that already has settings assigned is left unchanged.
        if (computer.GitSettings is not null)
        {
            return;
        }

        var settings = (await _database.GetTable<GitSettings>().GetAsync()).ToList();

        // With zero rows or more than one row the computer stays unassigned, because there is no
        // single choice to make.
        if (settings.Count == 1)
        {
            var item = settings.First();
            computer.GitSettings = item.Name;
            computer.GitBranch = item.Branch;

            await _database.UpdateAsync(computer);
        }
    }

    public async Task ChangeBranchAsync(string branch)
    {
        using var scope = _serviceProvider.CreateScope();
        // A remote-tracking prefix is removed, so "origin/main" becomes "main" and "main" passes
        // through unchanged.
        branch = branch.StartsWith("origin/") ? branch.Substring("origin/".Length) : branch;
        var computerService = scope.ServiceProvider.GetRequiredService<IComputerService>();

        var computers = await _database.GetTable<Computer>().GetAsync();
        var settings = await GetSettingsForComputerAsync();

        // When no settings resolve for this computer, nothing is written and no checkout is
        // requested.
        if (settings is not null)
        {
            settings.Branch = branch;
            await _database.GetTable<GitSettings>().UpdateAsync(settings);
            // Every computer row receives the new branch, not only the computers linked to these
            // settings.
            foreach (var computer in computers)
            {
                computer.GitBranch = branch;
                await _database.GetTable<Computer>().UpdateAsync(computer);
            }

            // The checkout is handed to computerService.RunMethod only after the database writes.
            computerService.RunMethod<IGitService>(m => m.CheckoutBranch(branch));
        }
    }

    public async Task ChangeRemoteAsync(GitSettings settings) {

        using var scope = _serviceProvider.CreateScope();
        var computerService = scope.ServiceProvider.GetRequiredService<IComputerService>();
        // Update all computers that match this config

        var computers = await _database.GetTable<Computer>().GetAsync();

        // Only computers already named to these settings are touched. Re-assigning the same name
        // has no effect here, so in practice each matching computer's branch is refreshed from the
        // settings.
        foreach (var computer in computers.Where(m => m.GitSettings == settings.Name))
        {
            computer.GitSettings = settings.Name;
            computer.GitBranch = settings.Branch;
            
            await _database.GetTable<Computer>().UpdateAsync(computer);
        }

        // RunMethod is called whether or not any computer matched.
        computerService.RunMethod<IGitService>(m => m.ChangeRemoteAsync());
    }

    /// <summary>
    /// With a single settings row, that row is returned and the computer is ignored. Otherwise the
    /// computer defaults to the current one, and its GitSettings name is matched ignoring case. The
    /// result is null when no name matches.
    /// </summary>
    public GitSettings? GetSettingsForComputer(Computer? computer = null)
    {
        using var scope = _serviceProvider.CreateScope();
        var settings = _database.GetTable<GitSettings>().Get().ToList();
        
        if (settings.Count == 1)
        {
            // If there is only one settings object, just return it. We don't care about names in this case.
            return settings.First();
        }

        var computerService = scope.ServiceProvider.GetRequiredService<IComputerService>();
        computer ??= computerService.GetThisComputer();

        return settings.FirstOrDefault(m => m.Name.EqualsIgnoreCase(computer.GitSettings));
    }

    /// <summary>
    /// Asynchronous twin of GetSettingsForComputer with the same selection rules. The current
    /// computer is looked up only when there are zero rows or several.
    /// </summary>
    public async Task<GitSettings?> GetSettingsForComputerAsync(Computer? computer = null)
    {
        using var scope = _serviceProvider.CreateScope();
        var settings = await _database.GetTable<GitSettings>().GetAsync();
        var settingsList = settings.ToList();

        if (settingsList.Count == 1)
        {
            // If there is only one settings object, just return it. We don't care about names in this case.
            return settingsList.First();
        }

        var computerService = scope.ServiceProvider.GetRequiredService<IComputerService>();

        computer ??= await computerService.GetThisComputerAsync();

        return settingsList.FirstOrDefault(m => m.Name.EqualsIgnoreCase(computer.GitSettings));
    }

    /// <summary>
    /// Read's app's settings and sets the default git configuration.
    /// </summary>
    public async Task ReadAppsettingsAsync()
    {
        GitSettings settings = new GitSettings();
        using var scope = _serviceProvider.CreateScope();
        var computerService = scope.ServiceProvider.GetRequiredService<IComputerService>();
        var computer = await computerService.GetThisComputerAsync();

        // The row name includes the computer name, for example "appsettings.json (WEB01)", so each
        // computer keeps its own configuration-derived row.
        var settingsName =  $"appsettings.json ({computer.Name})";

        settings.Branch = _configurationService.GetSetting(ConfigurationSetting.GitBranch)!;

        // An empty configured branch is treated as the configuration being removed. The matching
        // row is deleted, and this computer is unlinked if it pointed at that row.
        if (settings.Branch.IsNullOrEmpty())
        {
            // If the configuration value was removed, delete the orphaned settings
            var orphanedSettings = await _database.GetTable<GitSettings>().FirstOrDefaultAsync(m => m.Name == settingsName);
            if (orphanedSettings is not null)
            {
                _logger.LogDebug("Deleting orphaned settings {SettingsName}", settingsName);
                await _database.GetTable<GitSettings>().DeleteAsync(orphanedSettings);
            }

            if (computer.GitSettings == settingsName)
            {
                _logger.LogDebug("Deleting orphaned settings {SettingsName} from computer {ComputerName}", settingsName, computer.Name);
                computer.GitSettings = null;
                computer.GitBranch = null;

                await _database.UpdateAsync(computer);
            }

            return;
        }

        _logger.LogDebug("Settings found in configuration system (appsettings.json).");

        settings.Remote = _configurationService.GetSetting(ConfigurationSetting.GitRemote)!;
        settings.UserName = _configurationService.GetSetting(ConfigurationSetting.GitUserName)!;
        settings.Password = _configurationService.GetSetting(ConfigurationSetting.GitPassword)!;
        // Configuration supplies plaintext, which is encrypted on every call; an empty password is
        // stored unencrypted.
        if (!string.IsNullOrEmpty(settings.Password))
        {
            settings.Password = _secretManagerService.EncryptString(settings.Password);
        }

        settings.ProxyUrl = _configurationService.GetSetting(ConfigurationSetting.GitProxy)!;
        // Rows built from configuration are marked read-only.
        settings.ReadOnly = true;
        settings.Name = settingsName;

        // The computer is linked only when it has no settings or still carries the plain
        // "appsettings.json" name, so an assignment made elsewhere is kept.
        if (computer.GitSettings == null || computer.GitSettings == "appsettings.json")
        {
            // Only set computer settings if they are blank
            computer.GitSettings = settings.Name;
            computer.GitBranch = settings.Branch;

            await _database.UpdateAsync(computer);
        }

        // Set the default sync behavior
        if (!Enum.TryParse<GitSyncBehavior>(_configurationService.GetSetting(ConfigurationSetting.GitSyncBehavior)!, true, out var syncBehavior))
        {
            // A missing or unknown value falls back to TwoWay. Case is ignored, so "pull" and "Pull"
            // both parse.
            syncBehavior = GitSyncBehavior.TwoWay;
        }

        settings.SyncBehavior = syncBehavior;

        if (!Enum.TryParse<GitMode>(_configurationService.GetSetting(ConfigurationSetting.GitMode)!, true, out var mode))
        {
            // A missing or unknown mode falls back to Automatic; case is ignored when parsing.
            mode = GitMode.Automatic;
        }

        settings.Mode = mode;

        // A value that is not an integer, such as "abc" or an absent setting, gives an interval of
        // 1.
        if (int.TryParse(_configurationService.GetSetting(ConfigurationSetting.GitSyncInterval)!, out var interval))
        {
            settings.Interval = interval;
        }
        else
        {
            settings.Interval = 1;
        }

        // An invalid or missing value leaves ExternalGit at its default.
        if (bool.TryParse(_configurationService.GetSetting(ConfigurationSetting.ExternalGitClient)!, out var externalGit))
        {
            settings.ExternalGit = externalGit;
        }

        // Always update it to make sure we have all the latest settings
        var currentSettings = await _database.GetTable<GitSettings>().FirstOrDefaultAsync(m => m.Name == settings.Name);

        // The existing row's Id is copied so that the update overwrites that row rather than
        // adding a second one under the same name.
        if (currentSettings is not null)
        {
            settings.Id = currentSettings.Id;
            await _database.GetTable<GitSettings>().UpdateAsync(settings);
        }
        else
        {
            await _database.GetTable<GitSettings>().InsertAsync(settings);
        }
    }

    public SshKey? GetSshKeyForComputer()
    {
        using var scope = _serviceProvider.CreateScope();
        var computerService = scope.ServiceProvider.GetRequiredService<IComputerService>();
        var computer = computerService.GetThisComputer();
        var sshKeyName = computer.GitSshKey;

        // A key set on the computer takes precedence; only when it is empty is the key from the
        // computer's resolved settings used.
        if (string.IsNullOrEmpty(sshKeyName))
        {
            // If the computer has no ssh key, check the settings for the computer
            var gitSettings = GetSettingsForComputer(computer);
            sshKeyName = gitSettings?.GitSshKey;
        }

        // The key is found by name, and the result is null when no SshKey row matches.
        return _database.GetTable<SshKey>().FirstOrDefault(m => m.Name == sshKeyName);
    }

    public async Task<SshKey?> GetSshKeyForComputerAsync()
    {
        using var scope = _serviceProvider.CreateScope();
        var computerService = scope.ServiceProvider.GetRequiredService<IComputerService>();
        // Asynchronous twin of GetSshKeyForComputer; the awaits use ConfigureAwait(false), so
        // their continuations do not need the captured context.
        var computer = await computerService.GetThisComputerAsync().ConfigureAwait(false);
        var sshKeyName = computer.GitSshKey;

        if (string.IsNullOrEmpty(sshKeyName))
        {
            // If the computer has no ssh key, check the settings for the computer
            var gitSettings = await GetSettingsForComputerAsync(computer).ConfigureAwait(false);
            sshKeyName = gitSettings?.GitSshKey;
        }

        return await _database.GetTable<SshKey>().FirstOrDefaultAsync(m => m.Name == sshKeyName).ConfigureAwait(false);
    }
}
