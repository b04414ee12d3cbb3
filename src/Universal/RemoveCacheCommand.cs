/*
 * Removes a cache entry by key through the public client, tagging the request with the caller's
 * security context id when one is available.
 */
using System;
using System.Collections.Generic;
using System.Management.Automation;
using PowerShellUniversal;
using PowerShellUniversal.Clients;

namespace Universal
{
    [Cmdlet(VerbsCommon.Remove, "PSUCache")]
    public class RemoveCacheCommand : GrpcCommand
    {
        [Parameter(Mandatory = true)]
        public string Key { get; set; }

        protected override void EndProcessing()
        {
            var cacheItem = new CacheItem() { Key = Key };
            // SecurityContext may hold a SecurityContext object or its id as a string; a string
            // that isn't a valid Guid, or any other type, leaves the id unset.
            var securityContext = SessionState.PSVariable.GetValue("SecurityContext");

            if (securityContext is SecurityContext ctx)
            {
                cacheItem.SecurityContextId = ctx.Id;
            }
            else if (securityContext is string securityContextIdString)
            {
                if (Guid.TryParse(securityContextIdString, out var securityContextId))
                {
                    cacheItem.SecurityContextId = securityContextId;
                }
            }

            GetService<IPublicClient>().RemoveCacheItem(cacheItem).ToResult();
        }
    }
}
