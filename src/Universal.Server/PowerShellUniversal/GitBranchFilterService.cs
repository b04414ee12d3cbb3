/*
 * Keeps only the pages, scripts, schedules, dashboards, components and endpoints whose
 * AvailableInBranch list permits the branch named in this computer's Git settings. Every public
 * method reads that branch from the settings service at call time and then applies one shared
 * rule.
 */
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal.Platform;

namespace PowerShellUniversal;

[Service(typeof(IGitBranchFilterService), ServiceLifetime.Transient)]
public class GitBranchFilterService : IGitBranchFilterService
{
    private readonly IGitSettingsService _gitSettingsService;

    public GitBranchFilterService(IGitSettingsService gitSettingsService)
    {
        _gitSettingsService = gitSettingsService;
    }

    public IEnumerable<PortalPage> Filter(IEnumerable<PortalPage> pages)
    {
        var branch = GetCurrentBranch();

        // The branch is read once, when Filter is called, but the Where result is lazy, so items
        // are only tested as the caller enumerates them.
        return pages.Where(s => IsAllowed(s.AvailableInBranch, branch));
    }

    public IEnumerable<Script> Filter(IEnumerable<Script> scripts)
    {
        var branch = GetCurrentBranch();

        return scripts.Where(s => IsAllowed(s.AvailableInBranch, branch));
    }

    public IEnumerable<Schedule> Filter(IEnumerable<Schedule> scripts)
    {
        var branch = GetCurrentBranch();

        return scripts.Where(s => IsAllowed(s.AvailableInBranch, branch));
    }

    public IEnumerable<Dashboard> Filter(IEnumerable<Dashboard> scripts)
    {
        var branch = GetCurrentBranch();

        return scripts.Where(s => IsAllowed(s.AvailableInBranch, branch));
    }

    public IEnumerable<PortalComponent> Filter(IEnumerable<PortalComponent> scripts)
    {
        var branch = GetCurrentBranch();

        return scripts.Where(s => IsAllowed(s.AvailableInBranch, branch));
    }

    public IEnumerable<Endpoint> Filter(IEnumerable<Endpoint> scripts)
    {
        var branch = GetCurrentBranch();

        return scripts.Where(s => IsAllowed(s.AvailableInBranch, branch));
    }

    public bool IsAllowed(IEnumerable<string> branches)
    {
        // Don't filter anything if we don't know the current branch
        // The purpose is to allow the Universal to directly run on installs that don't use Git

        return IsAllowed(branches, GetCurrentBranch());
    }

    /// <summary>
    /// The single-item checks read the branch again on each call, so a settings change takes effect
    /// on the next call.
    /// </summary>
    public bool IsAllowed(Endpoint item) => IsAllowed(item.AvailableInBranch);

    public bool IsAllowed(Dashboard item) => IsAllowed(item.AvailableInBranch);

    public bool IsAllowed(Schedule item) => IsAllowed(item.AvailableInBranch);

    private string? GetCurrentBranch()
    {
        // When no settings exist, the branch is null and the shared rule lets every item through.
        return _gitSettingsService.GetSettingsForComputer(null)?.Branch;
    }

    private static bool IsAllowed(IEnumerable<string>? branches, string? currentBranch)
    {
        // With branches ["main","dev"], current "dev" is allowed and "prod" is excluded. A null or
        // empty list allows any branch. The match is exact and case-sensitive.
        return currentBranch == null
               || branches == null
               || !branches.Any()
               || branches.Any(x => x == currentBranch);
    }
}
