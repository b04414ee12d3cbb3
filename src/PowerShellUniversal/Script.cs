/*
 * Describes one runnable script as a single record that is both serialized as a data contract and
 * stored by an entity mapper. It holds settings for how the script runs, who may see or run it,
 * and how a portal shows it. Several unmapped properties are aliases that read and write the
 * mapped list fields. For scripts that come from a module, NormalizeModulePathing rewrites
 * FullPath, FolderPath and Name so they sit under SourceModule, and GetSourceModuleRelativePath
 * strips that prefix again; both use NormalizePathValue. Equality, hashing, ToString and the
 * derived Resource name all key on FullPath.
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
    [DataContract, SerializerHint("New-PSUScript")]
    [ModelDescription("A PowerShell script that can be run on demand, via the REST API, or on a schedule, with support for parameters, roles, and execution environments.")]
    public class Script : IConfigurationNameModel, ITaggable, IEnvironmental, IPermissible
    {
        public Script()
        {

        }

        /// <summary>
        /// Sets only FullPath; every other member keeps its declared default, such as Continue for
        /// both action preferences and 100 for MaxHistory and ConcurrentJobs.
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

        [SerializerHint("Description"), DataMember(Order = 4), DisplayName("Description")]
        public string Description { get; set; }

        [DataMember(Order = 5)]
        public DateTime CreatedTime { get; set; }

        [DataMember(Order = 6), SerializerHint("ManualTime", 0d)]
        public double ManualTime { get; set; }

        [DataMember(Order = 7), SerializerHint("TimeOut", 0d), DisplayName("Timeout")]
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
        /// Unmapped alias over Tags. The setter always copies the input into a new list and turns
        /// null into an empty list, so assigning through Tag never leaves Tags null.
        /// </summary>
        [NotMapped]
        public IEnumerable<string> Tag
        {
            get => Tags;
            set => Tags = value is null ? new List<string>() : value.ToList();
        }

        [DataMember(Order = 14)]
        [DisplayName("Path"), SerializerHint("Path")]
        public string FullPath { get; set; }

        [DataMember(Order = 15)]
        public string RequiredPowerShellVersion { get; set; }

        [DataMember(Order = 16), SerializerHint("Environment")]
        [DisplayName("Environment")]
        public string Environment { get; set; }

        [DataMember(Order = 17), SerializerHint("ErrorAction", ActionPreference.Continue)]
        [DisplayName("Error Action")]
        public ActionPreference ErrorAction { get; set; } = ActionPreference.Continue;

        [DataMember(Order = 18), SerializerHint("InformationAction", ActionPreference.Continue)]
        [DisplayName("Information Action")]
        public ActionPreference InformationAction { get; set; } = ActionPreference.Continue;

        [DataMember(Order = 19), SerializerHint("Verbose", typeof(SwitchParameter))]
        [DisplayName("Verbose")]
        public bool Verbose { get; set; }

        [DataMember(Order = 20), SerializerHint("Debug", typeof(SwitchParameter))]
        [DisplayName("Debug")]
        public bool Debug { get; set; }

        [DataMember(Order = 21)]
        public string CommitNotes { get; set; }

        [DataMember(Order = 22), SerializerHint("DisableManualInvocation", typeof(SwitchParameter))]
        [DisplayName("Disable Manual Invocation")]
        public bool DisableManualInvocation { get; set; }

        [DataMember(Order = 23), SerializerHint("MaxHistory", 100)]
        [DisplayName("Max History")]
        public int MaxHistory { get; set; } = 100;

        [DataMember(Order = 24), SerializerHint("ConcurrentJobs", 100)]
        [DisplayName("Concurrent Jobs")]
        public int ConcurrentJobs { get; set; } = 100;

        [DataMember(Order = 25), SerializerHint("Credential")]
        [DisplayName("Credential")]
        public string Credential { get; set; }

        [DataMember(Order = 27), SerializerHint("RetryLimit", 0)]
        [DisplayName("Retry Limit")]
        public int RetryLimit { get; set; }

        [DataMember(Order = 29), SerializerHint("DiscardPipeline", typeof(SwitchParameter))]
        [DisplayName("Discard Pipeline")]
        public bool DiscardPipeline { get; set; }

        [DataMember(Order = 30)]
        public string LongDescription { get; set; }

        [DataMember(Order = 31)]
        public IList<string> Links { get; set; }

        [DataMember(Order = 32)]
        public IList<ScriptBlockExample> Examples { get; set; }

        [DataMember(Order = 33)]
        public string DefaultParameterSet { get; set; }

        [DataMember(Order = 34), SerializerHint("LoadProfile", typeof(SwitchParameter))]
        [DisplayName("Load Profile")]
        public bool LoadProfile { get; set; }

        [DataMember(Order = 35), SerializerHint("WorkingDirectory")]
        [DisplayName("Working Directory")]
        public string WorkingDirectory { get; set; }

        [DataMember(Order = 36)]
        public IList<string> ParameterSets { get; set; }

        [DataMember(Order = 37)]
        public bool ReadOnly { get; set; }

        [DataMember(Order = 38), SerializerHint("Module")]
        public string Module { get; set; }

        [DataMember(Order = 39), SerializerHint("Command")]
        public string Command { get; set; }

        [DataMember(Order = 40), SerializerHint("Role")]
        public IList<string> Role { get; set; } = new List<string>();

        /// <summary>
        /// Unmapped alias over Role. A List&lt;string&gt; input is stored as that same instance,
        /// any other sequence is copied with ToList, and null leaves Role null, unlike the Tag
        /// setter.
        /// </summary>
        [NotMapped]
        public IEnumerable<string> Roles
        {
            get => Role;
            set => Role = value as List<string> ?? value?.ToList();
        }

        /// <summary>
        /// Runs without sign-in, and the caller's access computed by the access-control filter.
        /// </summary>
        [NotMapped]
        public bool Anonymous { get; set; }

        [NotMapped]
        public AccessControlType AccessControls { get; set; }

        [DataMember(Order = 41)]
        public string Documentation { get; set; }

        /// <summary>
        /// Has no DataMember attribute, so data contract serialization omits it while the entity
        /// mapper still sees it; the same holds for ReadPermission.
        /// </summary>
        public string PreviousContent { get; set; }

        [DataMember(Order = 42)]
        public Folder Folder { get; set; }

        [DataMember(Order = 43)]
        public long? FolderId { get; set; }

        [DataMember(Order = 44), SerializerHint("PortalOutputType", PortalOutputType.None)]
        public PortalOutputType PortalOutputType { get; set; }

        [DataMember(Order = 45), SerializerHint("AvailableInBranch")]
        public List<string> AvailableInBranch { get; set; } = new List<string>();

        [DataMember(Order = 46)]
        public string FolderPath { get; set; }
        /// <summary>
        /// Unmapped alias over AvailableInBranch; any non-null input is copied into a new list, and
        /// null sets the field to null.
        /// </summary>
        [NotMapped]
        public IEnumerable<string> AvailableInBranches {
            get => AvailableInBranch;
            set => AvailableInBranch = value == null ? null : value.ToList();
        }

        [DataMember(Order = 47), SerializerHint("PortalOpenInNewWindow", typeof(SwitchParameter))]
        public bool PortalOpenInNewWindow { get; set; }

        /// <summary>
        /// Internal, unmapped and without DataMember, so it is neither stored nor serialized.
        /// </summary>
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

        [DataMember(Order = 52), SerializerHint("ExecutionRole")]
        public IList<string> ExecutionRole { get; set; } = new List<string>();

        /// <summary>
        /// Same aliasing rule as Roles, applied to ExecutionRole.
        /// </summary>
        [NotMapped]
        public IEnumerable<string> ExecutionRoles
        {
            get => ExecutionRole;
            set => ExecutionRole = value as List<string> ?? value?.ToList();
        }

        [DataMember(Order = 53), SerializerHint("Type", DefaultValue = ScriptType.PowerShell)]
        public ScriptType Type { get; set; }

        [DataMember(Order = 54)]
        public string SourceModule { get; set; }

        [DataMember(Order = 55)]
        public string SourceModuleBase { get; set; }

        [DataMember(Order = 56), SerializerHint("ArchiveJobAfterCompletion", typeof(SwitchParameter))]
        public bool ArchiveJobAfterCompletion { get; set; }

        /// <summary>
        /// Permission resource name. The getter derives a per-script name only while the backing
        /// value is still the default "automation.scripts" and FullPath has non-whitespace text. It
        /// appends the path with backslashes turned to slashes and outer slashes trimmed, so
        /// FullPath "\Ops\Reset.ps1" gives "automation.scripts.Ops/Reset.ps1". Any other assigned
        /// value is returned as is, and assigning the default again turns derivation back on.
        /// </summary>
        [NotMapped]
        public string Resource
        {
            get => _resource != "automation.scripts" || string.IsNullOrWhiteSpace(this.FullPath)
                ? _resource
                : "automation.scripts." + this.FullPath.Replace('\\', '/').Trim('/');
            set => _resource = value;
        }

        private string _resource = "automation.scripts";

        public string ReadPermission { get; set; }

        /// <summary>
        /// True in exactly the case where NormalizeModulePathing reaches its path-rewriting branch:
        /// SourceModuleBase has a value and Module is empty.
        /// </summary>
        [NotMapped]
        public bool UsesSourceModulePath => this.SourceModuleBase.IsNotNullOrEmpty() && this.Module.IsNullOrEmpty();

        /// <summary>Normalizes module-backed script paths.</summary>
        public void NormalizeModulePathing()
        {
            // Scripts without a SourceModuleBase are left untouched.
            if (this.SourceModuleBase.IsNullOrEmpty())
            {
                return;
            }

            // With no Command, a Module equal to SourceModule (ignoring case) is cleared, so the
            // script is handled by the file-path branch below instead.
            if (this.Command.IsNullOrEmpty() && this.Module.IsNotNullOrEmpty() &&
                this.SourceModule.EqualsIgnoreCase(this.Module))
            {
                this.Module = null;
            }

            // Command-based scripts keep their FullPath separators as given. FolderPath defaults
            // to SourceModule, or to Module when that is null. A missing FullPath is built from
            // SourceModule and Command joined with the platform separator.
            if (this.Module.IsNotNullOrEmpty())
            {
                this.FolderPath ??= this.SourceModule ?? this.Module;
                if (this.FullPath.IsNullOrEmpty() &&
                    this.SourceModule.IsNotNullOrEmpty() && this.Command.IsNotNullOrEmpty())
                {
                    this.FullPath = Path.Combine(SourceModule, Command);
                }

                return;
            }

            // Without a path there is nothing to anchor to the module root, so FolderPath and Name
            // stay as they are.
            if (this.FullPath.IsNullOrEmpty())
            {
                return;
            }

            // Normalize separators before comparing to the module root.
            var normalizedPath = NormalizePathValue(this.FullPath);
            var normalizedModuleRoot = NormalizePathValue(this.SourceModule);
            // A path that already equals the root, or starts with the root plus "/", is kept, so
            // repeated calls do not prefix twice. Otherwise the root is prefixed: SourceModule
            // "MyMod" and FullPath "\Tools\Run.ps1" become "MyMod/Tools/Run.ps1". An empty root
            // skips prefixing.
            if (normalizedModuleRoot.IsNotNullOrEmpty() &&
                !normalizedPath.EqualsIgnoreCase(normalizedModuleRoot) &&
                !normalizedPath.StartsWithIgnoreCase(normalizedModuleRoot + "/"))
            {
                normalizedPath = normalizedModuleRoot + "/" + normalizedPath.TrimStart('/');
            }

            // Converts back to platform separators. Continuing the example, FolderPath becomes
            // "MyMod" plus separator plus "Tools", and a null Name becomes "Run.ps1". FolderPath
            // is overwritten here even if it was already set, and a null directory name becomes an
            // empty string.
            this.FullPath = normalizedPath.Replace('/', Path.DirectorySeparatorChar);
            this.FolderPath = Path.GetDirectoryName(this.FullPath) ?? string.Empty;
            this.Name ??= Path.GetFileName(this.FullPath);
        }

        /// <summary>Returns FullPath relative to SourceModule using platform separators.</summary>
        public string GetSourceModuleRelativePath()
        {
            // A missing path yields null rather than an empty string.
            if (this.FullPath.IsNullOrEmpty())
            {
                return null;
            }

            var normalizedPath = NormalizePathValue(this.FullPath);

            var normalizedModuleRoot = NormalizePathValue(this.SourceModule);
            // The root is stripped only when a separator follows it, so "/MyMod/Tools/Run.ps1"
            // under "MyMod" gives "Tools/Run.ps1" in platform separators. A path outside the root,
            // or equal to it, comes back whole but normalized. This method does not check
            // SourceModuleBase.
            if (normalizedModuleRoot.IsNotNullOrEmpty() &&
                normalizedPath.StartsWithIgnoreCase(normalizedModuleRoot + "/"))
            {
                normalizedPath = normalizedPath.Substring(normalizedModuleRoot.Length + 1);
            }

            return normalizedPath.Replace('/', Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// Gives both path methods one form to compare: null becomes empty, backslashes become
        /// slashes and outer slashes are removed, so "\a\b\" becomes "a/b". Case is kept as is, and
        /// callers compare ignoring case.
        /// </summary>
        private static string NormalizePathValue(string path)
        {
            return path?.Replace('\\', '/').Trim('/') ?? string.Empty;
        }

        /// <summary>
        /// Two scripts are equal when their FullPath values match ignoring case; a script whose
        /// FullPath is null equals only itself.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            if (obj is Script script)
            {
                return script?.FullPath?.Equals(this.FullPath, StringComparison.OrdinalIgnoreCase) ?? false;
            }

            return false;
        }

        /// <summary>
        /// Hashes FullPath, or returns 0 when it is null.
        /// </summary>
        public override int GetHashCode()
        {
            if (this.FullPath is null) return 0;
            return StringComparer.OrdinalIgnoreCase.GetHashCode(this.FullPath);
        }

        /// <summary>
        /// Returns null while FullPath is unset.
        /// </summary>
        public override string ToString()
        {
            return FullPath;
        }
    }
}
