/*
 * Limits pages, scripts, schedules, dashboards, portal components and endpoints to those meant for
 * the Git branch configured for this computer. Each Filter and IsAllowed call reads the settings
 * fresh and applies one rule: an item passes when no settings exist, when its AvailableInBranch is
 * null or empty, or when it lists the configured branch. Filter returns a lazy query, so items are
 * tested only when the result is enumerated, against the settings read at call time.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;

namespace PowerShellUniversal
{
    /// <summary>
    /// Registered as the IGitBranchFilterService implementation with a transient lifetime.
    /// </summary>
    [Service(typeof(PowerShellUniversal.Platform.IGitBranchFilterService), Microsoft.Extensions.DependencyInjection.ServiceLifetime.Transient, false)]
    public class GitBranchFilterService : PowerShellUniversal.Platform.IGitBranchFilterService
    {
        private IGitSettingsService _gitSettingsService;

        public GitBranchFilterService(IGitSettingsService gitSettingsService)
        {
            _gitSettingsService = gitSettingsService;
        }

        /// <summary>
        /// Settings are fetched once per call and captured by the predicate, so enumerating the
        /// result twice uses the same branch.
        /// </summary>
        public IEnumerable<PortalPage> Filter(IEnumerable<PortalPage> pages)
        {
            var settings = _gitSettingsService.GetSettingsForComputer();

            if (settings != null)
            {
                // With Branch set to dev, an item listing main and dev is kept, one listing only
                // main is dropped, and one with an empty list is kept because an empty list means
                // no restriction.
                return pages.Where(s => s.AvailableInBranch == null || !s.AvailableInBranch.Any() || s.AvailableInBranch.Any(x => x == settings.Branch));
            }

            return pages;
        }

        public IEnumerable<Script> Filter(IEnumerable<Script> scripts)
        {
            var settings = _gitSettingsService.GetSettingsForComputer();

            if (settings != null)
            {
                return scripts.Where(s => s.AvailableInBranch == null || !s.AvailableInBranch.Any() || s.AvailableInBranch.Any(x => x == settings.Branch));
            }

            return scripts;
        }

        public IEnumerable<Schedule> Filter(IEnumerable<Schedule> scripts)
        {
            var settings = _gitSettingsService.GetSettingsForComputer();

            if (settings != null)
            {
                return scripts.Where(s => s.AvailableInBranch == null || !s.AvailableInBranch.Any() || s.AvailableInBranch.Any(x => x == settings.Branch));
            }

            return scripts;
        }
        
        public IEnumerable<Dashboard> Filter(IEnumerable<Dashboard> scripts)
        {
            var settings = _gitSettingsService.GetSettingsForComputer();

            if (settings != null)
            {
                return scripts.Where(s => s.AvailableInBranch == null || !s.AvailableInBranch.Any() || s.AvailableInBranch.Any(x => x == settings.Branch));
            }

            return scripts;
        }
        
        public IEnumerable<PortalComponent> Filter(IEnumerable<PortalComponent> scripts)
        {
            var settings = _gitSettingsService.GetSettingsForComputer();

            if (settings != null)
            {
                return scripts.Where(s => s.AvailableInBranch == null || !s.AvailableInBranch.Any() || s.AvailableInBranch.Any(x => x == settings.Branch));
            }

            return scripts;
        }
        
        public IEnumerable<Endpoint> Filter(IEnumerable<Endpoint> scripts)
        {
            var settings = _gitSettingsService.GetSettingsForComputer();

            if (settings != null)
            {
                return scripts.Where(s => s.AvailableInBranch == null || !s.AvailableInBranch.Any() || s.AvailableInBranch.Any(x => x == settings.Branch));
            }

            return scripts;
        }

        /// <summary>
        /// Same rule as Filter applied to a single endpoint, with the missing settings case folded
        /// into the expression, so without Git settings every item is allowed.
        /// </summary>
        public bool IsAllowed(Endpoint item)
        {
            var settings = _gitSettingsService.GetSettingsForComputer();

            return settings == null || item.AvailableInBranch == null ||
                   !item.AvailableInBranch.Any() || 
                   item.AvailableInBranch.Any(x => x == settings.Branch);
        }
        
        public bool IsAllowed(Dashboard item)
        {
            var settings = _gitSettingsService.GetSettingsForComputer();

            return settings == null || item.AvailableInBranch == null ||
                   !item.AvailableInBranch.Any() || 
                   item.AvailableInBranch.Any(x => x == settings.Branch);
        }
        
        public bool IsAllowed(Schedule item)
        {
            var settings = _gitSettingsService.GetSettingsForComputer();

            return settings == null || item.AvailableInBranch == null ||
                   !item.AvailableInBranch.Any() || 
                   item.AvailableInBranch.Any(x => x == settings.Branch);
        }
    }
}
