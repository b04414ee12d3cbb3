/*
 * An ASP.NET Core API under api/v1/accessControl that lets any authenticated caller check what its
 * role claims allow and read stored access-control rules. Creating, updating and deleting rules
 * require the Administrator policy. Reads query the database directly. Post and Put both pass the
 * rule and the caller's identity to the configuration service to write and sync. Delete removes
 * the rule from the database first, then from the configuration.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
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

        [Route("adminConsole"), HttpGet]
        public bool AdminConsole()
        {
            // Only ClaimTypes.Role claims are passed, so a user with roles Operator and Reader
            // sends just those two names and ignores all other claims.
            return accessControlService.IsAdminConsoleAccessible(this.User.Claims.Where(m => m.Type == ClaimTypes.Role).Select(m => m.Value));
        }

        [Route("access/{objectType}"), HttpGet]
        public AccessControlType Access([FromRoute] AccessControlObjectType objectType)
        {
            // The objectType route value binds to the AccessControlObjectType enum, and the same
            // role names as AdminConsole are used.
            return accessControlService.AllowedAccess(this.User.Claims.Where(m => m.Type == ClaimTypes.Role).Select(m => m.Value), objectType);
        }

        [HttpGet]
        public IEnumerable<AccessControl> Get()
        {
            return _database.AccessControls.Get();
        }

        [Route("tag/{tag}"), HttpGet]
        public IEnumerable<AccessControl> GetByTag([FromRoute] string tag)
        {
            // The tag match ignores case, so a request for "Prod" also returns rules tagged
            // "prod".
            return _database.AccessControls.Where(m => m.Tag.Equals(tag, StringComparison.OrdinalIgnoreCase)).ToArray();
        }

        /// <summary>
        /// The {**path} catch-all lets the path contain slashes, such as folder/sub/script.ps1.
        /// </summary>
        [Route("script/{**path}"), HttpGet]
        public IEnumerable<AccessControl> GetByScript([FromRoute] string path)
        {
            var script = _database.Scripts.GetScript(path);

            // Rules are matched against the stored script's FullPath, not the raw route text, and
            // the comparison ignores case.
            return _database.AccessControls.Where(m => m.ObjectId.Equals(script.FullPath, StringComparison.OrdinalIgnoreCase)).ToArray();
        }

        [HttpGet, Route("objectType/{**objectType}")]
        public IEnumerable<AccessControl> GetByObjectType([FromRoute] AccessControlObjectType objectType)
        {
            return _database.AccessControls.Where(m => m.ObjectType == objectType).ToArray();
        }

        [HttpPost]
        [Authorize("Administrator")]
        public async Task<IActionResult> Post([FromBody] AccessControl accessControl)
        {
            var identity = await _identityService.GetIdentityAsync();

            // Post and Put make the identical call. The JSON returned is the object as received,
            // sent after the write and sync finish.
            await _configService.WriteAndSyncAsync(accessControl, identity);

            return Json(accessControl);
        }

        [HttpPut]
        [Authorize("Administrator")]
        public async Task<IActionResult> Put([FromBody] AccessControl accessControl)
        {
            var identity = await _identityService.GetIdentityAsync();

            await _configService.WriteAndSyncAsync(accessControl, identity);

            return Json(accessControl);
        }

        [HttpDelete]
        [Authorize("Administrator")]
        [Route("{id}")]
        public async Task<IActionResult> Delete([FromRoute] long id)
        {
            var identity = await _identityService.GetIdentityAsync();
            var accessControl = _database.AccessControls.Get(id);
            
            // An unknown id returns 404 before anything is removed.
            if (accessControl == null)
            {
                return NotFound();
            }
            
            // The database row is deleted before the configuration copy is removed and synced.
            _database.AccessControls.Delete(accessControl);
            await _configService.RemoveAndSyncAsync(accessControl, identity);

            return Ok();
        }
    }
}
