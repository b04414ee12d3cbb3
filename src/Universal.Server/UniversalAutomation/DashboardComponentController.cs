/*
 * Lists the app component commands offered by extension modules, creates instances of them and
 * returns their parameters, and turns designer components into PowerShell script. Get builds the
 * catalogue of component commands. InstantiateComponent and GetProperties both call Get first and
 * answer NotFound for any type name that is not in it. Only after that check do they pass the name
 * to the component service. InstantiateComponent also reads the client's page id from a request
 * header and the session id from server session storage, and it serializes the created component
 * itself.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using PowerShellUniversal;
using System;
using System.Collections.Generic;
using System.Linq;
using Universal.Server.Utilities;
using UniversalDashboard.Models;
using UniversalDashboard.Utilities;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Primitives;

namespace UniversalAutomation
{

    [Authorize]
    [Route("api/v1/dashboardcomponent")]
    [Feature(Features.Dashboards)]
    public class DashboardComponentController : Controller
    {
        private readonly IDatabase _database;
        private readonly IAppSerializer _appSerializer;
        private readonly IAppComponentService _appComponentService;

        public DashboardComponentController(IDatabase database, IAppSerializer appSerializer, IAppComponentService appComponentService)
        {
            _database = database;
            _appSerializer = appSerializer;
            _appComponentService = appComponentService;
        }


        [HttpGet]
        [Authorize(Roles = "Administrator,Operator,Reader,Execute")]
        public IEnumerable<ExtensionCommand> Get()
        {
            // Only modules flagged as extensions are searched, and the query is materialized once
            // before their commands are flattened.
            var modules = _database.Modules.Where(m => m.Extension).ToList();
            // The category match ignores case, and DistinctBy keeps only the first command for
            // each name. If two extension modules both export a component with the same name, the
            // list shows one entry, ordered by name.
            var commands = modules.SelectMany(m => m.Commands)
                .Where(m => m.Category.EqualsIgnoreCase("app/component"))
                .DistinctBy(m => m.Name)
                .OrderBy(m => m.Name)
                .ToArray();

            return commands;
        }

        [HttpPost]
        [Authorize(Roles = "Administrator,Operator,Reader,Execute")]
        [Route("{type}")]
        public IActionResult InstantiateComponent([FromRoute]string type, [FromBody]System.Collections.Generic.Dictionary<string, object> properties)
        {
            var availableTypes = Get();
            // The lookup by type name is an exact, case-sensitive match, unlike the category
            // filter in Get.
            var command = availableTypes.FirstOrDefault(c => c.Name == type);

            if (command == null)
            {
                return NotFound();
            }

            var request = new DashboardExecuteEndpointRequest();

            var connectionHeader = new StringValues();

            // If the header is absent, PageId keeps its default value.
            if (this.HttpContext.Request.Headers.TryGetValue("UDConnectionId", out connectionHeader) == true)
            {
                request.PageId = connectionHeader;
            }

            var session = new byte[16];

            // The stored session value is read as the bytes of a Guid and passed on in string
            // form; without a session entry SessionId keeps its default.
            if (this.HttpContext.Session.TryGetValue("SessionId", out session) == true)
            {
                request.SessionId = new Guid(session).ToString();
            }

            var dashId = this.HttpContext.GetDashboardId();
            var result = _appComponentService.CreateComponent(dashId, request.SessionId, request.PageId, command.Name, properties);
            // Newtonsoft with CustomContractResolver builds the JSON text here, which goes back as
            // raw content rather than through the MVC formatter.
            var json = Newtonsoft.Json.JsonConvert.SerializeObject(result, Newtonsoft.Json.Formatting.None, new Newtonsoft.Json.JsonSerializerSettings { ContractResolver = new CustomContractResolver() });
            return Content(json, "application/json");
        }

        [HttpPost]
        [Authorize(Roles = "Administrator,Operator,Reader,Execute")]
        [Route("code")]
        public IActionResult SerializeToPowerShell([FromBody] DesignerApp app)
        {
            // Only the app's Components collection is passed to the serializer.
            var script = _appSerializer.Serialize(app.Components);
            return Content(script, "text/plain");
        }

        [HttpGet]
        [Authorize(Roles = "Administrator,Operator,Reader,Execute")]
        [Route("{type}/properties")]
        public IActionResult GetProperties(string type)
        {
            var availableTypes = Get();
            var command = availableTypes.FirstOrDefault(c => c.Name == type);

            if(command == null)
            {
                return NotFound();
            }

            var properties = _appComponentService.GetParameters(command.Name);
            return Json(properties);
        }
    }
}
