using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.WebUtilities;

namespace PowerShellUniversal;

/// <summary>
/// Query string values of the current page's address (e.g. the Library page's ?type=API).
/// </summary>
public static class NavigationManagerExtensions
{
    public static bool TryGetQueryString<T>(this NavigationManager navigationManager, string key, out T value)
    {
        var query = QueryHelpers.ParseQuery(navigationManager.ToAbsoluteUri(navigationManager.Uri).Query);
        if (query.TryGetValue(key, out var text) && !string.IsNullOrEmpty(text))
        {
            value = (T)Convert.ChangeType(text.ToString(), typeof(T));
            return true;
        }

        value = default!;
        return false;
    }
}
