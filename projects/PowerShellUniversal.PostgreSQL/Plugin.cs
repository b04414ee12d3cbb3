using System.Collections.Generic;
using PowerShellUniversal.Extensibility;

namespace PowerShellUniversal.PostgreSQL;

/// <summary>
/// Entry point the server loads ("PostgreSQL" in the Plugins setting). It exposes the database and
/// web-server features of this plugin.
/// </summary>
public class Plugin : IPlugin
{
    public string Name => "PostgreSQL";
    public string Identifier { get; }
    public string Version => "1.0";
    public string Description => "PostgreSQL support for PowerShell Universal";
    public IEnumerable<IFeature> Features => new IFeature[] { new DatabaseFeature(), new SqlFeature() };
}
