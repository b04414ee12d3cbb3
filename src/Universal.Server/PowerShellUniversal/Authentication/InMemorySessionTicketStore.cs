/*
 * Keeps authentication tickets in a concurrent in-process dictionary, so the cookie only needs to
 * carry a generated key. Tickets are lost when the process ends and are not shared between
 * processes.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;

namespace PowerShellUniversal.Authentication;

public class InMemorySessionTicketStore : ITicketStore
{
    private ConcurrentDictionary<string, AuthenticationTicket> _sessions = new ConcurrentDictionary<string, AuthenticationTicket>();

    public Task<string> StoreAsync(AuthenticationTicket ticket)
    {
        var sessionId = Guid.NewGuid().ToString();

        if (_sessions.TryAdd(sessionId, ticket))
        {
            return Task.FromResult(sessionId);
        }

        // TryAdd fails only if the newly generated GUID key is already present.
        throw new Exception("Could not store authentication ticket.");
    }

    public Task RenewAsync(string key, AuthenticationTicket ticket)
    {
        // Assigning through the indexer overwrites the ticket, or adds it again if the key was
        // removed in the meantime.
        _sessions[key] = ticket;
        return Task.CompletedTask;
    }

    public Task<AuthenticationTicket> RetrieveAsync(string key)
    {
        if (_sessions.TryGetValue(key, out var session))
        {
            return Task.FromResult(session);
        }

        // An unknown key gives a null ticket rather than an exception.
        return Task.FromResult<AuthenticationTicket>(null);
    }

    public Task RemoveAsync(string key)
    {
        _sessions.TryRemove(key, out var _);
        return Task.CompletedTask;
    }
}
