/*
 * Builds an app definition from the bound parameters and, unless Configuration is set, submits it
 * through IDashboardGrpcClient.CreateAsync, writing the returned app to the pipeline. With
 * Configuration set, the locally built object is written unchanged. All work happens in
 * BeginProcessing, so it runs once per invocation rather than once per pipeline input. Script text
 * comes either from the Content script block or, in the FilePath parameter set, from the file the
 * path resolves to.
 */
using System;
using System.IO;
using System.Linq;
using System.Management.Automation;
using PowerShellUniversal;
using PowerShellUniversal.Clients;

namespace UniversalAutomation 
{
    [Cmdlet(VerbsCommon.New, "PSUApp", DefaultParameterSetName = "FilePath")]
    [Alias("New-PSUDashboard")]
    public class NewDashboardCommand : GrpcCommand
    {
        /// <summary>
        /// Backing field for BaseUrl, so an app created without -BaseUrl is served at "/"; an
        /// explicit null passed to the setter replaces that default.
        /// </summary>
        private string _baseUrl = "/";

        [Parameter(ParameterSetName = "FilePath")]
        public string? FilePath { get; set; }

        [Parameter(Mandatory = true, ParameterSetName = "Content")]
        public ScriptBlock? Content { get; set; }

        [Parameter]
        public string? BaseUrl 
        { 
            get { return _baseUrl; }
            set { _baseUrl = value; }
        }

        [Parameter]
        public string? HostName { get; set; }

        [Parameter(Mandatory = true)]
        public string Name { get; set; } = null!;

        [Parameter]
        public string? Environment { get; set; } 

        [Parameter]
        public SwitchParameter GrantAppToken { get; set; }
        
        [Parameter]
        public SwitchParameter Maintenance { get; set; }

        [Parameter]
        public SwitchParameter Authenticated { get; set; }

        [Parameter]
        public string[]? Role { get; set; }

        [Parameter]
        public SwitchParameter DisableAutoStart { get; set; }

        [Parameter]
        public DashboardComponent[]? Component { get; set; }

        /// <summary>
        /// Not nullable, so it is sent as 0 when the parameter is not supplied, unlike IdleTimeout,
        /// which stays null.
        /// </summary>
        [Parameter]
        public int SessionTimeout { get; set; }

        [Parameter]
        public int? IdleTimeout { get; set; }

        [Parameter]
        public SwitchParameter AutoDeploy { get; set; }

        [Parameter]
        public string? Description { get; set; }

        [Parameter]
        public string? Credential { get; set; }

        [Parameter]
        public SwitchParameter DisableErrorToast { get; set; }

        [Parameter]
        public SwitchParameter DisableStartupLog { get; set; }

        [Parameter]
        public SwitchParameter VerboseErrorMessages { get; set; }

        [Parameter]
        public Tag[]? Tag { get; set; }

        [Parameter]
        public SwitchParameter DisableInteractiveHost { get; set; }

        [Parameter(ParameterSetName = "Module")]
        public string? Module { get; set; }

        [Parameter(ParameterSetName = "Module")]
        public string? Command { get; set; }

        [Parameter]
        public string? FavIcon { get; set; }

        [Parameter]
        public ScriptBlock? OnSessionTimeout { get; set; }

        [Parameter]
        public string[]? ComputerGroup { get; set; }
        
        [Parameter]
        public string[]? AvailableInBranch { get; set; }

        [Parameter]
        public SwitchParameter Critical { get; set; }

        protected override void BeginProcessing()
        {
            // Text of the inline script block; in the FilePath set Content is unbound, so this
            // starts null and only the file read below can fill it.
            var scriptContent = Content?.ToString();
            // Path rewriting is skipped when Configuration is set, so FilePath then reaches the
            // app exactly as written.
            if (!Configuration && ParameterSetName == "FilePath" && FilePath != null)
            {
                // Separators are normalized and leading ones stripped so a leading separator does
                // not root the path: on Linux "\apps\main.ps1" becomes "/apps/main.ps1", then
                // "apps/main.ps1", which is resolved against the current PowerShell location.
                FilePath = FilePath.Replace('\\', Path.DirectorySeparatorChar);
                FilePath = FilePath.TrimStart(Path.DirectorySeparatorChar);
                FilePath = FilePath.TrimStart(Path.AltDirectorySeparatorChar);
                FilePath = GetUnresolvedProviderPathFromPSPath(FilePath);
                // If the file is missing, Content stays null while the resolved path is still
                // stored in FilePath.
                if (File.Exists(FilePath))
                {
                    scriptContent = File.ReadAllText(FilePath);
                }
            }

            // Debug is read from the bound common parameters, so it is true whenever -Debug is
            // bound, even as -Debug:$false; Tag is reduced to each tag's Name, and ReadOnly
            // mirrors InReadonlyRegion.
            var dashboard = new Dashboard
            {                
                BaseUrl = BaseUrl,
                HostName = HostName,
                Name = Name,
                FilePath = FilePath,
                Content = scriptContent,
                Authenticated = Authenticated,
                GrantAppToken = GrantAppToken,
                Debug = MyInvocation.BoundParameters.ContainsKey("Debug"),
                DisableAutoStart = DisableAutoStart,
                Tag = Tag?.Select(m => m.Name).ToList(),
                Environment = Environment,
                Role = Role?.ToList(), 
                SessionTimeout = SessionTimeout,
                AutoDeploy = AutoDeploy,
                Description = Description, 
                Credential = Credential,
                DisableErrorToast = DisableErrorToast,
                Maintenance = Maintenance,
                IdleTimeout = IdleTimeout,
                DisableStartupLog = DisableStartupLog,
                ReadOnly = InReadonlyRegion,
                VerboseErrorMessages = VerboseErrorMessages,
                DisableInteractiveHost = DisableInteractiveHost,
                Module = Module,
                Command = Command,
                FavIcon = FavIcon,
                OnSessionTimeout = OnSessionTimeout?.ToString(),
                ComputerGroup = ComputerGroup?.ToList(),
                AvailableInBranch = AvailableInBranch?.ToList(),
                Critical = Critical
            };

            if (!Configuration)
            {
                // The app returned by the create call replaces the local object, so the pipeline
                // receives the created record.
                dashboard = GetService<IDashboardGrpcClient>().CreateAsync(dashboard).ToResult();
            }

            WriteObject(dashboard);

        }
    }

}
