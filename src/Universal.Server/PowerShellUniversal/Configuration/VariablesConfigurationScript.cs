/*
 * Loads variables from variables.ps1 through the base ConfigurationScript and adjusts them during
 * the read. ReadAsync wraps the base read in a refresh scope. Hooks run during that read, such as
 * InitializeDatabaseAsync and OnReadAfterAllAsync, flag resource or secret refreshes on the
 * current scope. Once the scope closes, the outermost reader updates API session state and queues
 * a local VariableService job. Other hooks copy values from the legacy VariableValues table into
 * database-backed variables, drop case-insensitive duplicate names, and, outside database
 * configuration, reconcile stored rows under the coordinator's mutation lock.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UniversalAutomation;
using UniversalAutomation.Services;

namespace PowerShellUniversal.Configuration;
public class VariablesConfigurationScript : ConfigurationScript<Variable>
{
    private readonly IApiService _apiService;
    private readonly UniversalAutomation.Common.Interfaces.INotificationService _notificationService;
    private readonly IJobService _jobService;
    private readonly VariableRefreshCoordinator _refreshCoordinator;

    public VariablesConfigurationScript(IApiService apiService, IConfigurationService configurationService, IDatabase database, ILogger<ConfigurationScript<Variable>> logger,
        IServiceProvider serviceProvider, global::UniversalAutomation.Common.Interfaces.INotificationService notificationService, IJobService jobService,
        VariableRefreshCoordinator refreshCoordinator)
        : base(configurationService, database, logger, serviceProvider)
    {
        _apiService = apiService;
        _notificationService = notificationService;
        _jobService = jobService;
        _refreshCoordinator = refreshCoordinator;
    }

    public override async Task<UniversalAutomation.ConfigurationResult> ReadAsync(SyncContext syncContext, CancellationToken cancellationToken = default)
    {
        // The scope must exist before base.ReadAsync runs, because the hooks call
        // _refreshCoordinator.Current, which throws without one.
        var refreshScope = _refreshCoordinator.BeginScope(syncContext.InitialSync);
        ConfigurationResult result;
        try
        {
            result = await base.ReadAsync(syncContext, cancellationToken);
        }
        finally
        {
            // The finally block restores the previous scope even when the read throws. In that
            // case the exception propagates and no refresh is started here.
            refreshScope.Dispose();
        }

        // A nested read has handed its flags to an outer scope, so only the outermost read
        // performs the refresh.
        if (!refreshScope.IsNested)
        {
            var refreshResources = refreshScope.RefreshResources;
            // A resource refresh also implies a secret refresh when any variable has a Vault. For
            // example, RefreshResources true, RefreshSecrets false and one vaulted variable yield
            // refreshSecrets true.
            var refreshSecrets = refreshScope.RefreshSecrets ||
                (refreshResources && Database.Variables.Get().Any(variable => !string.IsNullOrEmpty(variable.Vault)));

            if (refreshResources)
            {
                await _apiService.UpdateSessionState();
            }

            if (refreshResources || refreshSecrets)
            {
                // The job is queued, not awaited, with both flags captured in the lambda.
                _jobService.EnqueueLocal<VariableService>(service => service.RefreshConfigurationResourcesAsync(refreshResources, refreshSecrets));
            }
        }

        return result;
    }

    protected override async Task InitializeDatabaseAsync(CancellationToken cancellationToken)
    {
        // ToArray takes a snapshot before any row is updated.
        foreach (var variable in Database.Variables.ToArray().Where(variable => variable.Vault != null))
        {
            cancellationToken.ThrowIfCancellationRequested();

            variable.Secret = true;
            await Database.Variables.UpdateAsync(variable, item => item.Secret);
        }

        // This always requests a secret refresh after initialization, and it throws if no refresh
        // scope is active.
        _refreshCoordinator.Current.RequireSecretRefresh();
    }

    protected override async Task<bool> OnReadBeforeAddAsync(SyncContext context, Variable item)
    {
        // Variables read outside a module context pass through unchanged.
        if (context.Module == null)
        {
            return true;
        }

        item.Name = item.Name;
        item.Module = context.Module.Name;

        if (IsDatabaseConfiguration)
        {
            // Legacy values are applied here only while the system settings report a pending
            // repository import. With no settings row, the null-conditional yields false.
            if (Database.GetTable<SystemSettings>().FirstOrDefault()?.RepositoryImportPending == true)
            {
                await ApplyLegacyDatabaseValueAsync(item);
            }
        }

        return true;
    }

    protected override async Task PrepareRepositoryImportAsync(SyncContext context, Variable item, CancellationToken cancellationToken)
    {
        await base.PrepareRepositoryImportAsync(context, item, cancellationToken);
        // Runs after the base preparation, so the legacy value is the last one written to the
        // item.
        await ApplyLegacyDatabaseValueAsync(item);
    }

    protected override Task PrepareRepositoryComparisonAsync(SyncContext context, Variable item, CancellationToken cancellationToken)
    {
        // Applies the legacy value before comparison as well, so the compared item carries the
        // same value as an imported one.
        return ApplyLegacyDatabaseValueAsync(item);
    }

    protected override Task<bool> OnReadBeforeUpdateAsync(Variable item, Variable existingItem)
    {
        // If this variable comes from the database, the database is the source
        // of truth for its value in every sync mode.
        if(IsDatabaseConfiguration && item.Database)
        {
            item.Value = existingItem.Value;
        }

        return Task.FromResult(true);
    }

    private async Task ApplyLegacyDatabaseValueAsync(Variable item)
    {
        // Only database-backed variables without a vault take legacy values.
        if (!item.Database || !string.IsNullOrWhiteSpace(item.Vault))
        {
            return;
        }

        // Names match case-insensitively and values are de-duplicated ordinally. Rows ("Foo","1")
        // and ("foo","1") give one value, "1", while ("Foo","1") and ("FOO","2") give two and
        // throw.
        var legacyValues = (await Database.VariableValues.GetAsync())
            .Where(value => string.Equals(value.Name, item.Name, StringComparison.OrdinalIgnoreCase))
            .Select(value => value.Value)
            .Distinct(StringComparer.Ordinal)
            .ToArray();

        if (legacyValues.Length > 1)
        {
            throw new InvalidOperationException("Conflicting database values for variable '" + item.Name + "'.");
        }

        // With no matching legacy row, the value read from configuration is kept.
        if (legacyValues.Length == 1)
        {
            item.Value = legacyValues[0];
        }
    }

    protected override bool RepositoryContentEquals(Variable item, Variable existingItem)
    {
        if(!string.IsNullOrWhiteSpace(item.Vault)) {
            // If vaulted variables are set in Git let's not look at the value, which will be empty.
            
            return true;
        }

        // Non-vaulted variables compare their values with ordinal string equality.
        return item.Value == existingItem.Value;
    }

    protected override async Task<System.Collections.Generic.IEnumerable<Variable>> OnReadItemsAsync(SyncContext syncContext, System.Collections.Generic.IEnumerable<Variable> items)
    {
        // The items are materialized once so grouping and the returned sequence use the same list.
        var variableItems = items.ToList();
        var duplicateNames = variableItems
            .GroupBy(variable => variable.Name, StringComparer.OrdinalIgnoreCase)
            .Where(group => group.Count() > 1)
            .Select(group => group.Key)
            .ToArray();

        if (duplicateNames.Length == 0)
        {
            return variableItems;
        }

        await _notificationService.ConfigurationError(FileName, $"Duplicate variable names detected: {string.Join(", ", duplicateNames)}. Only the first definition for each variable will be loaded.");
        // DistinctBy keeps the first item per name in input order. For "Path" then "PATH", "Path"
        // is kept and also reported, since a group's key comes from its first member.
        return variableItems.DistinctBy(variable => variable.Name, StringComparer.OrdinalIgnoreCase);
    }

    protected override Task OnReadBeforeAllAsync(SyncContext context)
    {
        // Database configuration skips the duplicate cleanup entirely.
        if (IsDatabaseConfiguration)
        {
            return Task.CompletedTask;
        }

        return RunReconciliationAsync(context, async () =>
        {
            // The mutation lock is held for the whole cleanup and released when the lambda ends.
            using var mutationLock = await _refreshCoordinator.AcquireMutationLockAsync();
            var duplicates = Database.Variables.Get()
                .GroupBy(variable => variable.Name, StringComparer.OrdinalIgnoreCase)
                .Where(group => group.Count() > 1);

            foreach (var duplicate in duplicates)
            {
                // Keeps the row with the lowest Id for each name and deletes the rest.
                foreach (var variable in duplicate.OrderBy(variable => variable.Id).Skip(1))
                {
                    await Database.DeleteAsync(variable);
                }
            }
        });
    }

    protected override async Task OnReadAfterAllAsync(System.Collections.Generic.IEnumerable<Variable> changedItems, SyncContext context)
    {
        if (!IsDatabaseConfiguration)
        {
            await RunReconciliationAsync(context, async () =>
            {
                // The mutation lock covers the whole pass over legacy values.
                using var mutationLock = await _refreshCoordinator.AcquireMutationLockAsync();
                var legacyVariables = await Database.VariableValues.GetAsync();

                foreach (var variableValue in legacyVariables) {
                    // This match is exact and case-sensitive, and the variables table is re-read
                    // for every legacy row. Legacy rows with no matching variable are left in
                    // place.
                    var variable = Database.Variables.Get().FirstOrDefault(m => m.Name == variableValue.Name);
                    if(variable != null) {
                        if(variable.Database) {
                            // Database-backed variables take the legacy value. For any other
                            // variable, the legacy row is deleted instead.
                            variable.Value = variableValue.Value;
                            await Database.UpdateAsync(variable);
                        } else {
                            await Database.DeleteAsync(variableValue);
                        }
                    }
                }
            });
        }
        // When context.IsCurrent is false, no refresh is requested.
        if(!context.IsCurrent)
        {
            return;
        }

        if(!context.InitialSync)
        {
            // Outside initial sync, only a change to a global-scope variable requests a resource
            // refresh. Current throws if no scope is active.
            if(changedItems.Any(m => m.Scope == VariableScope.Global))
            {
                _refreshCoordinator.Current.RequireResourceRefresh();
            }
        }

        // Any vaulted variable in the database requests a secret refresh on every read that
        // reaches here.
        if (Database.Variables.Get().Any(variable => !string.IsNullOrEmpty(variable.Vault)))
        {
            _refreshCoordinator.Current.RequireSecretRefresh();
        }
    }

    public override string FileName => "variables.ps1";

    public override System.Collections.Generic.IEnumerable<Variable> GetExistingItems()
    {
        // Returns a snapshot array of all stored variables.
        return Database.Variables.ToArray();
    }
}
