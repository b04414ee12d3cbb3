using System.Globalization;
using System.Resources;

namespace Universal.Server.Translations;

/// <summary>
/// The server's string resources (Translations/Resources.resx), read by IStringLocalizer&lt;Resources&gt;
/// and directly through ResourceManager. A key without an entry reads as the key itself through
/// the localizer and as null through ResourceManager.
/// </summary>
public class Resources
{
    private static ResourceManager resourceManager;

    public static ResourceManager ResourceManager =>
        resourceManager ??= new ResourceManager("Universal.Server.Translations.Resources", typeof(Resources).Assembly);

    public static CultureInfo Culture { get; set; }

    public static string Cancel => ResourceManager.GetString(nameof(Cancel), Culture);

    public static string NameRequired => ResourceManager.GetString(nameof(NameRequired), Culture);
}
