namespace PowerShellUniversal;

/// <summary>The feature that governs each permission resource, so a disabled feature denies its resources.</summary>
[Service(typeof(IFeaturesService))]
public partial class FeaturesService
{
    private static readonly (string Prefix, Features Feature)[] ResourceFeatures =
    [
        ("apis", Features.Api),
        ("automation.scripts", Features.Scripts),
        ("automation.terminals", Features.Terminals),
        ("automation.workflows", Features.Workflows),
        ("apps", Features.Dashboards),
        ("portal", Features.Pages),
        ("platform.ratelimits", Features.RateLimiting),
        ("platform.publishedfolders", Features.PublishedFolders),
        ("platform.templates", Features.Templates),
        ("intelligence", Features.Intelligence),
    ];

    /// <summary>
    /// "automation.scripts.a/b.ps1" and "automation.scripts" both give Scripts; a resource of no
    /// feature gives None.
    /// </summary>
    public Features GetFeatureByResource(string resourceName)
    {
        foreach (var (prefix, feature) in ResourceFeatures)
        {
            if (resourceName is not null && (resourceName.Equals(prefix, StringComparison.OrdinalIgnoreCase)
                || resourceName.StartsWith(prefix + ".", StringComparison.OrdinalIgnoreCase)))
            {
                return feature;
            }
        }

        return Features.None;
    }
}
