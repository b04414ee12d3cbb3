/*
 * Defines the concrete contexts, one per operation family, that carry an operation's details
 * through the middleware pipeline. Each subclass's constructor fixes the base Type and a Scope
 * label, which is "Request" for HTTP, "Attempt" for job execution and "Operation" for the rest,
 * while settable properties hold the operation-specific data. Only the configuration-change
 * context has a factory, which derives its resource type and name from whichever model is present
 * and stores what MiddlewareRedaction.Snapshot returns rather than the models themselves.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Http;

namespace PowerShellUniversal
{
    public sealed class HttpMiddlewareContext : MiddlewareContext
    {
        /// <summary>
        /// Only this constructor takes an argument: it keeps the request's HttpContext and uses the
        /// "Request" scope instead of "Operation".
        /// </summary>
        public HttpMiddlewareContext(HttpContext httpContext) : base(MiddlewareType.Http, "Request")
        {
            HttpContext = httpContext;
        }

        public HttpContext HttpContext { get; }

        public bool ResponseHandled { get; set; }
    }

    public sealed class GitSyncMiddlewareContext : MiddlewareContext
    {
        public GitSyncMiddlewareContext() : base(MiddlewareType.GitSync, "Operation")
        {
        }

        public string Remote { get; set; }
        public string Branch { get; set; }
        public string Mode { get; set; }
        public string Behavior { get; set; }
        public bool Force { get; set; }
    }

    public sealed class AppTokenValidateMiddlewareContext : MiddlewareContext
    {
        public AppTokenValidateMiddlewareContext() : base(MiddlewareType.AppTokenValidate, "Operation")
        {
        }

        public long TokenId { get; set; }
        public string TokenIdentity { get; set; }
        /// <summary>
        /// Defaults to an empty array, so readers can enumerate Roles without a null check unless a
        /// caller assigns null.
        /// </summary>
        public string[] Roles { get; set; } = Array.Empty<string>();
        public DateTime Expiration { get; set; }
        public DateTime Created { get; set; }
        public string Description { get; set; }
    }

    public sealed class ConfigurationSyncMiddlewareContext : MiddlewareContext
    {
        public ConfigurationSyncMiddlewareContext() : base(MiddlewareType.ConfigurationSync, "Operation")
        {
        }

        public string FileName { get; set; }
        public string ResourceType { get; set; }
        public string RootPath { get; set; }
        public string Module { get; set; }
    }

    public sealed class JobInvokeMiddlewareContext : MiddlewareContext
    {
        public JobInvokeMiddlewareContext() : base(MiddlewareType.JobInvoke, "Operation")
        {
        }

        public string Script { get; set; }
        public string Workflow { get; set; }
        public JobSource Source { get; set; }
        public JobType JobType { get; set; }
        public string Schedule { get; set; }
        public string Trigger { get; set; }
        public string Computer { get; set; }
        public string ComputerGroup { get; set; }
        public string Environment { get; set; }
        public string Credential { get; set; }
        /// <summary>
        /// Defaults to a case-insensitive dictionary, so "Name" and "name" address one entry;
        /// assigning another dictionary replaces that comparer with the assigned dictionary's own.
        /// </summary>
        public System.Collections.Generic.IDictionary<string, object> Parameters { get; set; } = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        public long? ParentJobId { get; set; }
    }

    public sealed class JobExecuteMiddlewareContext : MiddlewareContext
    {
        /// <summary>
        /// Uses the "Attempt" scope, unlike the other non-HTTP contexts, which matches the
        /// per-attempt Attempt counter below.
        /// </summary>
        public JobExecuteMiddlewareContext() : base(MiddlewareType.JobExecute, "Attempt")
        {
        }

        public long JobId { get; set; }
        public int Attempt { get; set; }
        public string Script { get; set; }
        public string Workflow { get; set; }
        public JobType JobType { get; set; }
        public JobSource Source { get; set; }
        public string Schedule { get; set; }
        public string Trigger { get; set; }
        public string Computer { get; set; }
        public string Environment { get; set; }
        public string Credential { get; set; }
        /// <summary>
        /// Same case-insensitive default as the invoke context's Parameters; a replacement
        /// dictionary brings its own comparer.
        /// </summary>
        public System.Collections.Generic.IDictionary<string, object> Parameters { get; set; } = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
    }

    public sealed class ConfigurationChangeMiddlewareContext : MiddlewareContext
    {
        public ConfigurationChangeMiddlewareContext() : base(MiddlewareType.ConfigurationChange, "Operation")
        {
        }

        public string ResourceType { get; set; }
        public string Name { get; set; }
        public ConfigurationChangeOperation Operation { get; set; }
        public object OldValue { get; set; }
        public object NewValue { get; set; }
        public string Source { get; set; }

        public static ConfigurationChangeMiddlewareContext Create(
            ConfigurationChangeOperation operation,
            IModel oldValue,
            IModel newValue,
            string source,
            string identity)
        {
            // Falls back to oldValue when newValue is null, so a change with only an old model
            // still yields a resource type and name; if both are null, ResourceType and Name stay
            // null.
            var value = newValue ?? oldValue;
            // Name is taken from INameModel first, then IRequiredNameModel, and otherwise from
            // ToString(), so a model implementing neither interface is named by its ToString text.
            // Both models pass through MiddlewareRedaction.Snapshot, so the context holds the
            // snapshots and not the live models.
            return new ConfigurationChangeMiddlewareContext
            {
                Operation = operation,
                ResourceType = value?.GetType().Name,
                Name = value is INameModel named ? named.Name :
                    value is IRequiredNameModel required ? required.Name :
                    value?.ToString(),
                OldValue = MiddlewareRedaction.Snapshot(oldValue),
                NewValue = MiddlewareRedaction.Snapshot(newValue),
                Source = source,
                Identity = identity
            };
        }
    }

    public sealed class DeploymentMiddlewareContext : MiddlewareContext
    {
        public DeploymentMiddlewareContext() : base(MiddlewareType.Deployment, "Operation")
        {
        }

        public string Name { get; set; }
        public string Version { get; set; }
        public string Kind { get; set; }
        public string Repository { get; set; }
        public bool Pinned { get; set; }
    }
}
