/*
 * Exposes a stored AiTool to an agent as an AIFunction. The name is normalized, and the schema
 * falls back to the base schema when none is given. On each invocation the call becomes a
 * CallToolRequest that carries the job's parent id, identity, roles and authentication flag, and
 * IAiToolsService runs it. An error result is turned into an exception, and success returns the
 * first text block.
 */
using ModelContextProtocol.Protocol;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.AI;
using PowerShellUniversal.Intelligence.Mcp.Models;
using PowerShellUniversal.Models.Intelligence;
using PowerShellUniversal.Intelligence.Tools;
using System;
using System.Collections.Generic;
using PowerShellUniversal.Intelligence.Mcp.Models;
using PowerShellUniversal.Intelligence.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.AI;
using PowerShellUniversal.Models.Intelligence;

namespace PowerShellUniversal.Intelligence.Agent
{
    public class LocalAiTool : Microsoft.Extensions.AI.AIFunction
    {
        public LocalAiTool(PowerShellUniversal.Models.Intelligence.AiTool aiTool, PowerShellUniversal.Intelligence.Tools.IAiToolsService aiToolsService, string userIdentityName = null, System.Collections.Generic.IEnumerable<string> userRoles = null, bool isAuthenticated = false, long parentJobId = -1L, System.Text.Json.JsonElement? jsonSchema = null)
        {
            this._aiTool = aiTool;
            this._aiToolsService = aiToolsService;
            this._userIdentityName = userIdentityName;
            this._isAuthenticated = isAuthenticated;
            this._parentJobId = parentJobId;
            // The roles are copied into a list that is owned here, and a null input becomes an
            // empty list.
            this._userRoles = userRoles != null ? userRoles.ToList() : new System.Collections.Generic.List<string>();
            this._jsonSchema = jsonSchema;
        }

        /// <summary>
        /// Also used by AgentExecutionService so that tool patterns can match the normalized form
        /// as well as the raw name.
        /// </summary>
        public static string NormalizeName(string name)
        {
            return PowerShellUniversal.Models.Intelligence.McpToolNames.Normalize(name);
        }

        public override string Name
        {
            get
            {
                // The model sees the normalized name, and that same name is sent back as ToolName
                // on invocation.
                return LocalAiTool.NormalizeName(this._aiTool.Name);
            }
        }

        public override string Description
        {
            get
            {
                return this._aiTool.Description ?? string.Empty;
            }
        }

        public override System.Text.Json.JsonElement JsonSchema
        {
            get
            {
                System.Text.Json.JsonElement? jsonSchema = this._jsonSchema;
                if (!jsonSchema.HasValue)
                {
                    // Without a supplied schema, the AIFunction base schema is used.
                    return base.JsonSchema;
                }
                return jsonSchema.GetValueOrDefault();
            }
        }

        protected override async System.Threading.Tasks.ValueTask<object> InvokeCoreAsync(Microsoft.Extensions.AI.AIFunctionArguments arguments, System.Threading.CancellationToken cancellationToken)
        {
            // Arguments with null values are dropped, and each remaining value is serialized to a
            // JsonElement. When no arguments are passed, an empty dictionary is sent.
            PowerShellUniversal.Intelligence.Mcp.Models.CallToolRequest callToolRequest = new PowerShellUniversal.Intelligence.Mcp.Models.CallToolRequest() { ToolName = this.Name, Arguments = arguments?.Where(x => x.Value != null).ToDictionary(x => x.Key, x => System.Text.Json.JsonSerializer.SerializeToElement(x.Value)) ?? new System.Collections.Generic.Dictionary<string, System.Text.Json.JsonElement>() };
            callToolRequest.ParentJobId = this._parentJobId;
            callToolRequest.UserIdentityName = this._userIdentityName;
            // Each request gets its own copy of the roles, so changes on the request do not reach
            // this tool's list.
            callToolRequest.UserRoles = System.Linq.Enumerable.ToList(this._userRoles);
            callToolRequest.IsAuthenticated = this._isAuthenticated;
            PowerShellUniversal.Intelligence.Mcp.Models.CallToolRequest request = callToolRequest;
            ModelContextProtocol.Protocol.CallToolResult toolResult = await this._aiToolsService.CallToolAsync(request, cancellationToken);
            // Only the explicit error flag counts; a null IsError is treated as success.
            if (toolResult.IsError == true)
            {
                string argument = "\n";
                System.Collections.Generic.IList<ModelContextProtocol.Protocol.ContentBlock> content = toolResult.Content;
                // Only non-blank text blocks go into the error message, joined by newlines. Other
                // content block types are ignored.
                System.Collections.Generic.IEnumerable<string> source = (content == null) ? null : content.OfType<ModelContextProtocol.Protocol.TextContentBlock>().Select(x => x.Text).Where(x => !string.IsNullOrWhiteSpace(x));
                if (source == null)
                {
                    source = System.Array.Empty<string>();
                }
                string message = string.Join(argument, source);
                if (string.IsNullOrWhiteSpace(message))
                {
                    // If no text was returned, a generic message naming the tool is used instead.
                    message = $"Tool '{this.Name}' execution failed.";
                }
                throw new System.InvalidOperationException(message);
            }
            System.Collections.Generic.IList<ModelContextProtocol.Protocol.ContentBlock> content2 = toolResult.Content;
            string result;
            if (content2 == null)
            {
                result = null;
            }
            else
            {
                // Only the first text block is returned. Later blocks and non-text content are
                // dropped, and a result with no text block yields null.
                ModelContextProtocol.Protocol.TextContentBlock textContentBlock = content2.OfType<ModelContextProtocol.Protocol.TextContentBlock>().FirstOrDefault<ModelContextProtocol.Protocol.TextContentBlock>();
                result = ((textContentBlock != null) ? textContentBlock.Text : null);
            }
            return result;
        }

        PowerShellUniversal.Models.Intelligence.AiTool _aiTool;
        PowerShellUniversal.Intelligence.Tools.IAiToolsService _aiToolsService;
        string _userIdentityName;
        bool _isAuthenticated;
        /// <summary>
        /// The constructor defaults this to -1 when no job id is given.
        /// </summary>
        long _parentJobId;
        private readonly System.Collections.Generic.List<string> _userRoles;
        private readonly System.Text.Json.JsonElement? _jsonSchema;
    }
}
