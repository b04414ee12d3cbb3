/*
 * Holds the typed form of the "Resources" configuration section, which
 * ResourceConfigurationProvider binds into. The collections default to empty arrays, so an absent
 * section leaves them empty rather than null. Settings and Branding stay null when absent.
 */
using System.Collections.Generic;
using PowerShellUniversal.Platform;

namespace PowerShellUniversal.Configuration
{
    public class ResourceConfiguration
    {
        public Settings Settings { get; set; }
        public Branding Branding { get; set; }
        public IEnumerable<AppToken> AppTokens { get; set; } = [];
        public IEnumerable<ComputerGroup> ComputerGroups { get; set; } = [];
        public IEnumerable<Role> Roles { get; set; } = [];
        public IEnumerable<Variable> Variables { get; set; } = [];
        public IEnumerable<ExecutionEnvironment> Environments { get; set; } = [];
        public IEnumerable<Schedule> Schedules { get; set; } = [];
        public IEnumerable<Permission> Permissions { get; set; } = [];
        public IEnumerable<Tag> Tags { get; set; } = [];
        public IEnumerable<Trigger> Triggers { get; set; } = [];
    }
}
