using System;
using System.Collections;

namespace PowerShellUniversal;

/// <summary>
/// Defines a health check.
/// </summary>
public interface IHealthCheck
{
    /// <summary>Whether the check applies to Windows hosts.</summary>
    bool Windows { get; }

    /// <summary>Whether the check applies to Unix hosts.</summary>
    bool Unix { get; }

    /// <summary>Display name of the health check.</summary>
    string Name { get; }

    /// <summary>Short description of what the health check evaluates.</summary>
    string Description { get; }

    /// <summary>
    /// Runs the health check.
    /// </summary>
    /// <param name="serviceProvider">The service provider.</param>
    /// <param name="options">Configured health check options.</param>
    /// <returns>The result of the check.</returns>
    HealthCheck Check(IServiceProvider serviceProvider, Hashtable options);

    /// <summary>
    /// Determines whether the check should run.
    /// </summary>
    /// <param name="serviceProvider">The service provider.</param>
    /// <returns><c>true</c> when the check should run.</returns>
    bool ShouldCheck(IServiceProvider serviceProvider);
}
