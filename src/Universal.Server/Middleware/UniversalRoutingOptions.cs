/*
 * Options for serving single-page apps, each pairing a route with a path plus an optional serving
 * check.
 */
namespace Universal.Server.Middleware
{
    public class UniversalRoutingOptions
    {
        public IEnumerable<SpaRouteOptions>? SpaRouteOptions { get; set; }
    }

    public class SpaRouteOptions
    {
        public string Route { get; set; }
        public string Path { get; set; }
        /// <summary>
        /// Called with the database and node name service to decide whether this route is served;
        /// by default it always serves.
        /// </summary>
        public Func<PowerShellUniversal.IDatabase, PowerShellUniversal.INodeNameService, bool> ShouldServe {get;set;} = (PowerShellUniversal.IDatabase database, PowerShellUniversal.INodeNameService nodeNameService) => true;
    }
}
