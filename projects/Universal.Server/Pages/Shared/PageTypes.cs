using System.Collections.Generic;

namespace PowerShellUniversal;

/// <summary>One step of a page's breadcrumb: its title, its link (null for the current page) and the tabs under it.</summary>
public record PageCrumb(string Title, string? Href = null, IReadOnlyList<PageTab>? Tabs = null);

/// <summary>One tab of a page's header: its title and the page it links to.</summary>
public record PageTab(string Title, string Href);

/// <summary>The item a resource form edits and whether it is read-only.</summary>
public record ResourceFormState<TResource>(TResource Model, bool ReadOnly);

/// <summary>The tabs of the pages that share one header: the pages of one menu section of the console's page catalog.</summary>
public static class PageTabGroups
{
    /// <summary>The AI pages: agents, tools and MCP servers.</summary>
    public static PageTab[] Ai(Microsoft.Extensions.Localization.IStringLocalizer loc) =>
        PinnedMenuCatalog.All.Where(page => page.Section == "intelligence").Select(page => new PageTab(loc[page.Label], page.RouterLink.TrimStart('.'))).ToArray();
}
