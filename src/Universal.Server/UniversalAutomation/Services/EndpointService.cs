/*
 * Manages API endpoints through the model-service interface. Each operation updates the database
 * and keeps the live API registration in step through IApiService. It mirrors changes to
 * configuration files when asked, and calls CacheDocs when an endpoint links documentation. An
 * endpoint's script is either inline in ScriptBlock or, when Path is set and serialization is on,
 * written to the file IPathService locates, with ScriptBlock cleared before it is stored. Create,
 * update and delete hold the scope returned by the configuration watcher's Pause for their whole
 * body. Get reads a file-backed script back into ScriptBlock; GetAll returns the rows as stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.IO;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal;
using PowerShellUniversal.Platform;
using Endpoint = PowerShellUniversal.Endpoint;

namespace UniversalAutomation.Services
{
    [PowerShellUniversal.Service(typeof(IModelService<Endpoint>), ServiceLifetime.Transient, true)]
    public class EndpointService : IModelService<Endpoint>
    {
        private readonly IDatabase _database;
        private readonly IFileService _fileService;
        private readonly IApiService _apiService;
        private readonly IPowerShellSerializer _serializer;
        private readonly IPathService _path;
        private readonly IEndpointDocService _docService;
        private readonly IConfigurationSystemWatcher _systemWatcher;

        public EndpointService(IDatabase database, IFileService fileService, IApiService apiService, IPowerShellSerializer serializer, IPathService pathService, IEndpointDocService docService, IConfigurationSystemWatcher systemWatcher)
        {
            _database = database;
            _fileService = fileService;
            _apiService = apiService;
            _serializer = serializer;
            _path = pathService;
            _docService = docService;
            _systemWatcher = systemWatcher; 
        }

        [PowerShellUniversal.Permission("apis.endpoints", "create")]
        public async Task<Endpoint> CreateAsync(ModelOperationContext<Endpoint> context)
        {
            // The using declaration disposes the scope when the method exits, even by exception,
            // so every file and database write below happens inside it.
            using var scope = _systemWatcher.Pause();
            var endpoint = context.Item;
            // A placeholder script is filled in only when the endpoint has neither a script nor a
            // module.
            if (string.IsNullOrEmpty(endpoint.ScriptBlock) && endpoint.Module.IsNullOrEmpty())
                endpoint.ScriptBlock = "# Enter your script to process requests.";

            // Example: a Url of "users" becomes "/users"; "/users" is left as it is.
            if (!endpoint.Url.StartsWith("/"))
            {
                endpoint.Url = "/" + endpoint.Url;
            }

            endpoint.Url = endpoint.Url.Trim();

            // Without a Path the script is stored inline, so it is syntax-checked here the same
            // way documentation definitions are.
            if (string.IsNullOrEmpty(endpoint.Path))
            {
                if (endpoint.ScriptBlock.IsNullOrEmpty())
                    endpoint.ScriptBlock = string.Empty;

                var tokens = System.Management.Automation.Language.Parser.ParseInput(endpoint.ScriptBlock, out _, out var errors);

                // Broken script is wrapped in a block comment carrying an explanatory message, so
                // the endpoint is still saved. Path is set to null, which also turns an empty
                // string into null.
                if (errors.Any())
                {
                    var sb = new StringBuilder();
                    sb.AppendLine($"<#");
                    sb.AppendLine($"There were syntax errors generated when saving this endpoint. Please remove the comments and fix the syntax errors.");
                    sb.AppendLine($"------");
                    sb.AppendLine($"{endpoint.ScriptBlock}");
                    sb.AppendLine($"------");
                    sb.AppendLine($"#>");
                    endpoint.ScriptBlock = sb.ToString();
                    endpoint.Path = null;
                }
            }
            else
            {
                // Another endpoint with the same Path and a different Id makes creation fail
                // before any file is written.
                if (_database.Endpoints.Where(m => m.Path == endpoint.Path && endpoint.Id != m.Id).Exists())
                    throw new Exception($"Endpoint already exists at path {endpoint.Path}");

                // Write file
                var fullPath = _path.GetEndpointPath(endpoint);

                // The target folder is created whether or not the script is then written.
                if (!Directory.Exists(Path.GetDirectoryName(fullPath)))
                    Directory.CreateDirectory(Path.GetDirectoryName(fullPath));

                // Without serialization the script stays in ScriptBlock and is saved to the
                // database; no file is written.
                if (context.Serialize)
                {
                    await _fileService.WriteAllTextAsync(fullPath, endpoint.ScriptBlock);
                    endpoint.ScriptBlock = null; // Don't save this to the database if it's serializing to the file system
                }
            }

            // An empty role list is stored as null.
            if (endpoint.Role != null && !endpoint.Role.Any())
                endpoint.Role = null;

            if (endpoint.Documentation != null)
            {
                // The incoming documentation object is swapped for the stored record with the same
                // name; if none exists the link becomes null, and the CacheDocs call below is
                // skipped.
                endpoint.Documentation = _database.GetTable<EndpointDocumentation>().FirstOrDefault(m => m.Name == endpoint.Documentation.Name);
            }

            endpoint = await _database.InsertAsync<Endpoint>(endpoint);

            // Registration uses the inserted object, so it carries whatever InsertAsync returned.
            await _apiService.AddEndpointAsync(endpoint);

            if (context.Serialize)
            {
                // Endpoint records are serialized with Url as the selector.
                await _serializer.SerializeToFileAsync<Endpoint, string>(m => m.Url);
            }

            if (endpoint.Documentation != null)
            {
                _docService.CacheDocs();
            }

            return endpoint;
        }

        [PowerShellUniversal.Permission("apis.endpoints", "delete")]
        public async Task DeleteAsync(ModelOperationContext<Endpoint> context)
        {
            using var scope = _systemWatcher.Pause();
            var endpoint = context.Item;
            // The live registration is removed first, then the row, then any script file.
            await _apiService.RemoveEndpointAsync(endpoint);
            await _database.DeleteAsync<Endpoint>(endpoint);

            // Only file-backed endpoints have a script file to remove, and it is deleted only if
            // it exists.
            if (endpoint.Path.IsNotNullOrEmpty())
            {
                var fullPath = _path.GetEndpointPath(endpoint);
                if (File.Exists(fullPath))
                    File.Delete(fullPath);
            }

            if (context.Serialize)
            {
                await _serializer.SerializeToFileAsync<Endpoint, string>(m => m.Url);
            }

            if (endpoint.Documentation != null)
            {
                // CacheDocs is called only when the deleted endpoint linked documentation.
                _docService.CacheDocs();
            }
        }

        [PowerShellUniversal.Permission("apis.endpoints", "update")]
        public async Task<Endpoint> UpdateAsync(ModelOperationContext<Endpoint> context)
        {
            using var scope = _systemWatcher.Pause();
            var endpoint = context.Item;

            if (endpoint.Documentation != null)
            {
                // As in create, the link is resolved by name to the stored documentation record,
                // or to null if there is none.
                endpoint.Documentation = _database.GetTable<EndpointDocumentation>().FirstOrDefault(m => m.Name == endpoint.Documentation.Name);
            }
            else
            {
                // Clearing DocumentationId as well unlinks the documentation in the stored row,
                // not only on the object.
                endpoint.DocumentationId = null;
            }

            // The stored row is fetched before the update so that its old Path can still be used
            // to move or remove the old script file.
            var existingEndpoint = await _database.GetTable<Endpoint>().GetAsync(endpoint.Id);

            // An empty Path is normalized to null along with FullPath, which selects the inline
            // branch below.
            if (endpoint.Path.IsNullOrEmpty())
            {
                endpoint.Path = null;
                endpoint.FullPath = null;
            }

            // This first write stores ScriptBlock as given; the branches below may write the row
            // again.
            await _database.UpdateAsync<Endpoint>(endpoint);

            // The endpoint is unregistered here and registered again at the end of the method, so
            // the API uses the updated record.
            await _apiService.RemoveEndpointAsync(endpoint);

            // Example: Path changes from "a.ps1" to "b.ps1". The old file is deleted because the
            // two locations differ, and the script is written to the new file. When the path is
            // unchanged, the file is simply overwritten.
            if (endpoint.Path.IsNotNullOrEmpty() && context.Serialize)
            {
                var existingFile = _path.GetEndpointPath(existingEndpoint);
                var updatedFile = _path.GetEndpointPath(endpoint);

                if (existingEndpoint.Path.IsNotNullOrEmpty() && File.Exists(existingFile) && existingFile != updatedFile)
                    File.Delete(existingFile);

                var fullPath = _path.GetEndpointPath(endpoint);
                if (!Directory.Exists(Path.GetDirectoryName(fullPath)))
                    Directory.CreateDirectory(Path.GetDirectoryName(fullPath));

                await _fileService.WriteAllTextAsync(fullPath, endpoint.ScriptBlock);
                endpoint.ScriptBlock = null; // Don't save this to the database if it's serializing to the file system
                // The second write stores the null ScriptBlock now that the script lives in the
                // file.
                await _database.UpdateAsync<Endpoint>(endpoint);
            }
            else if (endpoint.Path.IsNullOrEmpty() && existingEndpoint.Path.IsNotNullOrEmpty())
            {
                // Moving from file-backed to inline: the file's text becomes ScriptBlock and is
                // saved before the file is deleted, so the script is in the database first.
                var fullPath = _path.GetEndpointPath(existingEndpoint);

                if (existingEndpoint.Path.IsNotNullOrEmpty() && File.Exists(fullPath))
                {
                    endpoint.ScriptBlock = await _fileService.ReadAllTextAsync(fullPath);

                    await _database.UpdateAsync<Endpoint>(endpoint);
                    File.Delete(fullPath);
                }
            }


            await _apiService.AddEndpointAsync(endpoint);
            if (context.Serialize)
            {
                await _serializer.SerializeToFileAsync<Endpoint, string>(m => m.Url);
            }

            if (endpoint.Documentation != null)
            {
                _docService.CacheDocs();
            }

            return endpoint;
        }

        [PowerShellUniversal.Permission("apis.endpoints", "read")]
        public async Task<Endpoint> Get(LongRequest id)
        {
            // An unknown id yields null, which the null-conditional check passes through.
            var endpoint = await _database.GetTable<Endpoint>().GetAsync((long)id);

            // For file-backed endpoints the file's content replaces whatever ScriptBlock the
            // database row holds.
            if (endpoint?.Path != null)
            {
                endpoint.ScriptBlock = await _fileService.ReadAllTextAsync(_path.GetEndpointPath(endpoint));
            }

            return endpoint;
        }

        [PowerShellUniversal.Permission("apis.endpoints", "read")]
        public async Task<IEnumerable<Endpoint>> GetAll()
        {
            // No files are read here, so file-backed endpoints carry whatever ScriptBlock their
            // stored row holds.
            return await _database.GetTable<Endpoint>().GetAsync();
        }
    }
}
