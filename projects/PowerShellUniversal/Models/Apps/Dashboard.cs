using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Management.Automation;
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace PowerShellUniversal
{
    /// <summary>
    /// An app: a PowerShell-defined web user interface with its pages, stored in the Apps table.
    /// Status, ProcessId, ProcessName, StartTime, Deployed and DeployTime describe the app's
    /// process on this machine; they are copied in from DashboardRuntime and are not stored here.
    /// </summary>
    [DataContract, SerializerHint("New-PSUApp")]
    [ModelDescription("An app: a web user interface written in PowerShell, with its pages, hosted in its own process.")]
    public class Dashboard : IConfigurationNameModel, ITaggable
    {
        [DataMember(Order = 1)]
        public long Id { get; set; }

        [DataMember(Order = 2), SerializerHint("Name")]
        public string Name { get; set; }

        [DataMember(Order = 3), SerializerHint("Description")]
        public string Description { get; set; }

        [DataMember(Order = 4), SerializerHint("BaseUrl")]
        public string BaseUrl { get; set; }

        [DataMember(Order = 5), SerializerHint("HostName")]
        public string HostName { get; set; }

        /// <summary>
        /// Path of the app script, relative to the repository.
        /// </summary>
        [DataMember(Order = 6), SerializerHint("FilePath")]
        public string FilePath { get; set; }

        /// <summary>
        /// The app script text.
        /// </summary>
        [DataMember(Order = 7)]
        public string Content { get; set; }

        /// <summary>
        /// The text of the app's .psm1 module beside its script.
        /// </summary>
        [DataMember(Order = 8)]
        public string ModuleContent { get; set; }

        [DataMember(Order = 9), SerializerHint("Environment")]
        public string Environment { get; set; }

        [DataMember(Order = 10), SerializerHint("Credential")]
        public string Credential { get; set; }

        [DataMember(Order = 11), SerializerHint("Role")]
        public List<string> Role { get; set; }

        [DataMember(Order = 12), SerializerHint("Tag")]
        public List<string> Tag { get; set; }

        /// <summary>
        /// The tags as the tag service renames and removes them (the same list as Tag).
        /// </summary>
        IList<string> ITaggable.Tags { get => Tag; set => Tag = value == null ? null : new List<string>(value); }

        [DataMember(Order = 13), SerializerHint("Authenticated", typeof(SwitchParameter))]
        public bool Authenticated { get; set; }

        [DataMember(Order = 14), SerializerHint("GrantAppToken", typeof(SwitchParameter))]
        public bool GrantAppToken { get; set; }

        [DataMember(Order = 15), SerializerHint("AutoDeploy", typeof(SwitchParameter))]
        public bool AutoDeploy { get; set; }

        [DataMember(Order = 16), SerializerHint("DisableAutoStart", typeof(SwitchParameter))]
        public bool DisableAutoStart { get; set; }

        [DataMember(Order = 17), SerializerHint("Maintenance", typeof(SwitchParameter))]
        public bool Maintenance { get; set; }

        [DataMember(Order = 18), SerializerHint("Critical", typeof(SwitchParameter))]
        public bool Critical { get; set; }

        [DataMember(Order = 19), SerializerHint("Debug", typeof(SwitchParameter))]
        public bool Debug { get; set; }

        [DataMember(Order = 20), SerializerHint("SessionTimeout", 0)]
        public int SessionTimeout { get; set; }

        [DataMember(Order = 21), SerializerHint("IdleTimeout")]
        public int? IdleTimeout { get; set; }

        [DataMember(Order = 22), SerializerHint("DisableErrorToast", typeof(SwitchParameter))]
        public bool DisableErrorToast { get; set; }

        [DataMember(Order = 23), SerializerHint("DisableStartupLog", typeof(SwitchParameter))]
        public bool DisableStartupLog { get; set; }

        [DataMember(Order = 24), SerializerHint("VerboseErrorMessages", typeof(SwitchParameter))]
        public bool VerboseErrorMessages { get; set; }

        [DataMember(Order = 25), SerializerHint("DisableInteractiveHost", typeof(SwitchParameter))]
        public bool DisableInteractiveHost { get; set; }

        [DataMember(Order = 26), SerializerHint("FavIcon")]
        public string FavIcon { get; set; }

        [DataMember(Order = 27), SerializerHint("OnSessionTimeout", typeof(ScriptBlock))]
        public string OnSessionTimeout { get; set; }

        [DataMember(Order = 28), SerializerHint("ComputerGroup")]
        public List<string> ComputerGroup { get; set; }

        [DataMember(Order = 29), SerializerHint("AvailableInBranch")]
        public List<string> AvailableInBranch { get; set; }

        /// <summary>
        /// Hidden apps are left out of counts and lists shown to users.
        /// </summary>
        [DataMember(Order = 30)]
        public bool Hidden { get; set; }

        [DataMember(Order = 31)]
        public List<DashboardPage> Pages { get; set; } = new List<DashboardPage>();

        [DataMember(Order = 32), SerializerHint("Module")]
        public string Module { get; set; }

        [DataMember(Order = 33), SerializerHint("Command")]
        public string Command { get; set; }

        [DataMember(Order = 34)]
        public string SourceModule { get; set; }

        [DataMember(Order = 35)]
        public string SourceModuleBase { get; set; }

        [DataMember(Order = 36)]
        public bool ReadOnly { get; set; }

        /// <summary>
        /// The template the app is created from; used only when the app is created.
        /// </summary>
        /// <summary>The caller's access, computed by the access-control filter.</summary>
        [NotMapped]
        public AccessControlType AccessControls { get; set; }

        [NotMapped]
        [DataMember(Order = 37)]
        public string Template { get; set; }

        [NotMapped]
        [DataMember(Order = 38)]
        public DashboardStatus Status { get; set; }

        [NotMapped]
        [DataMember(Order = 39)]
        public int ProcessId { get; set; }

        [NotMapped]
        [DataMember(Order = 40)]
        public string ProcessName { get; set; }

        [NotMapped]
        [DataMember(Order = 41)]
        public DateTime? StartTime { get; set; }

        [NotMapped]
        [DataMember(Order = 42)]
        public bool Deployed { get; set; }

        [NotMapped]
        [DataMember(Order = 43)]
        public DateTime? DeployTime { get; set; }

        /// <summary>
        /// Apps are equal by Name, ignoring case; a null Name equals no app.
        /// </summary>
        public override bool Equals(object obj)
        {
            return obj is Dashboard dashboard && dashboard.Name?.Equals(Name, StringComparison.OrdinalIgnoreCase) == true;
        }

        public override int GetHashCode()
        {
            return Name == null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(Name);
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
