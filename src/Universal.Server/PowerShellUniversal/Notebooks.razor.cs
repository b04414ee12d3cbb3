/*
 * Admin page that lists notebooks in a paged, sortable, searchable table and lets users create,
 * edit and delete them. The table calls QueryAsync for its data. QueryAsync turns the table's
 * paging and sort state into a NotebookRequest, calls the notebook administration service as the
 * signed-in user, and maps each returned item to a Notebook row. It also records each row's
 * revision in _revisions, which DeleteAsync reads back, so a delete needs a row loaded by the
 * latest query. Editing sets _editing so a hidden edit form renders, then opens it. Every form's
 * OnSaved reloads the table through RefreshAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using AntDesign;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using PowerShellUniversal;
using PowerShellUniversal.Authentication;
using Universal.Server.Services.Notebooks;
using Universal.Server.Translations;
using Daldevel.PowerShellUniversal.Admin.V1;
using Grpc.Core;

namespace PowerShellUniversal
{
    [Authorize]
    [Layout(typeof(MainLayout))]
    [Route("/admin/notebooks")]
    public class Notebooks : ComponentBase
    {
        [Inject] IMessageService Messages { get; set; } = null!;
        [Inject] IConfirmService ConfirmService { get; set; } = null!;
        [Inject] IStringLocalizer<Resources> Loc { get; set; } = null!;
        [Inject] AuthenticationStateProvider Authentication { get; set; } = null!;
        [Inject] NotebookAdministration NotebooksService { get; set; } = null!;
        /// <summary>
        /// Set by the reference capture when the table renders and null before that, which is why
        /// search and refresh go through the null-conditional operator.
        /// </summary>
        UniversalTable<Notebook>? _table;
        /// <summary>
        /// While non-null, an extra NotebookForm in edit mode is rendered for this notebook, which
        /// carries only the Id of the row being edited.
        /// </summary>
        Notebook? _editing;
        NotebookForm? _editForm;
        /// <summary>
        /// Revision tokens by notebook id, cleared and refilled on every query, so it only ever
        /// holds the rows of the page last loaded.
        /// </summary>
        readonly Dictionary<long, string> _revisions = new();

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<ConsolePageHeader>(0);
            builder.AddComponentParameter(1, "Title", Loc["Notebooks"].Value);
            builder.AddComponentParameter(2, "Description", Loc["NotebooksDescription"].Value);
            builder.AddComponentParameter(3, "Icon", IconType.Outline.Book);
            builder.AddComponentParameter(4, "Resource", "notebooks");
            // The search box lives in the page header rather than in the table (HideSearch is set
            // below), so its text is forwarded to the table by hand.
            builder.AddAttribute(5, "Toolbar", (RenderFragment)(toolbar =>
            {
                toolbar.OpenComponent<PageToolbarSearch>(6);
                toolbar.AddAttribute(7, "ChildContent", (RenderFragment)(search =>
                {
                    search.OpenComponent<AntDesign.Search>(8);
                    search.AddComponentParameter(9, "Placeholder", Loc["Search"].Value);
                    search.AddComponentParameter(10, "OnSearch", EventCallback.Factory.Create<string>(this, value => { _table?.Search(value); }));
                    search.CloseComponent();
                }));
                toolbar.CloseComponent();
                toolbar.OpenComponent<PageToolbarActions>(12);
                toolbar.AddAttribute(13, "ChildContent", (RenderFragment)(actions =>
                {
                    actions.OpenComponent<NotebookForm>(14);
                    // Create form shown as a toolbar action; after a save the table is reloaded so
                    // the new notebook appears.
                    actions.AddComponentParameter(15, "OnSaved", EventCallback.Factory.Create(this, RefreshAsync));
                    actions.CloseComponent();
                }));
                toolbar.CloseComponent();
            }));
            builder.AddAttribute(16, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<UniversalTable<Notebook>>(17);
                content.AddComponentParameter(18, "HideSearch", true);
                content.AddComponentParameter(19, "ScrollY", null);
                content.AddComponentParameter(20, "RowKey", new Func<Notebook, object>(item => item.Id));
                // The table asks this delegate for rows, passing its current page, sort and search
                // text.
                content.AddComponentParameter(21, "OnChange", new Func<TableQueryModel, Task<QueryResult<Notebook>>>(QueryAsync));
                content.AddComponentParameter(22, "EmptyStateTitle", Loc["EmptyStateNotebooksTitle"].Value);
                content.AddComponentParameter(23, "EmptyStateDescription", Loc["EmptyStateNotebooksDescription"].Value);
                content.AddComponentParameter(24, "EmptyStateActions", _emptyActions);
                content.AddAttribute(25, "ChildContent", (RenderFragment<Notebook>)(context => columns =>
                {
                    columns.OpenComponent<PropertyColumn<Notebook, long>>(26);
                    columns.AddComponentParameter(27, "Property", (Expression<Func<Notebook, long>>)(item => item.Id));
                    columns.AddComponentParameter(28, "Title", "");
                    columns.AddComponentParameter(29, "Class", "row__actions-cell");
                    columns.AddAttribute(30, "ChildContent", (RenderFragment)(cell =>
                    {
                        cell.OpenElement(31, "div");
                        cell.AddAttribute(32, "class", "row__actions");
                        // Stops clicks on the action buttons from bubbling up to the row.
                        cell.AddEventStopPropagationAttribute(33, "onclick", true);
                        // Read-only notebooks get an empty actions cell: neither edit nor delete
                        // is offered.
                        if (!context.ReadOnly)
                        {
                            cell.OpenComponent<RowActionButton>(34);
                            // Policy name built from the "notebooks" resource and the "update"
                            // action, matching the delete button's "delete" policy below.
                            cell.AddComponentParameter(35, "Policy", PermissionPolicy.GetPolicyName("notebooks", "update"));
                            cell.AddComponentParameter(36, "Title", Loc["EditProperties"].Value);
                            cell.AddComponentParameter(37, "OnClick", EventCallback.Factory.Create(this, () => EditAsync(context)));
                            cell.CloseComponent();
                            cell.OpenComponent<RowActionButton>(39);
                            cell.AddComponentParameter(40, "Policy", PermissionPolicy.GetPolicyName("notebooks", "delete"));
                            cell.AddComponentParameter(41, "Icon", IconType.Outline.Delete);
                            cell.AddComponentParameter(42, "Danger", true);
                            cell.AddComponentParameter(43, "Title", Loc["Delete"].Value);
                            cell.AddComponentParameter(44, "OnClick", EventCallback.Factory.Create(this, () => DeleteAsync(context)));
                            cell.CloseComponent();
                        }
                        cell.CloseElement();
                    }));
                    columns.CloseComponent();

                    columns.OpenComponent<PropertyColumn<Notebook, string>>(46);
                    columns.AddComponentParameter(47, "Property", (Expression<Func<Notebook, string>>)(item => item.Name));
                    columns.AddComponentParameter(48, "Title", Loc["Name"].Value);
                    columns.AddComponentParameter(49, "Sortable", true);
                    columns.AddComponentParameter(50, "ShowSorterTooltip", false);
                    columns.AddComponentParameter(51, "Class", "row__name-col");
                    columns.AddAttribute(52, "ChildContent", (RenderFragment)(cell =>
                    {
                        cell.OpenElement(53, "a");
                        cell.AddAttribute(54, "class", "row__stack");
                        // Relative link to the notebook's own page, keyed by its numeric id.
                        cell.AddAttribute(55, "href", $"./admin/notebooks/{context.Id}");
                        cell.OpenElement(56, "span");
                        cell.AddAttribute(57, "class", "row__title");
                        cell.AddContent(58, context.Name);
                        cell.CloseElement();
                        cell.OpenElement(60, "span");
                        cell.AddAttribute(61, "class", "row__subtitle");
                        cell.AddContent(62, context.Description);
                        cell.CloseElement();
                        cell.CloseElement();
                    }));
                    columns.CloseComponent();

                    columns.OpenComponent<PropertyColumn<Notebook, string>>(64);
                    columns.AddComponentParameter(65, "Property", (Expression<Func<Notebook, string>>)(item => item.Environment));
                    columns.AddComponentParameter(66, "Title", Loc["Environment"].Value);
                    columns.AddComponentParameter(67, "Sortable", true);
                    columns.AddComponentParameter(68, "ShowSorterTooltip", false);
                    columns.CloseComponent();

                    columns.OpenComponent<ActionColumn>(70);
                    columns.AddComponentParameter(71, "Title", Loc["Tags"].Value);
                    columns.AddAttribute(72, "ChildContent", (RenderFragment)(cell =>
                    {
                        // A null Tags list renders no tags instead of throwing; Roles below is
                        // handled the same way.
                        foreach (var tag in context.Tags ?? new List<string>())
                        {
                            cell.OpenComponent<AntDesign.Tag>(73);
                            cell.AddAttribute(74, "ChildContent", (RenderFragment)(label => label.AddContent(75, tag)));
                            cell.CloseComponent();
                        }
                    }));
                    columns.CloseComponent();

                    columns.OpenComponent<ActionColumn>(77);
                    columns.AddComponentParameter(78, "Title", Loc["Roles"].Value);
                    columns.AddAttribute(79, "ChildContent", (RenderFragment)(cell =>
                    {
                        foreach (var role in context.Roles ?? Array.Empty<string>())
                        {
                            cell.OpenComponent<AntDesign.Tag>(80);
                            cell.AddAttribute(81, "ChildContent", (RenderFragment)(label => label.AddContent(82, role)));
                            cell.CloseComponent();
                        }
                    }));
                    columns.CloseComponent();
                }));
                // Captures the table so search, refresh and the edit flow can reach it.
                content.AddComponentReferenceCapture(83, value => _table = (UniversalTable<Notebook>)value);
                content.CloseComponent();
                // The edit form has no trigger button of its own (HideTrigger); EditAsync opens it
                // once it has rendered.
                if (_editing is not null)
                {
                    content.OpenComponent<NotebookForm>(84);
                    content.AddComponentParameter(85, "Notebook", _editing);
                    content.AddComponentParameter(86, "Edit", true);
                    content.AddComponentParameter(87, "HideTrigger", true);
                    content.AddComponentParameter(88, "OnSaved", EventCallback.Factory.Create(this, RefreshAsync));
                    content.AddComponentReferenceCapture(89, value => _editForm = (NotebookForm)value);
                    content.CloseComponent();
                }
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Create form shown in the table's empty state, wired the same way as the toolbar one.
        /// </summary>
        RenderFragment _emptyActions => builder =>
        {
            builder.OpenComponent<NotebookForm>(90);
            builder.AddComponentParameter(91, "OnSaved", EventCallback.Factory.Create(this, RefreshAsync));
            builder.CloseComponent();
        };

        async Task<QueryResult<Notebook>> QueryAsync(TableQueryModel model)
        {
            // Only the first column with a real direction counts. Environment sorts by
            // "environment"; any other column, or no sort at all, sorts by "name", ascending
            // unless Descending was chosen.
            var sorted = model.SortModel.FirstOrDefault(item => item.Direction != OrderDirection.None);
            var state = await Authentication.GetAuthenticationStateAsync();
            // The continuation token is a row offset, PageIndex times PageSize; for example
            // PageIndex 2 with PageSize 10 sends "20".
            var response = await NotebooksService.ListAsync(state.User, new NotebookRequest
            {
                Search = model.SearchText ?? "",
                Sort = sorted?.FieldName == "Environment" ? "environment" : "name",
                Descending = sorted?.Direction == OrderDirection.Descending,
                Page = new PageRequest
                {
                    PageSize = model.PageSize,
                    ContinuationToken = (model.PageIndex * model.PageSize).ToString()
                }
            }, default);
            // Revisions from the previous page are dropped so the map matches the rows returned.
            _revisions.Clear();
            var rows = new List<Notebook>();
            foreach (var item in response.Items)
            {
                // The service returns ids as strings; long.Parse throws if one is not a valid
                // 64-bit integer.
                var id = long.Parse(item.Id);
                _revisions[id] = item.Revision;
                rows.Add(new Notebook
                {
                    Id = id,
                    Name = item.Name,
                    Description = item.Description,
                    Environment = item.Environment,
                    ReadOnly = item.ReadOnly,
                    Tags = [.. item.Tags],
                    Roles = [.. item.Roles]
                });
            }
            // The service's total count is narrowed to int for the table.
            return new QueryResult<Notebook> { Items = rows, TotalCount = (int)response.Page.TotalCount };
        }

        async Task EditAsync(Notebook item)
        {
            _editing = new Notebook { Id = item.Id };
            // Render first so the NotebookForm exists; yielding lets that render run and the
            // reference capture assign _editForm before OpenAsync is called. If _editForm is still
            // null, nothing opens.
            StateHasChanged();
            await Task.Yield();
            if (_editForm is not null)
                await _editForm.OpenAsync();
        }

        async Task DeleteAsync(Notebook item)
        {
            // Anything other than an explicit Yes cancels the delete.
            if (await ConfirmService.Confirm(Loc["ConfirmDelete"], Loc["Delete"]) != ConfirmResult.Yes)
                return;

            try
            {
                var state = await Authentication.GetAuthenticationStateAsync();
                // The revision comes from _revisions, so the row must be from the latest query;
                // otherwise the lookup throws KeyNotFoundException, which the catch below does not
                // handle.
                await NotebooksService.DeleteAsync(state.User, new NotebookRequest
                {
                    Id = item.Id.ToString(),
                    Revision = _revisions[item.Id]
                }, default);
                await RefreshAsync();
            }
            catch (RpcException exception)
            {
                // The RPC status detail is used as a localization key; IStringLocalizer returns
                // the key itself when no resource matches, so untranslated details are shown as
                // sent.
                await Messages.ErrorAsync(Loc[exception.Status.Detail].ToString());
            }
        }

        Task RefreshAsync()
        {
            // Does nothing before the table has rendered; the work is synchronous and the
            // completed task only satisfies the EventCallback signature.
            _table?.ReloadData();
            return Task.CompletedTask;
        }
    }
}
