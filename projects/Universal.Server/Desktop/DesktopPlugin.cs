using System.Collections.Generic;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using PowerShellUniversal.Extensibility;

namespace PowerShellUniversal.Desktop.Server;

/// <summary>
/// The desktop features as plug-in features, registered with the plug-in loader at start:
/// the system event service, hot keys, protocol handlers and system events as resources whose
/// configuration scripts the server reads, and the desktop client's hub.
/// </summary>
public class DesktopPlugin : IPlugin
{
    public string Name => "Desktop";
    public string Identifier => "PowerShellUniversal.Desktop";
    public string Version => "1.0";
    public string Description => "Hot keys, URL protocol handlers, file associations and system events of the desktop client.";

    public IEnumerable<IFeature> Features { get; } = new IFeature[]
    {
        new ServiceConfigFeature(),
        new HotKeyResource(),
        new ProtocolHandlerResource(),
        new SystemEventResource(),
        new HubRoute()
    };

    /// <summary>
    /// The hub the desktop client connects to: it receives the hot keys (hotkeyAdded, clearHotkeys)
    /// and calls HotKeyInvoked, ProtocolHandler and FileAssociation. No file names its path; it
    /// sits beside the server's other hubs.
    /// </summary>
    private class HubRoute : IEndpointRouterBuilderFeature
    {
        public void Configure(IEndpointRouteBuilder builder) => builder.MapHub<DesktopHub>("/desktophub");
    }
}
