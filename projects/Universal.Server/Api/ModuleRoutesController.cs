using Microsoft.AspNetCore.Mvc;
using PowerShellUniversal.Automation;
using PowerShellUniversal.Platform;

namespace PowerShellUniversal.Api;

/// <summary>
/// The script routes the Universal module's HTTP client calls (InternalHttpClient): a script by
/// name, its history, its
/// parameters (New-PSUSchedule, New-PSUHotKey...) and its tags, answered from the script table
/// with the same parser the public client uses; Add-/Remove-PSUScriptTag (RestService) save the
/// script's tag names through the script model service.
/// </summary>
[ApiController]
[Route("api/v1/script")]
public class ScriptController : ControllerBase
{
    private readonly IDatabase _database;
    private readonly IPublicClient _publicClient;
    private readonly IModelService<Script> _scripts;

    public ScriptController(IDatabase database, IPublicClient publicClient, IModelService<Script> scripts)
    {
        _database = database;
        _publicClient = publicClient;
        _scripts = scripts;
    }

    [HttpGet("{id:long}/parameter")]
    [Permission("automation.scripts", "read")]
    public async Task<ActionResult<IEnumerable<ScriptParameter>>> GetParameters(long id)
    {
        var script = _database.Scripts.FirstOrDefault(m => m.Id == id);
        if (script == null) return NotFound();
        return Ok(await _publicClient.GetScriptParameters(script));
    }

    [HttpGet("{name}")]
    [Permission("automation.scripts", "read")]
    public ActionResult<Script> GetByName(string name)
    {
        var script = _database.Scripts.GetScript(name);
        return script == null ? NotFound() : Ok(script);
    }

    /// <summary>
    /// The commits of the script's file in the repository (Get-PSUScriptHistory); none while the
    /// repository is no git repository.
    /// </summary>
    [HttpGet("{id:long}/history")]
    [Permission("automation.scripts", "read")]
    public ActionResult<IEnumerable<ScriptHistory>> GetHistory(long id, [FromServices] UniversalAutomation.IGitService git)
    {
        var script = _database.Scripts.FirstOrDefault(m => m.Id == id);
        if (script == null) return NotFound();
        if (!LibGit2Sharp.Repository.IsValid(git.RepositoryBasePath)) return Ok(Array.Empty<ScriptHistory>());
        var baseFolder = _database.GetTable<Settings>().FirstOrDefault()?.ScriptBaseFolder ?? string.Empty;
        return Ok(git.GetFileHistory(Path.Combine(baseFolder, script.FullPath ?? script.Name)));
    }

    [HttpGet("{id:long}/tag")]
    [Permission("automation.scripts", "read")]
    public ActionResult<IEnumerable<Tag>> GetTags(long id)
    {
        var script = _database.Scripts.FirstOrDefault(m => m.Id == id);
        if (script == null) return NotFound();
        var names = script.Tags ?? new List<string>();
        return Ok(_database.GetTable<Tag>().ToArray().Where(m => names.Contains(m.Name)).ToArray());
    }

    [HttpPost("{id:long}/tag")]
    [Permission("automation.scripts", "update")]
    public async Task<IActionResult> AddTag(long id, Tag tag)
    {
        var script = await _scripts.Get(new LongRequest(id));
        if (script == null) return NotFound();
        script.Tag = (script.Tags ?? new List<string>()).Append(tag.Name).Distinct();
        await _scripts.UpdateAsync(script);
        return Ok();
    }

    [HttpDelete("{id:long}/tag/{tagId:long}")]
    [Permission("automation.scripts", "update")]
    public async Task<IActionResult> RemoveTag(long id, long tagId)
    {
        var script = await _scripts.Get(new LongRequest(id));
        var tag = _database.GetTable<Tag>().FirstOrDefault(m => m.Id == tagId);
        if (script == null || tag == null) return NotFound();
        script.Tag = (script.Tags ?? new List<string>()).Where(m => m != tag.Name);
        await _scripts.UpdateAsync(script);
        return Ok();
    }
}

/// <summary>
/// The job routes of the module's HTTP client (Get-PSUJobFeedback, Get-PSUJobParameter,
/// Get-PSUJobOutput over the HTTP client): the job is named by its id or its run id, as JobIdRequest.GetId() writes it.
/// </summary>
[ApiController]
[Route("api/v1/job")]
public class JobController : ControllerBase
{
    private readonly IJobDataService _jobDataService;

    public JobController(IJobDataService jobDataService)
    {
        _jobDataService = jobDataService;
    }

    private static JobIdRequest ToRequest(string id) => long.TryParse(id, out var value)
        ? new JobIdRequest { Id = value }
        : new JobIdRequest { RunId = Guid.TryParse(id, out var runId) ? runId : Guid.Empty };

    [HttpGet("{id}/feedback")]
    [Permission("automation.jobs", "read")]
    public async Task<IEnumerable<JobFeedback>> GetFeedback(string id) => (await _jobDataService.GetJobFeedback(ToRequest(id))).Value ?? Array.Empty<JobFeedback>();

    [HttpGet("{id}/parameter")]
    [Permission("automation.jobs", "read")]
    public async Task<IEnumerable<JobParameter>> GetParameters(string id) => await _jobDataService.GetJobParameter(ToRequest(id)) ?? Array.Empty<JobParameter>();

    [HttpGet("{id}/log")]
    [Permission("automation.jobs", "read")]
    public async Task<ActionResult<JobLog>> GetLog(string id)
    {
        var log = (await _jobDataService.GetJobLog(ToRequest(id))).Value;
        return log == null ? NotFound() : Ok(log);
    }
}

/// <summary>
/// The schedule routes of Set-PSUSchedule: the schedule read by id and saved whole through the
/// schedule service.
/// </summary>
[ApiController]
[Route("api/v1/schedule")]
public class ScheduleController : ControllerBase
{
    private readonly IScheduleService _schedules;

    public ScheduleController(IScheduleService schedules)
    {
        _schedules = schedules;
    }

    [HttpGet("{id:long}")]
    [Permission("automation.schedules", "read")]
    public async Task<ActionResult<Schedule>> Get(long id)
    {
        var schedule = await _schedules.Get(new LongRequest(id));
        return schedule == null ? NotFound() : Ok(schedule);
    }

    [HttpPut("{id:long}")]
    [Permission("automation.schedules", "update")]
    public async Task<ActionResult<Schedule>> Update(long id, Schedule schedule)
    {
        schedule.Id = id;
        return Ok(await _schedules.UpdateAsync(schedule));
    }
}

/// <summary>
/// A variable by name (Set-PSUSchedule's variable parameters).
/// </summary>
[ApiController]
[Route("api/v1/variable")]
public class VariableController : ControllerBase
{
    [HttpGet("{name}")]
    [Permission("platform.variables", "read")]
    public async Task<ActionResult<Variable>> GetByName(string name, [FromServices] IPublicClient publicClient)
    {
        var variable = (await publicClient.GetVariableByName(new StringRequest(name))).Value;
        return variable == null ? NotFound() : Ok(variable);
    }
}
