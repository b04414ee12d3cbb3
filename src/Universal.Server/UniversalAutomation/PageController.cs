/*
 * Exposes page records over HTTP. Administrators and operators can read a single page, subject to
 * an access-control check. Two list endpoints filter pages by their Authenticated flag and Roles,
 * and create, update and delete endpoints write through the configuration service. The write
 * endpoints refuse with 400 while git sync is enabled with the Ignore behavior. Lists are
 * serialized with Newtonsoft using camelCase names and automatic type names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using PowerShellUniversal;
using UniversalAutomation.Common;
using UniversalAutomation.Common.Interfaces;
using UniversalAutomation.Services;

namespace UniversalAutomation;

[Route("api/v1/page")]
[Feature(PowerShellUniversal.Features.Endpoints)]
public class PageController : Controller
{
    private readonly IDatabase _database;
    private readonly Microsoft.Extensions.Logging.ILogger _logger;
    private readonly IUniversalConfigurationService _configService;
    private readonly IIdentityService _identityService;
    private readonly IAccessControlService _accessControlService;
    private readonly IGitSyncService _gitSyncService;

    public PageController(IDatabase database, Microsoft.Extensions.Logging.ILogger<EndpointController> logger, IUniversalConfigurationService configService, IIdentityService identityService, IAccessControlService accessControlService, IGitSyncService gitSyncService)
    {
        _database = database;
        _logger = logger;
        _configService = configService;
        _identityService = identityService;
        _accessControlService = accessControlService;
        _gitSyncService = gitSyncService;
    }

    [HttpGet]
    [Route("{id:long}")]
    [Authorize(Roles = "Administrator,Operator")]
    public IActionResult Get([FromRoute]long id)
    {
        var page = _database.Pages.Get(id);

        if (page == null)
        {
            return NotFound();
        }
        
        // The role attribute admits only administrators and operators, and this per-page check can
        // still deny view access with 403.
        if (!_accessControlService.IsAccessible(this.User.GetRoles(), page.Name, AccessControlType.View, AccessControlObjectType.Page))
        {
            return StatusCode(403);
        }
        
        return Json(page);
    }

    [HttpGet]
    [Route("view")]
    [AllowAnonymous]
    [Authorize]
    public IActionResult ViewPages()
    {
        // Only enabled anonymous methods count; when one exists, unauthenticated callers are
        // challenged instead of receiving the page list.
        if (_database.AuthenticationMethods.Where(m => m.Type == AuthenticationType.Anonymous && m.Disabled == false)
                .Exists() && !User.Identity.IsAuthenticated)
        {
            // Allow people to go to a page if anonymous authentication is on. This is how
            // people get redirected to a page after authenticated.
            return Challenge();
        }

        var userAuthed = User.Identity.IsAuthenticated;
        // Pages with Authenticated false are always listed. Authenticated ones are listed only for
        // signed-in users, and only when Roles is null or shares a role with the user; an empty
        // Roles list hides the page from everyone here.
        var pages =_database.Pages.Get().Where(m => m.Authenticated == false
                                                    || (m.Authenticated && userAuthed &&(m.Roles == null || m.Roles.Any(a => this.User.GetRoles().Contains(a)))));
        
        // ShowLogout is set to mirror Authenticated on each listed page before serialization.
        foreach(var page in pages)
        {
            page.ShowLogout = page.Authenticated;
        }
        
        // TypeNameHandling.Auto writes a $type entry wherever a value's runtime type differs from
        // its declared type.
        var json = JsonConvert.SerializeObject(pages, new JsonSerializerSettings()
        {
            TypeNameHandling = TypeNameHandling.Auto,
            ContractResolver = new CamelCasePropertyNamesContractResolver(),
            MetadataPropertyHandling = MetadataPropertyHandling.Ignore
        });

        return Content(json, "application/json");
    }

    [HttpGet]
    [Authorize]
    public IActionResult Get()
    {
        IEnumerable<PowerShellUniversal.Page> pages;

        // Administrators and operators see every page. Other callers get the same role filter as
        // ViewPages, and [Authorize] already ensures they are signed in.
        if (User.IsInRole("Administrator") || User.IsInRole("Operator"))
        {
            pages = _database.Pages.Get();
        }
        else
        {
            pages = _database.Pages.Get().Where(m => m.Authenticated == false
                                                        || (m.Authenticated && (m.Roles == null || m.Roles.Any(a => this.User.GetRoles().Contains(a)))));
        }
        
        var json = JsonConvert.SerializeObject(pages, new JsonSerializerSettings()
        {
            TypeNameHandling = TypeNameHandling.Auto,
            ContractResolver = new CamelCasePropertyNamesContractResolver(),
            MetadataPropertyHandling = MetadataPropertyHandling.Ignore
        });

        return Content(json, "application/json");
    }

    [DisallowedMode(ConfigurationMode.Demo)]
    [HttpPut]
    [Authorize(Roles = "Administrator,Operator")]
    [Route("{id:long}")]
    public async Task<IActionResult> Put([FromRoute] long id, [FromQuery]bool ignoreContent = false)
    {
	    if (_gitSyncService.IsEnabled && _gitSyncService.Behavior == GitSyncBehavior.Ignore)
	    {
		    return BadRequest();
	    }
	    
	    var identity = await _identityService.GetIdentityAsync();
        // The route id is only used to confirm the page exists; without ignoreContent, the page
        // written is the one parsed from the body.
        var existingPage = _database.Pages.Where(m => m.Id == id).FirstOrDefault();

        if (existingPage is null)
        {
            return NotFound();
        }

        using var reader = new StreamReader(HttpContext.Request.Body);
        var json = await reader.ReadToEndAsync();

        var page = JsonConvert.DeserializeObject<Page>(json, new JsonSerializerSettings()
        {
            TypeNameHandling = TypeNameHandling.Auto,
            MetadataPropertyHandling = MetadataPropertyHandling.Ignore
        });

        if (page is not null)
        {
            // Only the six metadata fields are taken from the body. They are set on a clone of the
            // stored page, so the stored content is kept and the object returned by the query is
            // not changed.
            if (ignoreContent)
            {
                // We are only updating metadata
                existingPage = existingPage.Clone();
                existingPage.Authenticated = page.Authenticated;
                existingPage.Description = page.Description;
                existingPage.Group = page.Group;
                existingPage.Name = page.Name;
                existingPage.Roles = page.Roles;
                existingPage.Url = page.Url;
				page = existingPage;
            }
            try
            {
	            // Write failures are logged and returned as 400 carrying the exception message.
	            await _configService.WriteAndSyncAsync(page, identity);
            }
            catch (Exception ex)
            {
	            _logger.LogError(ex, "Error writing configuration.");
	            return BadRequest(ex.Message);
            }
            
            return Json(page);
        }
        
        // Reached when the body parses to null, such as the JSON literal null.
        return BadRequest();
    }

    [HttpPost]
    [Authorize(Roles = "Administrator,Operator")]
    [DisallowedMode(ConfigurationMode.Demo)]
    public async Task<IActionResult> Post()
    {
	    if (_gitSyncService.IsEnabled && _gitSyncService.Behavior == GitSyncBehavior.Ignore)
	    {
		    return BadRequest();
	    }
	    
	    var identity = await _identityService.GetIdentityAsync();

        using var reader = new StreamReader(HttpContext.Request.Body);
        var json = await reader.ReadToEndAsync();

        var page = JsonConvert.DeserializeObject<Page>(json, new JsonSerializerSettings()
        {
            TypeNameHandling = TypeNameHandling.Auto,
            MetadataPropertyHandling = MetadataPropertyHandling.Ignore
        });
        try
        {
	        await _configService.WriteAndSyncAsync(page, identity);
        }
        catch (Exception ex)
        {
	        _logger.LogError(ex, "Error writing configuration.");
	        return BadRequest(ex.Message);
        }

        // The saved page is looked up by name, so the response carries the id the store assigned;
        // if no page has that name, null is serialized.
        var savedPage = _database.Pages.Where(m => m.Name == page.Name).FirstOrDefault();
        
        // can't trust our "page", it could have any id btw.
        return Json(savedPage);
    }

    [DisallowedMode(ConfigurationMode.Demo)]
    [HttpDelete]
    [Route("{id:long}")]
    [Authorize(Roles = "Administrator,Operator")]
    public async Task<IActionResult> Delete([FromRoute]long id)
    {
	    if (_gitSyncService.IsEnabled && _gitSyncService.Behavior == GitSyncBehavior.Ignore)
	    {
		    return BadRequest();
	    }
	    
	    var identity = await _identityService.GetIdentityAsync();
        // Deleting an unknown id gives 404; otherwise removal goes through the configuration
        // service like the other writes.
        var page = _database.Pages.Get(id);

        if (page is null)
        {
            return NotFound();
        }
        
        await _configService.RemoveAndSyncAsync(page, identity);

        return Ok();
    }
}
