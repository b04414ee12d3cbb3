using System.Security.Claims;
using PowerShellUniversal;
using PowerShellUniversal.Models.Intelligence;
using PowerShellUniversal.Services;

namespace PowerShellUniversal
{
    /// <summary>Permission checks in the forms the admin services call them.</summary>
    public static class PermissionHandlerExtensions
    {
        /// <summary>The check without a resource object.</summary>
        public static Task<bool> IsAuthorized(this IPermissionHandler handler, ClaimsPrincipal principal, string permission) =>
            handler.IsAuthorized(principal, permission, null);

        /// <summary>
        /// Checks "resource/action" against the principal's PSUPermission claims. With a resource
        /// path the permission is scoped to it: "automation.scripts/read" with "a/b.ps1" checks
        /// "automation.scripts.a/b.ps1/read".
        /// </summary>
        public static bool IsAuthorized(this ClaimsPrincipal principal, IPermissionHandler handler, string permission, string resourcePath, IFeaturesService features)
        {
            if (principal?.Identity?.IsAuthenticated != true)
            {
                return false;
            }

            if (!string.IsNullOrWhiteSpace(resourcePath) && permission.LastIndexOf('/') is var slash and > 0)
            {
                permission = $"{permission[..slash]}.{resourcePath}{permission[slash..]}";
            }

            var permissions = principal.FindAll("PSUPermission").Select(claim => claim.Value).ToArray();
            return handler.IsAuthorized(principal.Identity.Name, permissions, permission);
        }
    }
}

namespace Universal.Server.Services.Admin
{
    /// <summary>Whether the toolbar offers the agent chat to a user.</summary>
    internal static class AgentEditChatAvailability
    {
        /// <summary>
        /// True when some agent is offered in chat that the user may use: its roles (if any)
        /// include one of the user's, and its read permission (if any) is granted.
        /// </summary>
        internal static bool HasAvailableAgents(IDatabase database, IPermissionHandler permissions, string identity, string[] userPermissions, string[] roles) =>
            database.Get<AiAgent>().Any(agent => IsAvailable(agent, permissions, identity, userPermissions, roles));

        /// <summary>Whether this agent is offered in chat to the user.</summary>
        internal static bool IsAvailable(AiAgent agent, IPermissionHandler permissions, string identity, string[] userPermissions, string[] roles) =>
            agent.AvailableInChat
                && (agent.Roles is not { Count: > 0 } || agent.Roles.Intersect(roles, StringComparer.OrdinalIgnoreCase).Any())
                && (string.IsNullOrWhiteSpace(agent.ReadPermission) || permissions.IsAuthorized(identity, userPermissions, agent.ReadPermission));
    }

    /// <summary>Time helpers of the home dashboard charts.</summary>
    internal static class AdminTimeExtensions
    {
        internal static DateTime TruncateToHour(this DateTime value) => new(value.Year, value.Month, value.Day, value.Hour, 0, 0, value.Kind);

        /// <summary>The server's local time of a UTC time.</summary>
        internal static DateTime ToLocalDateTime(this TimeProvider provider, DateTime utc) =>
            TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), provider.LocalTimeZone);

        /// <summary>The label of an hour slot, e.g. "14:00".</summary>
        internal static string ToChartHourString(this DateTime value) => value.ToString("HH:00", System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>Waits, returning false instead of throwing when the token is cancelled.</summary>
        internal static async Task<bool> SleepSafely(this CancellationToken token, int milliseconds)
        {
            try
            {
                await Task.Delay(milliseconds, token);
                return true;
            }
            catch (OperationCanceledException)
            {
                return false;
            }
        }
    }
}

namespace Universal.Server.Services.Admin
{
    /// <summary>Message ids the admin services answer with, read by the console's translations.</summary>
    internal static class AdminMessageIds
    {
        internal const string RequiredFields = nameof(RequiredFields);
        internal const string AdminConsoleChoiceUnavailable = nameof(AdminConsoleChoiceUnavailable);
    }
}

namespace PowerShellUniversal
{
    /// <summary>Whole-table queries in the form the search code runs them.</summary>
    public static class DatabaseQueryExtensions
    {
        /// <summary>Runs a query over the table of T that gives a list of values.</summary>
        public static Task<IEnumerable<string>> All<T>(this IDatabase database, Func<IQueryable<T>, Task<IEnumerable<string>>> query) where T : IModel =>
            database.GetTable<T>().QuerySingleAsync(query);

        /// <summary>Runs a query over the table of T and returns the rows it selects.</summary>
        public static Task<List<T>> All<T>(this IDatabase database, Func<IQueryable<T>, IQueryable<T>> query) where T : IModel =>
            database.GetTable<T>().QuerySingleAsync(rows => Task.FromResult(query(rows).ToList()));
    }
}
