using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Management.Automation;
using System.Runtime.Serialization;
using UniversalAutomation;

namespace PowerShellUniversal
{
    /// <summary>
    /// Static helpers that decide whether an environment runs in a virtual environment and build
    /// that environment's name.
    /// </summary>
    public static class MultiPwshEnvironment
    {
        /// <summary>
        /// True for a Container environment that is Virtual or lists at least one module, and for
        /// an Isolated environment only when Virtual. Every other type, and a null environment,
        /// gives false because the property patterns do not match null.
        /// </summary>
        public static bool UsesVirtualEnvironment(ExecutionEnvironment environment)
        {
            // "?.Any() == true" makes a null Modules list count as empty instead of throwing.
            if (environment is { Type: EnvironmentType.Container } && (environment.Virtual || environment.Modules?.Any() == true))
                return true;

            return environment is { Type: EnvironmentType.Isolated } && environment.Virtual;
        }

        /// <summary>
        /// Builds a name that is the same for every environment with the same fingerprint fields
        /// and changes when any of them changes. Fields outside the fingerprint, such as
        /// MaxRunspaces or Credential, never change the name. List order counts, so modules
        /// ["A","B"] and ["B","A"] give different names.
        /// </summary>
        public static string GetVirtualEnvironmentName(ExecutionEnvironment environment)
        {
            if (environment == null)
                throw new ArgumentNullException(nameof(environment));

            // Null strings and null lists both join as empty text, so a null Modules list and an
            // empty one give the same fingerprint.
            var fingerprintSource = string.Join("|",
                environment.Name,
                environment.PowerShellVersion,
                environment.ContainerImageUrl,
                environment.ContainerImageTag,
                string.Join(",", environment.Modules ?? new List<string>()),
                string.Join(",", environment.PSModulePath ?? new List<string>()),
                string.Join(",", environment.StartupScript ?? new List<string>()),
                environment.ProcessStartupScript);

            using var sha256 = System.Security.Cryptography.SHA256.Create();
            // UTF-8 bytes make the hash of non-ASCII names the same on every platform.
            var hash = sha256.ComputeHash(System.Text.Encoding.UTF8.GetBytes(fingerprintSource));
            var builder = new System.Text.StringBuilder(hash.Length * 2);

            // Two lowercase hex digits per byte, so the 32-byte SHA-256 hash becomes 64
            // characters.
            foreach (var value in hash)
                builder.Append(value.ToString("x2"));
            
            // Keeps the first 16 hex digits (8 bytes of the hash), so the result is always 20
            // characters: "psu-" plus 16 hex digits.
            return $"psu-{builder.ToString().Substring(0, 16)}";
        }
    }

#pragma warning disable CS0618 // Type or member is obsolete
    /// <summary>
    /// Equality and hashing use Name only, ignoring case. Two environments named "Agent" and
    /// "agent" with different settings are treated as the same key in sets and dictionaries.
    /// </summary>
    [SerializerHint("New-PSUEnvironment")]
    [ModelDescription("A named PowerShell execution environment that defines the PowerShell path, version, modules, and runspace settings used by scripts and endpoints.")]
    [DataContract]
    public class ExecutionEnvironment : IConfigurationNameModel
    {
        public const string DefaultContainerImageTag = "daldevel/daldevel-agent:latest";

        /// <summary>
        /// Only Name is set. Modules and PSModulePath start as empty lists, MaxRunspaces as 25, and
        /// the saturation warning settings as 80% and 30 seconds.
        /// </summary>
        public ExecutionEnvironment( string name)
        {
            Name = name;
        }

        public ExecutionEnvironment()
        {

        }

        /// <summary>
        /// The environment ID.
        /// </summary>
        [DataMember(Order = 24)]
        public long Id { get; set; }

        /// <summary>
        /// The name of the endpoint execution environment.
        /// </summary>
        [SerializerHint("Name")]
        [Display(Name = "Name")]
        [DataMember( Order = 1)]
        [Required]
        public string Name { get; set; }
        
        /// <summary>
        /// Version of the execution environment configuration.
        /// </summary>
        [DataMember(Order = 2)]
        public string Version { get; set; }

        /// <summary>
        /// Execution path to use when starting the execution environment.
        /// </summary>
        [SerializerHint("Path")]
        [Display(Name = "Path")]
        [DataMember(Order = 3)]
        public string Path { get; set; }

        /// <summary>
        /// Arguments to provide on the execution environment launch.
        /// </summary>
        [SerializerHint("Arguments")]
        [Display(Name = "Arguments")]
        [DataMember( Order = 4)]
        public string Arguments { get; set; }

        /// <summary>
        /// Alias for Modules, not mapped to storage. The getter returns the same list instance. The
        /// setter copies the sequence, so later changes to the caller's collection do not reach
        /// Modules, and null sets Modules to null.
        /// </summary>
        [NotMapped]
        public IEnumerable<string> ModuleList 
        { 
            get => Modules; 
            set => Modules = value == null ? null : new List<string>(value);
        }

        /// <summary>
        /// Collection of modules to load on runspace initalization, supplied as a module name.
        /// </summary>
        [SerializerHint("Modules")]
        [Display(Name = "Modules")]
        [DataMember( Order = 5)]
        public IList<string> Modules { get; set; } = new List<string>();

        /// <summary>
        /// Collection of variables to inject into the runspace before execution.
        /// </summary>
        [SerializerHint("Variables")]
        [Display(Name = "Variables")]
        [DataMember( Order = 6)]
        public IList<string> Variables { get; set; }

        /// <summary>
        /// Same copy-on-set alias pattern, for Variables.
        /// </summary>
        [NotMapped]
        public IEnumerable<string> Variable
        {
            get => Variables;
            set => Variables = value == null ? null : new List<string>( value);
        }

        /// <summary>
        /// Specifies that the runspace environment you create for persistent remote commands.
        /// </summary>
        [SerializerHint("PersistentRunspace", typeof(SwitchParameter))]
        [DataMember( Order = 7)]
        public bool PersistentRunspace { get; set; }

        /// <summary>
        /// Same copy-on-set alias pattern, for PSModulePath.
        /// </summary>
        [NotMapped]
        public IEnumerable<string> PSModulePaths
        {
            get => PSModulePath;
            set => PSModulePath = value == null ? null : new List<string>(value);
        }

        /// <summary>
        /// The PSModulePath for the runspace environment.
        /// </summary>
        [SerializerHint("PSModulePath")]
        [Display(Name = "PSModulePath")]
        [DataMember( Order = 8)]
        public IList<string> PSModulePath { get; set; } = new List<string>();

        /// <summary>
        /// Collection of scripts to run on the remote runspace in the Runspace_RemoteInit message.
        /// </summary>
        [SerializerHint("StartupScript")]
        [Display(Name = "Startup Script")]
        [DataMember( Order = 9)]
        public IList<string> StartupScript { get; set; }

        /// <summary>
        /// Same copy-on-set alias pattern, for StartupScript.
        /// </summary>
        [NotMapped]
        public IEnumerable<string> StartupScripts
        {
            get => StartupScript;
            set => StartupScript = value == null ? null : new List<string>( value);
        }

        /// <summary>
        /// Specifies that runspaces will be recycled when they reach the maximum number.
        /// </summary>
        [SerializerHint("RunspaceRecycling", typeof(SwitchParameter))]
        [Display(Name = "Runspace Recycling")]
        [DataMember( Order = 10)]
        public bool RunspaceRecycling { get; set; }

        /// <summary>
        /// The maximum number of runspaces to support simultaneously.
        /// </summary>
        [SerializerHint("MaxRunspaces", 25)]
        [Display(Name = "Max Runspaces")]
        [DataMember( Order = 11)]
        public int MaxRunspaces { get; set; } = 25;

        /// <summary>
        /// Maximum amount of memory that should be consumed by the process.
        /// </summary>
        [SerializerHint("MaxVirtualMemory", 0L)]
        [Display(Name = "Max Process Memory (MB)")]
        [DataMember( Order = 12)]
        public long MaxVirtualMemory { get; set; }

        /// <summary>
        /// Cron schedule to recycle the runspace pool
        /// </summary>
        [SerializerHint("RecycleSchedule")]
        [Display(Name = "Recycle Schedule")]
        [DataMember( Order = 13)]
        public string RecycleSchedule { get; set; }

        /// <summary>
        /// Credential from the Credential Manager to run the process runspace as.
        /// </summary>
        [DataMember( Order = 14)]
        [SerializerHint("Credential")]
        [Display(Name = "Credential")]
        public string Credential { get; set; }

        /// <summary>
        /// Executes the process as a read-only process.
        /// </summary>
        [DataMember( Order = 15)]
        public bool ReadOnly { get; set; }

        /// <summary>
        /// Description for the execution environment.
        /// </summary>
        [SerializerHint("Description")]
        [DataMember( Order = 16)]
        [Display(Name = "Description")]
        public string Description { get; set; }

        /// <summary>
        /// This is an internal parameter.
        /// </summary>
        [DataMember( Order = 17)]
        public bool Reload { get; set; }

        /// <summary>
        /// Disable Windows PowerShell remoting compabitlity
        /// </summary>
        [DataMember( Order = 18)]
        [SerializerHint("DisableImplicitWinCompat", typeof(SwitchParameter))]
        public bool DisableImplicitWinCompat { get; set; }

        /// <summary>
        /// Sets the PowerShell language mode.
        /// </summary>
        [DataMember( Order = 19)]
        [SerializerHint("Language")]
        public string Language { get; set; }

        /// <summary>
        /// Creats a minimal runspace environment.
        /// </summary>
        [DataMember( Order = 20)]
        [SerializerHint("Minimal", typeof(SwitchParameter))]
        [Display(Name = "Minimal")]
        public bool Minimal { get; set; }

        /// <summary>
        /// Should this runspace environment be disabled
        /// </summary>
        [DataMember( Order = 21)]
        [SerializerHint("Disabled", typeof(SwitchParameter))]
        public bool Disabled { get; set; }

        /// <summary>
        /// Script to run on the process start
        /// </summary>
        [DataMember( Order = 22)]
        [SerializerHint("ProcessStartupScript")]
        public string ProcessStartupScript { get; set; }

        /// <summary>
        /// Name of the module that provides this environment
        /// </summary>
        [DataMember( Order = 23)]
        public string Module { get; set; }

        /// <summary>
        /// Configuration verb
        /// </summary>
        [DataMember( Order = 25)]
        [SerializerHint("Verb")]
        public string Verb { get; set; }

        /// <summary>
        /// Type of the environment
        /// </summary>
        [DataMember( Order = 26)]
        [SerializerHint("Type", EnvironmentType.Custom)]
        public EnvironmentType Type { get; set; }

        [DataMember( Order = 27)]
        public string SourceModule { get; set; }

        [DataMember( Order = 28)]
        public string SourceModuleBase { get; set; }

        [DataMember( Order = 36)]
        public string Command { get; set; }

        /// <summary>
        /// Specifies the PowerShell version to host.
        /// </summary>
        [DataMember( Order = 29)]
        [SerializerHint("PowerShellVersion")]
        public string PowerShellVersion { get; set; }

        /// <summary>
        /// Log warning events when runspace saturation remains at/above threshold.
        /// </summary>
        [DataMember(Order = 31)]
        [Display(Name = "Runspace Saturation Warning Threshold (%)")]
        [SerializerHint("RunspaceSaturationWarningThresholdPercent", 80)]
        public int RunspaceSaturationWarningThresholdPercent { get; set; } = 80;

        /// <summary>
        /// Time in seconds saturation must remain at/above threshold before warning.
        /// </summary>
        [DataMember(Order = 32)]
        [Display(Name = "Runspace Saturation Warning Duration (Seconds)")]
        [SerializerHint("RunspaceSaturationWarningDurationSeconds", 30)]
        public int RunspaceSaturationWarningDurationSeconds { get; set; } = 30;

        /// <summary>
        /// Indicates whether the environment uses container or virtual isolation.
        /// </summary>
        [DataMember(Order = 30)]
        [SerializerHint("Virtual", typeof(SwitchParameter))]
        public bool Virtual { get; set; }

        /// <summary>
        /// Container image URL for Type=Container environments.
        /// </summary>
        [DataMember(Order = 33)]
        [SerializerHint("ContainerImageUrl")]
        public string ContainerImageUrl { get; set; }

        /// <summary>
        /// Container image tag for Type=Container environments.
        /// </summary>
        [DataMember(Order = 34)]
        [SerializerHint("ContainerImageTag")]
        public string ContainerImageTag { get; set; }

        /// <summary>
        /// Pull the container image before starting.
        /// </summary>
        [DataMember(Order = 35)]
        [SerializerHint("ContainerPull", typeof(SwitchParameter))]
        public bool ContainerPull { get; set; }
        
        /// <summary>
        /// Has no DataMember, so contract-based serialization skips it. Clone still copies it.
        /// </summary>
        public List<ProcessType> SupportedFeatures { get; set; } = new();
        
        public override string ToString()
        {
            return Name;
        }

        /// <summary>
        /// A null environment throws NullReferenceException here.
        /// </summary>
        public static explicit operator string(ExecutionEnvironment d)
        {
            return d.Name;
        }

        /// <summary>
        /// The result carries only the name. Every other property keeps its default.
        /// </summary>
        public static explicit operator ExecutionEnvironment( string d)
        {
            return new ExecutionEnvironment( d);
        }

        /// <summary>
        /// A null Name never equals anything, not even another environment whose Name is null.
        /// </summary>
        public override bool Equals(object obj)
        {
            return ((obj is ExecutionEnvironment c) && (c?.Name?.Equals(Name, StringComparison.OrdinalIgnoreCase) ?? false));
        }

        /// <summary>
        /// Must stay in step with Equals. The case-insensitive comparer gives "Agent" and "agent"
        /// the same hash.
        /// </summary>
        public override int GetHashCode()
        {
            return Name == null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(Name);
        }

        public static string Integrated = "Integrated";
        public static string Agent = "Agent";
        public static string WindowsPowerShell = "Windows PowerShell 5.1";
        public static string PowerShell = "PowerShell 7";

        /// <summary>
        /// Copies the lists so the clone can be changed without touching the original. If the
        /// source Modules or PSModulePath is null, the clone ends up with an empty list. A null
        /// Variables or StartupScript stays null.
        /// </summary>
        public ExecutionEnvironment Clone()
        {
            var env = new ExecutionEnvironment()
            {
                Name = Name,
                Version = Version,
                Path = Path,
                Arguments = Arguments,
                Variables = Variables == null ? null : new List<string>(Variables),
                PersistentRunspace = PersistentRunspace,
                StartupScript = StartupScript == null? null: new List<string>(StartupScript),
                RunspaceRecycling = RunspaceRecycling,
                MaxRunspaces = MaxRunspaces,
                MaxVirtualMemory = MaxVirtualMemory,
                RunspaceSaturationWarningThresholdPercent = RunspaceSaturationWarningThresholdPercent,
                RunspaceSaturationWarningDurationSeconds = RunspaceSaturationWarningDurationSeconds,
                RecycleSchedule = RecycleSchedule,
                Credential = Credential,
                ReadOnly = ReadOnly,
                Description = Description,
                Reload = Reload,
                DisableImplicitWinCompat = DisableImplicitWinCompat,
                Language = Language,
                Minimal = Minimal,
                Disabled = Disabled,
                ProcessStartupScript = ProcessStartupScript,
                Module = Module,
                Command = Command,
                Type = Type,
                SourceModule = SourceModule,
                SourceModuleBase = SourceModuleBase,
                Verb = Verb,
                PowerShellVersion = PowerShellVersion,
                Virtual = Virtual,
                ContainerImageUrl = ContainerImageUrl,
                ContainerImageTag = ContainerImageTag,
                ContainerPull = ContainerPull
            };

            // Modules is filled into the empty list the initializer already created, so it is left
            // out of the object initializer above.
            if (Modules != null)
            {
                foreach (var m in Modules)
                {
                    env.Modules.Add(m);
                }
            }

            if (PSModulePath != null)
            {
                foreach (var m in PSModulePath)
                {
                    env.PSModulePath.Add(m);
                }
            }

            // A null SupportedFeatures stays null. Otherwise the list is copied so the two lists
            // are independent.
            env.SupportedFeatures =
                SupportedFeatures == null ? null : new List<ProcessType>(SupportedFeatures);

            return env;
        }
    }
}
