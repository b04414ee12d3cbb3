/*
 * Configuration model for a script, covering its path and content, parameters, roles, environment,
 * execution settings and portal display options. DataMember gives the serialized order, and
 * SerializerHint pairs properties with names and defaults. A script's identity is its FullPath
 * compared without regard to case, and Equals, GetHashCode, ToString and the per-script Resource
 * name all build on it. NormalizeModulePathing reshapes FullPath, FolderPath and Name for scripts
 * that come from a module, and GetSourceModuleRelativePath strips the module prefix back off. Both
 * methods compare paths in forward-slash form through NormalizePathValue and convert to the
 * platform separator only at the end.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations.Schema;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Runtime.Serialization;

namespace PowerShellUniversal
{
    [DataContract, SerializerHint("New-PSUScript"), ModelDescription("A PowerShell script that can be run on demand, via the REST API, or on a schedule, with support for parameters, roles, and execution environments.")]
    public class Script : IConfigurationNameModel, ITaggable, IEnvironmental, IPermissible
    {

        /// <summary>
        /// Holds the default "automation.scripts" until the Resource setter replaces it. The
        /// Resource getter derives a per-path name only while this exact default is in place.
        /// </summary>
        private string _resource = "automation.scripts";

        public Script()
        {
        }

        /// <summary>
        /// Sets only FullPath, which is all that Equals, GetHashCode and ToString read.
        /// </summary>
        public Script(string fullPath)
        {
            FullPath = fullPath;
        }

        [DataMember(Order = 1)]
        public long Id { get; set; }

        [DataMember(Order = 2), SerializerHint("Name")]
        public string Name { get; set; }

        [DataMember(Order = 3)]
        public string OldName { get; set; }

        [DataMember(Order = 4), SerializerHint("Description"), DisplayName("Description")]
        public string Description { get; set; }

        [DataMember(Order = 5)]
        public DateTime CreatedTime { get; set; }

        [DataMember(Order = 6), SerializerHint("ManualTime", 0d)]
        public double ManualTime { get; set; }

        [DataMember(Order = 7), DisplayName("Timeout"), SerializerHint("TimeOut", 0d)]
        public double TimeOut { get; set; }

        [DataMember(Order = 8)]
        public string CommitId { get; set; }

        [DataMember(Order = 9), ModelUpdate]
        public string Content { get; set; }

        [DataMember(Order = 10)]
        public IList<ScriptParameter> ScriptParameters { get; set; }

        [DataMember(Order = 11)]
        public Identity Identity { get; set; }

        [DataMember(Order = 12)]
        public ScriptStatus Status { get; set; }

        [DataMember(Order = 13), SerializerHint("Tag"), DisplayName("Tags")]
        public IList<string> Tags { get; set; }

        /// <summary>
        /// Alias over Tags. The getter returns the same list, and the setter copies into a new
        /// List, turning null into an empty list rather than null.
        /// </summary>
        [NotMapped]
        public IEnumerable<string> Tag {
            get
            {
                return Tags; }
            set {
                Tags = value == null ? new List<string>() : value.ToList(); }
        }

        [DataMember(Order = 14), DisplayName("Path"), SerializerHint("Path")]
        public string FullPath { get; set; }

        [DataMember(Order = 15)]
        public string RequiredPowerShellVersion { get; set; }

        [DataMember(Order = 16), DisplayName("Environment"), SerializerHint("Environment")]
        public string Environment { get; set; }

        /// <summary>
        /// Both ErrorAction and InformationAction default to Continue, the same value given in
        /// their SerializerHint.
        /// </summary>
        [DataMember(Order = 17), DisplayName("Error Action"), SerializerHint("ErrorAction", ActionPreference.Continue)]
        public ActionPreference ErrorAction { get; set; } = ActionPreference.Continue;

        [DataMember(Order = 18), DisplayName("Information Action"), SerializerHint("InformationAction", ActionPreference.Continue)]
        public ActionPreference InformationAction { get; set; } = ActionPreference.Continue;

        [DataMember(Order = 19), DisplayName("Verbose"), SerializerHint("Verbose", typeof(SwitchParameter))]
        public bool Verbose { get; set; }

        [DataMember(Order = 20), DisplayName("Debug"), SerializerHint("Debug", typeof(SwitchParameter))]
        public bool Debug { get; set; }

        [DataMember(Order = 21)]
        public string CommitNotes { get; set; }

        [DataMember(Order = 22), DisplayName("Disable Manual Invocation"), SerializerHint("DisableManualInvocation", typeof(SwitchParameter))]
        public bool DisableManualInvocation { get; set; }

        /// <summary>
        /// MaxHistory and ConcurrentJobs both start at 100, the same default their SerializerHint
        /// lists.
        /// </summary>
        [DataMember(Order = 23), DisplayName("Max History"), SerializerHint("MaxHistory", 100)]
        public int MaxHistory { get; set; } = 100;

        [DataMember(Order = 24), DisplayName("Concurrent Jobs"), SerializerHint("ConcurrentJobs", 100)]
        public int ConcurrentJobs { get; set; } = 100;

        [DataMember(Order = 25),DisplayName("Credential"), SerializerHint("Credential")]
        public string Credential { get; set; }

        /// <summary>
        /// Order numbers 26 and 28 are not used in this class.
        /// </summary>
        [DataMember(Order = 27), DisplayName("Retry Limit"), SerializerHint("RetryLimit", 0)]
        public int RetryLimit { get; set; }

        [DataMember(Order = 29), DisplayName("Discard Pipeline"), SerializerHint("DiscardPipeline", typeof(SwitchParameter))]
        public bool DiscardPipeline { get; set; }

        [DataMember(Order = 30)]
        public string LongDescription { get; set; }

        [DataMember(Order = 31)]
        public IList<string> Links { get; set; }

        [DataMember(Order = 32)]
        public IList<ScriptBlockExample> Examples { get; set; }

        [DataMember(Order = 33)]
        public string DefaultParameterSet { get; set; }

        [DataMember(Order = 34), DisplayName("Load Profile"), SerializerHint("LoadProfile", typeof(SwitchParameter))]
        public bool LoadProfile { get; set; }

        [DataMember(Order = 35), DisplayName("Working Directory"), SerializerHint("WorkingDirectory")]
        public string WorkingDirectory { get; set; }

        [DataMember(Order = 36)]
        public IList<string> ParameterSets { get; set; }

        [DataMember(Order = 37)]
        public bool ReadOnly { get; set; }

        [DataMember(Order = 38), SerializerHint("Module")]
        public string Module { get; set; }

        [DataMember(Order = 39), SerializerHint("Command")]
        public string Command { get; set; }

        /// <summary>
        /// Alias over Role. The setter keeps a passed List&lt;string&gt; as the same instance,
        /// copies any other sequence into a new list, and stores null as null; Tag, by contrast,
        /// turns null into an empty list.
        /// </summary>
        [NotMapped]
        public IEnumerable<string> Roles
        {
            get
            {
                return Role; }
            set {
                Role = value == null ? null : value as List<string> ?? value.ToList(); }
        }

        [DataMember(Order = 40),SerializerHint("Role")]
        public IList<string> Role { get; set; } = new List<string>();

        [DataMember(Order = 41)]
        public string Documentation { get; set; }

        /// <summary>
        /// Has no DataMember attribute, so data-contract serialization leaves it out; the same
        /// holds for FolderId and LeaveScriptFile.
        /// </summary>
        public string PreviousContent { get; set; }

        [DataMember(Order = 42)]
        public Folder Folder { get; set; }

        public long? FolderId { get; set; }

        [DataMember(Order = 44), SerializerHint("PortalOutputType", PortalOutputType.None)]
        public PortalOutputType PortalOutputType { get; set; }

        [DataMember(Order = 45), SerializerHint("AvailableInBranch")]
        public List<string> AvailableInBranch { get; set; } = new List<string>();

        [DataMember(Order = 46)]
        public string FolderPath { get; set; }

        /// <summary>
        /// Alias over AvailableInBranch. Unlike Roles, the setter always copies, even when it is
        /// given a List, and null stays null.
        /// </summary>
        [NotMapped]
        public IEnumerable<string> AvailableInBranches
        {
            get
            {
                return AvailableInBranch; }
            set {
                AvailableInBranch = value == null ? null : value.ToList(); }
        }

        [DataMember(Order = 47), SerializerHint("PortalOpenInNewWindow", typeof(SwitchParameter))]
        public bool PortalOpenInNewWindow { get; set; }

        [NotMapped]
        internal bool LeaveScriptFile { get; set; }

        [DataMember(Order = 48), SerializerHint("Icon")]
        public string Icon { get; set; }

        [DataMember(Order = 49), SerializerHint("PortalBehavior", ScriptPortalBehavior.DisplayForm)]
        public ScriptPortalBehavior PortalBehavior { get; set; }

        [DataMember(Order = 50), SerializerHint("PortalLeaveForm", typeof(SwitchParameter))]
        public bool PortalLeaveForm { get; set; }

        [DataMember(Order = 51), SerializerHint("DisplayOutputOnExecute", typeof(SwitchParameter))]
        public bool DisplayOutputOnExecute { get; set; }

        [DataMember(Order = 52),SerializerHint("ExecutionRole")]
        public IList<string> ExecutionRole { get; set; } = new List<string>();

        [DataMember(Order = 53), SerializerHint("Type", DefaultValue = ScriptType.PowerShell)]
        public ScriptType Type { get; set; }

        /// <summary>
        /// Alias over ExecutionRole, with the same setter rules as Roles: a List is kept as is, any
        /// other sequence is copied, and null stays null.
        /// </summary>
        [NotMapped]
        public IEnumerable<string> ExecutionRoles
        {
            get
            {
                return ExecutionRole; }
            set {
                ExecutionRole = value == null ? null : value as List<string> ?? value.ToList(); }
        }

        [DataMember(Order = 54)]
        public string SourceModule { get; set; }

        [DataMember(Order = 55)]
        public string SourceModuleBase { get; set; }

        [DataMember(Order = 56), SerializerHint("ArchiveJobAfterCompletion", typeof(SwitchParameter))]
        public bool ArchiveJobAfterCompletion { get; set; }

        /// <summary>
        /// True when the script has a SourceModuleBase but no Module, which is the path-based case
        /// that NormalizeModulePathing prefixes with SourceModule. For example, SourceModuleBase
        /// "C:\M" with Module null gives true, and with Module "M" gives false.
        /// </summary>
        [NotMapped]
        public bool UsesSourceModulePath => !string.IsNullOrEmpty(SourceModuleBase) && string.IsNullOrEmpty(Module);

        /// <summary>
        /// Fits a module-sourced script into one of two shapes. A command script keeps Module and
        /// gets FolderPath, and possibly FullPath, from the module. A path script gets SourceModule
        /// prefixed onto FullPath, with FolderPath and Name then derived from it.
        /// </summary>
        public void NormalizeModulePathing()
        {
            // Scripts without a SourceModuleBase are left as they are.
            if (string.IsNullOrEmpty(SourceModuleBase))
                return;

            // A Module that only repeats SourceModule, with no Command, is dropped, so the script
            // falls through to the path branch below.
            if (string.IsNullOrEmpty(Command) && !string.IsNullOrEmpty(Module) && string.Equals(SourceModule, Module, StringComparison.OrdinalIgnoreCase))
            {
                Module = null;
            }

            if (!string.IsNullOrEmpty(Module))
            {
                // Fills FolderPath only when it is null, preferring SourceModule over Module.
                FolderPath ??= SourceModule ?? Module;

                // For example, SourceModule "MyMod" and Command "Get-Thing" give FullPath "MyMod"
                // + separator + "Get-Thing".
                if (string.IsNullOrEmpty(FullPath) && !string.IsNullOrEmpty(SourceModule) && !string.IsNullOrEmpty(Command))
                {
                    FullPath = Path.Combine(SourceModule, Command);
                }

                // Returning here keeps the path normalization below from rewriting a command
                // script's FullPath.
                return;
            }

            if (string.IsNullOrEmpty(FullPath))
                return;

            var normalizedFullPath = NormalizePathValue(FullPath);
            var normalizedSourceModule = NormalizePathValue(SourceModule);

            // Prefixes SourceModule unless the path already equals it or starts with it plus a
            // slash; the slash keeps "ModA" from matching "ModAB/x". For example, FullPath
            // "\scripts\a.ps1" with SourceModule "Mod" becomes "Mod/scripts/a.ps1".
            if (!string.IsNullOrEmpty(normalizedSourceModule) && !string.Equals(normalizedFullPath, normalizedSourceModule, StringComparison.OrdinalIgnoreCase) && !normalizedFullPath.StartsWith(normalizedSourceModule + "/", StringComparison.OrdinalIgnoreCase))
            {
                normalizedFullPath = normalizedSourceModule + "/" + normalizedFullPath.TrimStart('/');
            }

            // Converts to the platform separator only after every comparison is done in "/" form.
            // On Windows, "Mod/scripts/a.ps1" becomes "Mod\scripts\a.ps1" with FolderPath
            // "Mod\scripts".
            FullPath = normalizedFullPath.Replace('/', Path.DirectorySeparatorChar);
            FolderPath = Path.GetDirectoryName(FullPath) ?? string.Empty;
            // Takes the file name only when Name is null; an empty Name is kept.
            Name ??= Path.GetFileName(FullPath);
        }

        /// <summary>
        /// Undoes the prefixing above by stripping a leading "SourceModule/" from FullPath; for
        /// example, "Mod\scripts\a.ps1" with SourceModule "Mod" gives "scripts\a.ps1". It returns
        /// null when FullPath is empty. A path equal to SourceModule, or one outside it, comes back
        /// unstripped, with only its separators normalized and its edge slashes trimmed.
        /// </summary>
        public string GetSourceModuleRelativePath()
        {
            if (string.IsNullOrEmpty(FullPath))
                return null;

            var normalizedFullPath = NormalizePathValue(FullPath);
            var normalizedSourceModule = NormalizePathValue(SourceModule);

            if (!string.IsNullOrEmpty(normalizedSourceModule) && normalizedFullPath.StartsWith(normalizedSourceModule + "/", StringComparison.OrdinalIgnoreCase))
            {
                normalizedFullPath = normalizedFullPath.Substring(normalizedSourceModule.Length + 1);
            }

            return normalizedFullPath.Replace('/', Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// Turns backslashes into "/" and trims leading and trailing slashes so that prefix checks
        /// compare like with like; null gives an empty string. For example, "\Mod\a.ps1\" gives
        /// "Mod/a.ps1".
        /// </summary>
        private static string NormalizePathValue(string path)
        {
            return path?.Replace('\\', '/').Trim('/') ?? string.Empty;
        }

        /// <summary>
        /// Compares FullPath without regard to case. A null FullPath on either script gives false,
        /// and so does an argument that is not a Script.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is Script script)
                return script?.FullPath?.Equals(FullPath, StringComparison.OrdinalIgnoreCase) == true;

            return false;
        }

        /// <summary>
        /// Uses the same case-insensitive comparer as Equals, so scripts that Equals treats as
        /// equal share a hash; a null FullPath hashes to 0.
        /// </summary>
        public override int GetHashCode()
        {
            return FullPath == null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(FullPath);
        }

        public override string ToString()
        {
            return FullPath;
        }

        /// <summary>
        /// Permission resource name. While _resource is still the default and FullPath is not
        /// blank, it returns a per-script name, so FullPath "\folder\a.ps1" gives
        /// "automation.scripts.folder/a.ps1". Any other stored value, or a blank FullPath, returns
        /// _resource as it is.
        /// </summary>
        public string Resource
        {
            get
            {
                if (_resource != "automation.scripts" || string.IsNullOrWhiteSpace(FullPath))
                {
                    return _resource;
                }

                // Separators always become "/", so the name is the same whatever the platform
                // separator.
                return "automation.scripts." + FullPath.Replace('\\', '/').Trim('/');
            }
            set
            {
                _resource = value;
            }
        }

        public string ReadPermission { get; set; }
    }
}
