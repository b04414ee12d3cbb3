/*
 * Looks through the module list from ModuleInventory.GetLocal and reports an Error for the first
 * module that clashes with the server. A clash is either UniversalDashboard,
 * UniversalDashboard.Community, or a Universal module whose version differs from the running
 * server's. An empty inventory yields Unknown, which HealthCheckService skips without storing
 * anything.
 */
using System;
using System.Management.Automation;
using System.Collections;
using Microsoft.Extensions.DependencyInjection;
using UniversalAutomation;

namespace PowerShellUniversal.Health
{
    public class ConflictingModuleCheck : IHealthCheck
    {
        public bool Windows => true;
        public bool Unix => true;

        public string Name
        {
            get
            {
                return "Conflicting Module";
            }
        }

        public string Description
        {
            get
            {
                return "Checks for conflicting modules on the PSU service.";
            }
        }

        public HealthCheck Check(IServiceProvider serviceProvider, Hashtable options)
        {
            using var scope = serviceProvider.CreateScope();
            var database = scope.ServiceProvider.GetRequiredService<IDatabase>();
            var updateCheck = scope.ServiceProvider.GetRequiredService<IUpdateCheckService>();
            var modules = ModuleInventory.GetLocal(scope.ServiceProvider);

            // With no modules found there is nothing to judge, so Unknown is returned rather than
            // Ok.
            if (modules.Length == 0)
            {
                return new HealthCheck()
                {
                    Status = HealthCheckLevel.Unknown
                };
            }

            // Modules are checked in inventory order and the first match returns. At most one
            // conflict is reported per run, even when several exist.
            foreach (var module in modules)
            {
                if (module.Name == "UniversalDashboard" || module.Name == "UniversalDashboard.Community")
                {
                    return new HealthCheck()
                    {
                        Status = HealthCheckLevel.Error,
                        Message = $"The module {module.Name} is installed at {module.Path}. This module conflicts with PowerShell Universal. Please uninstall this module."
                    };
                }

                // The comparison is a plain != against IUpdateCheckService.GetCurrentVersion, so
                // any other Universal version, older or newer, is reported.
                if (module.Name == "Universal" && module.Version != updateCheck.GetCurrentVersion())
                {
                    return new HealthCheck()
                    {
                        Status = HealthCheckLevel.Error,
                        Message = $"The Universal module with version {module.Version} installed at {module.Path} does not match the version of PowerShell Universal and may cause issues. Please uninstall this module."
                    };
                }
            }

            return new HealthCheck()
            {
                Status = HealthCheckLevel.Ok,
                Message = "No conflicting modules found."
            };
        }

        public bool ShouldCheck(IServiceProvider serviceProvider)
        {
            // There is no precondition; the check runs on every pass where the platform flags
            // allow it.
            return true;
        }
    }
}
