/*
 * Updates an existing schedule. It fetches the schedule by Id, taken from a piped schedule when
 * one is given, and overwrites only the fields whose parameters were bound in this call. It then
 * sends the result back with UpdateSchedule. Script parameters given in a hashtable are typed
 * against the script's declared parameters and replace the schedule's whole parameter list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using PowerShellUniversal;

namespace UniversalAutomation
{
    [Cmdlet(VerbsCommon.Set, "PSUSchedule")]
    public class SetScheduleCommand : RemoteCommand
    {
        [Parameter(Mandatory = true, ParameterSetName = "Id", Position = 0)]
        public long Id { get; set; }

        [Parameter(Mandatory = true, ValueFromPipeline = true, Position = 0, ParameterSetName = "Schedule")]
        public global::PowerShellUniversal.Schedule Schedule { get; set; }

        [Parameter(Position = 1)]
        public Script Script { get; set; }

        /// <summary>
        /// This default never reaches the server on its own, because each field is copied only when
        /// its parameter is in BoundParameters.
        /// </summary>
        [Parameter(Position = 2)]
        public string Cron { get; set; } = "* * * * *";

        [Parameter()]
        public Variable Credential { get; set; }

        [Parameter()]
        public SwitchParameter Continuous { get; set; } 

        [Parameter()]
        public TimeSpan? Delay { get; set; }

        /// <summary>
        /// These setters write Delay, so the last one bound wins, as in New-PSUSchedule.
        /// </summary>
        [Parameter()]
        public int DelaySecond { set { Delay = TimeSpan.FromSeconds(value); } }

        [Parameter()]
        public int DelayMinute { set { Delay = TimeSpan.FromMinutes(value); } }

        [Parameter()]
        public int DelayHour { set { Delay = TimeSpan.FromHours(value); } }

        [Parameter()]
        public string Environment { get; set; }

        [Parameter()]
        public string Name { get; set; }

        [Parameter()]
        public SwitchParameter Paused { get; set; }

        [Parameter()]
        public SwitchParameter RandomDelay { get; set; }

        [Parameter()]
        public int RandomDelayMaximum { get; set; } = 60;

        [Parameter()]
        public int Timeout { get; set; } 

        /// <summary>
        /// Computed from the system time zone when the cmdlet object is constructed, but used only
        /// when TimeZone is bound.
        /// </summary>
        [Parameter()]
        public string TimeZone { get; set; } = NodaTime.DateTimeZoneProviders.Tzdb.GetSystemDefault().Id;

        [Parameter()]
        public ScriptBlock Condition { get; set; }

        [Parameter()]
        public DateTime? OneTime { get; set; }

        [Parameter()]
        public string Description { get; set; }

        [Parameter()]
        public string Computer { get; set; }

        [Parameter()]
        public Hashtable Parameters { get; set; }

        protected override void ProcessRecord()
        {
            if (this.ParameterSetName == "Schedule")
            {
                // Only the piped schedule's Id is used; its other fields are reloaded from the
                // server, so changes made to the piped object are ignored.
                Id = Schedule.Id;
            }

            var schedule = Client.GetSchedule(Id).ToResult();

            // Checking BoundParameters rather than values separates "not given" from a default or
            // empty value. For switches it lets -Paused:$false clear a flag, because the key is
            // present while IsPresent is false.
            if (MyInvocation.BoundParameters.ContainsKey("Script"))
            {
                // The schedule stores the script's path, not the object.
                schedule.Script = Script.FullPath;
            }

            if (MyInvocation.BoundParameters.ContainsKey("Cron"))
            {
                schedule.Cron = Cron;
            }

            if (MyInvocation.BoundParameters.ContainsKey("Credential"))
            {
                schedule.Credential = Credential.Name;
            }

            if (MyInvocation.BoundParameters.ContainsKey("TimeZone"))
            {
                // The literal "System Default" is replaced by the current system zone id; a null
                // TimeZone is stored as null.
                schedule.TimeZoneString = TimeZone != null && TimeZone.EqualsIgnoreCase("System Default")
                        ? NodaTime.DateTimeZoneProviders.Tzdb.GetSystemDefault().Id : TimeZone;
            }

            if (MyInvocation.BoundParameters.ContainsKey("Continuous"))
            {
                schedule.Continuous = Continuous.IsPresent;
            }

            // Any of the four delay parameters counts, and Delay holds whichever setter ran last;
            // for example, -DelayMinute 5 stores 00:05:00.
            if (MyInvocation.BoundParameters.ContainsKey("Delay") || MyInvocation.BoundParameters.ContainsKey("DelaySecond")
                || MyInvocation.BoundParameters.ContainsKey("DelayMinute") || MyInvocation.BoundParameters.ContainsKey("DelayHour"))
            {
                schedule.Delay = Delay;
            }

            if (MyInvocation.BoundParameters.ContainsKey("Environment"))
            {
                schedule.Environment = Environment;
            }

            if (MyInvocation.BoundParameters.ContainsKey("Name"))
            {
                schedule.Name = Name;
            }

            if (MyInvocation.BoundParameters.ContainsKey("Paused"))
            {
                schedule.Paused = Paused.IsPresent;
            }

            if (MyInvocation.BoundParameters.ContainsKey("RandomDelay"))
            {
                schedule.RandomDelay = RandomDelay.IsPresent;
            }

            if (MyInvocation.BoundParameters.ContainsKey("RandomDelayMaximum"))
            {
                schedule.RandomDelayMaximum = RandomDelayMaximum;
            }

            if (MyInvocation.BoundParameters.ContainsKey("Timeout"))
            {
                schedule.Timeout = Timeout;
            }

            if (MyInvocation.BoundParameters.ContainsKey("Condition"))
            {
                // The script block is stored as its source text.
                schedule.Condition = Condition?.ToString();
            }

            if (MyInvocation.BoundParameters.ContainsKey("OneTime"))
            {
                schedule.OneTime = OneTime;
            }

            if (MyInvocation.BoundParameters.ContainsKey("Description"))
            {
                schedule.Description = Description;
            }

            if (MyInvocation.BoundParameters.ContainsKey("Computer"))
            {
                schedule.Computer = Computer;
            }

            // Unlike the fields above, this tests the value rather than binding, so an explicit
            // $null leaves the existing parameter list untouched.
            if (Parameters != null)
            {
                if (this.Script == null)
                {
                    // A bound Script is used as given; otherwise the path already on the schedule
                    // is looked up by name.
                    this.Script = Client.GetScriptByName(schedule.Script).ToResult();
                }

                if (this.Script == null)
                {
                    throw new Exception("Script not found.");
                }

                // The script's declared parameters give each value its type; in remote mode this
                // may first look the script up by path when its Id is 0.
                var scriptParameters = GetScriptParameters(this.Script);

                var scheduleParameters = new List<ScheduleParameter>();

                // Hashtable keys are cast to string, so a non-string key throws here.
                foreach (var boundParameterName in Parameters.Keys.Cast<string>())
                {
                    var boundParameterValue = Parameters[boundParameterName];
                    this.WriteVerbose($"Parameter {boundParameterName} is bound. Value is {boundParameterValue}");

                    // Names match case-insensitively; a key with no matching declared parameter
                    // gets no type and is dropped without a message.
                    var type = scriptParameters
                        .FirstOrDefault(m => m.Name.Equals(boundParameterName, StringComparison.OrdinalIgnoreCase))
                        ?.Type;

                    if (type != null)
                    {
                        // Credentials are stored by reference. The value must name an existing
                        // variable on the server, and that name is saved with Variable set instead
                        // of a serialized credential.
                        if (type.Equals("System.Management.Automation.PSCredential", StringComparison.OrdinalIgnoreCase))
                        {
                            var variableName = boundParameterValue.ToString();

                            var existingVariable = Client.GetVariableByName(new StringRequest(variableName)).ToResult();

                            if (existingVariable == null)
                            {
                                throw new Exception("Unknown variable: " + variableName);
                            }

                            scheduleParameters.Add(new ScheduleParameter()
                            {
                                Name = boundParameterName,
                                Value = variableName,
                                Type = type,
                                Variable = true
                            });
                        }
                        else if (type.Equals("System.Management.Automation.SwitchParameter", StringComparison.OrdinalIgnoreCase))
                        {
                            // A switch is stored as the truth of its value, so $false stays false.
                            scheduleParameters.Add(new ScheduleParameter()
                            {
                                Name = boundParameterName,
                                Value = PSSerializer.Serialize(LanguagePrimitives.IsTrue(boundParameterValue)),
                                Type = type
                            });
                        }
                        else
                        {
                            // Every other value is stored as its PSSerializer CLIXML text,
                            // together with the declared type name.
                            scheduleParameters.Add(new ScheduleParameter()
                            {
                                Name = boundParameterName,
                                Value = PSSerializer.Serialize(boundParameterValue),
                                Type = type
                            });
                        }
                    }
                }

                // The new list replaces the old one, so parameters missing from the hashtable are
                // removed from the schedule.
                schedule.Parameters = scheduleParameters;
            }

            // One update call sends all the changes made above together.
            Client.UpdateSchedule(schedule).ToResult();
        }
    }
}
