/*
 * Builds an AgentEditContext for a requested resource type by picking one of three builders from
 * the trimmed type name: notifications, portal widgets, or a generic fallback for every other
 * type. Each builder writes a Markdown system prompt that lists the current target as bullets. It
 * then appends a fixed instruction document that is read once from an embedded assembly resource.
 * Only the portal widget builder queries the database, to add stored widget details. All work is
 * synchronous, and each result is returned as an already completed task.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.AspNetCore.Http;

namespace PowerShellUniversal.Intelligence.Agent
{
    internal sealed class AgentEditContextFactory : IAgentEditContextFactory
    {
        /// <summary>
        /// Manifest resource names. A wrong name only surfaces when its Lazy value is first read.
        /// </summary>
        private const string GenericResourceInstructionsResourceName = "PowerShellUniversal.Intelligence.Instructions.GenericResource.EditContext.md";
        private const string NotificationsInstructionsResourceName = "PowerShellUniversal.Intelligence.Instructions.Notifications.EditContext.md";
        private const string PortalWidgetInstructionsResourceName = "PowerShellUniversal.Intelligence.Instructions.Portal.Widget.EditContext.md";
        /// <summary>
        /// Each file is read when a builder first needs it, and the string is then reused. In the
        /// default thread-safe mode, a load exception is cached and rethrown on every later access.
        /// </summary>
        private static readonly Lazy<string> GenericResourceInstructions = new Lazy<string>(LoadGenericResourceInstructions);
        private static readonly Lazy<string> NotificationsInstructions = new Lazy<string>(LoadNotificationsInstructions);
        private static readonly Lazy<string> PortalWidgetInstructions = new Lazy<string>(LoadPortalWidgetInstructions);
        /// <summary>
        /// Used only for the portal widget lookup.
        /// </summary>
        private IDatabase _database;

        public AgentEditContextFactory(IDatabase database)
        {
            _database = database;
        }

        /// <summary>
        /// Cancellation is checked once on entry, and nothing after that observes the token.
        /// resourceType must not be null because it is trimmed without a check, while a null
        /// agentName becomes an empty string.
        /// </summary>
        public System.Threading.Tasks.Task<AgentEditContext> CreateAsync(
            string resourceType,
            string resourceIdentifier,
            string agentName,
            System.Threading.CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var normalizedResourceType = resourceType.Trim();
            var normalizedAgentName = agentName?.Trim() ?? string.Empty;

            // The comparison ignores case and runs on the trimmed value, so "
            // Platform.Notifications " also takes this branch.
            if (string.Equals(normalizedResourceType, "platform.notifications", StringComparison.OrdinalIgnoreCase))
            {
                return System.Threading.Tasks.Task.FromResult(CreateNotificationsContext(
                    resourceIdentifier,
                    normalizedAgentName));
            }

            if (string.Equals(normalizedResourceType, "portal.components", StringComparison.OrdinalIgnoreCase))
            {
                return System.Threading.Tasks.Task.FromResult(CreatePortalWidgetContext(
                    resourceIdentifier,
                    normalizedAgentName));
            }

            // Every unmatched type, including an empty one, reaches the generic builder.
            return System.Threading.Tasks.Task.FromResult(CreateGenericResourceContext(
                normalizedResourceType,
                resourceIdentifier,
                normalizedAgentName));
        }

        /// <summary>
        /// Builds the widget prompt from the requested name, enriched with stored metadata when a
        /// component with that name exists.
        /// </summary>
        private AgentEditContext CreatePortalWidgetContext(
            string resourceIdentifier,
            string agentName)
        {
            var normalizedResourceIdentifier = resourceIdentifier?.Trim() ?? string.Empty;
            // A blank identifier skips the lookup. Otherwise the component table is loaded into a
            // list, and the first entry whose Name matches ignoring case is taken. If nothing
            // matches, widget stays null and the requested name is still used for the paths.
            var widget = string.IsNullOrWhiteSpace(normalizedResourceIdentifier)
                ? null
                : _database.GetTable<PortalComponent>()
                    .ToList()
                    .FirstOrDefault(widget => string.Equals(
                        widget.Name,
                        normalizedResourceIdentifier,
                        StringComparison.OrdinalIgnoreCase));
            // Prefers the stored casing: a request for "sales" that matches a stored "Sales"
            // yields Sales.razor.
            var widgetName = widget?.Name ?? normalizedResourceIdentifier;
            // Example: widgetName "Sales" gives portal/widgets/Sales.razor and
            // portal/widgets/Sales.psm1, using the platform's separator.
            var razorPath = Path.Combine(
                "portal",
                "widgets",
                string.IsNullOrWhiteSpace(widgetName) ? "widget.razor" : $"{widgetName}.razor");
            var modulePath = Path.Combine(
                "portal",
                "widgets",
                string.IsNullOrWhiteSpace(widgetName) ? "widget.psm1" : $"{widgetName}.psm1");
            var systemContext = new StringBuilder();

            systemContext.AppendLine("# PowerShell Universal Portal Widget");
            systemContext.AppendLine();
            systemContext.AppendLine("## Current widget");
            systemContext.AppendLine("- Resource type: portal.components");
            // With no name, the prompt asks for a create-or-update and lists no file paths.
            if (string.IsNullOrWhiteSpace(widgetName))
            {
                systemContext.AppendLine("- Requested operation: Create or update a portal widget. No widget name was preselected.");
            }
            else
            {
                systemContext.AppendLine($"- Widget name: {widgetName}");
                systemContext.AppendLine($"- Razor file: {razorPath}");
                systemContext.AppendLine($"- PowerShell module file: {modulePath}");
            }

            // Title, description, size and parameters come only from a stored widget, so a name
            // without a match gets none of these lines.
            if (!string.IsNullOrWhiteSpace(widget?.Title))
            {
                systemContext.AppendLine($"- Title: {widget.Title}");
            }

            if (!string.IsNullOrWhiteSpace(widget?.Description))
            {
                systemContext.AppendLine($"- Description: {widget.Description}");
            }

            if (widget != null)
            {
                systemContext.AppendLine($"- Width: {widget.Width}");
                systemContext.AppendLine($"- Height: {widget.Height}");
            }

            // The pattern is false for a null widget, null Properties or an empty collection.
            // Parameters with blank names are skipped, and a null Type is shown as object.
            if (widget?.Properties is { Count: > 0 })
            {
                systemContext.AppendLine("- Widget parameters:");
                foreach (var property in widget.Properties.Where(property => !string.IsNullOrWhiteSpace(property.Name)))
                {
                    systemContext.AppendLine($"  - {property.Name} ({property.Type ?? "object"})");
                }
            }

            if (!string.IsNullOrWhiteSpace(agentName))
            {
                systemContext.AppendLine($"- Edit agent: {agentName}");
            }

            systemContext.AppendLine();
            // The static instructions always follow the dynamic bullets after one blank line. Trim
            // strips the file's leading and trailing whitespace.
            systemContext.AppendLine(PortalWidgetInstructions.Value.Trim());

            // With a name, the display name is that name and the primary file is the Razor path.
            // Without one, the display name is "Portal widget" and the primary file is empty. The
            // scope is always the widgets folder.
            return new AgentEditContext(
                "portal.components",
                normalizedResourceIdentifier,
                "portal widget",
                string.IsNullOrWhiteSpace(widgetName) ? "Portal widget" : widgetName,
                agentName,
                Array.Empty<string>(),
                systemContext.ToString(),
                scopeRootPath: Path.Combine("portal", "widgets"),
                primaryFilePath: string.IsNullOrWhiteSpace(widgetName) ? string.Empty : razorPath,
                reloadResourceType: "portal.components");
        }

        /// <summary>
        /// Fallback for types without a dedicated builder. It does no lookup, so the identifier is
        /// echoed as given and is never validated.
        /// </summary>
        private AgentEditContext CreateGenericResourceContext(
            string resourceType,
            string resourceIdentifier,
            string agentName)
        {
            var normalizedResourceType = resourceType.Trim();
            var normalizedResourceIdentifier = resourceIdentifier?.Trim() ?? string.Empty;
            var systemContext = new StringBuilder();

            systemContext.AppendLine("# PowerShell Universal Resource Type");
            systemContext.AppendLine();
            systemContext.AppendLine("## Current resource");
            systemContext.AppendLine($"- Resource type: {normalizedResourceType}");
            // A blank identifier means a new resource of this type is being created.
            if (string.IsNullOrWhiteSpace(normalizedResourceIdentifier))
            {
                systemContext.AppendLine("- Requested operation: Create a new resource of this type.");
            }
            else
            {
                systemContext.AppendLine($"- Requested resource identifier: {normalizedResourceIdentifier}");
            }

            // These lines are fixed text and match the empty scope root and primary file set
            // below.
            systemContext.AppendLine("- Existing resource scope: Not preselected.");
            systemContext.AppendLine("- Editable repository root: repository root");
            systemContext.AppendLine($"- Reload resource type: {normalizedResourceType}");

            if (!string.IsNullOrWhiteSpace(agentName))
            {
                systemContext.AppendLine($"- Edit agent: {agentName}");
            }

            systemContext.AppendLine();
            systemContext.AppendLine(GenericResourceInstructions.Value.Trim());

            // The display name is the identifier, or the type name when creating. The reload type
            // is the same trimmed type that was requested.
            return new AgentEditContext(
                normalizedResourceType,
                normalizedResourceIdentifier,
                "resource type",
                string.IsNullOrWhiteSpace(normalizedResourceIdentifier) ? normalizedResourceType : normalizedResourceIdentifier,
                agentName,
                Array.Empty<string>(),
                systemContext.ToString(),
                scopeRootPath: string.Empty,
                primaryFilePath: string.Empty,
                reloadResourceType: normalizedResourceType);
        }

        /// <summary>
        /// Builds the prompt for the notifications page. Here the identifier is read as an optional
        /// level filter rather than as a resource name.
        /// </summary>
        private AgentEditContext CreateNotificationsContext(
            string resourceIdentifier,
            string agentName)
        {
            var normalizedResourceIdentifier = resourceIdentifier?.Trim() ?? string.Empty;
            var systemContext = new StringBuilder();

            systemContext.AppendLine("# PowerShell Universal Notifications");
            systemContext.AppendLine();
            systemContext.AppendLine("## Current page");
            systemContext.AppendLine("- Resource type: platform.notifications");
            systemContext.AppendLine("- Purpose: Explain and analyze runtime notifications shown in the admin console.");

            if (!string.IsNullOrWhiteSpace(agentName))
            {
                systemContext.AppendLine($"- Analysis agent: {agentName}");
            }

            // A value that parses as a NotificationLevel, ignoring case, is shown in its enum
            // form. Any other non-blank text is passed through as a page identifier. An empty
            // string fails to parse and reports no filter.
            if (Enum.TryParse<NotificationLevel>(normalizedResourceIdentifier, true, out var notificationLevel))
            {
                systemContext.AppendLine($"- Active notification level filter: {notificationLevel}");
            }
            else if (!string.IsNullOrWhiteSpace(normalizedResourceIdentifier))
            {
                systemContext.AppendLine($"- Current page identifier: {normalizedResourceIdentifier}");
            }
            else
            {
                systemContext.AppendLine("- Active notification level filter: none");
            }

            systemContext.AppendLine();
            systemContext.AppendLine(NotificationsInstructions.Value.Trim());

            // Roles, scope root and primary file stay empty, so no file is targeted, which is
            // consistent with the explain-and-analyze purpose stated in the prompt.
            return new AgentEditContext(
                "platform.notifications",
                normalizedResourceIdentifier,
                "notifications page",
                string.IsNullOrWhiteSpace(normalizedResourceIdentifier) ? "Notifications" : normalizedResourceIdentifier,
                agentName,
                Array.Empty<string>(),
                systemContext.ToString(),
                scopeRootPath: string.Empty,
                primaryFilePath: string.Empty,
                reloadResourceType: "platform.notifications");
        }

        /// <summary>
        /// Each of these three loaders is the value factory for its Lazy field.
        /// </summary>
        private static string LoadGenericResourceInstructions()
        {
            return LoadEmbeddedResource(GenericResourceInstructionsResourceName);
        }

        private static string LoadNotificationsInstructions()
        {
            return LoadEmbeddedResource(NotificationsInstructionsResourceName);
        }

        private static string LoadPortalWidgetInstructions()
        {
            return LoadEmbeddedResource(PortalWidgetInstructionsResourceName);
        }

        /// <summary>
        /// Reads from the assembly that contains this class. StreamReader's default decoding is
        /// UTF-8 and honors a byte order mark.
        /// </summary>
        private static string LoadEmbeddedResource(string resourceName)
        {
            using var resourceStream = System.Reflection.Assembly
                .GetExecutingAssembly()
                .GetManifestResourceStream(resourceName);

            // A misnamed or unembedded file throws here. Through Lazy, this happens on first use
            // rather than at startup.
            if (resourceStream == null)
            {
                throw new InvalidOperationException($"Embedded resource '{resourceName}' was not found.");
            }

            using var streamReader = new StreamReader(resourceStream);
            return streamReader.ReadToEnd();
        }
    }
}
