namespace Universal.Server;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.FileProviders;
using PowerShellUniversal;

/// <summary>
/// Hosts the WASM admin console bundle under wwwroot/avalonia beside the classic console.
/// </summary>
public sealed class WasmAdminConsoleHost
{
    /// <summary>Creates the host; the console is offered only when configuration allows it and its index.html is present.</summary>
    internal WasmAdminConsoleHost(
        Microsoft.Extensions.Configuration.IConfiguration configuration,
        Microsoft.AspNetCore.Hosting.IWebHostEnvironment environment)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        ArgumentNullException.ThrowIfNull(environment);
        var offered = AdminConsoleSettings.IsWasmOffered(configuration);
        // The bundle beside the entry assembly wins; the web root copy is used only when that
        // folder is absent.
        Root = Path.Combine(ServerUtilities.EntryPointLocation, "wwwroot", "avalonia");
        if (!Directory.Exists(Root) && !string.IsNullOrEmpty(environment.WebRootPath))
            Root = Path.Combine(environment.WebRootPath, "avalonia");
        // No file provider is created unless configuration allows the console and index.html
        // exists, so Files is null whenever Offered is false.
        if (offered && File.Exists(Path.Combine(Root, "index.html")))
            Files = new PhysicalFileProvider(Root);
        Offered = offered && Files is not null;
    }

    internal string Root { get; }
    internal IFileProvider? Files { get; }

    /// <summary>True when this deployment offers the WASM admin console (allowed by configuration and bundle present).</summary>
    public bool Offered { get; }

    /// <summary>True when the instance's identity settings point at the WASM console.</summary>
    public bool IsSelected(IdentitySettings? settings)
    {
        // A null settings object counts as not selected.
        return Offered && (settings?.UseWasmAdminConsole ?? false);
    }

    /// <summary>True when the classic console should show the one-time invitation to this deployment.</summary>
    public bool ShouldInvite(IdentitySettings? settings)
    {
        // The property pattern fails on null settings, so no invitation is shown without settings,
        // after it was shown once, or once the console is already chosen.
        return Offered && settings is { UseWasmAdminConsole: false, WasmAdminConsoleInvitationShown: false };
    }
}
