/*
 * Handles create, read, update and delete for stored endpoint documentation records, each method
 * guarded by an apis.docs permission. Create and update first pass the definition through
 * ValidateDocumentation. That step never rejects input; it turns script that does not parse into a
 * commented-out block, so the save still goes ahead. Each write reaches the database before the
 * documentation service hears of it: create registers the returned record, delete unregisters it,
 * and CacheDocs rebuilds the docs. When the context asks for serialization, the serializer writes
 * documentation records to file with Name as the selector.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Text;
using System.Management.Automation;
using System.Security.Principal;
using System.Security.Cryptography;
using PowerShellUniversal;
using PowerShellUniversal.Platform;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Caching;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Authorization;
using System.Net.WebSockets;
using System.Management.Automation.Runspaces;
using UniversalAutomation.Common.Interfaces;
using Microsoft.AspNetCore.Mvc;
using PowerShellUniversal.Extensibility;

namespace UniversalAutomation.Services
{
    /// <summary>
    /// Registered as the transient IModelService for EndpointDocumentation, so each resolution
    /// builds a new instance around the three injected services.
    /// </summary>
    [PowerShellUniversal.Service(typeof(IModelService<EndpointDocumentation>), ServiceLifetime.Transient, true)]
    public class EndpointDocumentationService : IModelService<EndpointDocumentation>
    {
        private readonly IDatabase _database;
        private readonly IPowerShellSerializer _serializer;
        private readonly IEndpointDocService _docService;
        public EndpointDocumentationService(IDatabase database, IPowerShellSerializer serializer, IEndpointDocService docService)
        {
            _database = database;
            _serializer = serializer;
            _docService = docService;
        }

        [PowerShellUniversal.Permission("apis.docs", "create")]
        public async Task<EndpointDocumentation> CreateAsync(ModelOperationContext<EndpointDocumentation> context)
        {
            var doc = context.Item;
            // Runs before the insert, so a definition with syntax errors is stored already
            // wrapped.
            ValidateDocumentation(doc);

            // The object returned by InsertAsync, not the incoming item, is what gets registered
            // and returned.
            doc = await _database.InsertAsync<EndpointDocumentation>(doc);
            _docService.RegisterDocument(doc);

            if (context.Serialize)
            {
                // Here CacheDocs runs only when serializing, so a create with Serialize false
                // registers the document without rebuilding the cache; delete and update call
                // CacheDocs either way.
                _docService.CacheDocs();
                await _serializer.SerializeToFileAsync<EndpointDocumentation, string>(m => m.Name);
            }

            return doc;
        }

        [PowerShellUniversal.Permission("apis.docs", "delete")]
        public async Task DeleteAsync(ModelOperationContext<EndpointDocumentation> context)
        {
            var doc = context.Item;
            await _database.DeleteAsync<EndpointDocumentation>(doc);
            // Database delete, unregister and cache rebuild all run whether or not Serialize is
            // set; only the file write depends on it.
            _docService.UnregisterDocument(doc);
            _docService.CacheDocs();

            if (context.Serialize)
            {
                await _serializer.SerializeToFileAsync<EndpointDocumentation, string>(m => m.Name);
            }
        }

        [PowerShellUniversal.Permission("apis.docs", "update")]
        public async Task<EndpointDocumentation> UpdateAsync(ModelOperationContext<EndpointDocumentation> context)
        {
            var doc = context.Item;
            ValidateDocumentation(doc);
            // Update neither registers nor unregisters the document; it only calls CacheDocs after
            // the database write.
            await _database.UpdateAsync<EndpointDocumentation>(doc);
            _docService.CacheDocs();

            if (context.Serialize)
            {
                await _serializer.SerializeToFileAsync<EndpointDocumentation, string>(m => m.Name);
            }

            return doc;
        }

        [PowerShellUniversal.Permission("apis.docs", "read")]
        public async Task<EndpointDocumentation> Get(LongRequest id)
        {
            // Nothing is awaited here; this only satisfies the async signature, and the lookup
            // below runs synchronously.
            await Task.CompletedTask;
            // LongRequest is cast to long to look up the row by id.
            return _database.GetTable<EndpointDocumentation>().Get((long)id);
        }

        [PowerShellUniversal.Permission("apis.docs", "read")]
        public async Task<IEnumerable<EndpointDocumentation>> GetAll()
        {
            await Task.CompletedTask;
            return _database.GetTable<EndpointDocumentation>().Get();
        }

        private static void ValidateDocumentation(EndpointDocumentation doc)
        {
            // A null or empty definition becomes an empty string, so the replace and parse below
            // always get a string.
            if (doc.Definition.IsNullOrEmpty())
                doc.Definition = string.Empty;
            
            // ignore case replace
            var definition = doc.Definition.Replace("[Documentation()]", "[PowerShellUniversal.Documentation()]", StringComparison.OrdinalIgnoreCase);


            // Parsing the text as PowerShell is how syntax is checked; only the error array
            // decides what happens next. The rewritten text is used only for this parse, and
            // Definition keeps its own spelling.
            var tokens = System.Management.Automation.Language.Parser.ParseInput(definition, out _, out var errors);

            if (errors.Length > 0)
            {
                // Example: a definition of "param(" fails to parse, so Definition becomes the
                // lines "<#", the message, "------", "param(", "------" and "#>". The whole text
                // is then one block comment, and the user's text is kept inside it.
                var sb = new StringBuilder();
                sb.AppendLine($"<#");
                sb.AppendLine($"There were syntax errors generated when saving this documentation. Please remove the comments and fix the syntax errors.");
                sb.AppendLine($"------");
                sb.AppendLine($"{doc.Definition}");
                sb.AppendLine($"------");
                sb.AppendLine($"#>");
                doc.Definition = sb.ToString();
            }
        }
    }
}
