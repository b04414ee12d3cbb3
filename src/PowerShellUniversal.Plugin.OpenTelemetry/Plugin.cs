/*
 * Describes the plugin to the host and offers two features: OpenTelemetry service configuration
 * and endpoint metrics. The expression body creates new feature instances on every read.
 */
using System;
using System.Collections.Generic;

namespace PowerShellUniversal.Plugin.OpenTelemetry;

public class Plugin : IPlugin
{
    public string Name => "OpenTelemetry";

    public string Identifier => "PowerShellUniversal.Plugins.OpenTelemetry";

    public string Version => "1.0.0";

    public string Description => "";

    public IEnumerable<IFeature> Features => new IFeature[] {
            new ServiceConfigFeature(),
            new Metrics.EndpointMetricsFeature()
        };
}
