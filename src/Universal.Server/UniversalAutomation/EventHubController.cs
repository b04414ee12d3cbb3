/*
 * Lists, reads, updates, creates and deletes event hubs. Reads come straight from IDatabase, while
 * every write goes through the configuration service together with the caller's identity. Each
 * write endpoint refuses with BadRequest while git sync is enabled in one-way mode, and it is also
 * barred in Demo mode. After a write, the controller reads the database again. It either returns
 * the stored hub or, on delete, confirms that the hub is gone.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using PowerShellUniversal;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace UniversalAutomation
{
    [Authorize]
    [Route("api/v1/eventhub")]
    public class EventHubController : Controller
    {
        private readonly IDatabase _database;
        private readonly IUniversalConfigurationService _configService;

        private readonly IIdentityService _identityService;
        private readonly IGitSyncService _gitSyncService;

        public EventHubController(IDatabase database, IUniversalConfigurationService configService, IIdentityService identityService, IGitSyncService gitSyncService)
        {
            _database = database;
            _configService = configService;
            _identityService = identityService;
            _gitSyncService = gitSyncService;
        }

        [HttpGet]
        [Authorize(Roles = "Administrator,Operator,Execute,Reader")]
        public IEnumerable<EventHub> Get()
        {
            return _database.EventHubs.Get();
        }

        [HttpGet]
        [Route("connections")]
        [Authorize(Roles = "Administrator,Operator,Execute,Reader")]
        public IEnumerable<EventHubConnection> GetConnections()
        {
            return _database.EventHubConnections.Get();
        }


        [HttpGet]
        [Authorize(Roles = "Administrator,Operator,Reader,Execute")]
        [Route("{id:long}")]
        public EventHub Get([FromRoute]long id)
        {
            return _database.EventHubs.Get(id);
        }

        [HttpPut]
        [Authorize(Roles = "Administrator,Operator")]
        [DisallowedMode("Demo")]
        public async Task<IActionResult> Put([FromBody]EventHub eventHub)
        {
            // Writes are refused when git sync is enabled one-way (the repository follows the remote).
            if(_gitSyncService.IsEnabled && _gitSyncService.Behavior == GitSyncBehavior.OneWay)
            {
                return BadRequest();
            }

            var identity = await _identityService.GetIdentityAsync();
            // Put only changes an existing hub: an unknown id gives NotFound, and new hubs must
            // come through Post.
            var existingEventHub = _database.EventHubs.Get(eventHub.Id);

            if (existingEventHub == null)
            {
                return NotFound();
            }

            await _configService.WriteAndSyncAsync(eventHub, identity);
            // The response is read back from the database after the write, so it reflects what was
            // stored, not the request body.
            return Json(_database.EventHubs.Where(m => m.Id.Equals(eventHub.Id)).FirstOrDefault());
        }

        [HttpPost]
        [Authorize(Roles = "Administrator")]
        [DisallowedMode("Demo")]
        public async Task<IActionResult> Post([FromBody] EventHub eventHub)
        {
            if(_gitSyncService.IsEnabled && _gitSyncService.Behavior == GitSyncBehavior.OneWay)
            {
                return BadRequest();
            }

            var identity = await _identityService.GetIdentityAsync();

            // Names are compared in lower case, so "Hub" and "hub" count as the same hub and the
            // second is rejected.
            var existing = _database.EventHubs.Where(x => x.Name.ToLower() == eventHub.Name.ToLower()).FirstOrDefault();

            if (existing != null)
            {
                return BadRequest("WebSocket already exists.");
            }

            await _configService.WriteAndSyncAsync(eventHub, identity);
            // The new hub is looked up by its exact name to return its stored form, including the
            // id assigned on write.
            return Json(_database.EventHubs.Where(m => m.Name == eventHub.Name).FirstOrDefault());
            
        }

        [HttpDelete]
        [Authorize(Roles = "Administrator,Operator")]
        [Route("{id:long}")]
        [DisallowedMode("Demo")]
        public async Task<IActionResult> Delete([FromRoute] long id)
        {
            if(_gitSyncService.IsEnabled && _gitSyncService.Behavior == GitSyncBehavior.OneWay)
            {
                return BadRequest();
            }

            // An unknown id skips the removal and falls through to NotFound.
            var item = _database.EventHubs.Get(id);

            if (item != null)
            {
                var identity = await _identityService.GetIdentityAsync();
                await _configService.RemoveAndSyncAsync(item, identity);
                // A second read confirms the removal; if the hub is still present, an exception is
                // thrown instead of returning Ok.
                var updated = _database.EventHubs.Get(id);
                if(updated == null)
                {
                    return Ok();
                }

                throw new Exception("Failed to delete Event Hub!");
            }

            return NotFound();
        }
    }
}
