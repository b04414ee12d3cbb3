/*
 * Immutable description of one agent edit session: which resource is targeted and how it is
 * labelled, which agent runs, which roles are required, the prompt text, and the paths that bound
 * and anchor edits plus the type to reload afterwards.
 */
using System.Collections.Generic;

namespace PowerShellUniversal.Intelligence.Agent
{
    internal sealed class AgentEditContext
    {
        /// <summary>
        /// Nothing is checked or defaulted here. The factory in this document passes trimmed
        /// strings, empty strings in place of null, and an empty role array.
        /// </summary>
        public AgentEditContext(
            string resourceType,
            string resourceIdentifier,
            string resourceLabel,
            string displayName,
            string agentName,
            IReadOnlyCollection<string> requiredRoles,
            string systemContext,
            string scopeRootPath,
            string primaryFilePath,
            string reloadResourceType)
        {
            ResourceType = resourceType;
            ResourceIdentifier = resourceIdentifier;
            ResourceLabel = resourceLabel;
            DisplayName = displayName;
            AgentName = agentName;
            RequiredRoles = requiredRoles;
            SystemContext = systemContext;
            ScopeRootPath = scopeRootPath;
            PrimaryFilePath = primaryFilePath;
            ReloadResourceType = reloadResourceType;
        }

        public string ResourceType { get; }

        public string ResourceIdentifier { get; }

        public string ResourceLabel { get; }

        public string DisplayName { get; }

        public string AgentName { get; }

        public IReadOnlyCollection<string> RequiredRoles { get; }

        public string SystemContext { get; }

        /// <summary>
        /// Relative folder that edits are scoped to; the factory sets it only for portal widgets
        /// and leaves it empty otherwise.
        /// </summary>
        public string ScopeRootPath { get; }

        public string PrimaryFilePath { get; }

        public string ReloadResourceType { get; }
    }
}
