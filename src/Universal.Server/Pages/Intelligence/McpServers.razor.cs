/*
 * Renders an admin page that lists MCP server records from the database in a searchable, sortable,
 * paged table, with buttons to create, edit and delete records. The table pulls each page through
 * HandleChange, which also refreshes the cached tool catalog that the name column uses to flag
 * configuration issues on each row. Create, edit and delete all end in Refresh, which reloads the
 * table through the captured _table reference. Editing renders a single hidden McpServerForm for
 * the chosen row and opens it only after that render has captured the form reference.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using AntDesign;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using PowerShellUniversal;
using PowerShellUniversal.Authentication;
using PowerShellUniversal.Models.Intelligence;
using PowerShellUniversal.Platform;
using PowerShellUniversal.Services;
using Universal.Server.Translations;

namespace Universal.Server.Pages.Intelligence
{
    [Authorize]
    [Layout(typeof(MainLayout))]
    [Route("/admin/ai/mcp-servers")]
    public class McpServers : ComponentBase
    {
        /// <summary>
        /// Largest number of tool or role tags shown in a cell; any further entries collapse into
        /// one muted "more" label.
        /// </summary>
        const int MaxVisibleTags = 3;

        /// <summary>
        /// Added as a valueless attribute to every element this page emits, so stylesheet rules
        /// keyed on that attribute match them; a new element without it will not pick up those
        /// styles.
        /// </summary>
        const string CssScope = "b-r7lvxyiiyg";

        /// <summary>
        /// Set by the component reference capture when the table renders; stays null until then,
        /// which is why the search handler and Refresh use null-conditional calls.
        /// </summary>
        UniversalTable<McpServer> _table;

        PageTab[] _tabs = Array.Empty<PageTab>();

        /// <summary>
        /// Tool catalog as of the last HandleChange call; GetIssueText validates each row against
        /// it, so row warnings reflect the catalog at the time the current page was loaded.
        /// </summary>
        IReadOnlyList<McpToolInfo> _catalog = Array.Empty<McpToolInfo>();

        /// <summary>
        /// Row whose edit form is rendered; null until the first edit, and it keeps the last edited
        /// row afterwards, so the hidden form stays in the tree.
        /// </summary>
        McpServer? _menuServer;

        /// <summary>
        /// Captured when the hidden edit form for _menuServer renders; OpenEditForm relies on it
        /// being set after one render pass.
        /// </summary>
        McpServerForm? _editForm;

        /// <summary>
        /// Shown inside the table's empty state so a first server can be created from there; saving
        /// reloads the table just like the toolbar button.
        /// </summary>
        RenderFragment _emptyActions => __builder2 =>
            {
                __builder2.OpenComponent<McpServerForm>(157);
                __builder2.AddComponentParameter(158, "OnSaved", EventCallback.Factory.Create(this, Refresh));
                __builder2.CloseComponent();
            };

        /// <summary>
        /// Builds the page header with the search and create toolbar, then the table with five
        /// columns, then the hidden edit form when a row has been picked.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<ConsolePageHeader>(0);
            builder.AddComponentParameter(1, "Title", Loc["AI"].Value);
            builder.AddComponentParameter(2, "DocumentTitle", $"{Loc["McpServers"]} | {Loc["AI"]}");
            builder.AddComponentParameter(3, "Description", Loc["AIDescription"].Value);
            builder.AddComponentParameter(4, "Icon", "link");
            builder.AddComponentParameter(5, "Resource", "intelligence.mcpservers");
            builder.AddComponentParameter(6, "DocumentationUrl", "intelligence/ai-tools");
            builder.AddComponentParameter(7, "Tabs", _tabs);
            builder.AddAttribute(8, "Toolbar", (RenderFragment)(toolbar =>
            {
                toolbar.OpenComponent<PageToolbarSearch>(9);
                toolbar.AddAttribute(10, "ChildContent", (RenderFragment)(searchArea =>
                {
                    searchArea.OpenComponent<AntDesign.Search>(11);
                    searchArea.AddComponentParameter(12, "Placeholder", Loc["Search"].Value);
                    // The search box only forwards the text to the table; filtering itself happens
                    // in HandleChange through query.SearchText.
                    searchArea.AddComponentParameter(13, "OnSearch", EventCallback.Factory.Create<string>(this, (string value) =>
                    {
                        _table?.Search(value);
                    }));
                    searchArea.CloseComponent();
                }));
                toolbar.CloseComponent();

                toolbar.OpenComponent<PageToolbarActions>(15);
                toolbar.AddAttribute(16, "ChildContent", (RenderFragment)(actions =>
                {
                    actions.OpenComponent<McpServerForm>(17);
                    actions.AddComponentParameter(18, "OnSaved", EventCallback.Factory.Create(this, Refresh));
                    actions.CloseComponent();
                }));
                toolbar.CloseComponent();
            }));
            builder.AddAttribute(19, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenElement(20, "div");
                content.AddAttribute(21, "class", "mcpservers-table");
                content.AddAttribute(22, "style", "--name-col-min: 260px");
                content.AddAttribute(23, CssScope);

                content.OpenComponent<UniversalTable<McpServer>>(24);
                // Rows are keyed by the Id and Name pair, so a rename gives the row a new key.
                content.AddComponentParameter(25, "RowKey", (Func<McpServer, object>)(x => (x.Id, x.Name)));
                // The table calls HandleChange for every load, sort change, search or page change
                // and renders whatever page it returns.
                content.AddComponentParameter(26, "OnChange", (Func<TableQueryModel, Task<QueryResult<McpServer>>>)HandleChange);
                // The table's own search box is hidden because the toolbar search above drives the
                // same table.
                content.AddComponentParameter(27, "HideSearch", true);
                content.AddComponentParameter(28, "ScrollY", null);
                content.AddComponentParameter(29, "EmptyStateTitle", Loc["EmptyStateMcpServersTitle"].Value);
                content.AddComponentParameter(30, "EmptyStateDescription", Loc["EmptyStateMcpServersDescription"].Value);
                content.AddComponentParameter(31, "EmptyStateImage", "assets/empty-states/ai-tools.png");
                content.AddComponentParameter(32, "EmptyStateActions", _emptyActions);
                // Column templates are built per row; server is the row item captured by every
                // cell and button below.
                content.AddAttribute(33, "ChildContent", (RenderFragment<McpServer>)(server => columns =>
                {
                    // Row actions
                    columns.OpenComponent<PropertyColumn<McpServer, string>>(34);
                    columns.AddComponentParameter(35, "Property", (Expression<Func<McpServer, string>>)(x => x.Name));
                    columns.AddComponentParameter(36, "Title", "");
                    columns.AddComponentParameter(37, "Class", "row__actions-cell");
                    columns.AddComponentParameter(38, "Sortable", false);
                    columns.AddAttribute(39, "ChildContent", (RenderFragment)(cell =>
                    {
                        cell.OpenElement(40, "div");
                        cell.AddAttribute(41, "class", "row__actions");
                        // Stops clicks on the action buttons from also reaching the row's own
                        // click handling.
                        cell.AddEventStopPropagationAttribute(42, "onclick", true);
                        cell.AddAttribute(43, CssScope);

                        cell.OpenComponent<RowActionButton>(44);
                        cell.AddComponentParameter(45, "OpensProperties", true);
                        // Each button carries its own policy name built from the resource and the
                        // action, so the edit and delete buttons are gated separately.
                        cell.AddComponentParameter(46, "Policy", PermissionPolicy.GetPolicyName("intelligence.mcpservers", "update"));
                        cell.AddComponentParameter(47, "Title", Loc["EditProperties"].Value);
                        // Edit does not navigate; it swaps the hidden form below to this row and
                        // opens it.
                        cell.AddComponentParameter(48, "OnClick", EventCallback.Factory.Create(this, () => OpenEditForm(server)));
                        cell.AddComponentParameter(49, "Item", server);
                        cell.CloseComponent();

                        cell.OpenComponent<RowActionButton>(51);
                        cell.AddComponentParameter(52, "Policy", PermissionPolicy.GetPolicyName("intelligence.mcpservers", "delete"));
                        cell.AddComponentParameter(53, "Icon", IconType.Outline.Delete);
                        cell.AddComponentParameter(54, "Danger", true);
                        cell.AddComponentParameter(55, "Title", Loc["Delete"].Value);
                        cell.AddComponentParameter(56, "OnClick", EventCallback.Factory.Create(this, () => Delete(server)));
                        cell.AddComponentParameter(57, "Item", server);
                        cell.CloseComponent();

                        cell.CloseElement();
                    }));
                    columns.CloseComponent();

                    // Name and description
                    columns.OpenComponent<PropertyColumn<McpServer, string>>(59);
                    columns.AddComponentParameter(60, "Property", (Expression<Func<McpServer, string>>)(x => x.Name));
                    columns.AddComponentParameter(61, "Title", Loc["Name"].Value);
                    columns.AddComponentParameter(62, "Class", "row__name-col");
                    columns.AddComponentParameter(63, "Sortable", true);
                    columns.AddComponentParameter(64, "ShowSorterTooltip", false);
                    columns.AddAttribute(65, "ChildContent", (RenderFragment)(cell =>
                    {
                        // Computed once per cell render; an empty list means no warning icon is
                        // shown next to the name.
                        var issues = GetIssueText(server);

                        cell.OpenElement(66, "div");
                        cell.AddAttribute(67, "class", "row__stack");
                        cell.AddAttribute(68, CssScope);

                        cell.OpenElement(69, "span");
                        cell.AddAttribute(70, "class", "row__title");
                        cell.AddAttribute(71, CssScope);
                        cell.AddContent(72, server.Name);
                        if (issues.Count > 0)
                        {
                            cell.OpenComponent<AntDesign.Tooltip>(73);
                            // Tooltip content is a bold heading followed by one list item per
                            // issue text.
                            cell.AddAttribute(74, "TitleTemplate", (RenderFragment)(tip =>
                            {
                                tip.OpenElement(75, "div");
                                tip.AddAttribute(76, CssScope);
                                tip.OpenElement(77, "strong");
                                tip.AddAttribute(78, CssScope);
                                tip.AddContent(79, Loc["McpServerIssuesTitle"].Value);
                                tip.CloseElement();
                                tip.OpenElement(81, "ul");
                                tip.AddAttribute(82, "class", "mcp-issues");
                                tip.AddAttribute(83, CssScope);
                                foreach (var issue in issues)
                                {
                                    tip.OpenElement(84, "li");
                                    tip.AddAttribute(85, CssScope);
                                    tip.AddContent(86, issue);
                                    tip.CloseElement();
                                }
                                tip.CloseElement();
                                tip.CloseElement();
                            }));
                            cell.AddAttribute(87, "ChildContent", (RenderFragment)(icon =>
                            {
                                icon.OpenComponent<AntDesign.Icon>(88);
                                icon.AddComponentParameter(89, "Type", IconType.Outline.Warning);
                                icon.AddComponentParameter(90, "Theme", IconThemeType.Fill);
                                icon.AddComponentParameter(91, "Style", "color: orange; margin-left: 6px; cursor: default;");
                                icon.CloseComponent();
                            }));
                            cell.CloseComponent();
                        }
                        cell.CloseElement();

                        // The subtitle line is omitted when the description is null, empty or only
                        // whitespace.
                        if (!String.IsNullOrWhiteSpace(server.Description))
                        {
                            cell.OpenElement(92, "div");
                            cell.AddAttribute(93, "class", "row__subtitle");
                            cell.AddAttribute(94, CssScope);
                            cell.AddContent(95, server.Description);
                            cell.CloseElement();
                        }
                        cell.CloseElement();
                    }));
                    columns.CloseComponent();

                    // URL
                    columns.OpenComponent<PropertyColumn<McpServer, string>>(97);
                    columns.AddComponentParameter(98, "Property", (Expression<Func<McpServer, string>>)(x => x.Url));
                    columns.AddComponentParameter(99, "Title", Loc["URL"].Value);
                    columns.AddComponentParameter(100, "Sortable", true);
                    columns.AddComponentParameter(101, "ShowSorterTooltip", false);
                    columns.AddAttribute(102, "ChildContent", (RenderFragment)(cell =>
                    {
                        cell.OpenElement(103, "span");
                        cell.AddAttribute(104, "class", "row__path");
                        cell.AddAttribute(105, CssScope);
                        // The cell shows whatever McpServerUrl.GetPath returns for the stored URL,
                        // while sorting on this column uses the full Url value.
                        cell.AddContent(106, McpServerUrl.GetPath(server.Url));
                        cell.CloseElement();
                    }));
                    columns.CloseComponent();

                    // Tools
                    columns.OpenComponent<PropertyColumn<McpServer, List<string>>>(108);
                    columns.AddComponentParameter(109, "Property", (Expression<Func<McpServer, List<string>>>)(x => x.Tools));
                    columns.AddComponentParameter(110, "Title", Loc["Tools"].Value);
                    columns.AddComponentParameter(111, "Sortable", false);
                    columns.AddAttribute(112, "ChildContent", (RenderFragment)(cell =>
                    {
                        // A null tool list is treated like an empty one, so the column shows the
                        // "no tools" text in both cases.
                        var tools = server.Tools ?? new List<string>();
                        if (tools.Count == 0)
                        {
                            cell.OpenElement(113, "span");
                            cell.AddAttribute(114, "class", "row__muted");
                            cell.AddAttribute(115, CssScope);
                            cell.AddContent(116, Loc["McpServerNoTools"].Value);
                            cell.CloseElement();
                            return;
                        }

                        cell.OpenElement(117, "div");
                        cell.AddAttribute(118, "class", "mcp-tags");
                        cell.AddAttribute(119, CssScope);
                        foreach (var tool in tools.Take(MaxVisibleTags))
                        {
                            cell.OpenComponent<AntDesign.Tag>(120);
                            cell.AddAttribute(121, "ChildContent", (RenderFragment)(tag => tag.AddContent(122, tool)));
                            cell.CloseComponent();
                        }
                        // With five tools, for example, three tags are drawn and the label
                        // receives 5 - 3 = 2 as its count.
                        if (tools.Count > MaxVisibleTags)
                        {
                            cell.OpenElement(123, "span");
                            cell.AddAttribute(124, "class", "row__muted");
                            cell.AddAttribute(125, CssScope);
                            cell.AddContent(126, Loc["McpServerMoreTools", tools.Count - MaxVisibleTags].Value);
                            cell.CloseElement();
                        }
                        cell.CloseElement();
                    }));
                    columns.CloseComponent();

                    // Authentication
                    columns.OpenComponent<PropertyColumn<McpServer, List<string>>>(128);
                    columns.AddComponentParameter(129, "Property", (Expression<Func<McpServer, List<string>>>)(x => x.Roles));
                    columns.AddComponentParameter(130, "Title", Loc["Authentication"].Value);
                    columns.AddComponentParameter(131, "Sortable", false);
                    columns.AddAttribute(132, "ChildContent", (RenderFragment)(cell =>
                    {
                        // Three outcomes: open to everyone when the rules say no authentication is
                        // needed, any signed-in user when authentication is needed but no roles
                        // are listed, otherwise role tags.
                        if (!McpServerRules.RequiresAuthentication(server))
                        {
                            cell.OpenElement(133, "span");
                            cell.AddAttribute(134, "class", "row__muted");
                            cell.AddAttribute(135, CssScope);
                            cell.AddContent(136, Loc["McpServerOpenToAll"].Value);
                            cell.CloseElement();
                            return;
                        }

                        if (server.Roles == null || server.Roles.Count == 0)
                        {
                            cell.OpenElement(137, "span");
                            cell.AddAttribute(138, CssScope);
                            cell.AddContent(139, Loc["McpServerAnyAuthenticatedUser"].Value);
                            cell.CloseElement();
                            return;
                        }

                        cell.OpenElement(140, "div");
                        cell.AddAttribute(141, "class", "mcp-tags");
                        cell.AddAttribute(142, CssScope);
                        // Role tags follow the same three-tag limit and remainder count as the
                        // tools column.
                        foreach (var role in server.Roles.Take(MaxVisibleTags))
                        {
                            cell.OpenComponent<AntDesign.Tag>(143);
                            cell.AddAttribute(144, "ChildContent", (RenderFragment)(tag => tag.AddContent(145, role)));
                            cell.CloseComponent();
                        }
                        if (server.Roles.Count > MaxVisibleTags)
                        {
                            cell.OpenElement(146, "span");
                            cell.AddAttribute(147, "class", "row__muted");
                            cell.AddAttribute(148, CssScope);
                            cell.AddContent(149, Loc["McpServerMoreTools", server.Roles.Count - MaxVisibleTags].Value);
                            cell.CloseElement();
                        }
                        cell.CloseElement();
                    }));
                    columns.CloseComponent();
                }));
                // Keeps a handle on the table so Refresh and the toolbar search can reach it.
                content.AddComponentReferenceCapture(150, value => _table = (UniversalTable<McpServer>)value);
                content.CloseComponent();
                content.CloseElement();

                // Rendered only after an edit was requested; HideTrigger keeps the form's own
                // button out of the page so it opens only through OpenEditForm.
                if (_menuServer != null)
                {
                    content.OpenComponent<McpServerForm>(151);
                    content.AddComponentParameter(152, "Item", _menuServer);
                    content.AddComponentParameter(153, "Edit", true);
                    content.AddComponentParameter(154, "HideTrigger", true);
                    content.AddComponentParameter(155, "OnSaved", EventCallback.Factory.Create(this, Refresh));
                    content.AddComponentReferenceCapture(156, value => _editForm = (McpServerForm)value);
                    content.CloseComponent();
                }
            }));
            builder.CloseComponent();
        }

        protected override void OnInitialized()
        {
            // Builds the shared AI tab strip with the current localizer before the first render.
            _tabs = PageTabGroups.Ai(Loc);
        }

        /// <summary>
        /// Sets the row and asks for a render, then yields so that render can run and capture
        /// _editForm before Open is called; calling Open straight away could find the reference
        /// still null on the first edit or still pointing at a form built for the old row. If the
        /// reference is still null after the yield, nothing opens.
        /// </summary>
        async Task OpenEditForm(McpServer server)
        {
            _menuServer = server;
            StateHasChanged();

            await Task.Yield();

            if (_editForm != null)
            {
                await _editForm.Open();
            }
        }

        /// <summary>
        /// Deletes only after the user answers Yes; any other answer returns without touching the
        /// record.
        /// </summary>
        async Task Delete(McpServer server)
        {
            // Both the prompt text and the button caption come from the localizer, the caption
            // being the same "Delete" key as the row button.
            var confirm = await ConfirmService.Confirm(Loc["ConfirmDelete"].ToString()!, Loc["Delete"].ToString()!);
            if (confirm != ConfirmResult.Yes)
            {
                return;
            }

            try
            {
                await ServerService.DeleteAsync(server);
            }
            catch (InvalidOperationException ex)
            {
                await Messages.ErrorAsync(Loc[ex.Message].ToString()!);
                return;
            }

            // Reached only when the delete succeeded, so a failed delete leaves the table as it
            // was.
            Refresh();
        }

        /// <summary>
        /// Reloading makes the table call HandleChange again, which also reloads the tool catalog.
        /// </summary>
        void Refresh()
        {
            _table?.ReloadData();
        }

        /// <summary>
        /// Validates against the cached catalog and turns the resulting issues into localized
        /// strings for the tooltip.
        /// </summary>
        IReadOnlyList<string> GetIssueText(McpServer server)
        {
            var issues = McpServerRules.Validate(server, _catalog);
            return McpServerIssueText.Describe(Loc, issues);
        }

        /// <summary>
        /// Serves every table request from the full record set: reload the catalog, sort, filter by
        /// search text, then cut out one page.
        /// </summary>
        async Task<QueryResult<McpServer>> HandleChange(TableQueryModel query)
        {
            // Yields first so the method runs asynchronously before the synchronous catalog and
            // database reads.
            await Task.Yield();
            // Refreshed on every request so row issue checks see newly added or removed tools.
            _catalog = Catalog.GetTools();

            var servers = Database.Get<McpServer>();

            // Rules with no direction are skipped; only the Name and Url fields are handled, and
            // any other field name leaves the order unchanged. Both compare case-insensitively
            // with ordinal rules.
            foreach (var sortRule in query.SortModel.Where(x => x.Direction != OrderDirection.None))
            {
                if (sortRule.Direction == OrderDirection.Ascending)
                {
                    servers = sortRule.FieldName switch
                    {
                        "Name" => servers.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase),
                        "Url" => servers.OrderBy(x => x.Url, StringComparer.OrdinalIgnoreCase),
                        _ => servers,
                    };
                }
                else
                {
                    servers = sortRule.FieldName switch
                    {
                        "Name" => servers.OrderByDescending(x => x.Name, StringComparer.OrdinalIgnoreCase),
                        "Url" => servers.OrderByDescending(x => x.Url, StringComparer.OrdinalIgnoreCase),
                        _ => servers,
                    };
                }
            }

            // Empty or null search text keeps every record; otherwise a record stays if the text
            // appears, ignoring case, in its name, description, URL or any tool name. A null
            // description, URL or tool list simply counts as no match for that field.
            servers = servers.Where(x =>
            {
                if (!String.IsNullOrEmpty(query.SearchText))
                {
                    if (!x.Name.ContainsIgnoreCase(query.SearchText) &&
                        !(x.Description?.ContainsIgnoreCase(query.SearchText) ?? false) &&
                        !(x.Url?.ContainsIgnoreCase(query.SearchText) ?? false) &&
                        (x.Tools?.Any(tool => tool.ContainsIgnoreCase(query.SearchText)) != true))
                    {
                        return false;
                    }
                }

                return true;
            }).ToList();

            // Total is taken before paging so the table can show the full result size and page
            // count.
            var totalCount = servers.Count();
            // With PageIndex 2 and PageSize 10, for example, 20 records are skipped and the next
            // 10 returned; a page past the end yields an empty list.
            servers = servers.Skip(query.PageIndex * query.PageSize).Take(query.PageSize);

            return new QueryResult<McpServer>
            {
                Items = servers,
                TotalCount = totalCount,
            };
        }

        /// <summary>
        /// The null! defaults only silence nullability warnings; these properties are filled by
        /// injection before OnInitialized runs.
        /// </summary>
        [Inject]
        IMcpToolCatalog Catalog { get; set; } = null!;

        [Inject]
        IModelService<McpServer> ServerService { get; set; } = null!;

        [Inject]
        IMessageService Messages { get; set; } = null!;

        [Inject]
        IConfirmService ConfirmService { get; set; } = null!;

        /// <summary>
        /// The page reads records directly from the database but deletes through ServerService.
        /// </summary>
        [Inject]
        IDatabase Database { get; set; } = null!;

        /// <summary>
        /// Every visible string on the page, including error messages from failed deletes, is
        /// looked up through this localizer.
        /// </summary>
        [Inject]
        IStringLocalizer<Resources> Loc { get; set; } = null!;
    }
}
