/*
 * Offers admin-only create, list, update and delete endpoints for system events under
 * api/v1/systemEvent. The database serves the listing and the existence checks. Writes and
 * removals go through the configuration service together with the caller's identity, fetched on
 * each call. Unknown ids on update or delete yield 404 without any change.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using UniversalAutomation;
using PowerShellUniversal;

namespace Universal.Server.Services
{
    [Route("api/v1/systemEvent")]
    [Authorize("AdministratorRolePolicy")]
    public class SystemEventController : Controller
    {
        private readonly IDatabase _database;
        private readonly UniversalAutomation.IUniversalConfigurationService _configService;
        private readonly UniversalAutomation.IIdentityService _identityService;

        public SystemEventController(IDatabase database, UniversalAutomation.IUniversalConfigurationService configService, UniversalAutomation.IIdentityService identityService)
        {
            _database = database;
            _configService = configService;
            _identityService = identityService;
        }

        [HttpGet]
        public IActionResult Get()
        {
            // Materializes all system events before serializing them as a JSON array.
            return Json(_database.SystemEvents.ToList());
        }

        [HttpPost]
        public async Task<IActionResult> Post([FromBody] SystemEvent systemEvent)
        {
            var identity = await _identityService.GetIdentityAsync();
            await _configService.WriteAndSyncAsync(systemEvent, identity);

            return Json(systemEvent);
        }

        [HttpPut]
        [Route("{id}")]
        public async Task<IActionResult> Put([FromRoute] long id, [FromBody] SystemEvent systemEvent)
        {
            // Guards against unknown ids; the body, not the found record, is then written.
            var existingHotKey = _database.SystemEvents.Where(m => m.Id == id).FirstOrDefault();
            if(existingHotKey == null)
            {
                return this.NotFound();
            }

            var identity = await _identityService.GetIdentityAsync();
            await _configService.WriteAndSyncAsync(systemEvent, identity);

            return Json(systemEvent);
        }
        
        [HttpDelete]
        [Route("{id}")]
        public async Task<IActionResult> Delete([FromRoute] long id)
        {
            // The record found here is the one removed, so the client supplies only its id.
            var existingItem = _database.SystemEvents.Where(m => m.Id == id).FirstOrDefault();
            if (existingItem == null)
            {
                return this.NotFound();
            }

            var identity = await _identityService.GetIdentityAsync();
            await _configService.RemoveAndSyncAsync(existingItem,identity);
            // Answers 200 with no body; the caller gets no copy of the removed event.
            return this.Ok();
        }

    }
}
