/*
 * Serves admin-only endpoints under api/v1/protocolHandler for protocol handlers. The list comes
 * from the database, and each change is sent with the requester's identity to the configuration
 * service, which writes and syncs it. Update and delete only proceed when a stored handler with
 * the route id exists.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using UniversalAutomation;
using PowerShellUniversal;

namespace Universal.Server.Services
{
    [Route("api/v1/protocolHandler")]
    [Authorize("AdministratorRolePolicy")]
    public class ProtocolHandlerController : Controller
    {
        /// <summary>
        /// Used only for reading here; changes reach storage through the configuration service.
        /// </summary>
        private readonly IDatabase _database;
        private readonly UniversalAutomation.IUniversalConfigurationService _configService;
        private readonly UniversalAutomation.IIdentityService _identityService;

        public ProtocolHandlerController(IDatabase database, UniversalAutomation.IUniversalConfigurationService configService, UniversalAutomation.IIdentityService identityService)
        {
            _database = database;
            _configService = configService;
            _identityService = identityService;
        }

        [HttpGet]
        public IActionResult Get()
        {
            return Json(_database.ProtocolHandlers.ToList());
        }

        /// <summary>
        /// Writes the posted handler as received and returns it unchanged as JSON.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> Post([FromBody] ProtocolHandler item)
        {
            var identity = await _identityService.GetIdentityAsync();
            await _configService.WriteAndSyncAsync(item, identity);

            return Json(item);
        }

        [HttpPut]
        [Route("{id}")]
        public async Task<IActionResult> Put([FromRoute] long id, [FromBody] ProtocolHandler item)
        {
            // Existence check only; a missing id short-circuits to 404 before any identity lookup
            // or write.
            var existingHotKey = _database.ProtocolHandlers.Where(m => m.Id == id).FirstOrDefault();
            if (existingHotKey == null)
            {
                return this.NotFound();
            }

            var identity = await _identityService.GetIdentityAsync();
            await _configService.WriteAndSyncAsync(item, identity);

            return Json(item);
        }
        
        [HttpDelete]
        [Route("{id}")]
        public async Task<IActionResult> Delete([FromRoute] long id)
        {
            var existingHotKey = _database.ProtocolHandlers.Where(m => m.Id == id).FirstOrDefault();
            if (existingHotKey == null)
            {
                return this.NotFound();
            }

            var identity = await _identityService.GetIdentityAsync();
            // Passes the stored handler, not a client-supplied one, to removal and returns 200.
            await _configService.RemoveAndSyncAsync(existingHotKey,identity);
            return this.Ok();
            
        }

    }
}
