/*
 * Decides what a caller's role names allow on scripts, apps (dashboards) and pages. It answers
 * either as yes/no checks or as a combined AccessControlType flag set. The four built-in roles
 * (administrator, operator, reader, execute) are resolved in code without the database. Every
 * other role is matched case-insensitively against AccessControl records from IDatabase, and many
 * of these lookups first require ILicenseService to report a license. Records have three scopes:
 * object-type-wide (no tag and no object id), tag-based, and per-object by id. The checks fall
 * through these scopes until one of them grants access, and Filter stamps the combined flags onto
 * each item and drops the items the caller may not view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.Extensions.Primitives;
using PowerShellUniversal;
using UniversalAutomation.Common;
using UniversalAutomation.Common.Interfaces;

namespace UniversalAutomation.Services
{
  [Service(typeof(IAccessControlService), Microsoft.Extensions.DependencyInjection.ServiceLifetime.Transient)]
  public class AccessControlService : IAccessControlService
  {
      /// <summary>
      /// Source of AccessControl records, Scripts and Dashboards; every check queries it again and
      /// nothing is cached here.
      /// </summary>
      private readonly IDatabase _database;
      private readonly ILicenseService _licenseService;

      public AccessControlService(IDatabase database, ILicenseService licenseService)
      {
          _database = database;
          _licenseService = licenseService;
      }

      /// <summary>
      /// Lowercases each role and looks for any of the four built-in names, so "Reader" matches; an
      /// empty role list gives false.
      /// </summary>
      public bool IsDefaultRole(IEnumerable<string> roles)
      {
          string[] defaultRoles = new string[] { "administrator", "operator", "execute", "reader" };
          return defaultRoles.Intersect(roles.Select(m => m.ToLower())).Any();
      }

      /// <summary>
      /// Built-in roles always pass; any other caller passes if at least one AccessControl record
      /// names one of their roles, whatever that record's type, scope or object.
      /// </summary>
      public bool IsAdminConsoleAccessible(IEnumerable<string> roles) 
      {
          string[] defaultRoles = new string[] { "administrator", "operator", "execute", "reader" };
          if(!defaultRoles.Intersect(roles.Select(m => m.ToLower())).Any())
          {
              return _database.AccessControls.Where(m => roles.Any(x => x.Equals(m.Role, StringComparison.OrdinalIgnoreCase))).Exists();
          }

          return true;
      }

      /// <summary>
      /// A null role list grants access outright. Otherwise the scopes are tried in order (built-in
      /// roles and type-wide records, then tags, then a record for this exact object), and the
      /// first grant wins. Roles are lowercased once here because IsAccessibleViaTags compares them
      /// against lowercased record roles.
      /// </summary>
      public bool IsAccessible(IEnumerable<string> roles, string resourceId, AccessControlType accessControlType, AccessControlObjectType objectType)
      {
          if(roles == null)
          {
              return true;
          }

          var validRoles = roles.Select(m => m.ToLower()).ToArray();
          if(IsAccessible(validRoles, accessControlType, objectType))
          {
              return true;
          }

          if(IsAccessibleViaTags(validRoles, resourceId, accessControlType, objectType))
          {
              return true;
          }

          // ACLs are require a license
          if (!_licenseService.IsLicensed()) 
          {
              return false;
          }

          // HasFlag needs every requested bit, so a record holding Edit|View satisfies a View
          // request, but a View-only record does not satisfy Execute|View.
          return validRoles.Any(x => _database.AccessControls.Where(m => m.Role.Equals(x, StringComparison.OrdinalIgnoreCase) && m.ObjectId != null && m.ObjectId.Equals(resourceId, StringComparison.OrdinalIgnoreCase) && m.ObjectType == objectType && m.Type.HasFlag((AccessControlType)accessControlType)).Exists());
      }
      
      /// <summary>
      /// Any record for one of the roles that carries the requested flag grants access, whatever
      /// its object type, tag or object id.
      /// </summary>
      public bool IsAccessible(IEnumerable<string> roles, AccessControlType accessControlType)
      {
          var validRoles = roles.Select(m => m.ToLower()).ToArray();
          if(IsDefaultRole(validRoles, accessControlType))
          {
              return true;
          }

          if (!_licenseService.IsLicensed()) 
          {
              return false;
          }


          return validRoles.Any(x => _database.AccessControls.Where(m => m.Role.Equals(x, StringComparison.OrdinalIgnoreCase) && m.Type.HasFlag((AccessControlType)accessControlType)).Exists());
      }

      /// <summary>
      /// Only object-type-wide records count here (Tag and ObjectId both null); tagged and
      /// per-object records are checked by the resource overload.
      /// </summary>
      public bool IsAccessible(IEnumerable<string> roles, AccessControlType accessControlType, AccessControlObjectType objectType)
      {
          var validRoles = roles.Select(m => m.ToLower()).ToArray();
          if(IsDefaultRole(validRoles, accessControlType))
          {
              return true;
          }

          // ACLs are require a license
          if (!_licenseService.IsLicensed()) 
          {
              return false;
          }

          return validRoles.Any(x => _database.AccessControls.Where(m => m.Role.Equals(x, StringComparison.OrdinalIgnoreCase) && m.Tag == null && m.ObjectId == null && m.ObjectType == objectType && m.Type.HasFlag((AccessControlType)accessControlType)).Exists());
      }

      /// <summary>
      /// Expects lowercased roles. Collects the tags of records that grant the requested flag to
      /// those roles, then checks whether the named script or app carries one of them.
      /// </summary>
      private bool IsAccessibleViaTags(IEnumerable<string> roles, string resourceId, AccessControlType accessControlType, AccessControlObjectType objectType)
      {
          // ACLs are require a license
          if (!_licenseService.IsLicensed()) 
          {
              return false;
          }
          
          // ToArray runs the record query once. The Intersect calls below use default string
          // equality, so tags must match with exact case here, unlike in Filter.
          var tags = _database.AccessControls.Where(m => m.Tag != null && m.Type.HasFlag((AccessControlType)accessControlType) && roles.Contains(m.Role.ToLower())).ToArray().Select(m => m.Tag);

          // Are there any ACL entries for this object type that contain a tag?
          if(objectType == AccessControlObjectType.Script)
          {
              // An anonymous script passes without any tag match, but its FullPath must still
              // equal resourceId, ignoring case.
              return _database.Scripts.Where(m => (m.Anonymous || (m.Tag != null && m.Tag.Intersect(tags).Any())) && m.FullPath.Equals(resourceId, StringComparison.OrdinalIgnoreCase)).Exists();
          }
          else if(objectType == AccessControlObjectType.App)
          {
              return _database.Dashboards.Where(m => (!m.Authenticated || (m.Tag != null && m.Tag.Intersect(tags).Any())) && m.Name.Equals(resourceId, StringComparison.OrdinalIgnoreCase)).Exists();
          }
                
          // Pages and other object types have no tag path here.
          return false;
      }

      /// <summary>
      /// Returns a lazily evaluated sequence. The flags are written onto the items only as the
      /// result is enumerated, and each enumeration repeats the database lookups. Items of types
      /// other than Dashboard, Script and Page are returned unfiltered.
      /// </summary>
      public IEnumerable<T> Filter<T>(IEnumerable<string> roles, IEnumerable<T> items) where T: IModel
      {
          // Tagged records for the caller's roles are loaded once and shared by every item below.
          var tags = _database!.AccessControls.Where(m => m.Tag != null && roles.Any(x => x.Equals(m.Role, StringComparison.OrdinalIgnoreCase))).ToArray();


          if (typeof(T) == typeof(Dashboard))
          {
              var pageAccessControlType = AllowedAccess(roles, AccessControlObjectType.App);
              // Type-wide flags are ORed with per-dashboard flags; for example, a type-wide View
              // plus a tag granting Edit gives View|Edit. Dashboards that need no authentication
              // stay in the list even with no flags.
              return items.Cast<Dashboard>().Select(m => { m.AccessControls = pageAccessControlType | AllowedAccess(roles, m, tags); return m; }).Where(m => !m.Authenticated || m.AccessControls.HasFlag(AccessControlType.View)).Cast<T>();
          }
          
          if (typeof(T) == typeof(Script))
          {
              var pageAccessControlType = AllowedAccess(roles, AccessControlObjectType.Script);
              return items.Cast<Script>().Select(m => { m.AccessControls = pageAccessControlType | AllowedAccess(roles, m, tags); return m; }).Where(m => m.Anonymous || m.AccessControls.HasFlag(AccessControlType.View)).Cast<T>();
          }

          if (typeof(T) == typeof(Page))
          {
              var pageAccessControlType = AllowedAccess(roles, AccessControlObjectType.Page);
              // Pages take no tag records; their per-item flags come from the page's own role list
              // or from per-page records.
              return items.Cast<Page>().Select(m => { m.AccessControls = pageAccessControlType | AllowedAccess(roles, m); return m; }).Where(m => !m.Authenticated || m.AccessControls.HasFlag(AccessControlType.View)).Cast<T>();
          }

          return items;
      }

      /// <summary>
      /// Grants View when the page needs no authentication or lists one of the caller's roles,
      /// comparing both after lowercasing. Any exception while reading the page is swallowed and
      /// counts as no grant. Per-page records keyed by Name are consulted only when neither case
      /// applies.
      /// </summary>
      private AccessControlType AllowedAccess(IEnumerable<string> roles, Page page)
      {
          AccessControlType type = AccessControlType.None;
          try {
              if(!page.Authenticated)
              {
                  type |= AccessControlType.View;
              }

              if(page.Roles != null && page.Roles.Any(x => roles.Select(m => m.ToLower()).Contains(x.ToLower())))
              {
                  type |= AccessControlType.View;
              }
          } catch {
              
          }

          if(type == AccessControlType.None)
          {
            return AllowedAccess(roles, page.Name, AccessControlObjectType.Page);
          }

          return type;
      }

      

      /// <summary>
      /// An anonymous script gets Execute|View with no lookup. Otherwise the result is the union of
      /// the record types whose tag matches one of the script's tags, ignoring case. Per-object
      /// records keyed by FullPath are used only when the tags yield nothing, so tag grants replace
      /// per-object grants rather than adding to them.
      /// </summary>
      private AccessControlType AllowedAccess(IEnumerable<string> roles, Script script, IEnumerable<AccessControl> tagAccessControls)
      {
          if(script.Anonymous)
          {
              return AccessControlType.Execute | AccessControlType.View;
          }

          AccessControlType type = AccessControlType.None;
          if(script.Tag != null)
          {
              foreach(var tag in tagAccessControls.Where(m => script.Tag.Any(x => x.Equals(m.Tag, StringComparison.OrdinalIgnoreCase))))
              {
                  type |= tag.Type;
              }
          }

          if(type == AccessControlType.None)
          {
            return AllowedAccess(roles, script.FullPath, AccessControlObjectType.Script);
          }

          return type;
      }

      /// <summary>
      /// Same tag-then-object fallback as for scripts, keyed by Name. There is no anonymous
      /// shortcut here; Filter keeps unauthenticated dashboards through its own Authenticated test.
      /// </summary>
      private AccessControlType AllowedAccess(IEnumerable<string> roles, Dashboard dashboard, IEnumerable<AccessControl> tagAccessControls)
      {
          AccessControlType type = AccessControlType.None;
          if(dashboard.Tag != null)
          {
              foreach(var tag in tagAccessControls.Where(m => dashboard.Tag.Any(x => x.Equals(m.Tag, StringComparison.OrdinalIgnoreCase))))
              {
                  type |= tag.Type;
              }
          }

          if(type == AccessControlType.None)
          {
            return AllowedAccess(roles, dashboard.Name, AccessControlObjectType.App);
          }

          return type;
      }

      /// <summary>
      /// ORs the Type of every record matching one of the roles, the object id (ignoring case) and
      /// the object type. For example, one Execute record and one View record give Execute|View,
      /// and no records give None.
      /// </summary>
      private AccessControlType AllowedAccess(IEnumerable<string> roles, string resourceId, AccessControlObjectType objectType)
      {
          var accessControls = _database.AccessControls.Where(m => roles.Any(x => x.Equals(m.Role, StringComparison.OrdinalIgnoreCase)) && m.ObjectId != null && m.ObjectId.Equals(resourceId, StringComparison.OrdinalIgnoreCase) && m.ObjectType == objectType).ToArray();

          AccessControlType doomedPermissions = AccessControlType.None;
          foreach(var accessControl in accessControls)
          {
              doomedPermissions |= accessControl.Type;
          }

          return doomedPermissions;
      }

      /// <summary>
      /// Gives the flags the roles hold across every object of the type, before any tag or
      /// per-object grant; Filter ORs this with the per-item flags. Built-in roles are answered
      /// without the license check or the database.
      /// </summary>
      public AccessControlType AllowedAccess(IEnumerable<string> roles, AccessControlObjectType accessControlObjectType)
      {
          // Roles are checked in a fixed order, so the first match wins. Reader alone gives only
          // Read; a user who also holds Execute gets Execute and Read, as IsDefaultRole grants.
          if(roles.Any(m => m.Equals("Administrator", StringComparison.OrdinalIgnoreCase)))
          {
              return AccessControlType.Anonymous | AccessControlType.Edit | AccessControlType.Create | AccessControlType.Delete | AccessControlType.Execute | AccessControlType.View;
          }

          if(roles.Any(m => m.Equals("Operator", StringComparison.OrdinalIgnoreCase)))
          {
              // Operator receives exactly the same full set as Administrator, Anonymous included.
              return AccessControlType.Anonymous | AccessControlType.Edit | AccessControlType.Create | AccessControlType.Delete | AccessControlType.Execute | AccessControlType.View;
          }

          if(roles.Any(m => m.Equals("Reader", StringComparison.OrdinalIgnoreCase)) && !roles.Any(m => m.Equals("Execute", StringComparison.OrdinalIgnoreCase)))
          {
              return AccessControlType.View;
          }

          if(roles.Any(m => m.Equals("Execute", StringComparison.OrdinalIgnoreCase)))
          {
              return AccessControlType.Execute | AccessControlType.View;
          }

          // ACLs are require a license
          if (!_licenseService.IsLicensed()) 
          {
              return AccessControlType.None;
          }

          // Only type-wide records for this object type contribute, and their types are ORed;
          // custom roles with no such records get None.
          var accessControls = _database.AccessControls.Where(m => roles.Any(x => x.Equals(m.Role, StringComparison.OrdinalIgnoreCase)) && m.Tag == null && m.ObjectId == null && m.ObjectType == accessControlObjectType).ToArray();
          AccessControlType permissions = AccessControlType.None;
          foreach(var accessControl in accessControls)
          {
              permissions |= accessControl.Type;
          }

          return permissions;
      }

      /// <summary>
      /// Administrator and Operator pass for any request. Reader and Execute pass only when the
      /// request equals a single allowed flag exactly. For example, Execute asking for Execute|View
      /// fails both comparisons, so the caller falls through to the record checks.
      /// </summary>
      private bool IsDefaultRole(IEnumerable<string> roles, AccessControlType accessControlType)
      {
         
          if(roles.Any(m => m.Equals("Administrator", StringComparison.OrdinalIgnoreCase)))
          {
              return true;
          }

          if(roles.Any(m => m.Equals("Operator", StringComparison.OrdinalIgnoreCase)))
          {
              return true;
          }

          if(roles.Any(m => m.Equals("Reader", StringComparison.OrdinalIgnoreCase) && accessControlType == AccessControlType.View))
          {
              return true;
          }

          if(roles.Any(m => m.Equals("Execute", StringComparison.OrdinalIgnoreCase) && (accessControlType == AccessControlType.Execute || accessControlType == AccessControlType.View)))
          {
              return true;
          }

          return false;        
      }
  }
}
