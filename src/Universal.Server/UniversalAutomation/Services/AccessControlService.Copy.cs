/*
 * Decides whether a set of role names may reach scripts and pages, and with which access flags.
 * The built-in roles administrator, operator, reader and execute are checked first. Otherwise
 * rules in _database.AccessControls are matched to roles case-insensitively, in three kinds:
 * type-wide rules with no tag and no object id, per-object rules keyed by ObjectId, and tag rules,
 * which only scripts use. IsAccessible gives a yes or no for one resource, while Filter stamps
 * each Script or Page with its combined flags and keeps those that grant Read. Flags from every
 * matching rule are merged with bitwise OR.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using PowerShellUniversal;
using UniversalAutomation.Common;

namespace UniversalAutomation.Services
{
    public class AccessControlService : IAccessControlService
    {
        private readonly IDatabase _database;

        public AccessControlService(IDatabase database)
        {
            _database = database;
        }

        public bool IsAdminConsoleAccessible(IEnumerable<string> roles)
        {
            // Roles are lowercased before the intersect, so "Reader" or "READER" also match.
            if (roles.Select(m => m.ToLower()).Intersect(new [] { "administrator", "operator", "execute", "reader" }).Any())
            {
                return true;
            }
            else
            {
                // Any stored rule for any of the roles opens the console, whatever its object
                // type, object id or access flags.
                return _database.AccessControls.Where(m => roles.Any(x => x.Equals(m.Role, StringComparison.OrdinalIgnoreCase))).Exists();
            }
        }

        /// <summary>
        /// Verifies if a role is accessible to a particular resource id
        /// </summary>
        /// <param name="roles"></param>
        /// <param name="resourceId"></param>
        /// <param name="objectType"></param>
        /// <returns></returns>
        public bool IsAccessible(IEnumerable<string> roles, string resourceId, AccessControlType accessControlType, AccessControlObjectType objectType)
        {
            // A null role list returns true before any rule is read. An empty list is different:
            // it goes through the checks below and is refused unless a later check passes, such as
            // an anonymous script.
            if (roles == null)
            {
                // Unauthenticated
                return true;
            }

            // Need to evaluate each role
            var rolesEnumerable = roles.Select(m => m.ToLower()).ToArray();

            // Checks run in order of cost: built-in and type-wide rules first, then tag rules,
            // then rules for this exact resource id.
            if (IsAccessible(rolesEnumerable, accessControlType, objectType))
            {
                return true;
            }

            // Check Tags
            if (IsAccessibleViaTags(rolesEnumerable, resourceId, accessControlType, objectType))
            {
                return true;
            }

            // HasFlag means a rule grants any subset of its flags. For example, a rule of
            // Read|Execute satisfies a request for Execute.
            return rolesEnumerable.Any(x => _database.AccessControls.Where(m =>
                   m.Role.Equals(x, StringComparison.OrdinalIgnoreCase)
                && m.ObjectType == objectType
                && m.ObjectId != null
                && m.ObjectId.Equals(resourceId, StringComparison.OrdinalIgnoreCase)
                && m.Type.HasFlag(accessControlType)
            ).Exists());
        }

        public bool IsAccessible(IEnumerable<string> roles, AccessControlType accessControlType, AccessControlObjectType objectType)
        {
            // Need to evaluate each role
            var rolesEnumerable = roles.Select(m => m.ToLower()).ToArray();

            // Built-in roles are resolved without a database query.
            if (IsDefaultRole(rolesEnumerable, accessControlType))
            {
                return true;
            }

            // Only rules without a tag and without an object id apply to the whole object type.
            return rolesEnumerable.Any(x => _database.AccessControls.Where(m =>
                   m.Role.Equals(x, StringComparison.OrdinalIgnoreCase)
                && m.Tag == null
                && m.ObjectId == null
                && m.ObjectType == objectType
                && m.Type.HasFlag(accessControlType)
            ).Exists());
        }

        /// <summary>
        /// Tags are collected from every rule whose role and flag match, whatever its object type.
        /// The roles passed in are already lowercased, so each rule's role is lowercased too before
        /// Contains.
        /// </summary>
        private bool IsAccessibleViaTags(IEnumerable<string> roles, string resourceId, AccessControlType accessControlType, AccessControlObjectType objectType)
        {
            // Do the first query to determine if we need to check tags
            var tags = _database.AccessControls.Where(m =>
                   m.Tag != null
                && m.Type.HasFlag(accessControlType)
                && roles.Contains(m.Role.ToLower())
            ).ToArray().Select(m => m.Tag);

            // Only scripts carry tags here, so pages and other object types always return false.
            if (objectType == AccessControlObjectType.Script)
            {
                // An anonymous script matches here even when no tag rule exists.
                return _database.Scripts.Where(m =>
                       m.FullPath.Equals(resourceId, StringComparison.OrdinalIgnoreCase)
                    && (
                           m.Anonymous
                        || (
                               m.Tag != null
                            && m.Tag.Select(m => m.Name).Intersect(tags).Any()
                            )
                        )
                ).Exists();
            }

            return false;
        }

        public IEnumerable<T> Filter<T>(IEnumerable<string> roles, IEnumerable<T> items) where T : IModel
        {
            // Tag rules for these roles are read once and reused for every script, instead of
            // being queried per item.
            var tags = _database.AccessControls.Where(m => m.Tag != null && roles.Any(x => x.Equals(m.Role, StringComparison.OrdinalIgnoreCase))).ToArray();

            if (typeof(T) == typeof(Script))
            {
                // Access that applies to the whole type is computed once and ORed into every item
                // below.
                var accessControlType = AllowedAccess(roles, AccessControlObjectType.Script);

                return items.Cast<Script>().Select(m =>
                {
                    // The item is changed in place. Because Select is lazy, this happens only when
                    // the result is enumerated.
                    m.AccessControls = accessControlType | AllowedAccess(roles, m, tags);
                    return m;
                }).Where(m => m.Anonymous || m.AccessControls.HasFlag(AccessControlType.Read)).Cast<T>();
            }
            else if(typeof(T) == typeof(Page))
            {
                var accessControlType = AllowedAccess(roles, AccessControlObjectType.Page);

                return items.Cast<Page>().Select(m =>
                {
                    m.AccessControls = accessControlType | AllowedAccess(roles, m);
                    return m;
                }).Where(m => !m.Authenticated || m.AccessControls.HasFlag(AccessControlType.Read)).Cast<T>();
            }

            // Types other than Script and Page pass through unfiltered and unannotated.
            return items;
        }

        private AccessControlType AllowedAccess(IEnumerable<string> roles, Page page)
        {
            var access = AccessControlType.None;

            try
            {
                // A page that needs no authentication is readable by anyone.
                if (!page.Authenticated)
                {
                    access |= AccessControlType.Read;
                }

                // Names in page.Roles grant Read when they match a caller role, ignoring case.
                if (page.Roles != null && page.Roles.Any(x => roles.Select(m => m.ToLower()).Contains(x.ToLower())))
                {
                    access |= AccessControlType.Read;
                }
            }
            catch
            {
            }

            // Per-object rules are read only when the page's own settings grant nothing.
            if (access == AccessControlType.None)
            {
                return AllowedAccess(roles, page.Name, AccessControlObjectType.Page);
            }

            return access;
        }

        private AccessControlType AllowedAccess(IEnumerable<string> roles, Script script, IEnumerable<AccessControl> tagAccessControls)
        {
            if (script.Anonymous)
            {
                // Anonymous scripts get Execute and Read without any rule lookup.
                return AccessControlType.Execute | AccessControlType.Read;
            }

            AccessControlType access = AccessControlType.None;

            if (script.Tag != null)
            {
                // Flags from every tag rule whose tag name matches one of the script's tags,
                // ignoring case, are ORed together.
                foreach (var ac in tagAccessControls.Where(m => script.Tag.Any(x => x.Name.Equals(m.Tag, StringComparison.OrdinalIgnoreCase))))
                {
                    access |= ac.Type;
                }
            }

            // Per-object rules are used only as a fallback. If any tag rule matched, rules for
            // this script's path are not added.
            if (access == AccessControlType.None)
            {
                return AllowedAccess(roles, script.FullPath, AccessControlObjectType.Script);
            }

            return access;
        }

        private AccessControlType AllowedAccess(IEnumerable<string> roles, string resourceId, AccessControlObjectType objectType)
        {
            // No Tag filter is applied here, so a rule with both a tag and an object id also
            // counts.
            var accessControls = _database.AccessControls.Where(m =>
                   roles.Any(x => x.Equals(m.Role, StringComparison.OrdinalIgnoreCase))
                && m.ObjectId != null
                && m.ObjectId.Equals(resourceId, StringComparison.OrdinalIgnoreCase)
                && m.ObjectType == objectType
            ).ToArray();

            AccessControlType type = AccessControlType.None;

            // For example, one rule granting Read and another granting Execute give Read|Execute.
            foreach (var ac in accessControls)
            {
                type |= ac.Type;
            }

            return type;
        }

        public AccessControlType AllowedAccess(IEnumerable<string> roles, AccessControlObjectType accessControlObjectType)
        {
            // Get the highest access level for the object type

            if (roles.Any(m => m.Equals("Administrator", StringComparison.OrdinalIgnoreCase)))
            {
                // Administrator and Operator both receive all five flags.
                return AccessControlType.Create | AccessControlType.Delete | AccessControlType.Execute | AccessControlType.Read | AccessControlType.Update;
            }

            if (roles.Any(m => m.Equals("Operator", StringComparison.OrdinalIgnoreCase)))
            {
                return AccessControlType.Create | AccessControlType.Delete | AccessControlType.Execute | AccessControlType.Read | AccessControlType.Update;
            }

            // Reader alone yields Read only. A role list with both Reader and Execute falls
            // through to the Execute branch.
            if (roles.Any(m => m.Equals("Reader", StringComparison.OrdinalIgnoreCase)) && !roles.Any(m => m.Equals("Execute", StringComparison.OrdinalIgnoreCase)))
            {
                return AccessControlType.Read;
            }

            if (roles.Any(m => m.Equals("Execute", StringComparison.OrdinalIgnoreCase)))
            {
                return AccessControlType.Execute | AccessControlType.Read;
            }


            // Stored type-wide rules are consulted only when no built-in role is present.
            var accessControls = _database.AccessControls.Where(m =>
                   roles.Any(x => x.Equals(m.Role, StringComparison.OrdinalIgnoreCase))
                && m.Tag == null
                && m.ObjectId == null
                && m.ObjectType == accessControlObjectType
            ).ToArray();

            AccessControlType type = AccessControlType.None;
            foreach (var ac in accessControls)
            {
                type |= ac.Type;
            }

            return type;
        }

        private bool IsDefaultRole(IEnumerable<string> roles, AccessControlType accessControlType)
        {
            if (roles.Any(m => m.Equals("Administrator", StringComparison.OrdinalIgnoreCase)))
            {
                return true;
            }

            if (roles.Any(m => m.Equals("Operator", StringComparison.OrdinalIgnoreCase)))
            {
                return true;
            }

            // The requested flag must equal Read exactly. A combined request such as Read|Execute
            // does not match.
            if (roles.Any(m => m.Equals("Reader", StringComparison.OrdinalIgnoreCase) && accessControlType == AccessControlType.Read))
            {
                return true;
            }

            // Execute covers requests for exactly Execute or exactly Read, but not Create, Update
            // or Delete.
            if (roles.Any(m => m.Equals("Execute", StringComparison.OrdinalIgnoreCase) && (accessControlType == AccessControlType.Execute || accessControlType == AccessControlType.Read)))
            {
                return true;
            }

            return false;
        }
    }
}
