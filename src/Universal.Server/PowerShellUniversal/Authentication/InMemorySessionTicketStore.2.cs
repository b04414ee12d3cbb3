/*
 * Keeps cookie authentication tickets in a process-wide concurrent dictionary keyed by a fresh
 * GUID string, so only that key needs to travel to the client. Entries stay until they are removed
 * and do not survive a process restart.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;

namespace PowerShellUniversal.Authentication
{
    public class InMemorySessionTicketStore : ITicketStore
    {
        private readonly ConcurrentDictionary<string, AuthenticationTicket> _sessions = new();

        public Task<string> StoreAsync(AuthenticationTicket ticket)
        {
            // A GUID key makes a clash with an existing entry improbable; only such a clash makes
            // TryAdd fail and triggers the exception.
            var sessionId = Guid.NewGuid().ToString();

            if (_sessions.TryAdd(sessionId, ticket))
            {
                return Task.FromResult(sessionId);
            }
            else
            {
                throw new Exception("Could not store authentication ticket.");
            }
        }

        public Task RenewAsync(string key, AuthenticationTicket ticket)
        {
            // The indexer assignment upserts, so an unknown key is added rather than rejected.
            _sessions[key] = ticket;

            return Task.CompletedTask;
        }

        public Task<AuthenticationTicket> RetrieveAsync(string key)
        {
            if(_sessions.TryGetValue(key, out var ticket))
            {
                return Task.FromResult(ticket);
            }
            else
            {
                // An unknown or removed key yields a null ticket instead of an exception.
                return Task.FromResult<AuthenticationTicket>(null);
            }
        }

        public Task RemoveAsync(string key)
        {
            // Removing a key that is not present does nothing.
            _sessions.TryRemove(key, out var _);

            return Task.CompletedTask;
        }
    }
}
