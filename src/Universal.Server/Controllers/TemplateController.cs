/*
 * Exposes administrator-only HTTP endpoints under api/v1/template for moving templates in and out
 * of the server. Export asks the template service to write a package from the repository path into
 * the system temp folder and returns its path, and GetExport serves a file from that temp folder
 * by name. The two Read actions turn a package, either uploaded as form data or downloaded from a
 * remote templates endpoint, into a template returned as JSON. Import writes the supplied
 * variables into the repository under the caller's identity, and Index relays the remote template
 * catalog as raw JSON.
 */
using PowerShellUniversal;
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using UniversalAutomation;

namespace Universal.Server.Controllers
{
    [Route("api/v1/template"), Feature(Features.Templates), Authorize()]
    public class TemplateController : Controller
    {
        private readonly ITemplateService _templateService;
        private readonly IConfigurationService _configurationService;
        private readonly IUniversalConfigurationService _configService;
        private readonly IIdentityService _identityService;
        private readonly ISecretManagerService _secretManagerService;
        private readonly IGitSyncService _gitSyncService;
        private readonly IHttpService _httpService;

        public TemplateController(ITemplateService templateService, IConfigurationService configurationService, IUniversalConfigurationService configService, IIdentityService identityService, ISecretManagerService secretManagerService, IGitSyncService gitSyncService, IHttpService httpService)
        {
            _templateService = templateService;
            _configurationService = configurationService;
            _configService = configService;
            _identityService = identityService;
            _secretManagerService = secretManagerService;
            _gitSyncService = gitSyncService;
            _httpService = httpService;
        }

        [HttpPost("export"), Authorize(Roles = "Administrator"), DisallowedMode("Demo")]
        public IActionResult Export([FromBody] Template template)
        {
            var tempFolder = Path.GetTempPath();
            var repoPath = _configurationService.GetSetting(ConfigurationSetting.RepositoryPath);
            // The service receives both the repository to read from and the temp folder to write
            // into, and its return value is sent to the client unchanged.
            var templatePath = _templateService.Export(template, repoPath, tempFolder);
            return Ok(templatePath);
        }

        [HttpGet("export/{name}"), Authorize(Roles = "Administrator"), DisallowedMode("Demo")]
        public IActionResult GetExport([FromRoute] string name)
        {
            var tempFolder = Path.GetFullPath(Path.GetTempPath());
            // The trailing separator makes the prefix check below compare whole folder names;
            // without it, a temp folder of /tmp would also accept /tmpx/file.
            if (!tempFolder.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
            {
                tempFolder += Path.DirectorySeparatorChar;
            }

            // GetFullPath resolves any .. segments in name, so a name like ../other/file ends up
            // outside the temp folder and fails the check below.
            var path = Path.GetFullPath(Path.Combine(tempFolder, name));

            if (!path.StartsWith(tempFolder, StringComparison.Ordinal))
            {
                return NotFound();
            }

            if (!System.IO.File.Exists(path))
            {
                return NotFound();
            }

            var file = new FileInfo(path);

            // Sent as a generic binary download, with the file's own name as the suggested
            // download name.
            return PhysicalFile(file.FullName, "application/octet-stream", file.Name);
        }

        [HttpPost("read"), Authorize(Roles = "Administrator")]
        public IActionResult Read()
        {
            var files = Request.Form.Files;
            // Only the first uploaded file is read; First throws if the form carries no files.
            var file = files.First();

            byte[] package;
            using (var fileStream = file.OpenReadStream())
            {
                package = ReadFully(fileStream);
            }

            var template = _templateService.Read(package);

            return Json(template);
        }

        [HttpPost("read/{name}/{version}"), Authorize(Roles = "Administrator")]
        public async Task<IActionResult> Read(string name, string version)
        {
            // Name and version are inserted into the download URL as given, and the returned bytes
            // then go through the same Read call as an upload.
            var package = await _httpService.GetDataAsync($"https://calrorosoftware.com/powershell-universal/templates/template/{name}/{version}/download");

            var template = _templateService.Read(package);

            return Json(template);
        }

        [HttpPost("import"), Authorize(Roles = "Administrator"), DisallowedMode("Demo")]
        public async Task<IActionResult> Import([FromBody] IEnumerable<Variable> variables)
        {
            // Imports are refused with 400 while git sync runs in one-way mode, so nothing is
            // written to the repository.
            if (_gitSyncService.IsEnabled && _gitSyncService.Behavior == GitSyncBehavior.OneWay)
            {
                return BadRequest();
            }

            var identity = await _identityService.GetIdentityAsync();
            var repoPath = _configurationService.GetSetting(ConfigurationSetting.RepositoryPath);
            await _templateService.Import(repoPath, variables, identity);
            return Ok();
        }

        [HttpGet, Authorize(Roles = "Administrator")]
        public async Task<IActionResult> Index()
        {
            // The remote response is passed through as text without being parsed.
            var apiResults = await _httpService.GetStringAsync("https://calrorosoftware.com/powershell-universal/templates/api");
            return Content(apiResults, "application/json");
        }

        /// <summary>
        /// Copies the stream into memory in 16 KB chunks until Read returns 0, then returns all
        /// bytes as one array; an empty stream gives an empty array.
        /// </summary>
        static byte[] ReadFully(Stream input)
        {
            var buffer = new byte[16 * 1024];
            using (var ms = new MemoryStream())
            {
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    ms.Write(buffer, 0, read);
                }
                return ms.ToArray();
            }
        }
    }
}
