using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.SignalR;
using Serilog.Sinks.SignalR.Core.Interfaces;

namespace UniversalAutomation
{
    /// <summary>
    /// The live system log: clients connected here receive each event that LogConfiguration's
    /// SignalR sink writes (ISerilogHub.SendLogAsync). Clients only listen; the hub takes no calls.
    /// Program maps it at <see cref="Path"/>.
    /// </summary>
    [Authorize]
    public class SystemLogHub : Hub<ISerilogHub>
    {
        public const string Path = "/systemloghub";
    }
}
