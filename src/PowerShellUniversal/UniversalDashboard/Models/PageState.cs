/*
 * Keeps the state of one page connection: its ids, the endpoints and variables it owns in
 * thread-safe dictionaries, and the query. CleanChildEndpoints prunes an endpoint's descendants
 * from that endpoint map.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using PowerShellUniversal;

namespace UniversalDashboard.Models
{
    public class PageState
    {
        /// <summary>
        /// Volatile so a connection id written on one thread is seen by reads on other threads.
        /// </summary>
        private volatile string _connectionId;
        public string Id { get; set; }
        public string ConnectionId
        {
            get => _connectionId;
            set
            {
                _connectionId = value;
            }
        }
        public string SessionId { get; set; }
        public DateTime LastTouched { get; set; }
        public ConcurrentDictionary<string, AbstractEndpoint> Endpoints { get; set; }
        public ConcurrentDictionary<string, object> Variables { get; set; }
        public Hashtable Query { get; set; } = new Hashtable();

        public PageState()
        {
            Endpoints = new ConcurrentDictionary<string, AbstractEndpoint>();
            Variables = new ConcurrentDictionary<string, object>();
            LastTouched = DateTime.UtcNow;
        }

        /// <summary>
        /// Removes the descendants listed through Children, deepest first, but keeps endpointId
        /// itself; an unknown id returns at once and a child equal to its own parent id is skipped.
        /// Example: A lists B and B lists C, so cleaning A removes C, then B, leaving A.
        /// </summary>
        public void CleanChildEndpoints(string endpointId, bool root = true)
        {
            if (!Endpoints.ContainsKey(endpointId))
            {
                return;
            }

            foreach (var child in Endpoints[endpointId].Children)
            {
                if (child == endpointId)
                {
                    continue;
                }

                CleanChildEndpoints(child, false);

                Endpoints.TryRemove(child, out _);
            }
        }
    }
}
