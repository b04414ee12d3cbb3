/*
 * A Trigger configures scripts to run for an EventType, with optional environment, parameters,
 * trigger script, dashboard, delay, computer and condition. The scripts come from the Scripts list
 * or the single Script string, and GetScriptPaths merges them with Scripts taking priority.
 * ScriptPaths is an unmapped view over Scripts that copies assigned sequences. Triggers compare
 * and hash by Name, ignoring case.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Management.Automation;
using System.Runtime.Serialization;

namespace PowerShellUniversal
{
    [SerializerHint("New-PSUTrigger")]
    [DataContract]
    [ModelDescription("An event-driven trigger that automatically runs a PowerShell script when a specific platform event occurs, such as a job completing or an app starting.")]
    public class Trigger : IConfigurationNameModel
    {
        [DataMember(Order = 1)]
        public long Id { get; set; }

        [SerializerHint("Name")]
        [DataMember(Order = 2)]
        public string Name { get; set; }

        [SerializerHint("Script")]
        [DataMember(Order = 3)]
        public string Script { get; set; }

        [SerializerHint("EventType")]
        [DataMember(Order = 4)]
        public EventType EventType { get; set; }

        [SerializerHint("Environment")]
        [DataMember(Order = 5)]
        public string Environment { get; set; }

        [SerializerHint("Parameters")]
        [DataMember(Order = 6)]
        public IList<ScheduleParameter> Parameters { get; set; }

        [SerializerHint("TriggerScript")]
        [DataMember(Order = 7)]
        public string TriggerScript { get; set; }

        [SerializerHint("Dashboard")]
        [DataMember(Order = 8)]
        public string Dashboard { get; set; }

        [SerializerHint("Delay", 0)]
        [DataMember(Order = 9)]
        public int Delay { get; set; } = 0;

        [SerializerHint("Computer")]
        [DataMember(Order = 10)]
        public string Computer { get; set; } = null;

        [DataMember(Order = 11)]
        public bool ReadOnly { get; set; }

        /// <summary>
        /// The condition is kept as a string even though its hint names ScriptBlock.
        /// </summary>
        [SerializerHint("Condition", typeof(ScriptBlock))]
        [DataMember(Order = 12)]
        public string Condition { get; set; }

        /// <summary>
        /// The content of the module that defined the trigger
        /// </summary>
        [DataMember(Order = 13)]
        public string Module { get; set; }

        /// <summary>
        /// The name of the module that defined the trigger
        /// </summary>
        [DataMember(Order = 14)]
        public string SourceModule { get; set; }

        /// <summary>
        /// The full path to the module file the defined the trigger
        /// </summary>
        [DataMember(Order = 15)]
        public string SourceModuleBase { get; set; }

        /// <summary>
        /// The command used to create the trigger
        /// </summary>
        [DataMember(Order = 17)]
        public string Command { get; set; }

        /// <summary>
        /// Scripts is declared after Command, but serialization follows the Order numbers, so
        /// Scripts at 16 comes before Command at 17.
        /// </summary>
        [DataMember(Order = 16)]
        [SerializerHint("Scripts")]
        public List<string> Scripts { get; set; }

        [DataMember(Order = 18)]
        [SerializerHint("ArchiveJobAfterCompletion", typeof(SwitchParameter))]
        public bool ArchiveJobAfterCompletion { get; set; }

        [NotMapped]
        public IEnumerable<string> ScriptPaths
        {
            get
            {
                // Returns the Scripts list itself, not a copy.
                return Scripts;
            }
            set
            {
                // Null clears Scripts, and any other sequence is copied into a new List.
                Scripts = value == null ? null : new List<string>(value);
            }
        }

        public string[] GetScriptPaths()
        {
            // Blank and whitespace-only entries are dropped. A null Scripts leaves scripts null.
            var scripts = Scripts?.Where(script => !string.IsNullOrWhiteSpace(script)).ToArray();

            // Any non-blank entry in Scripts wins over Script entirely.
            if (scripts != null && scripts.Length > 0)
            {
                return scripts;
            }

            // Otherwise this falls back to Script alone when it is not blank, or to an empty
            // array, so callers never get null. For example, Scripts ["", "a.ps1"] gives
            // ["a.ps1"], Scripts [" "] with Script "b.ps1" gives ["b.ps1"], and both blank gives
            // an empty array.
            return !string.IsNullOrWhiteSpace(Script) ? new[] { Script } : System.Array.Empty<string>();
        }

        public override bool Equals(object obj)
        {
            // If the other trigger's Name is null, the null-conditional result is not true, so the
            // result is false.
            return obj is Trigger trigger && trigger.Name?.Equals(Name, System.StringComparison.OrdinalIgnoreCase) == true;
        }

        public override int GetHashCode()
        {
            // This uses the same comparer as Equals, so "Nightly" and "NIGHTLY" hash alike, and a
            // null Name hashes to 0.
            return Name == null ? 0 : System.StringComparer.OrdinalIgnoreCase.GetHashCode(Name);
        }
    }
}
