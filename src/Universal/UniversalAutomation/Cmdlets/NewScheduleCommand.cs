/*
 * Builds a Schedule that runs one or more scripts or a workflow. In configuration mode it outputs
 * the schedule as built; otherwise it sends it to the server through the public client and outputs
 * the server's copy. Each parameter set pairs a Script or Workflow target with one timing style:
 * cron, continuous, one-time, or an hourly, daily, weekday or monthly slot. GetDynamicParameters
 * exposes the single bound script's own parameters as extra cmdlet parameters. ProcessRecord later
 * copies any bound values whose names are not in _knownParameters into the schedule's parameters.
 * ProcessRecord also resolves the scripts or the workflow by name and normalizes paths and the
 * one-time moment before filling the schedule.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Management.Automation;
using NodaTime;
using PowerShellUniversal;
using PowerShellUniversal.Models.Workflows;
using Serilog;

namespace UniversalAutomation.Cmdlets
{
    /// <summary>
    /// When no distinguishing switch is given, binding falls back to Script-Cron, where Cron is
    /// mandatory.
    /// </summary>
    [Cmdlet(VerbsCommon.New, "PSUSchedule", DefaultParameterSetName = "Script-Cron")]
    public class NewScheduleCommand : GrpcCommand, IDynamicParameters
    {
        /// <summary>
        /// ProcessRecord clears Cron when Continuous or a OneTime value is given, and when any slot
        /// switch is set, so this value matters mainly for the two Cron sets.
        /// </summary>
        [Parameter(ParameterSetName = "Script-Cron", Mandatory = true, Position = 2)]
        [Parameter(ParameterSetName = "Workflow-Cron", Mandatory = true, Position = 2)]
        public string Cron { get; set; } = "* * * * *";

        /// <summary>
        /// Names the cmdlet treats as its own. GetDynamicParameters drops script parameters with
        /// these names so they cannot clash with static ones. ProcessRecord skips them when copying
        /// bound values into schedule parameters, so a script parameter sharing one of these names
        /// can only be set through -Parameters.
        /// </summary>
        private readonly string[] _knownParameters = { "Script", "Workflow", "Cron", "ComputerName", "AppToken", "TimeZone", "Credential", "Environment", "Continuous", "Delay", "DelaySecond", "DelayMinute", "DelayHour", "OneTime", "Name", "Paused", "Timeout", "Condition", "RandomDelay", "RandomDelayMaximum", "Computer", "Parameters", "AvailableInBranch", "TrustCertificate", "Description", "OneTime", "Minute", "Hour", "EveryHour", "EveryDay", "DayOfWeek", "Day", "EveryMonth", "DayOfMonth", "SpecificMonth", "Month", "Folder", "ArchiveJobAfterCompletion" };

        /// <summary>
        /// Accepts one or more scripts, including from the pipeline; entries whose Id is 0 are
        /// looked up by FullPath in ProcessRecord.
        /// </summary>
        [Parameter(ParameterSetName = "Script-Cron", Mandatory = true, Position = 1, ValueFromPipeline = true)]
        [Parameter(ParameterSetName = "Script-Continuous", Mandatory = true, Position = 1, ValueFromPipeline = true)]
        [Parameter(ParameterSetName = "Script-OneTime", Mandatory = true, Position = 1, ValueFromPipeline = true)]
        [Parameter(ParameterSetName = "Script-EveryHour", Mandatory = true, Position = 1, ValueFromPipeline = true)]
        [Parameter(ParameterSetName = "Script-EveryDay", Mandatory = true, Position = 1, ValueFromPipeline = true)]
        [Parameter(ParameterSetName = "Script-DayOfWeek", Mandatory = true, Position = 1, ValueFromPipeline = true)]
        [Parameter(ParameterSetName = "Script-EveryMonth", Mandatory = true, Position = 1, ValueFromPipeline = true)]
        [Parameter(ParameterSetName = "Script-SpecificMonth", Mandatory = true, Position = 1, ValueFromPipeline = true)]
        [Alias("Scripts")]
        public Script[] Script { get; set; }

        /// <summary>
        /// Only the workflow's Name is used for the lookup, and the found workflow then replaces
        /// this value.
        /// </summary>
        [Parameter(ParameterSetName = "Workflow-Cron", Mandatory = true, Position = 1)]
        [Parameter(ParameterSetName = "Workflow-Continuous", Mandatory = true, Position = 1)]
        [Parameter(ParameterSetName = "Workflow-OneTime", Mandatory = true, Position = 1)]
        [Parameter(ParameterSetName = "Workflow-EveryHour", Mandatory = true, Position = 1)]
        [Parameter(ParameterSetName = "Workflow-EveryDay", Mandatory = true, Position = 1)]
        [Parameter(ParameterSetName = "Workflow-DayOfWeek", Mandatory = true, Position = 1)]
        [Parameter(ParameterSetName = "Workflow-EveryMonth", Mandatory = true, Position = 1)]
        [Parameter(ParameterSetName = "Workflow-SpecificMonth", Mandatory = true, Position = 1)]
        public PowerShellUniversal.Models.Workflows.Workflow Workflow { get; set; }

        /// <summary>
        /// Only the variable's Name is stored on the schedule.
        /// </summary>
        [Parameter]
        public Variable Credential { get; set; }

        [Parameter(ParameterSetName = "Script-Continuous", Mandatory = true)]
        [Parameter(ParameterSetName = "Workflow-Continuous", Mandatory = true)]
        public SwitchParameter Continuous { get; set; }

        [Parameter(ParameterSetName = "Script-Continuous")]
        [Parameter(ParameterSetName = "Workflow-Continuous")]
        public TimeSpan? Delay { get; set; }

        /// <summary>
        /// Write-only shortcut for Delay: DelaySecond 90 sets Delay to 00:01:30. Delay and the
        /// three Delay* setters all write the same property, so whichever is assigned last wins.
        /// </summary>
        [Parameter(ParameterSetName = "Script-Continuous")]
        [Parameter(ParameterSetName = "Workflow-Continuous")]
        public int DelaySecond
        {
            set
            {
                Delay = TimeSpan.FromSeconds(value);
            }
        }

        [Parameter(ParameterSetName = "Script-Continuous")]
        [Parameter(ParameterSetName = "Workflow-Continuous")]
        public int DelayMinute
        {
            set
            {
                Delay = TimeSpan.FromMinutes(value);
            }
        }

        [Parameter(ParameterSetName = "Script-Continuous")]
        [Parameter(ParameterSetName = "Workflow-Continuous")]
        public int DelayHour
        {
            set
            {
                Delay = TimeSpan.FromHours(value);
            }
        }

        [Parameter]
        public string Environment { get; set; }

        [Parameter]
        public string Name { get; set; }

        [Parameter]
        public SwitchParameter Paused { get; set; }

        [Parameter]
        public SwitchParameter ArchiveJobAfterCompletion { get; set; }

        [Parameter]
        public SwitchParameter RandomDelay { get; set; }

        /// <summary>
        /// Passed through unchanged to the schedule, and it is stored as 60 even when RandomDelay
        /// is off.
        /// </summary>
        [Parameter]
        public int RandomDelayMaximum { get; set; } = 60;

        [Parameter]
        public int Timeout { get; set; }

        [Parameter]
        public ScriptBlock Condition { get; set; }

        /// <summary>
        /// Each slot switch is mandatory in its own sets and absent from the others, so at most one
        /// of EveryHour, EveryDay, DayOfWeek, EveryMonth and SpecificMonth can be set.
        /// </summary>
        [Parameter(ParameterSetName = "Script-EveryHour", Mandatory = true)]
        [Parameter(ParameterSetName = "Workflow-EveryHour", Mandatory = true)]
        public SwitchParameter EveryHour { get; set; }

        /// <summary>
        /// Shared by every slot style; when left unbound it stays 0.
        /// </summary>
        [Parameter(ParameterSetName = "Script-EveryHour")]
        [Parameter(ParameterSetName = "Script-EveryDay")]
        [Parameter(ParameterSetName = "Script-DayOfWeek")]
        [Parameter(ParameterSetName = "Script-EveryMonth")]
        [Parameter(ParameterSetName = "Script-SpecificMonth")]
        [Parameter(ParameterSetName = "Workflow-EveryHour")]
        [Parameter(ParameterSetName = "Workflow-EveryDay")]
        [Parameter(ParameterSetName = "Workflow-DayOfWeek")]
        [Parameter(ParameterSetName = "Workflow-EveryMonth")]
        [Parameter(ParameterSetName = "Workflow-SpecificMonth")]
        public int Minute { get; set; }


        /// <summary>
        /// Not offered with EveryHour, which records only the minute.
        /// </summary>
        [Parameter(ParameterSetName = "Script-EveryDay")]
        [Parameter(ParameterSetName = "Script-DayOfWeek")]
        [Parameter(ParameterSetName = "Script-EveryMonth")]
        [Parameter(ParameterSetName = "Script-SpecificMonth")]
        [Parameter(ParameterSetName = "Workflow-EveryDay")]
        [Parameter(ParameterSetName = "Workflow-DayOfWeek")]
        [Parameter(ParameterSetName = "Workflow-EveryMonth")]
        [Parameter(ParameterSetName = "Workflow-SpecificMonth")]
        public int Hour { get; set; }


        [Parameter(ParameterSetName = "Script-EveryDay", Mandatory = true)]
        [Parameter(ParameterSetName = "Workflow-EveryDay", Mandatory = true)]
        public SwitchParameter EveryDay { get; set; }

        [Parameter(ParameterSetName = "Script-DayOfWeek", Mandatory = true)]
        [Parameter(ParameterSetName = "Workflow-DayOfWeek", Mandatory = true)]
        public SwitchParameter DayOfWeek { get; set; }

        /// <summary>
        /// Stored on the schedule as given, with no validation of the names here.
        /// </summary>
        [Parameter(ParameterSetName = "Script-DayOfWeek", Mandatory = true)]
        [Parameter(ParameterSetName = "Workflow-DayOfWeek", Mandatory = true)]
        public string[] Day { get; set; }

        [Parameter(ParameterSetName = "Script-EveryMonth", Mandatory = true)]
        [Parameter(ParameterSetName = "Workflow-EveryMonth", Mandatory = true)]
        public SwitchParameter EveryMonth { get; set; }

        [Parameter(ParameterSetName = "Script-EveryMonth", Mandatory = true)]
        [Parameter(ParameterSetName = "Script-SpecificMonth", Mandatory = true)]
        [Parameter(ParameterSetName = "Workflow-EveryMonth", Mandatory = true)]
        [Parameter(ParameterSetName = "Workflow-SpecificMonth", Mandatory = true)]
        public int DayOfMonth { get; set; }

        [Parameter(ParameterSetName = "Script-SpecificMonth", Mandatory = true)]
        [Parameter(ParameterSetName = "Workflow-SpecificMonth", Mandatory = true)]
        public SwitchParameter SpecificMonth { get; set; }

        /// <summary>
        /// Stored as given, like Day.
        /// </summary>
        [Parameter(ParameterSetName = "Script-SpecificMonth", Mandatory = true)]
        [Parameter(ParameterSetName = "Workflow-SpecificMonth", Mandatory = true)]
        public string[] Month { get; set; }

        /// <summary>
        /// Tzdb id of the host's zone, read once when the type is first used. It is both the
        /// TimeZone default and the only zone a Local-kind OneTime may be paired with.
        /// </summary>
        private static readonly string _defaultTimeZoneId = DateTimeZoneProviders.Tzdb.GetSystemDefault().Id;
        [Parameter]
        public string TimeZone { get; set; } = _defaultTimeZoneId;

        [Parameter]
        public string Folder { get; set; }

        /// <summary>
        /// PowerShell calls this during binding, possibly before Script is bound, so it offers
        /// nothing unless exactly one script is known.
        /// </summary>
        public object GetDynamicParameters()
        {
            if (Script == null || Script.Length != 1)
                return null;

            try
            {

                var parameters = GetScriptDynamicParameters(Script.FirstOrDefault());
                // SecureString script parameters are exposed as string-typed cmdlet parameters.
                foreach (var param in parameters.Values.Where(m => m.ParameterType == typeof(System.Security.SecureString)))
                {
                    param.ParameterType = typeof(string);

                }

                // ToArray copies the matching keys first, because removing entries while
                // enumerating the dictionary's keys would throw.
                foreach (var key in parameters.Keys.Where(m => _knownParameters.Contains(m)).ToArray())
                {
                    parameters.Remove(key);
                }

                return parameters;
            }
            catch
            {
                // Any failure only warns and falls through to null, so binding still succeeds and
                // values can still be passed with -Parameters.
                WriteWarning("Failed to look up dynamic parameters. Use -Parameters instead.");
            }

            return null;
        }

        [Parameter(ParameterSetName = "Script-OneTime")]
        [Parameter(ParameterSetName = "Workflow-OneTime")]
        public DateTime? OneTime { get; set; }

        [Parameter]
        public string Description { get; set; }

        [Parameter]
        public string Computer { get; set; }

        [Parameter]
        public Hashtable Parameters { get; set; }

        [Parameter]
        public string[] AvailableInBranch { get; set; }

        protected override void ProcessRecord()
        {

            // Stays null unless Configuration is set, and only that mode dereferences it.
            IDatabase database = null;
            var scripts = Script?.ToList() ?? new List<Script>();
            // Paths use the host separator, so a FullPath of Reports\Daily.ps1 becomes
            // Reports/Daily.ps1 where '/' is the separator. The list stays index-aligned with
            // scripts until blanks are filtered out after the loop.
            var paths = scripts.Select(script => script.FullPath?.Replace('\\', System.IO.Path.DirectorySeparatorChar)).ToList();
            var workflowName = Workflow?.Name;

            // In configuration mode, lookups use the PSU_Database session variable instead of the
            // server, and the cmdlet stops at once if that variable is missing.
            if(Configuration)
                database = SessionState.PSVariable.GetValue("PSU_Database") as IDatabase ?? throw new Exception("Database was not found. This cmdlet can only be run in this mode when configuring PSU.");

            if (scripts.Count > 0)
            {
                for (var i = 0; i < scripts.Count; i++)
                {
                    var path = scripts[i].FullPath;
                    var normalizedPath = paths[i];

                    // An Id of 0 marks a script given only by path, so it is resolved by its
                    // normalized path. In configuration mode an unresolved script keeps its given
                    // path instead of failing.
                    if (scripts[i].Id == 0)
                    {
                        
                        var foundScript = Configuration ? database.Scripts.GetScript(normalizedPath) : GetService<IPublicClient>().GetScriptByName(normalizedPath).ToResult();

                        if (foundScript == null)
                        {
                            if(!Configuration)
                                throw new Exception($"Script '{path}' not found");
                        }
                        else
                        {
                            // Replacing both the entry and its path keeps the two lists aligned
                            // and adopts the stored form of the path.
                            scripts[i] = foundScript;
                            paths[i] = foundScript.FullPath?.Replace('\\', System.IO.Path.DirectorySeparatorChar);
                        }
                    }

                    if (!Configuration && scripts[i] == null)
                        throw new Exception($"Script '{path}' not found");


                }

                // Drops null or blank paths so that a script without a FullPath does not become an
                // empty schedule target.
                paths = paths.Where(path => !string.IsNullOrWhiteSpace(path)).ToList();
            }
            else
            {
                // No scripts means a Workflow set was bound. The workflow is matched by exact
                // Name, and in configuration mode a missing workflow keeps the given name.
                var foundWorkflow = Configuration ? database.Workflows.Where(m => m.Name == workflowName).FirstOrDefault() : GetService<IPublicClient>().GetWorkflowByName(workflowName).ToResult();
                if (foundWorkflow != null)
                {
                    Workflow = foundWorkflow;
                    workflowName = foundWorkflow.Name;
                }
                if (!Configuration && foundWorkflow == null)
                {
                    throw new Exception($"Workflow '{workflowName}' not found");
                }
            }

            // Parameter metadata is fetched only for a single script, matching
            // GetDynamicParameters; with several scripts, only -Parameters can supply values.
            var scriptParameters = scripts.Count == 1 ? GetScriptParameters(scripts.FirstOrDefault()) : Array.Empty<ScriptParameter>();

            // Continuous and one-time schedules carry no cron expression.
            if (Continuous || OneTime.HasValue)
                Cron = null;

            // One-time values are normalized by Kind: a Local value must match the system zone, a
            // Utc value is kept and the zone ignored, and an Unspecified value is read as wall
            // time in TimeZone.
            if (OneTime.HasValue && !string.IsNullOrWhiteSpace(TimeZone))
            {
                // The literal "System Default" selects the host zone, and an unknown id falls back
                // to UTC.
                var timeZoneId = TimeZone.EqualsIgnoreCase("System Default") ? _defaultTimeZoneId : TimeZone;
                var timeZone = DateTimeZoneProviders.Tzdb.GetZoneOrNull(timeZoneId) ?? DateTimeZone.Utc;

                if (OneTime.Value.Kind == DateTimeKind.Local && !timeZoneId.Equals(_defaultTimeZoneId, StringComparison.OrdinalIgnoreCase))
                    throw new Exception("OneTime provided is Local, but TimeZone provided is not. If OneTime is intended to be treated as the given TimeZone, provide a DateTime of Kind Unspecified.");

                if (OneTime.Value.Kind == DateTimeKind.Utc && !timeZone.Equals(DateTimeZone.Utc))
                {
                    WriteWarning("OneTime is provided as of UTC Kind. Given TimeZone will be ignored.");
                }
                else if (OneTime.Value.Kind == DateTimeKind.Unspecified)
                {
                    WriteVerbose($"Converting OneTime to UTC from TimeZone {timeZone.Id}");
                    var localDateTime = LocalDateTime.FromDateTime(OneTime.Value);
                    // AtLeniently resolves skipped or repeated local times instead of throwing.
                    // For example, an Unspecified 09:00 in a zone at UTC+2 becomes 07:00 UTC.
                    OneTime = timeZone.AtLeniently(localDateTime).ToDateTimeUtc();
                }
            }
           
            var schedule = new Schedule()
            {
                Name = Name,
                Cron = Cron
            };

            // One path goes to Script and several go to Scripts; for a workflow both stay null.
            schedule.Script = paths.Count == 1 ? paths[0] : null;
            schedule.Scripts = paths.Count > 1 ? paths : null;
            schedule.Workflow = workflowName;
            // The action type follows whether a workflow was bound.
            schedule.ScheduleActionType = Workflow == null ? ScheduleActionType.Script : ScheduleActionType.Workflow;
            // "System Default" is stored as the concrete host zone id; any other value, including
            // an unknown id, is stored unchanged.
            schedule.TimeZoneString = TimeZone != null && TimeZone.EqualsIgnoreCase("System Default") ? DateTimeZoneProviders.Tzdb.GetSystemDefault().Id : TimeZone;
            schedule.Continuous = Continuous;
            schedule.Delay = Delay;
            schedule.Credential = Credential?.Name;
            schedule.Environment = Environment;
            // A Local OneTime only reaches here when TimeZone is the system zone or blank, and it
            // is converted to UTC; Utc values and already converted Unspecified values pass
            // through.
            schedule.OneTime = OneTime?.Kind == DateTimeKind.Local ? OneTime?.ToUniversalTime() : OneTime;
            schedule.Paused = Paused;
            schedule.ArchiveJobAfterCompletion = ArchiveJobAfterCompletion.IsPresent;
            schedule.Timeout = Timeout;
            schedule.Condition = Condition?.ToString();
            schedule.RandomDelay = RandomDelay;
            schedule.RandomDelayMaximum = RandomDelayMaximum;
            schedule.Computer = Computer;
            schedule.ReadOnly = InReadonlyRegion;
            schedule.AvailableInBranch = AvailableInBranch?.ToList();
            schedule.Description = Description;
            schedule.Folder = Folder;

            // At most one branch applies, and each records its slot fields and clears Cron. For
            // example, -EveryDay -Hour 14 -Minute 30 stores EveryDay, Hour 14 and Minute 30 with
            // no cron.
            if (EveryHour)
            {
                schedule.EveryHour = true;
                schedule.Minute = Minute;
                schedule.Cron = null;
            }
            else if (EveryDay)
            {
                schedule.EveryDay = true;
                schedule.Hour = Hour;
                schedule.Minute = Minute;
                schedule.Cron = null;
            }
            else if (DayOfWeek)
            {
                schedule.DayOfWeek = true;
                schedule.Hour = Hour;
                schedule.Minute = Minute;
                schedule.Day = Day;
                schedule.Cron = null;
            }
            else if (EveryMonth)
            {
                schedule.EveryMonth = true;
                schedule.Hour = Hour;
                schedule.Minute = Minute;
                schedule.DayOfMonth = DayOfMonth;
                schedule.Cron = null;
            }
            else if (SpecificMonth)
            {
                schedule.SpecificMonth = true;
                schedule.Hour = Hour;
                schedule.Minute = Minute;
                schedule.DayOfMonth = DayOfMonth;
                schedule.Month = Month;
                schedule.Cron = null;
            }

            List<ScheduleParameter> parameters = new List<ScheduleParameter>();
            // Schedule parameters come from -Parameters when it is given. Otherwise, for a single
            // script with declared parameters, they come from the bound values whose names are not
            // in _knownParameters, which are the dynamic ones.
            if (Parameters != null || scriptParameters.Any())
            {
                if (Parameters == null)
                {
                    Parameters = new Hashtable();
                    // For example, a call with -Script $s -Cron '0 * * * *' -Target 'web1'
                    // collects only Target.
                    foreach (var parameterName in MyInvocation.BoundParameters.Keys.Where(m => !_knownParameters.Contains(m)))
                    {
                        var value = MyInvocation.BoundParameters[parameterName];
                        Parameters.Add(parameterName, value);
                    }
                }

                // Both the collected values and the script's declared parameters go to
                // ScheduleParameterBuilder, which reports its messages through WriteVerbose.
                parameters = ScheduleParameterBuilder.Build(Parameters, scriptParameters, WriteVerbose, true);

                schedule.Parameters = parameters;
            }

            // Outside configuration mode the server creates the schedule and its returned copy is
            // what gets output; in configuration mode the locally built object is output.
            if (!Configuration)
            {
                schedule = GetService<IPublicClient>().NewSchedule(schedule).ToResult();
            }

            WriteObject(schedule);
        }
    }
}
