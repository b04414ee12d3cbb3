/*
 * Connects the Microsoft.PowerShell.SecretStore module to the secret-vault abstraction under the
 * fixed name PSUSecretStore. Unlock and Configure both read the same SecretStorePassword setting
 * from the configuration service and convert it to a secure string. Each then queues one command
 * on the caller's PowerShell instance without invoking it, so the caller decides when the queued
 * statements run.
 */
#pragma warning disable CS1591
#pragma warning disable CS1573
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Logging.Abstractions;
using PowerShellUniversal;
using PowerShellUniversal.Extensibility;
using Microsoft.AspNetCore.ResponseCompression;
using System.IO.Compression;
using PSU.Services;
using Microsoft.AspNetCore.Authentication.Negotiate;
using PowerShellUniversal.Controllers;
using PowerShellUniversal.Map;
using PowerShellUniversal.Components;
using PowerShellUniversal.Repositories;
using PowerShellUniversal.Components.Formio;
using PowerShellUniversal.Components.TestResults;
using PowerShellUniversal.Components.Common;
using PowerShellUniversal.Components.Tickets;
using PowerShellUniversal.Services;
using Hangfire.SQLite;
using BlazorMonaco.Editor;
using Microsoft.AspNetCore.DataProtection;
using System.Management.Automation;
using Universal.Server.Services;
using Universal.Server;
using Universal.Server.Hubs;
using Universal.Common;
using YamlDotNet.Serialization.NamingConventions;
using YamlDotNet.Serialization;
using AntDesign;
using ConfigurationService = Universal.Server.Services.ConfigurationService;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.Components.Server.Circuits;
using PowerShellUniversal.Components.Troubleshooting;
using ProtoBuf.Grpc.Server;
using ProtoBuf.Grpc;
using System.Linq.Expressions;
using Newtonsoft.Json;
using NexusLabs.EmbeddedText;
using Universal.Server.Grpc;
using LiteDB;
using Microsoft.Management.Infrastructure;
using LiteDB.Async;
using Serilog;
using Microsoft.Management.Infrastructure.Serialization;
using Microsoft.OData;
using System.Security.Authentication;
using Microsoft.AspNetCore.Http.Features;
using PowerShellUniversal.ServerUtilities;
using PowerShellUniversal.Middleware;
using Microsoft.AspNetCore.Shared;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.Extensions.Options;
using Universal.Server.Extensions;
using System.Text.Json;
using Microsoft.Diagnostics.HealthChecks;

namespace PowerShellUniversal
{
    public class SecretStoreVault : ISecretVault
    {
        public string Name => "PSUSecretStore";


        public string Module => "Microsoft.PowerShell.SecretStore";

        /// <summary>
        /// Always reports itself as supported, without checking the platform or whether the module
        /// is installed.
        /// </summary>
        public bool Supported => true;

        public void Unlock(PowerShell powerShell, IConfigurationService configurationService)
        {
            var password = configurationService.GetSetting(ConfigurationSetting.SecretStorePassword);
            // AddStatement starts a new statement, so Unlock-SecretStore runs on its own instead
            // of receiving the output of commands already queued on the same instance as pipeline
            // input.
            powerShell.AddStatement().AddCommand("Unlock-SecretStore").AddParameter("Password", password.ToSecureString());
        }

        /// <summary>
        /// Sets the store password from the same setting that Unlock reads, so a store configured
        /// here can later be unlocked with that setting.
        /// </summary>
        public void Configure(PowerShell powerShell, IConfigurationService configurationService)
        {
            var password = configurationService.GetSetting(ConfigurationSetting.SecretStorePassword);
            // Confirm is passed as false so that the cmdlet does not stop to ask for confirmation
            // before changing the store configuration.
            powerShell.AddStatement().AddCommand("Set-SecretStoreConfiguration").AddParameter("Password", password.ToSecureString()).AddParameter("Confirm", false);
        }
    }
}
