/*
 * Exposes admin-only REST endpoints for file associations under api/v1/FileAssociation. Reads go
 * straight to the database. Every create, update and delete passes the entity and the caller's
 * identity, fetched per request, to the configuration service, which writes and syncs it. Update
 * and delete first look up the route id in the database and return 404 when it is absent, so
 * nothing is written or removed for an unknown id.
 */
using System.Management.Automation;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using UniversalAutomation;
using PowerShellUniversal;
using System.Management.Automation.Language;

namespace Universal.Server.Services
{
    [Route("api/v1/FileAssociation")]
    [Authorize("AdministratorRolePolicy")]
    public class FileAssociationController : Controller
    {
        /// <summary>
        /// Only read in this controller, for listing and existence checks; changes reach storage
        /// through the configuration service.
        /// </summary>
        private readonly IDatabase _database;
        private readonly UniversalAutomation.IUniversalConfigurationService _configService;
        private readonly UniversalAutomation.IIdentityService _identityService;

        public FileAssociationController(IDatabase database, UniversalAutomation.IUniversalConfigurationService configService, UniversalAutomation.IIdentityService identityService)
        {
            _database = database;
            _configService = configService;
            _identityService = identityService;
        }

        [HttpGet]
        public IActionResult Get()
        {
            return Json(_database.FileAssociations.ToList());
        }

        [HttpPost]
        public async Task<IActionResult> Post([FromBody] FileAssociation fileAssociation)
        {
            var identity = await _identityService.GetIdentityAsync();
            await _configService.WriteAndSyncAsync(fileAssociation, identity);

            return Json(fileAssociation);
        }

        [HttpPut]
        [Route("{id}")]
        public async Task<IActionResult> Put([FromRoute] long id, [FromBody] FileAssociation fileAssociation)
        {
            // The lookup only decides between 404 and saving. The request body, not the record
            // found here, is what is passed on to be written.
            var existingHotKey = _database.FileAssociations.Where(m => m.Id == id).FirstOrDefault();
            if(existingHotKey == null)
            {
                return this.NotFound();
            }

            var identity = await _identityService.GetIdentityAsync();
            await _configService.WriteAndSyncAsync(fileAssociation, identity);

            return Json(fileAssociation);
        }
        
        [HttpDelete]
        [Route("{id}")]
        public async Task<IActionResult> Delete([FromRoute] long id)
        {
            var existingHotKey = _database.FileAssociations.Where(m => m.Id == id).FirstOrDefault();
            if (existingHotKey == null)
            {
                return this.NotFound();
            }

            var identity = await _identityService.GetIdentityAsync();
            // Removes the stored record found above rather than anything supplied by the client,
            // then answers 200 with an empty body.
            await _configService.RemoveAndSyncAsync(existingHotKey,identity);
            return this.Ok();
            
        }

    }
}
