/*
 * Identifies the plugin to the host and hands it two features: one registers the proxy services,
 * the other maps the proxy endpoints.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal.Extensibility;
using Microsoft.Extensions.Configuration;

namespace PowerShellUniversal.Plugin.YARP;

public class Plugin : IPlugin
{
    public string Name => "YARP";
    public string Identifier => "PowerShellUniversal.Plugins.YARP";
    public string Version => "1.0.0";
    public string Description => "";

    public IEnumerable<IFeature> Features
    {
        get
        {
            // Each read builds new feature instances rather than returning shared ones.
            return new IFeature[] { new ServiceConfigFeature(), new EndpointBuilderFeature() };
        }
    }

}
