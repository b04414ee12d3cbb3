/*
 * Builds a Script from the bound parameters, fills its Content and paths according to the
 * parameter set, and writes it out. Unless Configuration is set, a name already on the server
 * stops the command first, and the finished object is then sent to IScriptService.CreateAsync.
 * Whatever comes back from that call replaces the local object. Path, Name and ErrorAction are
 * resolved before the Script initializer reads them, so the switch on ParameterSetName must run
 * before the object is built.
 */
using System;
using System.IO;
using System.Linq;
using System.Management.Automation.Language;
using System.Management.Automation;
using PowerShellUniversal;
using Variable = PowerShellUniversal.Variable;
using PowerShellUniversal.Interfaces;

namespace UniversalAutomation
{
    /// <summary>
    /// In Configuration mode the script object is only built and written out, not created on the
    /// server.
    /// </summary>
    [Cmdlet(VerbsCommon.New, "PSUScript")]
    public class NewScriptCommand : GrpcCommand
    {
        /// <summary>
        /// The three set names are shared by the parameter attributes and the switch in
        /// ProcessRecord, so renaming one means changing both places.
        /// </summary>
        private const string ScriptBlockParameterSet = "ScriptBlock";
        private const string PathParameterSet = "Path";

        private const string ModuleParameterSet = "Module";

        [Parameter(ParameterSetName = ScriptBlockParameterSet, Mandatory = true)]
        public ScriptBlock ScriptBlock { get; set; }
        [Parameter]
        public int ManualTime { get; set; }
        [Parameter]
        public double TimeOut { get; set; }

        /// <summary>
        /// Mandatory in the ScriptBlock and Path sets only; in the Module set any bound value is
        /// overwritten with "Module\Command".
        /// </summary>
        [Parameter(ParameterSetName = ScriptBlockParameterSet, Mandatory = true)]
        [Parameter(ParameterSetName = PathParameterSet, Mandatory = true)]
        public string Name { get; set; }
        [Parameter]
        public string Description { get; set; }
        [Parameter]
        public ScriptParameter[] Parameter { get; set; }
        [Parameter]
        public Tag[] Tag { get; set; }

        [Parameter]
        public string Environment { get; set; }
        /// <summary>
        /// MaxHistory and ConcurrentJobs both default to 100 and are copied to the script
        /// unchanged.
        /// </summary>
        [Parameter]
        public int MaxHistory { get; set; } = 100;
        [Parameter]
        public int ConcurrentJobs { get; set; } = 100;
        [Parameter]
        public string Notes { get; set; }
        [Parameter]
        public SwitchParameter DisableManualInvocation { get; set; }

        /// <summary>
        /// Optional with a script block, where it falls back to Name, but mandatory in the Path
        /// set, which resolves it to a file path.
        /// </summary>
        [Parameter(ParameterSetName = ScriptBlockParameterSet)]
        [Parameter(ParameterSetName = PathParameterSet, Mandatory = true)]
        public string Path { get; set; }
        [Parameter]
        public Variable Credential { get; set; }
        [Parameter]
        public int RetryLimit { get; set; }
        [Parameter]
        public SwitchParameter DiscardPipeline { get; set; }
        [Parameter]
        public SwitchParameter ArchiveJobAfterCompletion { get; set; }
        [Parameter]
        public SwitchParameter LoadProfile { get; set; }
        [Parameter]
        public string WorkingDirectory { get; set; }

        [Parameter(ParameterSetName = ModuleParameterSet, Mandatory = true)]
        public string Module { get; set; }
        [Parameter(ParameterSetName = ModuleParameterSet, Mandatory = true)]
        public string Command { get; set; }

        [Parameter]
        public string[] Role { get; set; }

        [Parameter]
        public PortalOutputType PortalOutputType { get; set; }

        [Parameter]
        public string[] AvailableInBranch { get; set; }


        [Parameter]
        public SwitchParameter PortalOpenInNewWindow { get; set; }
        [Parameter]
        public string Icon { get; set; }
        [Parameter]
        public ScriptPortalBehavior PortalBehavior { get; set; }
        [Parameter]
        public SwitchParameter PortalLeaveForm { get; set; }
        [Parameter]
        public SwitchParameter DisplayOutputOnExecute { get; set; }
        [Parameter]
        public string[] ExecutionRole { get; set; }
        protected override void ProcessRecord()
        {
            // ErrorAction and InformationAction are stored on the script itself, and both default
            // to Continue when they were not bound.
            ActionPreference errorAction = ActionPreference.Continue;
            if (MyInvocation.BoundParameters.ContainsKey("ErrorAction"))
            {
                errorAction = (ActionPreference)MyInvocation.BoundParameters["ErrorAction"];
            }

            ActionPreference informationAction = ActionPreference.Continue;
            if (MyInvocation.BoundParameters.ContainsKey("InformationAction"))
            {
                informationAction = (ActionPreference)MyInvocation.BoundParameters["InformationAction"];
            }

            // The duplicate check looks for both "Name.ps1" and "Name". The empty catch swallows
            // a failed lookup only; a name that exists stops creation.
            if (Configuration == false)
            {
                var securityContext = GetService<IScriptService>();
                Script existing = null;
                try
                {
                    // The ".ps1" form is tried first and the bare name only when it finds nothing,
                    // and each lookup fetches the full list again; names compare without regard to
                    // case.
                    existing = securityContext.GetAll().ToResult().FirstOrDefault(m => m.Name.EqualsIgnoreCase(this.Name + ".ps1"));
                    existing ??= securityContext.GetAll().ToResult().FirstOrDefault(m => m.Name.EqualsIgnoreCase(this.Name));
                }
                catch
                {

                }

                if (existing != null)
                {
                    // A plain Exception is thrown here, so no script is built or created.
                    throw new Exception(
                        $"A Script with the name: \"{Name}\" already exists! Please provide a unique name!");
                }
            }

            // Stays null in the Module set, since only the ScriptBlock and Path branches assign
            // it.
            string? contents = null;

            switch (ParameterSetName)
            {
                case ScriptBlockParameterSet:
                    // When no Path is given for a script block, the script's path falls back to
                    // its name.
                    if (Path == null)
                    {
                        Path = Name;
                    }

                    // The script block's own source text becomes the stored content.
                    contents = ScriptBlock.ToString();
                    break;
                case ModuleParameterSet:
                    // In the Module set, Name and Path both become "Module\Command", for example
                    // "MyMod\Get-Thing".
                    Name = Path = $"{Module}\\{Command}";
                    break;
                case PathParameterSet:
                    // A PSUScriptBaseFolder session variable takes precedence over resolving
                    // against the current PowerShell location.
                    if (this.SessionState.PSVariable.GetValue("PSUScriptBaseFolder") is string baseFolder)
                    {
                        // Path.Combine joins relative paths, so "C:\s" and "a\b.ps1" give
                        // "C:\s\a\b.ps1", but a rooted Path is returned as is and the base folder
                        // is ignored.
                        this.Path = System.IO.Path.Combine(baseFolder, this.Path);
                    }
                    else
                    {
                        // Resolves relative to the current location without requiring the file to
                        // exist, which the File.Exists check below depends on.
                        this.Path = this.GetUnresolvedProviderPathFromPSPath(Path);
                    }

                    // A missing file is not an error; Content then stays null.
                    if (File.Exists(Path))
                    {
                        contents = File.ReadAllText(Path);
                    }

                    break;
            }

            // FullPath swaps backslashes for the platform separator, so on Linux "MyMod\Get-Thing"
            // becomes "MyMod/Get-Thing" with FolderPath "MyMod". Debug and Verbose are true
            // whenever the switch was bound, even as -Debug:$false, because only the key is
            // tested. Only the names of Tag entries and of the Credential variable are stored.
            var script = new Script
            {
                Content = contents,
                ManualTime = ManualTime,
                TimeOut = TimeOut,
                Name = Name,
                Description = Description,
                ScriptParameters = Parameter?.ToList(),
                Tag = this.Tag?.Select(m => m.Name).ToList(),
                ErrorAction = errorAction,
                Environment = Environment,
                CommitNotes = Notes,
                DisableManualInvocation = DisableManualInvocation.IsPresent,
                FullPath = Path.Replace('\\', System.IO.Path.DirectorySeparatorChar),
                FolderPath = System.IO.Path.GetDirectoryName(Path.Replace('\\', System.IO.Path.DirectorySeparatorChar)),
                Debug = MyInvocation.BoundParameters.Any(m => m.Key.Equals("Debug")),
                Verbose = MyInvocation.BoundParameters.Any(m => m.Key.Equals("Verbose")),
                InformationAction = informationAction,
                ConcurrentJobs = ConcurrentJobs,
                MaxHistory = MaxHistory,
                Credential = Credential?.Name,
                RetryLimit = RetryLimit,
                DiscardPipeline = DiscardPipeline,
                ArchiveJobAfterCompletion = ArchiveJobAfterCompletion.IsPresent,
                LoadProfile = LoadProfile,
                WorkingDirectory = WorkingDirectory,
                ReadOnly = this.InReadonlyRegion,
                Module = this.Module,
                Command = this.Command,
                Role = this.Role,
                PortalOutputType = PortalOutputType,
                AvailableInBranch = this.AvailableInBranch?.ToList(),
                PortalOpenInNewWindow = PortalOpenInNewWindow,
                Icon = Icon,
                PortalBehavior = PortalBehavior,
                PortalLeaveForm = PortalLeaveForm,
                DisplayOutputOnExecute = this.DisplayOutputOnExecute.IsPresent,
                ExecutionRole = this.ExecutionRole?.ToList()
            };

            if (Configuration == false)
            {
                // The object returned by the service replaces the local one, so the output
                // reflects what the server created.
                script = GetService<IScriptService>().CreateAsync(script).ToResult();
            }

            // In Configuration mode this writes the locally built object, which was never checked
            // for duplicates.
            WriteObject(script);
        }
    }
}
