/*
 * Manages hotkeys over admin-only endpoints under api/v1/hotkey and lists the key and modifier
 * values a client can choose from. Listing reads the database directly. Create, update and delete
 * hand the entity and the current identity to the configuration service to write and sync. Update
 * and delete return 404 before touching configuration when no stored hotkey matches the route id.
 */
using System.Management.Automation;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using UniversalAutomation;
using PowerShellUniversal;

namespace Universal.Server.Services
{
    [Route("api/v1/hotkey")]
    [Authorize("AdministratorRolePolicy")]
    public class HotKeyController : Controller
    {
        private readonly IDatabase _database;
        private readonly UniversalAutomation.IUniversalConfigurationService _configService;
        private readonly UniversalAutomation.IIdentityService _identityService;

        public HotKeyController(IDatabase database, UniversalAutomation.IUniversalConfigurationService configService, UniversalAutomation.IIdentityService identityService)
        {
            _database = database;
            _configService = configService;
            _identityService = identityService;
        }

        [HttpGet]
        public IActionResult Get()
        {
            return Json(_database.HotKeys.ToList());
        }

        /// <summary>
        /// No existence or duplicate check is made here; the body is written as sent and echoed
        /// back as JSON.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> Post([FromBody] HotKey hotKey)
        {
            var identity = await _identityService.GetIdentityAsync();
            await _configService.WriteAndSyncAsync(hotKey, identity);
            return Json(hotKey);
        }

        [HttpPut]
        [Route("{id}")]
        public async Task<IActionResult> Put([FromRoute] long id, [FromBody] HotKey hotKey)
        {
            // The found record is only a guard; the request body, not this record, is what gets
            // written.
            var existingHotKey = _database.HotKeys.Where(m => m.Id == id).FirstOrDefault();
            if(existingHotKey == null)
            {
                return this.NotFound();
            }

            var identity = await _identityService.GetIdentityAsync();
            await _configService.WriteAndSyncAsync(hotKey, identity);

            return Json(hotKey);
        }
        
        [HttpDelete]
        [Route("{id}")]
        public async Task<IActionResult> Delete([FromRoute] long id)
        {
            var existingHotKey = _database.HotKeys.Where(m => m.Id == id).FirstOrDefault();
            if (existingHotKey == null)
            {
                return this.NotFound();
            }

            var identity = await _identityService.GetIdentityAsync();
            // Removes the stored record rather than anything from the client and answers 200 with
            // an empty body.
            await _configService.RemoveAndSyncAsync(existingHotKey,identity);
            return this.Ok();
        }

        /// <summary>
        /// Returns one {Name, Value} pair per name of the Keys enum, where Value is the integer
        /// behind that name. Names that alias the same value each appear separately with that
        /// shared Value.
        /// </summary>
        [Route("key")]
        [HttpGet]
        public IActionResult Keys()
        {
            List<string> result = new List<string>();
            foreach (var name in Enum.GetNames(typeof(Keys)))
            {
                result.Add(name.ToString());
            }

            return Json(result.Select(m => new { Name = m, Value = (int)Enum.Parse<Keys>(m)}));
        }

        /// <summary>
        /// Uses the same shape for ModifierKeys; only declared names are listed, never combinations
        /// of them.
        /// </summary>
        [Route("modifier")]
        [HttpGet]
        public IActionResult Modifiers()
        {
            List<string> result = new List<string>();
            foreach (var name in Enum.GetNames(typeof(ModifierKeys)))
            {
                result.Add(name.ToString());
            }
            return Json(result.Select(m => new { Name = m, Value = (int)Enum.Parse<ModifierKeys>(m) }));
        }
    }
}
