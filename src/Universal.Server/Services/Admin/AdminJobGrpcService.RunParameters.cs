/*
 * Resolves the parameters and parameter set for a job rerun or a schedule by combining a script's
 * static parameter definitions with dynamic ones the parser derives from the current values. Each
 * resolver builds descriptors from the static definitions and merges supplied values. It then
 * passes those values to the parser, checks the chosen set against the known and dynamic sets, and
 * rebuilds descriptors over the combined definitions. File parameters are handled separately: an
 * upload is accepted either through a stored job parameter or through a cached grant tied to the
 * caller's identity, and a file already referenced by a stored parameter is copied before reuse.
 */
using System.Globalization;
using Daldevel.PowerShellUniversal.Admin.V1;
using Grpc.Core;
using Microsoft.Extensions.Caching.Memory;
using PowerShellUniversal;
using PowerShellUniversal.Automation;
using Job = PowerShellUniversal.Job;
using Script = PowerShellUniversal.Script;
using Schedule = PowerShellUniversal.Schedule;
using JobService = Daldevel.PowerShellUniversal.Admin.V1.JobService;

namespace Universal.Server.Services.Admin;

internal sealed partial class AdminJobGrpcService : JobService.JobServiceBase
{
	/// <summary>
	/// A blank requestedSet falls back to the default set. Script-block jobs, and scripts not found
	/// in the database, skip dynamic resolution. For them, supplied values are written directly
	/// into the descriptors from GetJobRunOptionsAsync.
	/// </summary>
	private async Task<JobRunOptions> ResolveRunParametersAsync(Job job, IEnumerable<JobRunParameterValue> supplied, string requestedSet, CancellationToken cancellationToken)
	{
		JobRunOptions options = await GetJobRunOptionsAsync(job, cancellationToken);
		options.ParameterSet = string.IsNullOrWhiteSpace(requestedSet) ? options.DefaultParameterSet : requestedSet;
		JobRunParameterValue[] values = supplied.ToArray();
		// Names are compared case-insensitively, so supplying both "Path" and "path" gives one
		// distinct name for two values and is rejected.
		if (values.Select(p => p.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count() != values.Length)
			throw AdminGrpc.Invalid("job.invalid_parameter");
		Script? script = job.Type == JobType.ScriptBlock
			? null
			: Database.Scripts.GetScript(job.ScriptFullPath);
		if (script == null)
		{
			// A blank set skips this check; otherwise the set must be one of the job's known sets.
			if (!string.IsNullOrWhiteSpace(options.ParameterSet) && !options.ParameterSets.Contains(options.ParameterSet))
				throw AdminGrpc.Invalid("job.invalid_parameter_set");
			List<JobParameter> parameters = BuildParameters(values, options.Parameters, options.ParameterSet, null, job.Id, false, false);
			foreach (JobParameter parameter in parameters)
			{
				// Descriptors are matched by exact, case-sensitive name to each built parameter.
				JobRunParameter definition = options.Parameters.First(definition => definition.Name == parameter.Name);
				definition.Value = EditableValue(parameter);
			}
			return options;
		}
		// First pass uses only static definitions, so the parser receives values for parameters
		// that exist before any dynamic ones are known.
		ScriptParameter[] staticDefinitions = SelectDefinitions(script.ScriptParameters ?? [], options.ParameterSet);
		JobRunOptions staticOptions = new JobRunOptions { ParameterSet = options.ParameterSet };
		AddParameterDescriptors(staticOptions, staticDefinitions, [], evaluateDefaults: true);
		HashSet<string> staticNames = staticDefinitions.Select(parameter => parameter.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
		List<JobRunParameterValue> staticValues = values.Where(parameter => staticNames.Contains(parameter.Name)).ToList();
		// Unsupplied parameters whose descriptor has a default value or variable are added, so the
		// parser sees those defaults too.
		AddMissingDefaults(staticValues, staticOptions.Parameters);
		// Required and value checks are off here. The script id is passed as the source only for
		// an unsaved job, whose Id is 0.
		List<JobParameter> staticParameters = BuildParameters(
			staticValues,
			staticOptions.Parameters,
			options.ParameterSet,
			staticDefinitions,
			job.Id,
			validateRequired: false,
			validateValues: false,
			sourceScriptId: job.Id == 0 ? script.Id : 0
		);
		cancellationToken.ThrowIfCancellationRequested();
		ScriptParameter[] dynamicDefinitions = [];
		if (_parameterParser != null)
		{
			ScriptParameters dynamic = _parameterParser.GetDynamicParameters(
				script,
				ParserParameters(staticParameters)
			);
			// Sets reported by the dynamic parameters are appended only when not already listed.
			options.ParameterSets.Add(dynamic.ParameterSets.Where(set => !options.ParameterSets.Contains(set)));
			dynamicDefinitions = SelectDefinitions(dynamic.Parameters, options.ParameterSet);
		}
		// This check runs after the dynamic sets are added, so a set that exists only through
		// dynamic parameters is accepted.
		if (!string.IsNullOrWhiteSpace(options.ParameterSet) && !options.ParameterSets.Contains(options.ParameterSet))
			throw AdminGrpc.Invalid("job.invalid_parameter_set");
		ScriptParameter[] definitions = staticDefinitions.Concat(dynamicDefinitions).ToArray();
		JobRunOptions resolvedOptions = new JobRunOptions { ParameterSet = options.ParameterSet };
		// The static pass's parameters serve as current values when building descriptors over
		// static plus dynamic definitions.
		AddParameterDescriptors(resolvedOptions, definitions, staticParameters, evaluateDefaults: true);
		HashSet<string> names = definitions.Select(parameter => parameter.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
		List<JobRunParameterValue> filteredValues = values.Where(parameter => names.Contains(parameter.Name)).ToList();
		AddMissingDefaults(filteredValues, resolvedOptions.Parameters);
		List<JobParameter> jobParameters = BuildParameters(
			filteredValues,
			resolvedOptions.Parameters,
			options.ParameterSet,
			definitions,
			job.Id,
			validateRequired: false,
			validateValues: false,
			sourceScriptId: job.Id == 0 ? script.Id : 0
		);
		// The returned options keep the sets loaded earlier, but their descriptors are replaced
		// with ones built from the combined definitions and resolved values.
		options.Parameters.Clear();
		AddParameterDescriptors(options, definitions, jobParameters, evaluateDefaults: true);
		cancellationToken.ThrowIfCancellationRequested();
		return options;
	}

	/// <summary>
	/// A blank set keeps every definition. Otherwise a definition is kept if it has no set, the set
	/// "Default", or exactly the requested set. For set "ByName", definitions in "ByName" or
	/// "Default" stay and those in "ById" are dropped.
	/// </summary>
	private static ScriptParameter[] SelectDefinitions(IEnumerable<ScriptParameter> definitions, string parameterSet)
	{
		return definitions
			.Where(parameter => string.IsNullOrWhiteSpace(parameterSet) || string.IsNullOrWhiteSpace(parameter.ParameterSet) || parameter.ParameterSet == "Default" || parameter.ParameterSet == parameterSet)
			.ToArray();
	}

	/// <summary>
	/// Appends to values in place. A definition is added only when no value has its name, compared
	/// case-insensitively, and it carries a non-blank Value or Variable.
	/// </summary>
	private static void AddMissingDefaults(List<JobRunParameterValue> values, IEnumerable<JobRunParameter> definitions)
	{
		foreach (JobRunParameter definition in definitions
			.Where(definition => values.All(parameter => !definition.Name.Equals(parameter.Name, StringComparison.OrdinalIgnoreCase)) && (!string.IsNullOrWhiteSpace(definition.Value) || !string.IsNullOrWhiteSpace(definition.Variable))))
		{
			values.Add(new JobRunParameterValue { Name = definition.Name, Value = definition.Value, Variable = definition.Variable, IsVariable = definition.IsVariable });
		}
	}

	/// <summary>
	/// File parameters are not passed to the parser. Switch parameters are passed as new objects
	/// with a trailing colon, so "Force" becomes "Force:" and the caller's objects stay unchanged.
	/// </summary>
	private static IEnumerable<JobParameter> ParserParameters(IEnumerable<JobParameter> parameters)
	{
		return parameters
			.Where(parameter => parameter.DisplayType != ParameterType.File)
			.Select(parameter => parameter.Type == "System.Management.Automation.SwitchParameter"
				? new JobParameter { Name = parameter.Name + ":", Type = parameter.Type, DisplayType = parameter.DisplayType, Value = parameter.Value }
				: parameter);
	}

	/// <summary>
	/// The job is looked up and rerun permission is required before the upload is handled.
	/// </summary>
	public override async Task<UploadJobParameterResponse> UploadJobParameter(UploadJobParameterRequest request, ServerCallContext context)
	{
		context.CancellationToken.ThrowIfCancellationRequested();
		Job job = await FindJobAsync(request.JobId);
		await RequireRerunAsync(job, context);
		return await UploadParameterAsync(job, request, context);
	}

	/// <summary>
	/// The key pairs the grant type with the file id, so it cannot match another cache entry keyed
	/// by the same number alone.
	/// </summary>
	private static object UploadKey(long fileId) => (typeof(UploadGrant), fileId);

	/// <summary>
	/// Returns false for a non-positive file id, or when neither a job id nor a script id is
	/// positive. A stored parameter of that job with that file and the exact name authorizes the
	/// file. Otherwise a cached grant must match the job id, script id and case-insensitive name,
	/// and the result depends on its identity equalling the current request's identity name.
	/// </summary>
	private bool IsFileAuthorized(long fileId, long jobId, string name, long scriptId = 0)
	{
		if (fileId <= 0 || (jobId <= 0 && scriptId <= 0))
			return false;
		if (jobId > 0 && Database.GetTable<JobParameter>().Exists(parameter =>
			parameter.Job != null && parameter.Job.Id == jobId && parameter.FileId == fileId && parameter.Name == name))
			return true;
		if (_cache != null && _cache.TryGetValue(UploadKey(fileId), out UploadGrant? grant) && grant != null &&
			grant.JobId == jobId && grant.ScriptId == scriptId && string.Equals(grant.Name, name, StringComparison.OrdinalIgnoreCase))
			return grant.Identity == _requestAccessor?.Current?.Identity?.Name;
		return false;
	}

	/// <summary>
	/// A file already referenced by any stored job parameter is inserted again as a copy. The
	/// parameter's File, FileId and Value are then pointed at the copy, so stored parameters do not
	/// share the file. Unreferenced files are left as they are.
	/// </summary>
	private async Task PrepareFileParametersAsync(IEnumerable<JobParameter> parameters, CancellationToken cancellationToken)
	{
		foreach (JobParameter parameter in parameters.Where(parameter => parameter.DisplayType == ParameterType.File && parameter.File != null))
		{
			cancellationToken.ThrowIfCancellationRequested();
			PSUFile source = parameter.File ?? throw AdminGrpc.Invalid("job.invalid_file");
			if (Database.GetTable<JobParameter>().Exists(existing => existing.FileId == source.Id))
			{
				PSUFile copy = await Database.GetTable<PSUFile>().InsertAsync(new PSUFile
				{
					FileName = source.FileName,
					Content = source.Content?.ToArray(),
				});
				parameter.File = copy;
				parameter.FileId = copy.Id;
				// The value is the copy's id in invariant culture, matching FileId.
				parameter.Value = copy.Id.ToString(CultureInfo.InvariantCulture);
			}
		}
	}

	/// <summary>
	/// Builds descriptors from static definitions only, without the parser and without evaluating
	/// defaults. With no declared default, the first set is used only when there are two or more:
	/// sets ["A","B"] give "A", while ["A"] gives "".
	/// </summary>
	internal JobRunOptions GetStaticScheduleParameterOptions(Script script, Schedule? existing, string parameterSet)
	{
		JobRunOptions options = new JobRunOptions();
		options.ParameterSets.Add(script.ParameterSets ?? []);
		options.DefaultParameterSet = script.DefaultParameterSet ?? (options.ParameterSets.Count > 1 ? options.ParameterSets[0] : "");
		options.ParameterSet = string.IsNullOrWhiteSpace(parameterSet) ? options.DefaultParameterSet : parameterSet;
		AddParameterDescriptors(options, SelectDefinitions(script.ScriptParameters ?? [], options.ParameterSet), ScheduleJobParameters(script, existing).ToList(), false);
		return options;
	}

	/// <summary>
	/// The script is loaded through a synthetic script job. For a new schedule every supplied value
	/// counts as changed; for an existing one only changedNames do.
	/// </summary>
	internal async Task<JobRunOptions> GetScheduleParameterOptionsAsync(
		Script script,
		Schedule? existing,
		IEnumerable<JobRunParameterValue> supplied,
		IEnumerable<string> changedNames,
		string parameterSet,
		CancellationToken cancellationToken,
		bool forTrigger = false)
	{
		JobRunOptions options = await GetJobRunOptionsAsync(new Job { ScriptFullPath = script.FullPath, Type = JobType.Script }, cancellationToken);
		string effectiveSet = string.IsNullOrWhiteSpace(parameterSet) ? options.DefaultParameterSet : parameterSet;
		List<JobParameter> parameters = ScheduleJobParameters(script, existing).ToList();
		JobRunParameterValue[] values = supplied.ToArray();
		HashSet<string> changed = changedNames.ToHashSet(StringComparer.OrdinalIgnoreCase);
		if (existing == null)
			changed.UnionWith(values.Select(parameter => parameter.Name));
		ScriptParameter[] staticDefinitions = SelectDefinitions(script.ScriptParameters ?? [], effectiveSet);
		JobRunOptions initial = new JobRunOptions { ParameterSet = effectiveSet };
		AddParameterDescriptors(initial, staticDefinitions, parameters, true);
		// Changed values for known static parameters are merged into parameters before the parser
		// runs, so dynamic resolution sees the edits.
		MergeEditableScheduleValues(parameters, values.Where(value => changed.Contains(value.Name) && initial.Parameters.Any(definition => definition.Name.Equals(value.Name, StringComparison.OrdinalIgnoreCase))), initial.Parameters, script.Id, existing?.Id ?? 0, false, forTrigger);
		// For triggers, only parameters with static definitions are passed to the parser.
		IEnumerable<JobParameter> staticParameters = forTrigger
			? parameters.Where(parameter => staticDefinitions.Any(definition => string.Equals(definition.Name, parameter.Name, StringComparison.OrdinalIgnoreCase)))
			: parameters;
		ScriptParameters? dynamic = _parameterParser?.GetDynamicParameters(script, ParserParameters(staticParameters));
		if (dynamic != null)
			options.ParameterSets.Add(dynamic.ParameterSets.Where(name => !options.ParameterSets.Contains(name)));
		if (!string.IsNullOrWhiteSpace(effectiveSet) && !options.ParameterSets.Contains(effectiveSet))
			throw AdminGrpc.Invalid("job.invalid_parameter_set");
		ScriptParameter[] parameterDefinitions = staticDefinitions.Concat(SelectDefinitions(dynamic?.Parameters ?? [], effectiveSet)).ToArray();
		JobRunOptions resolved = new JobRunOptions { ParameterSet = effectiveSet };
		AddParameterDescriptors(resolved, parameterDefinitions, parameters, true);
		// The second merge applies changed values that only dynamic definitions accept.
		MergeEditableScheduleValues(parameters, values.Where(value => changed.Contains(value.Name) && resolved.Parameters.Any(definition => definition.Name.Equals(value.Name, StringComparison.OrdinalIgnoreCase))), resolved.Parameters, script.Id, existing?.Id ?? 0, false, forTrigger);
		options.ParameterSet = effectiveSet;
		options.Parameters.Clear();
		// The returned options keep the sets from the job options and receive descriptors over all
		// definitions with the merged values.
		AddParameterDescriptors(options, parameterDefinitions, parameters, true);
		cancellationToken.ThrowIfCancellationRequested();
		return options;
	}
}
