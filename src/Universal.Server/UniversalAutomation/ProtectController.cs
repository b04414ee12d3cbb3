/*
 * Serves protect events and protect configurations under api/v1/protect. Events are paged
 * newest-first from the database, and posted events are stored and then raised to the job service.
 * Configurations are read directly from the database. Creates, updates and deletes instead go
 * through the configuration service along with the caller's identity. Those writes are refused
 * with 400 whenever git sync is enabled with Read behavior.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using PowerShellUniversal;
using PowerShellUniversal.Protect;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using UniversalAutomation.Common;

namespace UniversalAutomation
{
    [Authorize]
    [Route("api/v1/protect")]
    public class ProtectController : Controller
    {
        private readonly IDatabase _database;
        private readonly IGitSyncService _gitSyncService;
        private readonly IUniversalConfigurationService _configService;
        private readonly IIdentityService _identityService;
        private readonly IJobService _jobService;

        public ProtectController(IDatabase database, IGitSyncService gitSyncService, IUniversalConfigurationService configService, IIdentityService identityService, IJobService jobService)
        {
            _database = database;
            _gitSyncService = gitSyncService;
            _configService = configService;
            _identityService = identityService;
            _jobService = jobService;
        }

        [HttpGet]
        [Authorize(Roles = "Administrator,Operator,Execute,Reader")]
        public IActionResult Get([FromQuery]int page = 0, [FromQuery]int pageSize = 50)
        {
            // Rows skipped are pageSize * page, so page is zero-based: page 2 with pageSize 50
            // skips 100 rows and returns the next 50, newest timestamp first.
            var results = _database.ProtectEvents.Page(x => x.Timestamp, OrderDirection.Descending, pageSize * page, pageSize);

            return Json(results);
        }

        [HttpPost]
        [Authorize]
        public IActionResult Post([FromBody]ProtectEvent protectEvent)
        {
            // Any authenticated caller may post, with no role required. The event is inserted and
            // then handed to the job service as a ProtectEvent trigger.
            _database.ProtectEvents.Insert(protectEvent);
            _jobService.TriggerEvent(EventType.ProtectEvent, protectEvent);

            return Ok();
        }

        [HttpGet, Route("config")]
        [Authorize(Roles = "Administrator,Operator,Execute,Reader")]
        public IActionResult Get()
        {
            return Json(_database.ProtectConfigs.Get());
        }

        [HttpGet, Route("config/{id:long}")]
        [Authorize(Roles = "Administrator,Operator,Execute,Reader")]
        public ProtectConfiguration Get(long id)
        {
            // When no configuration has this id the result is null, which ASP.NET Core by default
            // answers with 204 No Content.
            return _database.ProtectConfigs.Where(m => m.Id.Equals(id)).FirstOrDefault();
        }

        [HttpGet, Route("config/{id:long}/download")]
        [Authorize(Roles = "Administrator,Operator,Execute,Reader")]
        public IActionResult Download(long id)
        {
            var config = _database.ProtectConfigs.Where(m => m.Id.Equals(id)).FirstOrDefault();

            var serializer = new System.Xml.Serialization.XmlSerializer(typeof(ProtectConfiguration));
            var memoryStream = new MemoryStream();

            using (TextWriter writer = new StreamWriter(memoryStream))
            {
                // The serializer writes through the StreamWriter into the in-memory buffer.
                serializer.Serialize(writer, config);

                // The buffer is copied out with ToArray and returned as an attachment named
                // config.xml with the text/xml content type.
                return File(memoryStream.ToArray(), "text/xml", "config.xml");
            }
        }

        [HttpPut]
        [Authorize(Roles = "Administrator")]
        [Route("config/{id}")]
        public async Task<IActionResult> Update([FromRoute] long id, [FromBody] ProtectConfiguration configuration)
        {
            // With git sync enabled in Read behavior, the request is rejected before any identity
            // lookup or write happens.
            if (_gitSyncService.IsEnabled && _gitSyncService.Behavior == GitSyncBehavior.Read)
            {
                return BadRequest();
            }

            var identity = await _identityService.GetIdentityAsync();

            // The configuration service receives both the body and the identity.
            await _configService.WriteAndSyncAsync(configuration, identity);

            // The response echoes the submitted body rather than a record reloaded from the
            // database.
            return Json(configuration);
        }

        [HttpPost]
        [Authorize(Roles = "Administrator")]
        [Route("config")]
        public async Task<IActionResult> Post([FromBody] ProtectConfiguration configuration)
        {
            // Same git sync Read guard as on update.
            if (_gitSyncService.IsEnabled && _gitSyncService.Behavior == GitSyncBehavior.Read)
            {
                return BadRequest();
            }

            var identity = await _identityService.GetIdentityAsync();

            await _configService.WriteAndSyncAsync(configuration, identity);

            // After the write, the record is reloaded by Name so the response carries stored
            // fields such as Id. If several share the name, the first match is returned.
            return Json(_database.ProtectConfigs.Where(m => m.Name == configuration.Name).FirstOrDefault());
        }

        [HttpDelete]
        [Authorize(Roles = "Administrator,Operator")]
        [Route("config/{id:long}")]
        public async Task<IActionResult> Delete([FromRoute] long id)
        {
            // Same git sync Read guard as on update.
            if (_gitSyncService.IsEnabled && _gitSyncService.Behavior == GitSyncBehavior.Read)
            {
                return BadRequest();
            }

            var config = _database.ProtectConfigs.Get(id);

            if (config != null)
            {
                var identity = await _identityService.GetIdentityAsync();
                await _configService.RemoveAndSyncAsync(config, identity);

                // The configuration is read again to confirm removal. A 200 is returned only when
                // it is gone, otherwise an exception is thrown.
                var result = _database.ProtectConfigs.Get(id);

                if (result == null)
                {
                    return Ok();
                }

                throw new Exception("Failed to delete Configuration!");
            }
            // An id with no stored configuration gives 404 without calling the configuration
            // service.
            return NotFound();
        }
    }
}
