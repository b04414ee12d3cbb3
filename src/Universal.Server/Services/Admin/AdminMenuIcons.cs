using System.Collections.Concurrent;
using System.Data;
using System.Reflection;
using System.Xml.Linq;
using AntDesign;

namespace Universal.Server.Services.Admin;

/// <summary>
/// Projects Ant Design Blazor's embedded outline icon geometry into the gRPC menu contract.
/// </summary>
/// <remarks>
/// The returned geometry is derived from the pinned AntDesign package and deliberately omits the
/// library's normalization offsets. 1024 x 1024 is the Ant Design outline icon coordinate system.
/// </remarks>
internal static class AdminMenuIcons
{
    /// <summary>
    /// Reads the library's non-public icon lookup by reflection; if the pinned package drops or
    /// changes this signature, the type initializer fails on first use rather than at each menu
    /// build.
    /// </summary>
    private static readonly MethodInfo GetIconImg = typeof(IconService).GetMethod(
        "GetIconImg",
        BindingFlags.NonPublic | BindingFlags.Static,
        [typeof(string), typeof(IconThemeType)]) ?? throw new InvalidOperationException(
        "Ant Design icon geometry is unavailable.");
    private static readonly ConcurrentDictionary<string, string> Paths = new(StringComparer.Ordinal);

    /// <summary>
    /// Caches per icon name with ordinal comparison, so names differing only in case are looked up
    /// and cached separately; failures throw and are not cached, so a later call retries.
    /// </summary>
    internal static string GetPath(string name) => Paths.GetOrAdd(name, icon =>
    {
        if (GetIconImg.Invoke(null, [icon, IconThemeType.Outline]) is not string source ||
            string.IsNullOrWhiteSpace(source))
        {
            throw new InvalidOperationException($"Ant Design outline icon '{icon}' is unavailable.");
        }

        var paths = XDocument.Parse(source).Descendants()
            .Where(element => element.Name.LocalName == "path")
            .Select(element => element.Attribute("d")?.Value)
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .ToArray();

        if (paths.Length == 0)
        {
            throw new InvalidOperationException($"Ant Design outline icon '{icon}' has no path geometry.");
        }

        // The two move-only commands pin the bounds to 0,0 and 1024,1024 without drawing, so any
        // client that fits the path to its bounding box scales every icon in the same outline
        // coordinate system.
        return $"M0 0 M1024 1024 {string.Join(" ", paths)}";
    });

    /// <summary>
    /// Like GetPath, but a blank name or an icon the library lacks gives false instead of throwing.
    /// </summary>
    internal static bool TryGetPath(string name, out string path)
    {
        path = "";
        if (string.IsNullOrWhiteSpace(name))
        {
            return false;
        }

        try
        {
            path = GetPath(name);
            return true;
        }
        catch (Exception exception) when (exception is InvalidOperationException or TargetInvocationException or System.Xml.XmlException)
        {
            return false;
        }
    }
}
