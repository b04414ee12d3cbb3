/*
 * Immutable description of an audited call's source, with route and actor optional and null when
 * omitted.
 */
namespace PowerShellUniversal
{
    public sealed class AuditContext
    {
        public AuditContext(string source, string route = null, string actor = null)
        {
            Source = source;
            Route = route;
            Actor = actor;
        }

        public string Source { get; }
        public string Route { get; }
        public string Actor { get; }
    }
}
