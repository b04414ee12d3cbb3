namespace PowerShellUniversal {
    /// <summary>
    /// This class contains constant strings for all of the settings available within PowerShell Universal.
    /// These values are used for role based permissions and to create APIs using the security scopes.
    /// </summary>
    public class Resource
    {

        /// <summary>
        /// All APIs
        /// </summary>
        public const string Apis = "apis";

        /// <summary>
        /// API documentation under /admin/api
        /// </summary>
        public const string ApisDocs = "apis.docs";

        /// <summary>
        /// Static endpoints under /api/*
        /// </summary>
        public const string ApisEndpoints = "apis.endpoints";

        /// <summary>
        /// Event Hubs under /eventhubs/*
        /// </summary>
        public const string ApisEventHubs = "apis.eventhubs";

        /// <summary>
        /// All automation controls
        /// </summary>
        public const string Automation = "automation";

        /// <summary>
        /// Controls for jobs
        /// </summary>
        public const string AutomationJobs = "automation.jobs";

        /// <summary>
        /// Controls for PowerShell scripts
        /// </summary>
        public const string AutomationScripts = "automation.scripts";

        /// <summary>
        /// Controls for schedules
        /// </summary>
        public const string AutomationSchedules = "automation.schedules";

        /// <summary>
        /// Controls for terminals
        /// </summary>
        public const string AutomationTerminals = "automation.terminals";

        /// <summary>
        /// Controls for workflows
        /// </summary>
        public const string AutomationWorkflows = "automation.workflows";

        /// <summary>
        /// Controls for deploying workflows
        /// </summary>
        public const string AutomationWorkflowActivities = "automation.workflowactivities";

        /// <summary>
        /// Controls for tests
        /// </summary>
        public const string AutomationTests = "automation.tests";

        /// <summary>
        /// Controls for triggers. Like the other automation entries, the value is the "automation"
        /// name plus a dotted suffix, all lower case. These are const fields, so C# copies the
        /// string into every assembly that references it at compile time. If a value changes, those
        /// assemblies keep the old string until they are rebuilt.
        /// </summary>
        public const string AutomationTriggers = "automation.triggers";

        /// <summary>
        /// Controls for intelligence
        /// </summary>
        public const string Intelligence = "intelligence";

        /// <summary>
        /// Controls for AI agents
        /// </summary>
        public const string IntelligenceAiAgents = "intelligence.agents";

        /// <summary>
        /// Controls for AI prompts
        /// </summary>
        public const string IntelligenceAiPrompts = "intelligence.prompts";

        /// <summary>
        /// Controls for AI tools
        /// </summary>
        public const string IntelligenceAiTools = "intelligence.tools";

        /// <summary>
        /// Controls for MCP Servers
        /// </summary>
        public const string IntelligenceMcpServers = "intelligence.mcpservers";

        /// <summary>
        /// Controls for chat
        /// </summary>
        public const string Chat = "chat";

        /// <summary>
        /// Controls for chat history. The value nests under "chat" with a dot, matching the parent
        /// and child pattern used throughout this class. Changing the string changes the text that
        /// role permissions and API scopes are matched against.
        /// </summary>
        public const string ChatHistory = "chat.history";

        /// <summary>
        /// Controls for apps
        /// </summary>
        public const string Apps = "apps";

        /// <summary>
        /// Controls for notebooks. This is a top-level name with no dot and no child entries in
        /// this class.
        /// </summary>
        public const string Notebooks = "notebooks";

        /// <summary>
        /// Controls for home. This is a top-level name with no dot and no child entries in this
        /// class.
        /// </summary>
        public const string Home = "home";

        /// <summary>
        /// Controls for portal settings
        /// </summary>
        public const string Portal = "portal";

        /// <summary>
        /// Controls for portal components
        /// </summary>
        public const string PortalComponents = "portal.components";

        /// <summary>
        /// Controls for portal pages
        /// </summary>
        public const string PortalPages = "portal.pages";

        /// <summary>
        /// Controls for general platform features
        /// </summary>
        public const string Platform = "platform";

        /// <summary>
        /// Controls for the cache
        /// </summary>
        public const string PlatformCache = "platform.cache";

        /// <summary>
        /// Controls for computers
        /// </summary>
        public const string PlatformComputers = "platform.computers";

        /// <summary>
        /// Controls for computer groups
        /// </summary>
        public const string PlatformComputerGroups = "platform.computergroups";

        /// <summary>
        /// Controls for logging
        /// </summary>
        public const string PlatformLogging = "platform.logging";

        /// <summary>
        /// Controls for the logging targets
        /// </summary>
        public const string PlatformLoggingTargets = "platform.logging.targets";

        /// <summary>
        /// Controls for health checks
        /// </summary>
        public const string PlatformHealthChecks = "platform.healthchecks";

        /// <summary>
        /// Controls for middleware
        /// </summary>
        public const string PlatformMiddleware = "platform.middleware";

        /// <summary>
        /// Controls for modules
        /// </summary>
        public const string PlatformModules = "platform.modules";

        /// <summary>
        /// Controls for notifications
        /// </summary>
        public const string PlatformNotifications = "platform.notifications";

        /// <summary>
        /// Controls for running processes
        /// </summary>
        public const string PlatformProcesses = "platform.processes";

        /// <summary>
        /// Controls for published folders
        /// </summary>
        public const string PlatformPublishedFolders = "platform.publishedfolders";

        /// <summary>
        /// Controls for rate limits
        /// </summary>
        public const string PlatformRateLimits = "platform.ratelimits";

        /// <summary>
        /// Controls for Resource Repositories
        /// </summary>
        public const string PlatformResourceRepository = "platform.resourcerepository";

        /// <summary>
        /// Controls for the repositories
        /// </summary>
        public const string PlatformRepositories = "platform.repositories";

        /// <summary>
        /// Controls for platform statistics
        /// </summary>
        public const string PlatformStats = "platform.stats";

        /// <summary>
        /// Controls for SSH Keys
        /// </summary>
        public const string PlatformSshKeys = "platform.sshkeys";

        /// <summary>
        /// Controls for translation files
        /// </summary>
        public const string PlatformTranslations = "platform.translations";

        /// <summary>
        /// Controls for user sessions
        /// </summary>
        public const string PlatformUserSessions = "platform.usersessions";

        /// <summary>
        /// Controls for variable management
        /// </summary>
        public const string PlatformVariables = "platform.variables";

        /// <summary>
        /// Controls for secret management
        /// </summary>
        public const string PlatformVaults = "platform.vaults";

        /// <summary>
        /// Controls for viewing the product version
        /// </summary>
        public const string PlatformVersion = "platform.version";

        /// <summary>
        /// Controls for the help desk
        /// </summary>
        public const string Support = "support";

        /// <summary>
        /// Controls for settings
        /// </summary>
        public const string Settings = "settings";

        /// <summary>
        /// Controls for the login page
        /// </summary>
        public const string SettingsBranding = "settings.branding";

        /// <summary>
        /// Controls for deployment definitions
        /// </summary>
        public const string SettingsDeployments = "settings.deployments";

        /// <summary>
        /// Controls for environments
        /// </summary>
        public const string SettingsEnvironments = "settings.environments";

        /// <summary>
        /// Controls for deploying files
        /// </summary>
        public const string SettingsFiles = "settings.files";

        /// <summary>
        /// Controls for general settings
        /// </summary>
        public const string SettingsGeneral = "settings.general";

        /// <summary>
        /// Controls for Git settings
        /// </summary>
        public const string SettingsGit = "settings.git";

        /// <summary>
        /// Controls for the commit page
        /// </summary>
        public const string SettingsGitCommit = "settings.git.commit";

        /// <summary>
        /// Controls for the git status page
        /// </summary>
        public const string SettingsGitStatus = "settings.gitstatus";

        /// <summary>
        /// Controls for licensing
        /// </summary>
        public const string SettingsLicenses = "settings.licenses";

        /// <summary>
        /// Controls for managing tags
        /// </summary>
        public const string SettingsTags = "settings.tags";

        /// <summary>
        /// Controls for security settings.
        /// </summary>
        public const string Security = "security";

        /// <summary>
        /// Controls for authentication
        /// </summary>
        public const string SecurityAuthentication = "security.authentication";

        /// <summary>
        /// Controls for identity management
        /// </summary>
        public const string SecurityIdentities = "security.identities";

        /// <summary>
        /// Controls for role management
        /// </summary>
        public const string SecurityRoles = "security.roles";

        /// <summary>
        /// Controls for permissions management
        /// </summary>
        public const string SecurityPermissions = "security.permissions";

        /// <summary>
        /// Controls for secure tokens
        /// </summary>
        public const string SecurityTokens = "security.tokens";
    }
}
