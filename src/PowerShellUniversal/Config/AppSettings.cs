/*
 * Settings tree in which each section is a nested class with settable properties, so a
 * configuration binder can fill it from matching section names. Sections start as new instances,
 * so callers can read nested values without null checks even when a section is absent. Only the
 * API section has logic: it picks the security model name from an explicit enum value or from
 * configuration. Top-level strings such as NodeName and Mode have no default and stay null unless
 * set.
 */
using System.Collections.Generic;

namespace PowerShellUniversal.Config
{
    public class AppSettings
    {
        public ConfigKestrel Kestrel { get; set; } = new ConfigKestrel();
        public ConfigData Data { get; set; } = new ConfigData();
        public ConfigApi Api { get; set; } = new ConfigApi();
        public ConfigDiagnostics Diagnostics { get; set; } = new ConfigDiagnostics();
        public ConfigInternal Internal { get; set; } = new ConfigInternal();
        public ConfigAuthentication Authentication { get; set; } = new ConfigAuthentication();
        public ConfigLocalDevelopment LocalDevelopment { get; set; } = new ConfigLocalDevelopment();
        public ConfigUniversalDashboard UniversalDashboard { get; set; } = new ConfigUniversalDashboard();
        public ConfigComputer Computer { get; set; } = new ConfigComputer();
        public string NodeName { get; set; }
        public string Mode { get; set; }
        public string PSULoginPort { get; set; }
        public bool DisablePSULoginPort { get; set; }

        public class ConfigKestrel
        {
            public string BasePath { get; set; }

            public string CookiePrefix { get; set; }
        }

        public class ConfigData
        {
            public string RepositoryPath { get; set; }
            public string Module { get; set; }
            public string ModuleVersion { get; set; }

            public ConfigDataSqlite Sqlite { get; set; } = new ConfigDataSqlite();
        }

        public class ConfigDataSqlite
        {
            public bool Vacuum { get; set; }
        }

        public class ConfigApi
        {
            public const string SecurityModelStrict = "Strict";

            public const string SecurityModelPermissive = "Permissive";

            public const string SecurityModelIntegrated = "Integrated";

            public string Url { get; set; }

            /// <summary>
            /// Defaults to 30 when configuration omits it; units are set by whatever reads it.
            /// </summary>
            public int StartupTimeout { get; set; } = 30;
            public string SecurityModel { get; set; }
            public bool TrustCertificate { get; set; }

            /// <summary>
            /// An explicit argument always wins and ignores the configured SecurityModel: High
            /// gives "Strict", Medium "Permissive", Low "Integrated", and any other enum value
            /// falls back to "Strict". With a null argument the configured string is returned as
            /// is, unchecked against the three constants, or "Strict" when it is also null. For
            /// example, null with SecurityModel "Permissive" returns "Permissive", and Medium
            /// returns "Permissive" whatever is configured.
            /// </summary>
            public string GetSecurityModel(ApiSecurityModel? securityModel) =>
                securityModel is not null ? securityModel switch
                {
                    ApiSecurityModel.High => SecurityModelStrict,
                    ApiSecurityModel.Medium => SecurityModelPermissive,
                    ApiSecurityModel.Low => SecurityModelIntegrated,
                    _ => SecurityModelStrict
                } : SecurityModel ?? SecurityModelStrict;
        }

        public class ConfigDiagnostics
        {
            public bool DisablePerformanceCounters { get; set; }
        }

        public class ConfigInternal
        {
            public bool DisableScriptAnalyzer { get; set; }
        }

        public class ConfigAuthentication
        {
            /// <summary>
            /// Defaults to 30 when unset, matching the API startup timeout default.
            /// </summary>
            public int SecurityProxyTimeout { get; set; } = 30;
        }
        public class ConfigLocalDevelopment
        {
            public ConfigNamedPipe NamedPipe { get; set; } = new ConfigNamedPipe();
        }

        public class ConfigNamedPipe
        {
            /// <summary>
            /// Named pipe use is on by default and must be set false explicitly to turn it off.
            /// </summary>
            public bool Enabled { get; set; } = true;
        }

        public class ConfigUniversalDashboard
        {
            public bool ConsoleLog { get; set; }
        }

        public class ConfigComputer
        {
            /// <summary>
            /// Starts as an empty list, not null, so enumerating tags needs no null check.
            /// </summary>
            public List<ConfigComputerTag> Tags { get; set; } = new List<ConfigComputerTag>();
        }

        public class ConfigComputerTag
        {
            public string Name { get; set; }
            public string Value { get; set; }
        }
    }
}
