using System;
using System.Collections.Generic;
using System.Linq;
using PowerShellUniversal.Services;

namespace PowerShellUniversal.Configuration;

/// <summary>
/// An object that reads resource configuration from the PSU configuration file.
/// </summary>
public class ResourceConfiguration
{
    /// <summary>
    /// Global settings for PSU
    /// </summary>
    public Settings Settings { get; set; }

    /// <summary>
    /// Global branding for PSU.
    /// </summary>
    public Branding Branding { get; set; }

    /// <summary>
    /// List of API tokens defined for use.
    /// </summary>
    public IEnumerable<AppToken> AppTokens { get; set; } = Array.Empty<AppToken>();

    /// <summary>
    /// List of computer groups to create.
    /// </summary>
    public IEnumerable<ComputerGroup> ComputerGroups { get; set; } = Array.Empty<ComputerGroup>();

    /// <summary>
    /// List of roles to create.
    /// </summary>
    public IEnumerable<Role> Roles { get; set; } = Array.Empty<Role>();

    /// <summary>
    /// List of variables to create.
    /// </summary>
    public IEnumerable<Variable> Variables { get; set; } = Array.Empty<Variable>();

    /// <summary>
    /// List of environments to create.
    /// </summary>
    public IEnumerable<ExecutionEnvironment> Environments { get; set; } = Array.Empty<ExecutionEnvironment>();

    /// <summary>
    /// List of schedules to create.
    /// </summary>
    public IEnumerable<Schedule> Schedules { get; set; } = Array.Empty<Schedule>();

    /// <summary>
    /// List of permissions to create.
    /// </summary>
    public IEnumerable<Permission> Permissions { get; set; } = Array.Empty<Permission>();

    /// <summary>
    /// List of tags to create.
    /// </summary>
    public IEnumerable<Tag> Tags { get; set; } = Array.Empty<Tag>();

    /// <summary>
    /// List of triggers to create.
    /// </summary>
    public IEnumerable<Trigger> Triggers { get; set; } = Array.Empty<Trigger>();
}
