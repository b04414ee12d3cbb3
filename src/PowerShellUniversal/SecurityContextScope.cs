/*
 * Pairs a security context with the integrated-auth cache so that disposing the scope, as at the
 * end of a using block, evicts that context from the cache.
 */
using System;
using System.Collections.Generic;

namespace PowerShellUniversal
{
    public class SecurityContextScope : IDisposable
    {
        private readonly IIntegratedAuthCache _cache;

        public SecurityContextScope(IIntegratedAuthCache cache, SecurityContext context)
        {
            _cache = cache;
            Context = context;
        }

        public SecurityContext Context { get; }

        public void Dispose()
        {
            // Eviction is keyed by the context's Id, which each SecurityContext constructor sets
            // to a new Guid.
            _cache.Remove(Context.Id);
        }
    }
}
