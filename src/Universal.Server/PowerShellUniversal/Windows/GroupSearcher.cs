/*
 * Looks up Windows security groups, either one group by its SID or every group whose name contains
 * a filter string, and copies each match into a WindowsGroup. Each lookup tries the current user's
 * domain first. It turns to the local machine's groups when the domain attempt throws, and
 * SearchBySid also turns to the machine when the domain answers with no match. Every entry point
 * throws PlatformNotSupportedException off Windows.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Runtime.InteropServices;
using PowerShellUniversal.Interfaces;
using UniversalAutomation;
using Microsoft.Extensions.Logging;

namespace PowerShellUniversal.Windows
{
    public static class GroupSearcher
    {
        /// <summary>
        /// Returns null when neither the domain nor the machine has a group with this SID.
        /// Exceptions from the machine lookup are not caught here and reach the caller.
        /// </summary>
        public static WindowsGroup? SearchBySid(string sid)
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                throw new PlatformNotSupportedException("This API only works on Windows.");
            }

            // Try Domain first
            try 
            {
                using var domainContext = new PrincipalContext(ContextType.Domain, Environment.UserDomainName);
                var group = GroupPrincipal.FindByIdentity(domainContext, IdentityType.Sid, sid);
                if (group != null)
                {
                    return new WindowsGroup
                    {
                        Name = group.Name,
                        Sid = group.Sid.ToString(),
                        Description = group.Description
                    };
                }

                // A domain that answers but has no match drops to the machine search below.
            }
            catch
            {
                // Domain search failed, fall through to Machine
            }

            // Fallback to Machine
            using var machineContext = new PrincipalContext(ContextType.Machine);
            var localGroup = GroupPrincipal.FindByIdentity(machineContext, IdentityType.Sid, sid);
             if (localGroup != null)
            {
                return new WindowsGroup
                {
                    Name = localGroup.Name,
                    Sid = localGroup.Sid.ToString(),
                    Description = localGroup.Description
                };
            }

            return null;
        }
        
        public static IEnumerable<WindowsGroup> Search(string filter)
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                throw new PlatformNotSupportedException("This API only works on Windows.");
            }

            // Domain results are used only when the whole domain enumeration finishes without
            // throwing. A failure, even midway, discards them and returns the machine results
            // instead.
            try
            {
                // ToList runs the lazy iterator inside the try, so a failing domain connection or
                // query is caught here. Returning the iterator itself would defer those errors
                // past the catch.
                return SearchDomain(filter).ToList();
            }
            catch
            {
                // Errors from the machine search are not caught and propagate to the caller.
                return SearchMachine(filter).ToList();
            }
        }

        private static IEnumerable<WindowsGroup> SearchDomain(string filter)
        {
            // Because this is an iterator, this check and the domain connection run only when the
            // sequence is first enumerated, not when SearchDomain is called.
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                throw new PlatformNotSupportedException("This API only works on Windows.");
            }

            using var context = new PrincipalContext(ContextType.Domain, Environment.UserDomainName);
            // The filter is wrapped in wildcards so it matches anywhere in the name; "adm" becomes
            // "*adm*" and would match "Administrators".
            using var searcher = new PrincipalSearcher(new GroupPrincipal(context) { Name = $"*{filter}*" });
            using var results = searcher.FindAll();
             foreach (var result in results)
             {
                 yield return new WindowsGroup
                 {
                     Name = result.Name,
                     Sid = result.Sid.ToString(),
                     Description = result.Description
                 };
             }
        }

        private static IEnumerable<WindowsGroup> SearchMachine(string filter)
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                throw new PlatformNotSupportedException("This API only works on Windows.");
            }

            // Same wildcard query as SearchDomain, but against the local machine's account store.
            using var context = new PrincipalContext(ContextType.Machine);
            using var searcher = new PrincipalSearcher(new GroupPrincipal(context) { Name = $"*{filter}*" });
            using var results = searcher.FindAll();
             foreach (var result in results)
             {
                 yield return new WindowsGroup
                 {
                     Name = result.Name,
                     Sid = result.Sid.ToString(),
                     Description = result.Description
                 };
             }
        }
    }
}
