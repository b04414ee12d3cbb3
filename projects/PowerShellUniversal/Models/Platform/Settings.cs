using System;
using System.Collections.Generic;
using System.Management.Automation;
using System.Runtime.Serialization;

namespace PowerShellUniversal
{
    /// <summary>
    /// The server settings edited in the admin console and in settings.ps1. There is one settings
    /// row, so any two Settings are equal; a settings file therefore updates that row instead of
    /// adding another.
    /// </summary>
    [DataContract, SerializerHint("Set-PSUSetting")]
    [ModelDescription("The server settings: console appearance, job limits, data retention, security, network and maintenance banner.")]
    public class Settings : IConfigurationModel
    {
        [DataMember(Order = 1)]
        public long Id { get; set; }

        [DataMember(Order = 2), SerializerHint("UseLogoSize", typeof(SwitchParameter))]
        public bool UseLogoSize { get; set; }

        [DataMember(Order = 3), SerializerHint("DarkTheme", typeof(SwitchParameter))]
        public bool DarkTheme { get; set; }

        [DataMember(Order = 4), SerializerHint("NotificationLevel")]
        public NotificationLevel NotificationLevel { get; set; }

        [DataMember(Order = 5), SerializerHint("FallbackLanguageId")]
        public string FallbackLanguageId { get; set; }

        [DataMember(Order = 6), SerializerHint("DisableFirstRun", typeof(SwitchParameter))]
        public bool DisableFirstRun { get; set; }

        [DataMember(Order = 7), SerializerHint("DisableAutoReload", typeof(SwitchParameter))]
        public bool DisableAutoReload { get; set; }

        [DataMember(Order = 8), SerializerHint("DisableFormatOnSave", typeof(SwitchParameter))]
        public bool DisableFormatOnSave { get; set; }

        [DataMember(Order = 9), SerializerHint("Splatting", typeof(SwitchParameter))]
        public bool Splatting { get; set; }

        [DataMember(Order = 10), SerializerHint("FileEncoding")]
        public string FileEncoding { get; set; }

        [DataMember(Order = 11), SerializerHint("HideApi", typeof(SwitchParameter))]
        public bool HideApi { get; set; }

        [DataMember(Order = 12), SerializerHint("HideAutomation", typeof(SwitchParameter))]
        public bool HideAutomation { get; set; }

        [DataMember(Order = 13), SerializerHint("HideDashboard", typeof(SwitchParameter))]
        public bool HideDashboard { get; set; }

        [DataMember(Order = 14), SerializerHint("HideHomePage", typeof(SwitchParameter))]
        public bool HideHomePage { get; set; }

        [DataMember(Order = 15), SerializerHint("DisabledFeatures")]
        public Features DisabledFeatures { get; set; }

        [DataMember(Order = 16), SerializerHint("ExperimentalFeatures")]
        public ExperimentalFeatures ExperimentalFeatures { get; set; }

        [DataMember(Order = 17), SerializerHint("DisableDaldevelAccountLogin", typeof(SwitchParameter))]
        public bool DisableDaldevelAccountLogin { get; set; }

        [DataMember(Order = 18), SerializerHint("PortalDisabled", typeof(SwitchParameter))]
        public bool PortalDisabled { get; set; }

        /// <summary>
        /// Roles allowed into the portal; empty allows every signed-in user.
        /// </summary>
        [DataMember(Order = 19), SerializerHint("PortalRole")]
        public List<string> PortalRole { get; set; }

        [DataMember(Order = 20), SerializerHint("ScriptBaseFolder")]
        public string ScriptBaseFolder { get; set; }

        [DataMember(Order = 21), SerializerHint("DefaultRunOn")]
        public string DefaultRunOn { get; set; }

        [DataMember(Order = 22), SerializerHint("ConcurrentJobLimit", 0)]
        public int ConcurrentJobLimit { get; set; }

        [DataMember(Order = 23), SerializerHint("McpToolRateLimitPerMinute", 0)]
        public int McpToolRateLimitPerMinute { get; set; }

        [DataMember(Order = 24), SerializerHint("McpToolConcurrentJobLimit", 0)]
        public int McpToolConcurrentJobLimit { get; set; }

        /// <summary>
        /// Megabytes a job process may use; 0 means no limit.
        /// </summary>
        [DataMember(Order = 25), SerializerHint("MaxJobMemory", 0)]
        public int MaxJobMemory { get; set; }

        [DataMember(Order = 26), SerializerHint("JobHandshakeTimeout", 0)]
        public int JobHandshakeTimeout { get; set; }

        [DataMember(Order = 27), SerializerHint("HideEnvironment", typeof(SwitchParameter))]
        public bool HideEnvironment { get; set; }

        [DataMember(Order = 28), SerializerHint("HideRunAs", typeof(SwitchParameter))]
        public bool HideRunAs { get; set; }

        [DataMember(Order = 29), SerializerHint("HideRunLater", typeof(SwitchParameter))]
        public bool HideRunLater { get; set; }

        [DataMember(Order = 30), SerializerHint("HideRunOn", typeof(SwitchParameter))]
        public bool HideRunOn { get; set; }

        [DataMember(Order = 31), SerializerHint("LargeJobOutputBehavior")]
        public LargeJobOutputBehavior LargeJobOutputBehavior { get; set; }

        [DataMember(Order = 32), SerializerHint("MaxJobOutputSizeKB", 0)]
        public int MaxJobOutputSizeKB { get; set; }

        [DataMember(Order = 33), SerializerHint("PreformattedJobOutput", typeof(SwitchParameter))]
        public bool PreformattedJobOutput { get; set; }

        [DataMember(Order = 34), SerializerHint("JobRunId", typeof(SwitchParameter))]
        public bool JobRunId { get; set; }

        [DataMember(Order = 35), SerializerHint("RedactSensitiveJobOutput", typeof(SwitchParameter))]
        public bool RedactSensitiveJobOutput { get; set; }

        [DataMember(Order = 36), SerializerHint("SensitiveJobOutputKeys")]
        public List<string> SensitiveJobOutputKeys { get; set; }

        [DataMember(Order = 37), SerializerHint("KeepRunScriptsOnAgent", typeof(SwitchParameter))]
        public bool KeepRunScriptsOnAgent { get; set; }

        /// <summary>
        /// Preference variables for jobs; null means the PowerShell default.
        /// </summary>
        [DataMember(Order = 38), SerializerHint("DebugPreference")]
        public ActionPreference? DebugPreference { get; set; }

        [DataMember(Order = 39), SerializerHint("VerbosePreference")]
        public ActionPreference? VerbosePreference { get; set; }

        [DataMember(Order = 40), SerializerHint("InformationPreference")]
        public ActionPreference? InformationPreference { get; set; }

        [DataMember(Order = 41), SerializerHint("WarningPreference")]
        public ActionPreference? WarningPreference { get; set; }

        [DataMember(Order = 42), SerializerHint("ErrorPreference")]
        public ActionPreference? ErrorPreference { get; set; }

        [DataMember(Order = 43), SerializerHint("ProgressPreference")]
        public ActionPreference? ProgressPreference { get; set; }

        [DataMember(Order = 44), SerializerHint("ModuleDiscoveryFrequency")]
        public string ModuleDiscoveryFrequency { get; set; }

        [DataMember(Order = 45), SerializerHint("CheckForModuleUpdates", typeof(SwitchParameter))]
        public bool CheckForModuleUpdates { get; set; }

        [DataMember(Order = 46), SerializerHint("DisableRequiredModuleInstallation", typeof(SwitchParameter))]
        public bool DisableRequiredModuleInstallation { get; set; }

        [DataMember(Order = 47), SerializerHint("ApiBaseFolder")]
        public string ApiBaseFolder { get; set; }

        [DataMember(Order = 48), SerializerHint("DefaultDashboardTheme")]
        public string DefaultDashboardTheme { get; set; }

        [DataMember(Order = 49), SerializerHint("AnonymousApiDocumentation", typeof(SwitchParameter))]
        public bool AnonymousApiDocumentation { get; set; }

        [DataMember(Order = 50), SerializerHint("ApiSecurityModel")]
        public ApiSecurityModel ApiSecurityModel { get; set; }

        [DataMember(Order = 51), SerializerHint("DefaultEnvironment")]
        public string DefaultEnvironment { get; set; }

        [DataMember(Order = 52), SerializerHint("ApiEnvironment")]
        public string ApiEnvironment { get; set; }

        [DataMember(Order = 53), SerializerHint("SecurityEnvironment")]
        public string SecurityEnvironment { get; set; }

        [DataMember(Order = 54), SerializerHint("DontLoadProfile", typeof(SwitchParameter))]
        public bool DontLoadProfile { get; set; }

        [DataMember(Order = 55), SerializerHint("GroomDays", 0)]
        public int GroomDays { get; set; }

        [DataMember(Order = 56), SerializerHint("LogGroomDays", 0)]
        public int LogGroomDays { get; set; }

        [DataMember(Order = 57), SerializerHint("AbandonedJobGroomDays", 0)]
        public int AbandonedJobGroomDays { get; set; }

        /// <summary>
        /// Minutes between grooming runs.
        /// </summary>
        [DataMember(Order = 58), SerializerHint("GroomInterval", 0)]
        public int GroomInterval { get; set; }

        [DataMember(Order = 59), SerializerHint("DisableDatabaseVault", typeof(SwitchParameter))]
        public bool DisableDatabaseVault { get; set; }

        [DataMember(Order = 60), SerializerHint("PasswordExpirationDays", 0)]
        public int PasswordExpirationDays { get; set; }

        [DataMember(Order = 61), SerializerHint("PasswordLength", 0)]
        public int PasswordLength { get; set; }

        [DataMember(Order = 62), SerializerHint("DefaultTokenLifetime", 0)]
        public int DefaultTokenLifetime { get; set; }

        [DataMember(Order = 63), SerializerHint("MaximumTokenLifetime", 0)]
        public int MaximumTokenLifetime { get; set; }

        [DataMember(Order = 64), SerializerHint("EnhancedAppTokenSecurity", typeof(SwitchParameter))]
        public bool EnhancedAppTokenSecurity { get; set; }

        /// <summary>
        /// How long a validated app token is cached. The database default is also 60.
        /// </summary>
        [DataMember(Order = 65), SerializerHint("AppTokenCacheDurationSeconds", 60)]
        public int AppTokenCacheDurationSeconds { get; set; } = 60;

        [DataMember(Order = 66), SerializerHint("LimitIdentities", typeof(SwitchParameter))]
        public bool LimitIdentities { get; set; }

        [DataMember(Order = 67), SerializerHint("ContentSecurityPolicy")]
        public string ContentSecurityPolicy { get; set; }

        [DataMember(Order = 68), SerializerHint("ProxyUri")]
        public string ProxyUri { get; set; }

        [DataMember(Order = 69), SerializerHint("ProxyCredential")]
        public string ProxyCredential { get; set; }

        [DataMember(Order = 70), SerializerHint("DisableUpdateCheck", typeof(SwitchParameter))]
        public bool DisableUpdateCheck { get; set; }

        [DataMember(Order = 71), SerializerHint("Telemetry", typeof(SwitchParameter))]
        public bool Telemetry { get; set; }

        [DataMember(Order = 72), SerializerHint("LogLevel")]
        public string LogLevel { get; set; }

        [DataMember(Order = 73), SerializerHint("MicrosoftLogLevel")]
        public string MicrosoftLogLevel { get; set; }

        [DataMember(Order = 74), SerializerHint("LoggingFilePath")]
        public string LoggingFilePath { get; set; }

        [DataMember(Order = 75), SerializerHint("MaintenanceBannerAdminConsoleEnabled", typeof(SwitchParameter))]
        public bool MaintenanceBannerAdminConsoleEnabled { get; set; }

        [DataMember(Order = 76), SerializerHint("MaintenanceBannerPortalEnabled", typeof(SwitchParameter))]
        public bool MaintenanceBannerPortalEnabled { get; set; }

        [DataMember(Order = 77), SerializerHint("MaintenanceBannerTitle")]
        public string MaintenanceBannerTitle { get; set; }

        [DataMember(Order = 78), SerializerHint("MaintenanceBannerMessage")]
        public string MaintenanceBannerMessage { get; set; }

        [DataMember(Order = 79), SerializerHint("MaintenanceBannerLink")]
        public string MaintenanceBannerLink { get; set; }

        [DataMember(Order = 80), SerializerHint("MaintenanceBannerLinkText")]
        public string MaintenanceBannerLinkText { get; set; }

        [DataMember(Order = 81)]
        public bool ReadOnly { get; set; }

        [DataMember(Order = 82)]
        public string Module { get; set; }

        [DataMember(Order = 83)]
        public string Command { get; set; }

        [DataMember(Order = 84)]
        public string SourceModule { get; set; }

        [DataMember(Order = 85)]
        public string SourceModuleBase { get; set; }

        /// <summary>
        /// There is one settings row, so every Settings equals every other.
        /// </summary>
        public override bool Equals(object obj)
        {
            return obj is Settings;
        }

        public override int GetHashCode()
        {
            return typeof(Settings).GetHashCode();
        }
    }
}
