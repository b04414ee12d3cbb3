/*
 * Holds a data-contract copy of a schedule that has a single run time, together with the job
 * identifier supplied by the caller. FromSchedule builds one from a Schedule whose OneTime is set,
 * ToSchedule turns it back into a Schedule, and HasSameDefinition compares two copies field by
 * field. Neither conversion carries Id, and ToSchedule also drops HangfireId, so those two values
 * stay with this object alone. Lists are copied into new lists in both directions, and parameters
 * pass through OneTimeScheduleParameter's own converters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace PowerShellUniversal
{
    /// <summary>
    /// Every serialized member has an explicit Order, so members are serialized in order of these
    /// numbers rather than alphabetically; giving a new member the next number leaves the positions
    /// of existing members unchanged.
    /// </summary>
    [DataContract]
    public class OneTimeSchedule : IModel
    {
        [DataMember(Order = 1)]
        public long Id { get; set; }
        [DataMember(Order = 2)]
        public string Name { get; set; }
        [DataMember(Order = 3)]
        public string HangfireId { get; set; }
        [DataMember(Order = 4)]
        public DateTime OneTime { get; set; }
        [DataMember(Order = 5)]
        public string TimeZoneString { get; set; }
        [DataMember(Order = 6)]
        public string Script { get; set; }
        [DataMember(Order = 7)]
        public string Workflow { get; set; }
        [DataMember(Order = 8)]
        public ScheduleActionType ScheduleActionType { get; set; }
        [DataMember(Order = 9)]
        public string Credential { get; set; }
        [DataMember(Order = 10)]
        public string Environment { get; set; }
        [DataMember(Order = 11)]
        public string Computer { get; set; }
        [DataMember(Order = 12)]
        public string ComputerGroup { get; set; }
        [DataMember(Order = 13)]
        public ComputerGroupInvocationType ComputerGroupInvocationType { get; set; }
        [DataMember(Order = 14)]
        public string Folder { get; set; }
        [DataMember(Order = 15)]
        public string Module { get; set; }
        [DataMember(Order = 16)]
        public string SourceModule { get; set; }
        [DataMember(Order = 17)]
        public string SourceModuleBase { get; set; }
        [DataMember(Order = 18)]
        public List<string> Scripts { get; set; }
        [DataMember(Order = 19)]
        public int Timeout { get; set; }
        [DataMember(Order = 20)]
        public string Condition { get; set; }
        [DataMember(Order = 21)]
        public bool RandomDelay { get; set; }
        /// <summary>
        /// Starts at 60 only when an instance is built directly; FromSchedule overwrites it with
        /// the source schedule's value.
        /// </summary>
        [DataMember(Order = 22)]
        public int RandomDelayMaximum { get; set; } = 60;
        /// <summary>
        /// Starts as an empty list, but FromSchedule sets it to null when the source schedule's
        /// Parameters is null, so readers must allow for null.
        /// </summary>
        [DataMember(Order = 23)]
        public List<OneTimeScheduleParameter> Parameters { get; set; } = new List<OneTimeScheduleParameter>();
        [DataMember(Order = 24)]
        public bool Paused { get; set; }

        /// <summary>
        /// Requires schedule.OneTime to have a value, and otherwise throws ArgumentException naming
        /// the schedule argument before anything is copied. Id is left at 0, and hangfireId is
        /// stored exactly as given.
        /// </summary>
        public static OneTimeSchedule FromSchedule(Schedule schedule, string hangfireId)
        {
            if (!schedule.OneTime.HasValue)
            {
                throw new ArgumentException("Schedule must have a one-time execution value.", nameof(schedule));
            }

            // Scripts and Parameters are copied into new lists, so later edits to one schedule's
            // list do not reach the other. A null Scripts or Parameters stays null rather than
            // becoming empty.
            var oneTime = new OneTimeSchedule()
            {
                Name = schedule.Name,
                HangfireId = hangfireId,
                OneTime = schedule.OneTime.Value,
                TimeZoneString = schedule.TimeZoneString,
                Script = schedule.Script,
                Workflow = schedule.Workflow,
                ScheduleActionType = schedule.ScheduleActionType,
                Credential = schedule.Credential,
                Environment = schedule.Environment,
                Computer = schedule.Computer,
                ComputerGroup = schedule.ComputerGroup,
                ComputerGroupInvocationType = schedule.ComputerGroupInvocationType,
                Folder = schedule.Folder,
                Module = schedule.Module,
                SourceModule = schedule.SourceModule,
                SourceModuleBase = schedule.SourceModuleBase,
                Scripts = schedule.Scripts == null ? null : schedule.Scripts.ToList(),
                Timeout = schedule.Timeout,
                Condition = schedule.Condition,
                RandomDelay = schedule.RandomDelay,
                RandomDelayMaximum = schedule.RandomDelayMaximum,
                Paused = schedule.Paused,
                Parameters = schedule.Parameters?.Select(OneTimeScheduleParameter.FromScheduleParameter)?.ToList()
            };

            return oneTime;
        }

        /// <summary>
        /// Returns true only when every definition field matches, ignoring Id and HangfireId. The
        /// members of other are read directly, so other must not be null. Strings compare ordinally
        /// and case-sensitively, and DateTime equality looks at ticks only, so two values that
        /// differ only in Kind count as equal.
        /// </summary>
        public bool HasSameDefinition(OneTimeSchedule other)
        {
            // Null Scripts and Parameters both count as empty lists. Scripts must match in the
            // same order. Parameters are sorted by Name, Value, Type and Variable before
            // comparing, so their order is ignored but duplicates still count: [(b,1),(a,2)]
            // equals [(a,2),(b,1)], while [(a,1)] does not equal [(a,1),(a,1)]. Parameter Id is
            // never compared.
            if (Name == other.Name &&
                OneTime == other.OneTime &&
                TimeZoneString == other.TimeZoneString &&
                Script == other.Script &&
                Workflow == other.Workflow &&
                ScheduleActionType == other.ScheduleActionType &&
                Credential == other.Credential &&
                Environment == other.Environment &&
                Computer == other.Computer &&
                ComputerGroup == other.ComputerGroup &&
                ComputerGroupInvocationType == other.ComputerGroupInvocationType &&
                Folder == other.Folder &&
                Module == other.Module &&
                SourceModule == other.SourceModule &&
                SourceModuleBase == other.SourceModuleBase &&
                (Scripts ?? new List<string>()).SequenceEqual(other.Scripts ?? new List<string>()) &&
                Timeout == other.Timeout &&
                Condition == other.Condition &&
                RandomDelay == other.RandomDelay &&
                RandomDelayMaximum == other.RandomDelayMaximum &&
                Paused == other.Paused &&
                (Parameters ?? new List<OneTimeScheduleParameter>()).Select(parameter => (parameter.Name, parameter.Value, parameter.Type, parameter.Variable)).OrderBy(parameter => parameter.Name).ThenBy(parameter => parameter.Value).ThenBy(parameter => parameter.Type).ThenBy(parameter => parameter.Variable).SequenceEqual((other.Parameters ?? new List<OneTimeScheduleParameter>()).Select(parameter => (parameter.Name, parameter.Value, parameter.Type, parameter.Variable)).OrderBy(parameter => parameter.Name).ThenBy(parameter => parameter.Value).ThenBy(parameter => parameter.Type).ThenBy(parameter => parameter.Variable)))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Builds a Schedule from the definition fields without setting Id or HangfireId on it.
        /// Scripts and Parameters are copied into new lists, or left null when they are null here.
        /// </summary>
        public Schedule ToSchedule()
        {
            var schedule = new Schedule()
            {
                Name = Name,
                OneTime = OneTime,
                TimeZoneString = TimeZoneString,
                Script = Script,
                Workflow = Workflow,
                ScheduleActionType = ScheduleActionType,
                Credential = Credential,
                Environment = Environment,
                Computer = Computer,
                ComputerGroup = ComputerGroup,
                ComputerGroupInvocationType = ComputerGroupInvocationType,
                Folder = Folder,
                Module = Module,
                SourceModule = SourceModule,
                SourceModuleBase = SourceModuleBase,
                Scripts = Scripts == null ? null : Scripts.ToList(),
                Timeout = Timeout,
                Condition = Condition,
                RandomDelay = RandomDelay,
                RandomDelayMaximum = RandomDelayMaximum,
                Paused = Paused,
                Parameters = Parameters?.Select(parameter => parameter.ToScheduleParameter())?.ToList()
            };

            return schedule;
        }
    }
}
