/*
 * Provides an in-memory configuration source whose two log-level keys can be replaced at runtime.
 * The source builds a provider that records itself in a static Instance, and Reload swaps the
 * level values and raises the reload notification so configuration consumers see them.
 */
using PowerShellUniversal;
using System.Collections.Generic;
using System.Management.Automation;
using Microsoft.Extensions.Configuration;

namespace UniversalAutomation
{
    public class PS1ConfigurationProvider : ConfigurationProvider
    {
        public static PS1ConfigurationProvider Instance { get; private set; }

        public PS1ConfigurationProvider()
        {
            Instance = this;
            Data = new Dictionary<string, string>();
        }

        public void Reload(string logLevel, string microsoftLogLevel)
        {
            // Removing first lets Add succeed when the keys already exist.
            Data.Remove("Logging:LogLevel:Default");
            Data.Remove("Logging:LogLevel:Microsoft");
            Data.Add("Logging:LogLevel:Default", logLevel);
            Data.Add("Logging:LogLevel:Microsoft", microsoftLogLevel);
            OnReload();
        }

        /// <summary>
        /// Nothing is loaded up front; Data stays empty until Reload.
        /// </summary>
        public override void Load()
        {
        }
    }

    public class PS1ConfigurationSource : IConfigurationSource
    {
        public IConfigurationProvider Build(IConfigurationBuilder builder)
        {
            return new PS1ConfigurationProvider();
        }
    }
}
