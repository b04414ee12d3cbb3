using PowerShellUniversal;
using System.Runtime.CompilerServices;
using System.Security.Claims;

namespace PowerShellUniversal.Services;

/// <summary>
/// One global-search query as the providers see it: the text, the caller and the caller's
/// PSUPermission claims, and how many results each provider may return.
/// </summary>
public sealed record SearchRequest(string Query, ClaimsPrincipal User, string[] Permissions, int MaxResultsPerGroup)
{
    public string IdentityName => User?.Identity?.Name;
}

/// <summary>What selecting a search result does in the console.</summary>
public enum SearchResultAction
{
    Navigate,
    ShowModal,
}

public sealed record SearchResultItem(string Title, string Link, string Description)
{
    public SearchResultAction Action { get; init; } = SearchResultAction.Navigate;

    /// <summary>The content shown when Action is ShowModal.</summary>
    public string ActionContent { get; init; }
}

/// <summary>The results of one provider, shown as one group.</summary>
public sealed class SearchResultGroup
{
    public string Key { get; set; }
    public string DisplayName { get; set; }
    public string Link { get; set; }
    public string Icon { get; set; }
    public int Order { get; set; }
    public List<SearchResultItem> Results { get; set; } = [];
}

/// <summary>A source of global-search results (registered as a [Service]).</summary>
public interface ISearchProvider
{
    int Order { get; }
    Task<SearchResultGroup> SearchAsync(SearchRequest request, CancellationToken cancellationToken);
}

/// <summary>The console's global search over every registered provider.</summary>
public interface IAdminConsoleSearchService
{
    IAsyncEnumerable<SearchResultGroup> SearchAsync(string query, ClaimsPrincipal user, CancellationToken cancellationToken);
}

/// <summary>
/// Asks the providers in their order and yields each group that found something.
/// </summary>
[Service(typeof(IAdminConsoleSearchService))]
internal sealed class AdminConsoleSearchService(IEnumerable<ISearchProvider> providers) : IAdminConsoleSearchService
{
    private const int MaxResultsPerGroup = 10;

    public async IAsyncEnumerable<SearchResultGroup> SearchAsync(string query, ClaimsPrincipal user, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(query) || user?.Identity?.IsAuthenticated != true)
        {
            yield break;
        }

        var permissions = user.FindAll("PSUPermission").Select(claim => claim.Value).ToArray();
        var request = new SearchRequest(query.Trim(), user, permissions, MaxResultsPerGroup);
        foreach (var provider in providers.OrderBy(provider => provider.Order))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (await provider.SearchAsync(request, cancellationToken) is { Results.Count: > 0 } group)
            {
                yield return group;
            }
        }
    }
}
