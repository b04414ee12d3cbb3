/*
 * Assembles the options a client shows before running a job, as one JobRunOptions message.
 * Environment, credential, computer and output preferences are resolved first from the job, its
 * script and the server settings. Workflow jobs then return early with their declared parameters
 * as plain string inputs. Script jobs add parameter sets and parameters, including dynamic ones
 * from the parser. They then list environments, computers, computer groups, credentials and
 * variables, and set flags that decide which pickers are shown.
 */
using System.Management.Automation;
using System.Management.Automation.Language;
using System.Security.Claims;
using Daldevel.PowerShellUniversal.Admin.V1;
using Google.Protobuf.WellKnownTypes;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Caching.Memory;
using PowerShellUniversal;
using PowerShellUniversal.Automation;
using PowerShellUniversal.Models;
using PowerShellUniversal.Models.Workflows;
using Universal.Server;
using Job = PowerShellUniversal.Job;
using Computer = PowerShellUniversal.Computer;
using ComputerGroup = PowerShellUniversal.ComputerGroup;
using ExecutionEnvironment = PowerShellUniversal.ExecutionEnvironment;
using Variable = PowerShellUniversal.Variable;
using Workflow = PowerShellUniversal.Models.Workflows.Workflow;

namespace Universal.Server.Services.Admin;

internal sealed partial class AdminJobGrpcService : Daldevel.PowerShellUniversal.Admin.V1.JobService.JobServiceBase
{
    private async Task<Daldevel.PowerShellUniversal.Admin.V1.JobRunOptions> GetJobRunOptionsAsync(Job job, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // An empty settings table yields a fresh Settings, so the literal fallbacks below supply
        // every default.
        var settings = Database.GetTable<Settings>().FirstOrDefault() ?? new Settings();
        // Workflows are not scripts, so no script lookup is done for them and script stays null on
        // that path.
        var script = job.Type == JobType.Workflow ? null : Database.Scripts.GetScript(job.ScriptFullPath);
        // Script values win over job values for environment and credential, but the job wins for
        // preferences, then the script (information and error only), then settings. For example, a
        // job with no ErrorPreference, a script ErrorAction of Stop and a settings value of
        // Continue gives "Stop".
        var options = new Daldevel.PowerShellUniversal.Admin.V1.JobRunOptions
        {
            Environment = NullIfEmpty(script?.Environment) ?? NullIfEmpty(job.Environment) ?? "Default",
            Credential = script?.Credential ?? job.Credential ?? string.Empty,
            Computer = job.ComputerName ?? string.Empty,
            ArchiveJobAfterCompletion = job.ArchiveJobAfterCompletion,
            DefaultEnvironment = settings.DefaultEnvironment ?? "Integrated",
            DebugPreference = (job.DebugPreference ?? settings.DebugPreference ?? ActionPreference.SilentlyContinue).ToString(),
            VerbosePreference = (job.VerbosePreference ?? settings.VerbosePreference ?? ActionPreference.SilentlyContinue).ToString(),
            InformationPreference = (job.InformationPreference ?? script?.InformationAction ?? settings.InformationPreference ?? ActionPreference.Continue).ToString(),
            WarningPreference = (job.WarningPreference ?? settings.WarningPreference ?? ActionPreference.Continue).ToString(),
            ErrorPreference = (job.ErrorPreference ?? script?.ErrorAction ?? settings.ErrorPreference ?? ActionPreference.Continue).ToString(),
            ProgressPreference = (settings.ProgressPreference ?? ActionPreference.Continue).ToString(),
            ShowRunLater = !settings.HideRunLater,
            MaximumUploadBytes = 3 * 1024 * 1024
        };

        if (job.Type == JobType.Workflow)
        {
            var workflow = await Database.GetTable<Workflow>().FirstOrDefaultAsync(entry => entry.Name == job.ScriptFullPath)
                ?? throw AdminGrpc.NotFound("Workflow");

            // Unnamed workflow parameters are dropped, every kept one is typed as string, and its
            // default also prefills the current value.
            options.Parameters.Add((workflow.WorkflowParameters ?? new List<WorkflowParameter>()).Where(parameter => parameter.Name != null).Select(parameter => new Daldevel.PowerShellUniversal.Admin.V1.JobRunParameter
            {
                Name = parameter.Name ?? string.Empty,
                DisplayName = parameter.Name ?? string.Empty,
                Type = typeof(string).FullName ?? string.Empty,
                DisplayType = ParameterType.String.ToString(),
                Mandatory = parameter.Required,
                Help = parameter.HelpText ?? string.Empty,
                DefaultValue = parameter.DefaultValue ?? string.Empty,
                Value = parameter.DefaultValue ?? string.Empty
            }));

            return options;
        }

        // Past the workflow branch a script is required, so a missing one fails the call instead
        // of returning partial options.
        if (script == null)
        {
            throw AdminGrpc.NotFound("Script");
        }

        options.ParameterSets.Add(script.ParameterSets ?? new List<string>());
        // Without a script default, the first set is picked only when more than one exists: ["A"]
        // gives "", while ["A","B"] gives "A".
        options.DefaultParameterSet = script.DefaultParameterSet ?? (options.ParameterSets.Count > 1 ? options.ParameterSets[0] : string.Empty);
        options.ParameterSet = options.DefaultParameterSet;

        // A job id of 0 means the job has no stored row, so there are no saved parameter values to
        // fetch.
        var jobParameters = job.Id == 0
            ? Array.Empty<JobParameter>()
            : (await _data.GetJobParameter(new JobIdRequest(job.Id))).ToArray();

        // ToList makes a new list, so adding dynamic parameters does not change the script's own
        // collection.
        var scriptParameters = (script.ScriptParameters ?? new List<ScriptParameter>()).ToList();
        if (_parameterParser != null)
        {
            // Dynamic parameters are computed from the job's current parameter values, and only
            // parameter sets the script accepts are added.
            var dynamic = _parameterParser.GetDynamicParameters(script, ParserParameters(jobParameters));
            scriptParameters.AddRange(dynamic.Parameters);
            options.ParameterSets.Add(dynamic.ParameterSets.Where(name => script.IsValidParameterSet(name)));
        }

        AddParameterDescriptors(options, scriptParameters, jobParameters, evaluateDefaults: true);

        var environments = (await Database.GetTable<ExecutionEnvironment>().WhereAsync(environment => !environment.Disabled)).ToArray();
        options.Environments.Add(environments.Select(environment => new Daldevel.PowerShellUniversal.Admin.V1.JobRunEnvironment
        {
            Name = environment.Name ?? string.Empty,
            Type = environment.Type.ToString()
        }));
        // "Default" is appended after the enabled environments and matches the fallback name used
        // for Environment above.
        options.Environments.Add(new Daldevel.PowerShellUniversal.Admin.V1.JobRunEnvironment { Name = "Default" });
        // Only plain computers and both agent kinds are offered as run targets.
        options.Computers.Add((await Database.GetTable<Computer>().WhereAsync(computer => computer.Type == ComputerType.Computer || computer.Type == ComputerType.Agent || computer.Type == ComputerType.LegacyAgent)).ToEnumerable().Select(computer => computer.Name ?? string.Empty));
        foreach (var group in await Database.GetTable<ComputerGroup>().GetAsync())
        {
            // Each group is offered twice, once with an "(All)" suffix and once with "(Any)".
            options.Computers.Add($"{group.Name} (All)");
            options.Computers.Add($"{group.Name} (Any)");
        }

        // Filtering by caller first means both the credential list and the variable references
        // hold only variables this caller may use.
        var variables = (await Database.GetTable<Variable>().GetAsync()).Where(CallerMayUseVariable).ToArray();
        options.Credentials.Add(variables.Where(variable => !variable.DisableRunAsSupport && variable.Type == "PSCredential").Select(variable => variable.Name ?? string.Empty));
        options.Variables.Add(variables.Select(variable => new ResourceRef
        {
            Id = variable.Id.ToString(),
            Name = variable.Name ?? string.Empty
        }));
        // The environment picker is hidden when the script pins its own environment. The
        // credential picker is hidden when the script sets a credential or none are available.
        options.ShowEnvironment = !settings.HideEnvironment && string.IsNullOrWhiteSpace(script.Environment);
        options.ShowCredential = options.Credentials.Count > 0 && !settings.HideRunAs && script.Credential == null;
        // The computer count includes group entries, so groups alone are enough to show the
        // picker.
        options.ShowComputer = options.Computers.Count > 0 && !settings.HideRunOn;
        // Checked again after the awaited database reads so a cancelled call returns nothing.
        cancellationToken.ThrowIfCancellationRequested();

        return options;
    }
}
