using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Globalization;
using System.Linq;
using System.Management.Automation;
using System.Runtime.Serialization;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using NodaTime;

namespace PowerShellUniversal
{
    /// <summary>
    /// A schedule runs one or more scripts, a workflow or a test on a cron expression, a simple
    /// frequency (every hour, day, chosen weekdays or month), continuously with a delay, or once.
    /// NextExecution, LastRun and ScheduleString are worked out at run time and are not stored.
    /// </summary>
    [DataContract, SerializerHint("New-PSUSchedule")]
    [ModelDescription("A schedule that runs scripts, a workflow or tests on a cron expression, a simple frequency, continuously or one time.")]
    public class Schedule : IConfigurationNameModel
    {
        [DataMember(Order = 1)]
        public long Id { get; set; }

        [DataMember(Order = 2), SerializerHint("Name")]
        public string Name { get; set; }

        [DataMember(Order = 3), SerializerHint("Description")]
        public string Description { get; set; }

        [DataMember(Order = 4), SerializerHint("Script")]
        public string Script { get; set; }

        [DataMember(Order = 5), SerializerHint("Scripts")]
        public List<string> Scripts { get; set; }

        [DataMember(Order = 6), SerializerHint("Workflow")]
        public string Workflow { get; set; }

        [DataMember(Order = 7)]
        public ScheduleActionType ScheduleActionType { get; set; }

        [DataMember(Order = 8), SerializerHint("Cron")]
        public string Cron { get; set; }

        [DataMember(Order = 9), SerializerHint("TimeZone")]
        public string TimeZoneString { get; set; }

        [DataMember(Order = 10), SerializerHint("Continuous", typeof(SwitchParameter))]
        public bool Continuous { get; set; }

        [DataMember(Order = 11), SerializerHint("Delay")]
        public TimeSpan? Delay { get; set; }

        [DataMember(Order = 12), SerializerHint("OneTime")]
        public DateTime? OneTime { get; set; }

        [DataMember(Order = 13), SerializerHint("Credential")]
        public string Credential { get; set; }

        [DataMember(Order = 14), SerializerHint("Environment")]
        public string Environment { get; set; }

        [DataMember(Order = 15), SerializerHint("Computer")]
        public string Computer { get; set; }

        [DataMember(Order = 16)]
        public string ComputerGroup { get; set; }

        [DataMember(Order = 17)]
        public ComputerGroupInvocationType ComputerGroupInvocationType { get; set; }

        [DataMember(Order = 18), SerializerHint("Folder")]
        public string Folder { get; set; }

        [DataMember(Order = 19), SerializerHint("Paused", typeof(SwitchParameter))]
        public bool Paused { get; set; }

        [DataMember(Order = 20), SerializerHint("Timeout", 0)]
        public int Timeout { get; set; }

        [DataMember(Order = 21), SerializerHint("Condition", typeof(ScriptBlock))]
        public string Condition { get; set; }

        [DataMember(Order = 22), SerializerHint("RandomDelay", typeof(SwitchParameter))]
        public bool RandomDelay { get; set; }

        [DataMember(Order = 23), SerializerHint("RandomDelayMaximum", 60)]
        public int RandomDelayMaximum { get; set; } = 60;

        [DataMember(Order = 24), SerializerHint("Parameters")]
        public List<ScheduleParameter> Parameters { get; set; } = new List<ScheduleParameter>();

        [DataMember(Order = 25), SerializerHint("ArchiveJobAfterCompletion", typeof(SwitchParameter))]
        public bool ArchiveJobAfterCompletion { get; set; }

        [DataMember(Order = 26), SerializerHint("AvailableInBranch")]
        public List<string> AvailableInBranch { get; set; }

        /// <summary>
        /// The name of the identity that created the schedule; the job runs as that identity.
        /// </summary>
        [DataMember(Order = 27)]
        public string Identity { get; set; }

        /// <summary>
        /// The app token of the caller that created the schedule. It is carried, not stored.
        /// </summary>
        [NotMapped]
        [DataMember(Order = 28)]
        public AppToken AppToken { get; set; }

        [DataMember(Order = 29)]
        public bool ReadOnly { get; set; }

        [DataMember(Order = 30)]
        public string Module { get; set; }

        [DataMember(Order = 31)]
        public string Command { get; set; }

        [DataMember(Order = 32)]
        public string SourceModule { get; set; }

        [DataMember(Order = 33)]
        public string SourceModuleBase { get; set; }

        [DataMember(Order = 34)]
        public bool? OneWayOneTime { get; set; }

        [DataMember(Order = 35), SerializerHint("EveryHour", typeof(SwitchParameter))]
        public bool EveryHour { get; set; }

        [DataMember(Order = 36), SerializerHint("EveryDay", typeof(SwitchParameter))]
        public bool EveryDay { get; set; }

        [DataMember(Order = 37), SerializerHint("DayOfWeek", typeof(SwitchParameter))]
        public bool DayOfWeek { get; set; }

        [DataMember(Order = 38), SerializerHint("EveryMonth", typeof(SwitchParameter))]
        public bool EveryMonth { get; set; }

        [DataMember(Order = 39), SerializerHint("SpecificMonth", typeof(SwitchParameter))]
        public bool SpecificMonth { get; set; }

        [DataMember(Order = 40), SerializerHint("Minute", 0)]
        public int Minute { get; set; }

        [DataMember(Order = 41), SerializerHint("Hour", 0)]
        public int Hour { get; set; }

        [DataMember(Order = 42), SerializerHint("DayOfMonth", 0)]
        public int DayOfMonth { get; set; }

        /// <summary>
        /// Weekday names (for example "Monday") used with DayOfWeek.
        /// </summary>
        [DataMember(Order = 43), SerializerHint("Day")]
        public string[] Day { get; set; }

        /// <summary>
        /// Month names (for example "March") used with SpecificMonth.
        /// </summary>
        [DataMember(Order = 44), SerializerHint("Month")]
        public string[] Month { get; set; }

        [NotMapped]
        [DataMember(Order = 45)]
        public DateTime? NextExecution { get; set; }

        [NotMapped]
        [DataMember(Order = 46)]
        public DateTime? LastRun { get; set; }

        [NotMapped]
        [DataMember(Order = 47)]
        public string ScheduleString { get; set; }

        /// <summary>
        /// Not stored; reads return the Scripts list, writes copy into a new list and keep null as
        /// null.
        /// </summary>
        [NotMapped]
        [JsonIgnore]
        public IEnumerable<string> ScriptPaths
        {
            get => Scripts;
            set => Scripts = value == null ? null : new List<string>(value);
        }

        /// <summary>
        /// True when the schedule names something to run: a workflow for workflow schedules, at
        /// least one script path otherwise.
        /// </summary>
        [NotMapped]
        [JsonIgnore]
        public bool Valid => ScheduleActionType == ScheduleActionType.Workflow
            ? !string.IsNullOrWhiteSpace(Workflow)
            : GetScriptPaths().Length > 0;

        /// <summary>
        /// Returns the non-blank Scripts entries; if none remain, falls back to Script; never
        /// returns null.
        /// </summary>
        public string[] GetScriptPaths()
        {
            var scripts = Scripts?.Where(script => !string.IsNullOrWhiteSpace(script)).ToArray();

            if (scripts != null && scripts.Length > 0)
            {
                return scripts;
            }

            return !string.IsNullOrWhiteSpace(Script) ? new[] { Script } : Array.Empty<string>();
        }

        /// <summary>
        /// Returns the cron expression the schedule runs on. A schedule with a simple frequency
        /// gets one built from Minute, Hour, DayOfMonth, Day and Month, for example EveryDay at
        /// 6:30 gives "30 6 * * *". Otherwise Cron is returned as stored.
        /// </summary>
        public string ToCron()
        {
            if (EveryHour)
            {
                return $"{Minute} * * * *";
            }

            if (EveryDay)
            {
                return $"{Minute} {Hour} * * *";
            }

            if (DayOfWeek)
            {
                return $"{Minute} {Hour} * * {string.Join(",", (Day ?? Array.Empty<string>()).Select(ToCronDay))}";
            }

            if (EveryMonth)
            {
                return $"{Minute} {Hour} {DayOfMonth} * *";
            }

            if (SpecificMonth)
            {
                return $"{Minute} {Hour} {DayOfMonth} {string.Join(",", (Month ?? Array.Empty<string>()).Select(ToCronMonth))} *";
            }

            return Cron;
        }

        /// <summary>
        /// Resolves TimeZoneString: blank means UTC, "System Default" the host zone, then an IANA
        /// id, then a Windows id. An unknown zone is logged and UTC is used.
        /// </summary>
        public DateTimeZone GetDateTimeZone(ILogger logger)
        {
            if (string.IsNullOrWhiteSpace(TimeZoneString))
            {
                return DateTimeZone.Utc;
            }

            if (TimeZoneString == "System Default")
            {
                return DateTimeZoneProviders.Tzdb.GetSystemDefault();
            }

            var zone = DateTimeZoneProviders.Tzdb.GetZoneOrNull(TimeZoneString);

            if (zone == null && TimeZoneInfo.TryConvertWindowsIdToIanaId(TimeZoneString, out var ianaId))
            {
                zone = DateTimeZoneProviders.Tzdb.GetZoneOrNull(ianaId);
            }

            if (zone == null)
            {
                logger?.LogWarning("Failed to find time zone '{TimeZone}' for schedule {Schedule}. Using UTC.", TimeZoneString, Name);
                return DateTimeZone.Utc;
            }

            return zone;
        }

        private static string ToCronDay(string day)
        {
            // Weekday names become cron numbers, Sunday being 0; anything else is kept as given.
            return Enum.TryParse<System.DayOfWeek>(day?.Trim(), true, out var dayOfWeek) && !int.TryParse(day, out _)
                ? ((int)dayOfWeek).ToString(CultureInfo.InvariantCulture)
                : day?.Trim();
        }

        private static string ToCronMonth(string month)
        {
            // Month names become cron numbers, January being 1; anything else is kept as given.
            var index = Array.FindIndex(CultureInfo.InvariantCulture.DateTimeFormat.MonthNames, name => name.Length > 0 && name.Equals(month?.Trim(), StringComparison.OrdinalIgnoreCase));
            return index >= 0 ? (index + 1).ToString(CultureInfo.InvariantCulture) : month?.Trim();
        }

        /// <summary>
        /// Schedules are equal by Name, ignoring case; a null Name equals no schedule.
        /// </summary>
        public override bool Equals(object obj)
        {
            return obj is Schedule schedule && schedule.Name?.Equals(Name, StringComparison.OrdinalIgnoreCase) == true;
        }

        public override int GetHashCode()
        {
            return Name == null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(Name);
        }
    }
}
