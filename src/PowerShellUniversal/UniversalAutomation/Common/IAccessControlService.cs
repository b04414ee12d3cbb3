/*
 * Access checks that decide from a caller's role names whether an access type is allowed,
 * optionally narrowed to an object kind or a single resource id, plus role-based filtering of
 * model lists and checks for admin console access and the default role.
 */
using PowerShellUniversal;
using System.Collections.Generic;

namespace UniversalAutomation.Common
{
    public interface IAccessControlService
    {
        bool IsAccessible(IEnumerable<string> roles, AccessControlType accessControlType);
        bool IsAccessible(IEnumerable<string> roles, string resourceId, AccessControlType accessControlType, AccessControlObjectType objectType);
        bool IsAccessible(IEnumerable<string> roles, AccessControlType accessControlType, AccessControlObjectType objectType);
        IEnumerable<T> Filter<T>(IEnumerable<string> roles, IEnumerable<T> items) where T : IModel;
        bool IsAdminConsoleAccessible(IEnumerable<string> roles);
        /// <summary>
        /// The result is a flag combination, so single permissions can be tested with HasFlag.
        /// </summary>
        AccessControlType AllowedAccess(IEnumerable<string> roles, AccessControlObjectType accessControlObjectType);
        bool IsDefaultRole(IEnumerable<string> roles);
    }
}
