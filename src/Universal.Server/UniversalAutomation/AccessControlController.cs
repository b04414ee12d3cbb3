using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using PowerShellUniversal;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using UniversalAutomation.Common;

namespace UniversalAutomation
{
    /// <summary>
    /// Every action requires an authenticated user; the add, change and delete actions further
    /// require the Administrator role (the provider's "AdministratorRolePolicy").
    /// </summary>
    [Route("api/v1/accessControl")]
    [Authorize]
    public class AccessControlController : Controller
    {
        private readonly IAccessControlService accessControlService;
        private readonly IDatabase _database;
        private readonly IUniversalConfigurationService _configService;
        private readonly IIdentityService _identityService;

        public AccessControlController(IAccessControlService accessControlService, IDatabase database, IUniversalConfigurationService configService, IIdentityService identityService)
        {
            this.accessControlService = accessControlService;
            _database = database;
            _configService = configService;
            _identityService = identityService;
        }

        /// <summary>
        /// Checks if the user can access the admin console.
        /// </summary>
        /// <returns>True if the admin console is accessible; otherwise, false.</returns>
        [Route("adminConsole")]
        [HttpGet]
        public bool AdminConsole()
        {
            // Only role claims are passed, so a user whose identity carries no role claims is
            // judged on an empty role list.
            return accessControlService.IsAdminConsoleAccessible(
                User.Claims.Where(m => m.Type == ClaimTypes.Role)
                           .Select(m => m.Value));
        }

        /// <summary>
        /// Returns the access the user has to the specified object type.
        /// </summary>
        /// <param name="objectType">The object type.</param>
        /// <returns>The allowed access type.</returns>
        [Route("access/{objectType}")]
        [HttpGet]
        public AccessControlType Access([FromRoute] AccessControlObjectType objectType)
        {
            return accessControlService.AllowedAccess(
                User.Claims.Where(m => m.Type == ClaimTypes.Role)
                           .Select(m => m.Value), objectType);
        }

        /// <summary>
        /// With no route template of its own, this answers GET on the controller's base route and
        /// returns every rule.
        /// </summary>
        [HttpGet]
        public IEnumerable<AccessControl> Get()
        {
            return _database.AccessControls.Get();
        }


        [Route("tag/{tag}")]
        [HttpGet]
        public IEnumerable<AccessControl> GetByTag([FromRoute] string tag)
        {
            // Tag matching ignores case, so "Ops" and "ops" return the same rules.
            return _database.AccessControls.Where(m => m.Tag.Equals(tag, StringComparison.OrdinalIgnoreCase)).ToArray();
        }

        /// <summary>
        /// The catch-all parameter lets the script path contain slashes, such as
        /// "folder/sub/run.ps1".
        /// </summary>
        [Route("script/{**path}")]
        [HttpGet]
        public IEnumerable<AccessControl> GetByScript([FromRoute] string path)
        {
            var script = _database.Scripts.GetScript(path);
            // Rules are matched against the script's full path as stored, ignoring case, rather
            // than against the path given in the request.
            return _database.AccessControls.Where(m => m.ObjectId.Equals(script.FullPath, StringComparison.OrdinalIgnoreCase)).ToArray();
        }

        /// <summary>
        /// The catch-all segment is bound to an enum, so only a value that parses as an
        /// AccessControlObjectType binds.
        /// </summary>
        [HttpGet]
        [Route("objectType/{**objectType}")]
        public IEnumerable<AccessControl> GetByObjectType([FromRoute] AccessControlObjectType objectType)
        {
            return _database.AccessControls.Where(m => m.ObjectType == objectType).ToArray();
        }

        /// <summary>
        /// Saves a new access control to the database.
        /// </summary>
        [HttpPost]
        [Authorize("AdministratorRolePolicy")]
        public async Task<IActionResult> Post([FromBody] AccessControl accessControl)
        {
            var identity = await _identityService.GetIdentityAsync();
            // Post and Put take the same path, handing the rule and the caller's identity to the
            // configuration service so the rule reaches the configuration script.
            await _configService.WriteAndSyncAsync(accessControl, identity);

            return Json(accessControl);
        }

        /// <summary>
        /// Saves an existing access control to the database.
        /// </summary>
        [HttpPut]
        [Authorize("AdministratorRolePolicy")]
        public async Task<IActionResult> Put([FromBody] AccessControl accessControl)
        {
            var identity = await _identityService.GetIdentityAsync();
            await _configService.WriteAndSyncAsync(accessControl, identity);

            return Json(accessControl);
        }

        /// <summary>
        /// Deletes the access control specified by id from the database.
        /// </summary>
        [HttpDelete]
        [Route("{id}")]
        [Authorize("AdministratorRolePolicy")]
        public async Task<IActionResult> Delete([FromRoute] long id)
        {
            var identity = await _identityService.GetIdentityAsync();

            // The identity is fetched before the lookup, so it is requested even when the id turns
            // out not to exist.
            var accessControl = _database.AccessControls.Get(id);

            if (accessControl == null)
            {
                return NotFound();
            }

            // The database row is removed before the configuration script is updated.
            _database.AccessControls.Delete(accessControl);

            await _configService.RemoveAndSyncAsync(accessControl, identity);

            return Ok();
        }
    }
}
