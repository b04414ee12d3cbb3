/*
 * Runs an agent job. It loads the AiAgent named by the job, resolves its API key from a database
 * variable and the secret manager, and keeps the AiTool records that the invocation's patterns, or
 * else the agent's own patterns, match. Each kept tool is wrapped in a LocalAiTool that carries
 * the job's identity, roles, authentication flag and id, plus a JSON schema built from its
 * script's parameters. BuildPrompt joins the prompt with the other parameters, the configured
 * agent answers it in one session, and the reply text is written to the job callback and also
 * returned as serialized output.
 */
using PowerShellUniversal.Intelligence.Tools;
using System.ComponentModel.DataAnnotations;
using PowerShellUniversal.Intelligence.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal.Automation;
using PowerShellUniversal.Models.Automation;

namespace PowerShellUniversal.Intelligence.Agent
{
    /// <summary>
    /// The Service attribute names IExecutionService with a transient lifetime, so each resolution
    /// gets a fresh instance holding its own injected services.
    /// </summary>
    [Service(typeof(PowerShellUniversal.Automation.IExecutionService), ServiceLifetime.Transient, false)]
    public class AgentExecutionService : PowerShellUniversal.Automation.IExecutionService, System.IDisposable
    {
        /// <summary>
        /// httpService is optional; when it is null, ExecuteAsync hands a null HttpClient to
        /// AgentClientFactory.
        /// </summary>
        public AgentExecutionService(UniversalAutomation.ISecretManagerService secretManagerService, PowerShellUniversal.IDatabase database, PowerShellUniversal.Intelligence.Tools.IAiToolsService aiToolsService, PowerShellUniversal.IHttpService httpService = null)
        {
            this._secretManagerService = secretManagerService;
            this._database = database;
            this._aiToolsService = aiToolsService;
            this._httpService = httpService;
        }

        public PowerShellUniversal.Automation.ExecutionServiceType ExecutionServiceType
        {
            get
            {
                return PowerShellUniversal.Automation.ExecutionServiceType.Agent;
            }
        }

        /// <summary>
        /// Example: invocationToolPatterns is null and agent.Tools is ["Get-*", " get-* ",
        /// "Send-Mail"]; after trimming and case-insensitive de-duplication the patterns are
        /// ["Get-*", "Send-Mail"], so tools named "Get-User" and "Send-Mail" are returned while
        /// "Remove-User" is not.
        /// </summary>
        internal static System.Collections.Generic.IReadOnlyList<PowerShellUniversal.Models.Intelligence.AiTool> SelectMcpTools(PowerShellUniversal.Models.Intelligence.AiAgent agent, System.Collections.Generic.IEnumerable<PowerShellUniversal.Models.Intelligence.AiTool> availableTools, System.Collections.Generic.IEnumerable<string> invocationToolPatterns = null)
        {
            System.ArgumentNullException.ThrowIfNull(agent, nameof(agent));
            System.ArgumentNullException.ThrowIfNull(availableTools, nameof(availableTools));
            // Tools with a blank name are dropped first, since they could never match a pattern.
            PowerShellUniversal.Models.Intelligence.AiTool[] tools = availableTools
                .Where(tool => !string.IsNullOrWhiteSpace(tool.Name))
                .ToArray();

            // A per-invocation selection (from the UI chip or action-button
            // assignment) takes precedence over the agent's stored selection.
            string[] toolPatterns = (invocationToolPatterns ?? agent.Tools)?
                 .Where(pattern => !string.IsNullOrWhiteSpace(pattern))
                 .Select(pattern => pattern.Trim())
                 .Distinct(System.StringComparer.OrdinalIgnoreCase)
                 .ToArray();

            // The ?? falls back to agent.Tools only when invocationToolPatterns is null. An empty
            // invocation list, or one holding only blank patterns, ends up here and exposes no
            // tools at all.
            if (toolPatterns == null || toolPatterns.Length == 0)
            {
                return System.Array.Empty<PowerShellUniversal.Models.Intelligence.AiTool>();
            }
            return tools
                  .Where(tool => MatchesAssignedToolPatterns(tool, toolPatterns))
                  .ToArray();
        }

        /// <summary>
        /// Returns true as soon as any pattern matches. A null or blank tool name, blank patterns
        /// and an empty pattern list all give false.
        /// </summary>
        internal static bool MatchesAssignedToolPatterns(PowerShellUniversal.Models.Intelligence.AiTool tool, System.Collections.Generic.IEnumerable<string> toolPatterns)
        {
            System.ArgumentNullException.ThrowIfNull(tool, nameof(tool));
            System.ArgumentNullException.ThrowIfNull(toolPatterns, nameof(toolPatterns));
            if (string.IsNullOrWhiteSpace(tool.Name))
            {
                return false;
            }
            // Patterns may be written against either the tool name or its
            // normalized function name; exact strings and wildcards match either.
            System.Collections.Generic.HashSet<string> names = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase) { tool.Name, LocalAiTool.NormalizeName(tool.Name) };
            foreach (string p in toolPatterns)
            {
                if (!string.IsNullOrWhiteSpace(p))
                {
                    // WildcardPattern applies PowerShell wildcard rules (*, ? and bracket sets)
                    // without regard to case or culture. "get-*" matches "Get-User", while a
                    // pattern with no wildcards must equal a whole name.
                    System.Management.Automation.WildcardPattern wildcardPattern = new System.Management.Automation.WildcardPattern(p.Trim(), System.Management.Automation.WildcardOptions.CultureInvariant | System.Management.Automation.WildcardOptions.IgnoreCase);
                    if (System.Linq.Enumerable.Any(names, wildcardPattern.IsMatch))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        public System.Threading.Tasks.Task CancelJobAsync()
        {
            return System.Threading.Tasks.Task.CompletedTask;
        }

        /// <summary>
        /// Order matters here. The agent and its key are resolved first, then the tools are built,
        /// and the prompt is checked before any HttpClient or agent client exists, so a missing
        /// agent, credential or prompt throws before anything needs disposing.
        /// </summary>
        public async System.Threading.Tasks.Task<ExecuteScriptResponse> ExecuteAsync(PowerShellUniversal.Models.Automation.AiJob job, IJobAgent callback = null)
        {
            // The Job view supplies Roles, Identity, SecurityContextId and Id, which AiJob does
            // not expose here.
            var innerJob = (Job)job;
            // The agent is matched by exact Name; an unknown name throws rather than falling back
            // to a default.
            var agentEnvironment = await this._database.GetTable<PowerShellUniversal.Models.Intelligence.AiAgent>().FirstOrDefaultAsync(m => m.Name == job.Agent);
            if (agentEnvironment == null)
            {
                throw new System.Exception($"Agent environment '{job.Agent}' not found.");
            }
            string secret = ResolveApiKey(agentEnvironment, innerJob);
            // Every AiTool row is read and then filtered in memory by SelectMcpTools.
            System.Collections.Generic.IReadOnlyList<PowerShellUniversal.Models.Intelligence.AiTool> mcpTools = SelectMcpTools(agentEnvironment, this._database.GetTable<PowerShellUniversal.Models.Intelligence.AiTool>().ToArray(), job.ToolPatterns);
            // Resolve the roles the job is running under once, so every
            // exposed tool can enforce its role assignments.
            string[] userRoles = innerJob.Roles?.Split(',', System.StringSplitOptions.TrimEntries | System.StringSplitOptions.RemoveEmptyEntries) ?? System.Array.Empty<string>();
            // Roles come from the comma-split job roles; "Admin, ,Operator" becomes ["Admin",
            // "Operator"]. The tool is flagged authenticated only when the job has a
            // SecurityContextId. A null schema makes LocalAiTool fall back to the base AIFunction
            // schema.
            System.Collections.Generic.IEnumerable<Microsoft.Extensions.AI.AITool> source = mcpTools.Select(x => {
                System.Text.Json.JsonElement? schema = CreateToolJsonSchema(x);
                return (Microsoft.Extensions.AI.AITool)new LocalAiTool(x, this._aiToolsService, innerJob.Identity?.Name, userRoles, innerJob.SecurityContextId.HasValue, innerJob.Id, schema);
            });
            // Materializing the lazy Select here builds each LocalAiTool, and runs its schema
            // lookup, once instead of on every enumeration.
            Microsoft.Extensions.AI.AITool[] directTools = Enumerable.ToArray<Microsoft.Extensions.AI.AITool>(Enumerable.Cast<Microsoft.Extensions.AI.AITool>(source));
            // The prompt parameter is found without regard to case. Its DisplayValue becomes the
            // prompt text, while the other parameters enter BuildPrompt through their Value.
            PowerShellUniversal.JobParameter jp = job.Parameters.FirstOrDefault(m => m.Name.EqualsIgnoreCase("prompt"));
            if (jp?.DisplayValue == null)
            {
                throw new System.Exception("Job parameter 'Prompt' is required but was not provided.");
            }
            using System.Net.Http.HttpClient httpClient = this._httpService?.GetClient();
            ConfiguredAgentClient configuredAgent = AgentClientFactory.CreateConfiguredAgent(agentEnvironment, secret, directTools, httpClient: httpClient);
            try
            {
                // The prompt and AiTool parameters are left out so they are not repeated to the
                // model as task inputs.
                string scriptContent = BuildPrompt(jp.DisplayValue, job.Parameters.Where(m => !m.Name.EqualsIgnoreCase("prompt") && !m.Name.EqualsIgnoreCase("AiTool")));
                // The client is started before a session is created and the prompt is run.
                await configuredAgent.StartAsync();
                Microsoft.Agents.AI.AgentSession agentSession = await configuredAgent.Agent.CreateSessionAsync();
                Microsoft.Agents.AI.AgentResponse response = await configuredAgent.Agent.RunAsync(scriptContent, agentSession);
                string text = response.Text;
                // The whole reply goes to the callback, when there is one, as a single Information
                // line. It is also returned as the only output item, serialized with PSSerializer.
                callback?.Write(new JobWriteHost() { Message = text, Type = JobOutputType.Information, NewLine = true });
                ExecuteScriptResponse executeScriptResponse = new ExecuteScriptResponse() { Success = true };
                executeScriptResponse.ScriptOutput.Add(new JobOutputResponse() { Data = System.Management.Automation.PSSerializer.Serialize(text) });
                return executeScriptResponse;
            }
            finally
            {
                if (configuredAgent != null)
                {
                    await configuredAgent.DisposeAsync();
                }
            }
        }

        /// <summary>
        /// With no extra parameters the prompt comes back unchanged. Otherwise, for a parameter
        /// Count of type Int32, the result is the header line, "## Count", "Type: Int32", "Value:",
        /// the value, then a blank line and the prompt last.
        /// </summary>
        public static string BuildPrompt(string scriptContent, System.Collections.Generic.IEnumerable<PowerShellUniversal.JobParameter> parameters)
        {
            System.Collections.Generic.List<PowerShellUniversal.JobParameter> jobParameters = parameters.ToList();
            if (jobParameters.Count == 0)
            {
                return scriptContent;
            }
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.AppendLine("The following parameters have been provided for this task. All parameters are formatted as PowerShell CliXml:");
            foreach (PowerShellUniversal.JobParameter param in jobParameters)
            {
                sb.AppendLine($"## {param.Name}");
                sb.AppendLine($"Type: {param.Type}");
                sb.AppendLine("Value:");
                // A null Value becomes an empty line, keeping the block layout intact.
                sb.AppendLine(param.Value ?? string.Empty);
            }
            sb.AppendLine();
            sb.Append(scriptContent);
            return sb.ToString();
        }

        /// <summary>
        /// Returns null, which means the default schema, when the tool has no script path, a table
        /// is unavailable, or no script has that exact FullPath. Otherwise it builds the schema
        /// from that script's parameters alone.
        /// </summary>
        private System.Text.Json.JsonElement? CreateToolJsonSchema(PowerShellUniversal.Models.Intelligence.AiTool aiTool)
        {
            System.ArgumentNullException.ThrowIfNull(aiTool, nameof(aiTool));
            if (string.IsNullOrWhiteSpace(aiTool.ScriptFullPath))
            {
                return null;
            }
            PowerShellUniversal.ITable<PowerShellUniversal.Script> scriptTable = this._database.GetTable<PowerShellUniversal.Script>();
            if (scriptTable == null)
            {
                return default;
            }
            System.Collections.Generic.List<PowerShellUniversal.Script> scripts = scriptTable.ToList();
            if (scripts == null)
            {
                return null;
            }
            PowerShellUniversal.Script script = scripts.FirstOrDefault(x => x.FullPath == aiTool.ScriptFullPath);
            if (script == null)
            {
                return null;
            }
            PowerShellUniversal.ITable<PowerShellUniversal.ScriptParameter> paramTable = this._database.GetTable<PowerShellUniversal.ScriptParameter>();
            if (paramTable == null)
            {
                return null;
            }
            System.Collections.Generic.List<PowerShellUniversal.ScriptParameter> parameters = paramTable.ToList();
            if (parameters == null)
            {
                return null;
            }
            // Only the parameters whose ScriptId equals the matched script's Id reach the builder.
            return PowerShellUniversal.Intelligence.Tools.AiToolJsonSchemaBuilder.Create(parameters.Where(x => x.ScriptId == script.Id).ToList(), 30);
        }

        /// <summary>
        /// Returns null only for a LocalModel provider with no credential configured. Every other
        /// gap throws: no credential for other providers, no variable with that name, a role
        /// mismatch, or an empty secret.
        /// </summary>
        private string ResolveApiKey(PowerShellUniversal.Models.Intelligence.AiAgent agentEnvironment, Job innerJob)
        {
            if (string.IsNullOrWhiteSpace(agentEnvironment.Credential))
            {
                if (agentEnvironment.Provider == PowerShellUniversal.Models.Intelligence.AiProvider.LocalModel)
                {
                    return null;
                }
                throw new System.Exception($"Credential is required for AI provider '{agentEnvironment.Provider}'.");
            }
            Variable credentialVariable = this._database.Variables.FirstOrDefault(m => m.Name == agentEnvironment.Credential);
            if (credentialVariable == null)
            {
                throw new System.Exception($"Credential '{agentEnvironment.Credential}' not found in database variables.");
            }
            // The role check applies only when the variable lists roles. In that case the job
            // needs at least one of them, and a job with no roles is refused.
            if (credentialVariable.Role != null && credentialVariable.Role.Count > 0 && !HasRequiredRole(credentialVariable.Role, innerJob.Roles))
            {
                throw new System.Exception($"The credential '{credentialVariable.Name}' can not be used for the roles '{innerJob.Roles}'.");
            }
            // The secret is read by the variable's vault and name, not by the credential string on
            // the agent.
            string apiKey = this._secretManagerService.GetSecret<string>(credentialVariable.Vault, credentialVariable.Name);
            if (string.IsNullOrEmpty(apiKey))
            {
                throw new System.Exception($"Secret for credential '{agentEnvironment.Credential}' not found in secret manager.");
            }
            return apiKey;
        }

        /// <summary>
        /// Example: required ["Admin"] with assigned "operator, ADMIN" splits and trims to
        /// {"operator", "ADMIN"}, and the case-insensitive set then matches "Admin".
        /// </summary>
        private static bool HasRequiredRole(System.Collections.Generic.IEnumerable<string> requiredRoles, string assignedRoles)
        {
            if (string.IsNullOrWhiteSpace(assignedRoles))
            {
                return false;
            }
            System.Collections.Generic.HashSet<string> userRoles = assignedRoles.Split(',', System.StringSplitOptions.TrimEntries | System.StringSplitOptions.RemoveEmptyEntries).ToHashSet(System.StringComparer.OrdinalIgnoreCase);
            return requiredRoles.Any(userRoles.Contains);
        }

        public void Dispose()
        {
        }

        UniversalAutomation.ISecretManagerService _secretManagerService;
        PowerShellUniversal.IDatabase _database;
        PowerShellUniversal.Intelligence.Tools.IAiToolsService _aiToolsService;
        /// <summary>
        /// May be null, because the constructor parameter is optional.
        /// </summary>
        PowerShellUniversal.IHttpService _httpService;

        /// <summary>
        /// Wraps the Job in an AiJob and hands the callback through to ExecuteAsync, which does all
        /// of the work.
        /// </summary>
        public async System.Threading.Tasks.Task<ExecuteScriptResponse> ExecuteScript(PowerShellUniversal.Job job, PowerShellUniversal.ExecutionEnvironment environment, PowerShellUniversal.ExecuteScriptRequest request, IJobAgent executionCallback)
        {
            var aiJob = new PowerShellUniversal.Models.Automation.AiJob(job);
            return await this.ExecuteAsync(aiJob, executionCallback);
        }
    }
}
