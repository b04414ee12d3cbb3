/*
 * Holds the display name, name, description and icon of a resource category as an IFeature.
 */
namespace PowerShellUniversal;

public class ResourceCategoryFeature : IFeature
{
    public string DisplayName { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
    public string Icon { get; set; }
}
