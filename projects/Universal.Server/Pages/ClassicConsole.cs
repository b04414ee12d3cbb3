using Microsoft.AspNetCore.Builder;

namespace Universal.Server;

/// <summary>
/// The classic (server-side Blazor) console: the Blazor hub, the Razor Pages and the _Host page for
/// the addresses its routed components answer (AdminConsoleSelectionMiddleware may still serve the
/// browser console in _Host's place).
/// </summary>
internal static class ClassicConsole
{
    internal static void MapClassicConsole(this WebApplication app)
    {
        app.MapBlazorHub();
        app.MapRazorPages();
        app.MapFallbackToPage("/admin/{**path}", "/_Host");
        app.MapFallbackToPage("/portal/{**path}", "/_Host");
        app.MapFallbackToPage("/first-run", "/_Host");
        app.MapFallbackToPage("/login", "/_Host");
    }
}
