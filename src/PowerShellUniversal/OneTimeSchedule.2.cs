/*
 * Stores a schedule that runs once, together with the id held in HangfireId, and converts to and
 * from the general Schedule model. FromSchedule copies every setting from a Schedule that has a
 * one-time value. ToSchedule builds a new Schedule back from the stored fields, and parameters go
 * through OneTimeScheduleParameter the same way. Lists are copied, not shared, in both directions.
 * Neither direction carries Id, and HangfireId exists only on this side.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace PowerShellUniversal
{
    [DataContract]
    public class OneTimeSchedule : IModel
    {
        [DataMember(Order = 1)]
        public long Id { get; set; }

        [DataMember(Order = 2)]
        public string Name { get; set; }

        /// <summary>
        /// Set only from FromSchedule's hangfireId argument and not returned by ToSchedule.
        /// </summary>
        [DataMember(Order = 3)]
        public string HangfireId { get; set; }

        /// <summary>
        /// Non-nullable here, which is why FromSchedule refuses a Schedule whose OneTime has no
        /// value.
        /// </summary>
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
        /// This default applies only to instances built directly; FromSchedule overwrites it with
        /// the Schedule's value.
        /// </summary>
        [DataMember(Order = 22)]
        public int RandomDelayMaximum { get; set; } = 60;

        /// <summary>
        /// Starts as an empty list, but FromSchedule sets it to null when the Schedule's Parameters
        /// is null, and ToSchedule passes that null on.
        /// </summary>
        [DataMember(Order = 23)]
        public List<OneTimeScheduleParameter> Parameters { get; set; } = new List<OneTimeScheduleParameter>();

        [DataMember(Order = 24)]
        public bool Paused { get; set; }

        /// <summary>
        /// Checks OneTime before building anything and throws ArgumentException naming the schedule
        /// parameter when it has no value; a null schedule throws NullReferenceException at that
        /// check. The result keeps Id at 0 and takes HangfireId from the caller. Scripts and
        /// Parameters become fresh lists, so later edits to the Schedule don't change this copy.
        /// </summary>
        public static OneTimeSchedule FromSchedule(Schedule schedule, string hangfireId)
        {
            if (!schedule.OneTime.HasValue)
            {
                throw new ArgumentException("Schedule must have a one-time execution value.", nameof(schedule));
            }
            
            return new OneTimeSchedule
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
                Scripts = schedule.Scripts?.ToList(),
                Timeout = schedule.Timeout,
                Condition = schedule.Condition,
                RandomDelay = schedule.RandomDelay,
                RandomDelayMaximum = schedule.RandomDelayMaximum,
                Paused = schedule.Paused,
                Parameters = schedule.Parameters?.Select(OneTimeScheduleParameter.FromScheduleParameter).ToList(),
            };
        }

        /// <summary>
        /// Inverse of FromSchedule: every setting is copied back and OneTime is always set, but Id
        /// and HangfireId are not carried over. Parameters are converted one by one through
        /// ToScheduleParameter.
        /// </summary>
        public Schedule ToSchedule()
        {
            return new Schedule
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
                Scripts = Scripts?.ToList(),
                Timeout = Timeout,
                Condition = Condition,
                RandomDelay = RandomDelay,
                RandomDelayMaximum = RandomDelayMaximum,
                Paused = Paused,
                Parameters = Parameters?.Select(parameter => parameter.ToScheduleParameter()).ToList(),
            };
        }
    }
    
    /// <summary>
    /// Stored copy of one ScheduleParameter holding its name, value, type and Variable flag; Id is
    /// not copied in either direction.
    /// </summary>
    [DataContract]
    public class OneTimeScheduleParameter : IModel
    {
        [DataMember(Order = 1)]
        public long Id { get; set; }

        [DataMember(Order = 2)]
        public string Name { get; set; }

        [DataMember(Order = 3)]
        public string Value { get; set; }

        [DataMember(Order = 4)]
        public string Type { get; set; }

        [DataMember(Order = 5)]
        public bool Variable { get; set; }

        /// <summary>
        /// Used as a method group by FromSchedule's Select, once for each parameter.
        /// </summary>
        public static OneTimeScheduleParameter FromScheduleParameter(ScheduleParameter parameter)
        {
            return new OneTimeScheduleParameter
            {
                Name = parameter.Name,
                Value = parameter.Value,
                Type = parameter.Type,
                Variable = parameter.Variable
            };
        }

        public ScheduleParameter ToScheduleParameter()
        {
            return new ScheduleParameter
            {
                Name = Name,
                Value = Value,
                Type = Type,
                Variable = Variable,
            };
        }
    }
}
