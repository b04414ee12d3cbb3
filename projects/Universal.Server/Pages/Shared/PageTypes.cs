using System.Collections.Generic;

namespace PowerShellUniversal;

/// <summary>One step of a page's breadcrumb: its title, its link (null for the current page) and the tabs under it.</summary>
public record PageCrumb(string Title, string? Href = null, IReadOnlyList<PageTab>? Tabs = null);

/// <summary>One tab of a page's header: its title and the page it links to.</summary>
public record PageTab(string Title, string Href);
