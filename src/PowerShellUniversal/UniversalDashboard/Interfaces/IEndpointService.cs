/*
 * Declares a registry of dashboard endpoints held in a string-keyed concurrent dictionary.
 * Endpoints are looked up and removed by name, session id and connection id, and the registry can
 * also list scheduled endpoints and expose the session manager.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using UniversalDashboard.Models;

namespace UniversalDashboard.Interfaces
{
    public interface IEndpointService
    {
        AbstractEndpoint Get(string name, string sessionId, string connectionId);
        ConcurrentDictionary<string, AbstractEndpoint> Endpoints { get; }
        void Unregister(string name, string sessionId, string connectionId);
        IEnumerable<AbstractEndpoint> GetScheduledEndpoints();
        ISessionManager SessionManager { get; }
        void Register(AbstractEndpoint callback);
    }
}
