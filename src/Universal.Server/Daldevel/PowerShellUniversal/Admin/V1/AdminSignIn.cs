/*
 * Plain data types for the admin sign-in page: an options class with state flags, messages, paths,
 * culture and title, a list of named sign-in providers with their paths, and a branding class with
 * images, colours, theme and texts. None of them holds logic; their property defaults apply
 * whenever a value is not assigned.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Daldevel.PowerShellUniversal.Admin.V1;

public sealed class AdminSignInOptions
{
    public bool Loading { get; set; }
    public bool HasError { get; set; }
    public bool Authenticated { get; set; }
    public bool SetupRequired { get; set; }
    public bool FormsEnabled { get; set; }
    /// <summary>
    /// Starts as null despite the non-nullable type, so it must be assigned before any code reads
    /// it.
    /// </summary>
    public string Message { get; set; } = null!;
    public string? LoginError { get; set; }
    public string? Information { get; set; }
    public string? DemoInformation { get; set; }
    public string SetupPath { get; set; } = "";
    public string BrowserLoginPath { get; set; } = "";
    public string DefaultPath { get; set; } = "";
    public string Culture { get; set; } = "en-US";
    public string DocumentTitle { get; set; } = "PowerShell Universal";
    /// <summary>
    /// Defaults to an empty array, so callers can enumerate providers without a null check.
    /// </summary>
    public AdminSignInProvider[] Providers { get; set; } = [];
    /// <summary>
    /// Each options instance gets its own branding object, so changing one page's branding does not
    /// affect another.
    /// </summary>
    public AdminSignInBranding Branding { get; set; } = new();
}

/// <summary>
/// Being a record, two providers with the same name and path compare equal.
/// </summary>
public sealed record AdminSignInProvider(string Name, string Path);

public sealed class AdminSignInBranding
{
    /// <summary>
    /// Like the other null! defaults in this class, this starts as null and needs to be assigned.
    /// </summary>
    public string LoginImage { get; set; } = null!;
    public string LoginTitle { get; set; } = null!;
    public string Heading { get; set; } = null!;
    public string Description { get; set; } =
        "The ultimate command center for your PowerShell environment.";
    public bool Horizontal { get; set; }
    public string? LogoSize { get; set; }
    public string? BackgroundColor { get; set; }
    public string? FontColor { get; set; }
    public string AppBarLogo { get; set; } = null!;
    public string DarkAppBarLogo { get; set; } = null!;
    public string? SidebarColor { get; set; }
    public string? SidebarFontColor { get; set; }
    public string Theme { get; set; } = "System";
    public string ConsoleTitle { get; set; } = "PowerShell Universal";
    public bool HasCustomStylesheet { get; set; }
    public string Copyright { get; set; } = "";
}
