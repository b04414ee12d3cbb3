/*
 * Backs a modal form for creating or editing an MCP server record. It builds the selectable tool
 * list from the injected catalog, checks the name and URL against stored servers, and notifies the
 * host after a save. When Opening runs, it loads the catalog and rebuilds the option maps, and
 * only after that does GetIssues return rule results. Stored tool names that the catalog no longer
 * lists stay as options and are marked missing, so they remain visible and can be removed. The
 * validators read Item directly and ignore the context they are given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AntDesign;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using PowerShellUniversal;
using PowerShellUniversal.Models.Intelligence;
using PowerShellUniversal.Services;
using PowerShellUniversal.Models.Blazor;
using Universal.Server.Translations;

namespace Universal.Server.Pages.Intelligence
{
    public partial class McpServerForm : ComponentBase
    {
        [Inject]
        private IMcpToolCatalog Catalog { get; set; } = default!;

        [Inject]
        private IDatabase Database { get; set; } = default!;

        [Inject]
        private IStringLocalizer<global::Universal.Server.Translations.Resources> Loc { get; set; } = default!;

        [Parameter]
        public McpServer Item { get; set; } = new McpServer();

        private PowerShellUniversal.ResourcePropertyModal<McpServer>? _modal;

        [Parameter]
        public bool Edit { get; set; }

        [Parameter]
        public EventCallback OnSaved { get; set; }

        [Parameter]
        public bool HideTrigger { get; set; }

        /// <summary>
        /// True only when Item.Roles is non-null and has at least one entry, so null and empty both
        /// count as having no roles.
        /// </summary>
        private bool HasRoles
        {
            get
            {
                var roles = Item.Roles;
                return roles != null && roles.Count > 0;
            }
        }

        /// <summary>
        /// Shows the modal through the component reference, or returns a completed task if the
        /// reference is not yet set, so callers can always await.
        /// </summary>
        public Task Open()
        {
            return _modal?.ShowModal() ?? Task.CompletedTask;
        }

        /// <summary>
        /// Replaced in OnInitialized; until then they are empty arrays, so the form never receives
        /// null rule sets.
        /// </summary>
        private FormValidationRule[] _nameValidator = Array.Empty<FormValidationRule>();
        private FormValidationRule[] _urlValidator = Array.Empty<FormValidationRule>();

        /// <summary>The registered tools, independent of which are allowed on this server.</summary>
        private IReadOnlyList<McpToolInfo> _catalog = Array.Empty<McpToolInfo>();

        /// <summary>Registered tool names, plus any name already stored on the server that is no longer registered.</summary>
        private List<string> _toolNames = new List<string>();

        /// <summary>Display information for registered tools and orphaned names.</summary>
        private readonly Dictionary<string, McpToolInfo> _optionsByName = new Dictionary<string, McpToolInfo>(StringComparer.Ordinal);

        /// <summary>Stored tool names that are no longer registered.</summary>
        private readonly HashSet<string> _missing = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Stays false until the catalog has been read, so GetIssues never validates against the
        /// empty placeholder catalog.
        /// </summary>
        private bool _catalogLoaded;

        protected override void OnInitialized()
        {
            _nameValidator = new[]
            {
                new FormValidationRule
                {
                    Validator = (c) => ValidateName(c)
                }
            };

            _urlValidator = new[]
            {
                new FormValidationRule
                {
                    Validator = (c) => ValidateUrl(c)
                }
            };
        }

        private Task Opening()
        {
            // Read again on each opening, so tools registered since the last opening appear.
            _catalog = Catalog.GetTools();

            BuildOptions();

            _catalogLoaded = true;
            return Task.CompletedTask;
        }

        /// <summary>
        /// Catalog tools come first, in catalog order, and TryAdd keeps only the first of any
        /// duplicate name. Each remaining stored name is then matched by its normalized exposed
        /// name. For example, stored "A" takes catalog tool B's description and settings under the
        /// key "A" when B.ExposedName equals Normalize("A"). Otherwise it gets a blank placeholder
        /// and is recorded in _missing.
        /// </summary>
        private void BuildOptions()
        {
            // All three collections are reset, so repeated openings do not keep stale or duplicate
            // entries.
            _missing.Clear();
            _optionsByName.Clear();
            _toolNames = new List<string>();

            foreach (var tool in _catalog)
            {
                if (_optionsByName.TryAdd(tool.Name, tool))
                {
                    _toolNames.Add(tool.Name);
                }
            }

            foreach (var name in Item.Tools ?? new List<string>())
            {
                // Skips blank names and names already present, whether registered or stored twice,
                // so each name is listed once.
                if (string.IsNullOrWhiteSpace(name) || _optionsByName.ContainsKey(name))
                {
                    continue;
                }

                var exposedName = McpToolNames.Normalize(name);
                var registered = _catalog.FirstOrDefault(tool => string.Equals(tool.ExposedName, exposedName, StringComparison.Ordinal));
                if (registered != null)
                {
                    _optionsByName[name] = new McpToolInfo(name, registered.Description, registered.Source, registered.RequiresAuthentication, registered.Roles, registered.McpEnabled);
                }
                else
                {
                    _missing.Add(name);
                    _optionsByName[name] = new McpToolInfo(name, string.Empty, McpToolSource.Custom, false, Array.Empty<string>(), false);
                }

                _toolNames.Add(name);
            }
        }

        /// <summary>
        /// Unknown names get a placeholder with no description, no roles and MCP disabled, so
        /// rendering never fails on a lookup.
        /// </summary>
        private McpToolInfo GetOption(string name)
        {
            return _optionsByName.TryGetValue(name, out var option)
                ? option
                : new McpToolInfo(name, string.Empty, McpToolSource.Custom, false, Array.Empty<string>(), false);
        }

        private IReadOnlyList<McpServerIssue> GetIssues()
        {
            if (!_catalogLoaded)
            {
                return Array.Empty<McpServerIssue>();
            }

            return McpServerRules.Validate(Item, _catalog);
        }

        /// <summary>
        /// A tool is disabled only when it is known, not MCP-enabled, and not already selected. A
        /// selected one stays enabled so it can still be deselected. Unknown names return false.
        /// </summary>
        private bool IsToolDisabled(string name)
        {
            return _optionsByName.TryGetValue(name, out var option)
                && !option.McpEnabled
                && !(Item.Tools?.Contains(name) ?? false);
        }

        private string GetAccessText(McpToolInfo tool)
        {
            var text = Loc["McpServerToolRequiresAuthentication"];
            // With no roles this is just the authentication message; otherwise the localized role
            // list, joined with ", ", follows a middle dot.
            return tool.Roles.Count == 0
                ? text.Value
                : $"{text} · {Loc["McpServerToolRoles", string.Join(", ", tool.Roles)]}";
        }

        private void OnAuthenticatedChanged(bool authenticated)
        {
            // Switching authentication off clears the role list, so an unauthenticated server
            // keeps no roles.
            if (!authenticated)
            {
                Item.Roles = new List<string>();
            }
        }

        private System.ComponentModel.DataAnnotations.ValidationResult ValidateName(FormValidationContext context)
        {
            if (string.IsNullOrWhiteSpace(Item.Name))
            {
                return new System.ComponentModel.DataAnnotations.ValidationResult(Loc["McpServerNameRequired"]);
            }

            // The trimmed name is compared case-insensitively with every other record except the
            // one with the same Id, so "Tools " clashes with an existing "tools".
            var name = Item.Name.Trim();
            if (Database.Get<McpServer>().Any(x => x.Id != Item.Id && string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase)))
            {
                return new System.ComponentModel.DataAnnotations.ValidationResult(Loc["McpServerNameDuplicate"]);
            }

            return System.ComponentModel.DataAnnotations.ValidationResult.Success;
        }

        private System.ComponentModel.DataAnnotations.ValidationResult ValidateUrl(FormValidationContext context)
        {
            if (string.IsNullOrWhiteSpace(Item.Url))
            {
                return new System.ComponentModel.DataAnnotations.ValidationResult(Loc["McpServerUrlRequired"]);
            }

            if (!McpServerUrl.IsValid(Item.Url))
            {
                // MaxLength is passed into the message, so the user sees the length limit.
                return new System.ComponentModel.DataAnnotations.ValidationResult(Loc["McpServerUrlInvalid", McpServerUrl.MaxLength]);
            }

            // URLs are compared with McpServerUrl.AreEqual rather than plain string equality,
            // again skipping the record with the same Id.
            if (Database.Get<McpServer>().Any(x => x.Id != Item.Id && McpServerUrl.AreEqual(x.Url, Item.Url)))
            {
                return new System.ComponentModel.DataAnnotations.ValidationResult(Loc["McpServerUrlDuplicate"]);
            }

            return System.ComponentModel.DataAnnotations.ValidationResult.Success;
        }

        private async Task Saved(McpServer server)
        {
            if (OnSaved.HasDelegate)
            {
                await OnSaved.InvokeAsync();
            }

            // The host is notified first; then Item is replaced with a blank server, so the next
            // create starts empty.
            Item = new McpServer();
        }
    }
}
