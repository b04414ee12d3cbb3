/*
 * Renders the admin page that lists middleware records from the database, sorted by type, order
 * and name. The page header's toolbar holds a create form. When the loaded list is empty the page
 * shows an empty state with its own create form. Otherwise it shows a table with an actions
 * column, a name link, and type, order, timeout and module columns. Editing sets a target record
 * and re-renders so a hidden edit form appears and its reference is captured, then opens that
 * form. Deleting asks for confirmation and removes the record with the caller's identity, and
 * every save or delete reloads the list through Refresh.
 */
using PowerShellUniversal;
using PowerShellUniversal.Authentication;
using Microsoft.AspNetCore.Authorization;
using UniversalAutomation;
using Microsoft.Extensions.Localization;
using Universal.Server.Translations;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using AntDesign;

namespace Universal.Server.Pages.Platform;

    /// <summary>
    /// Only authenticated users can reach the page at /admin/middleware, and it is drawn inside
    /// MainLayout.
    /// </summary>
    [Authorize]
    [Layout(typeof(MainLayout))]
    [Route("/admin/middleware")]
    public class MiddlewareList : ComponentBase
    {
        [Inject] private IIdentityService IdentityService { get; set; }
        [Inject] private IUniversalConfigurationService ConfigService { get; set; }
        [Inject] private IConfirmService ConfirmService { get; set; }
        /// <summary>
        /// Database is the only source of the listed rows; Refresh reads it directly and
        /// synchronously.
        /// </summary>
        [Inject] private IDatabase Database { get; set; }
        [Inject] IStringLocalizer<Resources> Loc { get; set; }

        /// <summary>
        /// Expression-bodied property, so each read builds a new delegate; it is given to the table
        /// as EmptyTemplate.
        /// </summary>
        private RenderFragment _blankEmpty => (__builder) =>
        {
            // Intentionally blank render fragment. Needed to hide "No Data" from the Table.
        };

        /// <summary>
        /// Null until the first Refresh; null counts as not empty, so the table branch renders
        /// instead of the empty state.
        /// </summary>
        List<PowerShellMiddleware> _items;
        /// <summary>
        /// The record chosen for editing; it stays set after the form opens, so the hidden edit
        /// form keeps rendering for that record until another row is picked.
        /// </summary>
        PowerShellMiddleware? _menuTarget;
        /// <summary>
        /// Filled by the reference capture below, so it is only non-null after a render in which
        /// _menuTarget was set.
        /// </summary>
        MiddlewareForm? _editForm;
        /// <summary>
        /// Passed to the table's Loading parameter while Refresh reloads the list.
        /// </summary>
        private bool _loading;

        /// <summary>
        /// The tree is built by hand, and each sequence number is a fixed literal tied to its call
        /// site. Blazor's diffing matches frames by these numbers, so they must stay unique and
        /// unchanged across renders.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<ConsolePageHeader>(0);
            builder.AddComponentParameter(1, "Title", Loc["Middleware"].Value);
            builder.AddComponentParameter(2, "Description", Loc["MiddlewareDescription"].Value);
            builder.AddComponentParameter(3, "Icon", IconType.Outline.Interaction);
            builder.AddComponentParameter(4, "Resource", "platform.middleware");
            builder.AddComponentParameter(5, "DocumentationUrl", "platform/middleware");
            // The header takes the toolbar as a RenderFragment attribute, and the toolbar wraps a
            // create-mode MiddlewareForm.
            builder.AddAttribute(6, "Toolbar", (RenderFragment)(toolbar =>
            {
                toolbar.OpenComponent<PageToolbarActions>(7);
                toolbar.AddAttribute(8, "ChildContent", (RenderFragment)(actions =>
                {
                    actions.OpenComponent<MiddlewareForm>(9);
                    // Wiring OnSaved to Refresh makes a newly created record show up in the list.
                    actions.AddComponentParameter(10, "OnSaved", EventCallback.Factory.Create(this, Refresh));
                    actions.CloseComponent();
                }));
                toolbar.CloseComponent();
            }));
            builder.AddAttribute(11, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenElement(12, "div");
                content.AddAttribute(13, "style", "--name-col-min: 260px");

                // The empty state is used only for a loaded list with zero items.
                if (_items != null && !_items.Any())
                {
                    content.OpenComponent<EmptyState>(14);
                    content.AddComponentParameter(15, "Title", Loc["EmptyStateMiddlewareTitle"].Value);
                    content.AddComponentParameter(16, "Description", Loc["EmptyStateMiddlewareDescription"].Value);
                    content.AddAttribute(17, "ChildContent", (RenderFragment)(empty =>
                    {
                        empty.OpenComponent<MiddlewareForm>(18);
                        // The empty state has its own create form, so the first record can be
                        // added without the toolbar.
                        empty.AddComponentParameter(19, "OnSaved", EventCallback.Factory.Create(this, Refresh));
                        empty.CloseComponent();
                    }));
                    content.CloseComponent();
                }
                else
                {
                    content.OpenComponent<Table<PowerShellMiddleware>>(20);
                    content.AddComponentParameter(21, "EmptyTemplate", _blankEmpty);
                    content.AddComponentParameter(22, "DataSource", _items);
                    // Rows are keyed by Id, so the table can track rows across reloads.
                    content.AddComponentParameter(23, "RowKey", new Func<PowerShellMiddleware, object>(x => x.Id));
                    content.AddComponentParameter(24, "Loading", _loading);
                    content.AddComponentParameter(25, "Resizable", true);
                    content.AddComponentParameter(26, "Size", TableSize.Small);
                    // The table invokes this template once per row with that row as context, and
                    // every cell fragment below closes over it.
                    content.AddAttribute(27, "ChildContent", (RenderFragment<PowerShellMiddleware>)(context => columns =>
                    {
                        columns.OpenComponent<PropertyColumn<PowerShellMiddleware, string>>(28);
                        columns.AddComponentParameter(29, "Property", (System.Linq.Expressions.Expression<Func<PowerShellMiddleware, string>>)(x => x.Name));
                        columns.AddComponentParameter(30, "Title", "");
                        columns.AddComponentParameter(31, "Class", "row__actions-cell");
                        columns.AddAttribute(32, "ChildContent", (RenderFragment)(cell =>
                        {
                            cell.OpenElement(33, "div");
                            cell.AddAttribute(34, "class", "row__actions");
                            // Stops the click from bubbling, so pressing an action button does not
                            // also act on the row or the cell.
                            cell.AddEventStopPropagationAttribute(35, "onclick", true);

                            cell.OpenComponent<RowActionButton>(36);
                            cell.AddComponentParameter(37, "Policy", PermissionPolicy.GetPolicyName("platform.middleware", context));
                            cell.AddComponentParameter(38, "Title", Loc["EditProperties"].Value);
                            // Opening goes through OpenEditForm, which swaps the shared hidden
                            // form to this row before opening it.
                            cell.AddComponentParameter(39, "OnClick", EventCallback.Factory.Create(this, () => OpenEditForm(context)));
                            cell.CloseComponent();

                            cell.AddMarkupContent(40, " ");

                            cell.OpenComponent<RowActionButton>(41);
                            cell.AddComponentParameter(42, "Policy", PermissionPolicy.GetPolicyName("platform.middleware", "delete"));
                            cell.AddComponentParameter(43, "Icon", IconType.Outline.Delete);
                            cell.AddComponentParameter(44, "Danger", true);
                            cell.AddComponentParameter(45, "Title", Loc["Delete"].Value);
                            // The row is passed to Delete, which confirms first and reloads
                            // afterwards.
                            cell.AddComponentParameter(46, "OnClick", EventCallback.Factory.Create(this, () => Delete(context)));
                            cell.AddComponentParameter(47, "Item", context);
                            cell.CloseComponent();

                            cell.CloseElement();
                        }));
                        columns.CloseComponent();

                        columns.AddMarkupContent(48, " ");

                        columns.OpenComponent<PropertyColumn<PowerShellMiddleware, string>>(49);
                        columns.AddComponentParameter(50, "Property", (System.Linq.Expressions.Expression<Func<PowerShellMiddleware, string>>)(x => x.Name));
                        columns.AddComponentParameter(51, "Title", Loc["Name"].Value);
                        columns.AddComponentParameter(52, "Class", "row__name-col");
                        columns.AddAttribute(53, "ChildContent", (RenderFragment)(cell =>
                        {
                            cell.OpenComponent<NavLink>(54);
                            cell.AddComponentParameter(55, "class", "row__stack");
                            // Links to the record's detail page by Id, relative to the app's base
                            // address.
                            cell.AddComponentParameter(56, "href", $"./admin/middleware/{context.Id}");
                            cell.AddAttribute(57, "ChildContent", (RenderFragment)(link =>
                            {
                                link.OpenElement(58, "span");
                                link.AddAttribute(59, "class", "row__title");
                                link.AddContent(60, context.Name);
                                link.CloseElement();
                            }));
                            cell.CloseComponent();
                        }));
                        columns.CloseComponent();

                        columns.AddMarkupContent(61, " ");

                        // With no ChildContent, the table renders the Type value itself.
                        columns.OpenComponent<PropertyColumn<PowerShellMiddleware, MiddlewareType>>(62);
                        columns.AddComponentParameter(63, "Property", (System.Linq.Expressions.Expression<Func<PowerShellMiddleware, MiddlewareType>>)(x => x.Type));
                        columns.AddComponentParameter(64, "Title", Loc["Type"].Value);
                        columns.AddComponentParameter(65, "Class", "col-shrink");
                        columns.AddComponentParameter(66, "Width", "180");
                        columns.CloseComponent();

                        columns.AddMarkupContent(67, " ");

                        columns.OpenComponent<PropertyColumn<PowerShellMiddleware, int>>(68);
                        columns.AddComponentParameter(69, "Property", (System.Linq.Expressions.Expression<Func<PowerShellMiddleware, int>>)(x => x.Order));
                        columns.AddComponentParameter(70, "Title", Loc["Order"].Value);
                        columns.AddComponentParameter(71, "Class", "col-shrink");
                        columns.AddComponentParameter(72, "Width", "100");
                        columns.CloseComponent();

                        columns.AddMarkupContent(73, " ");

                        columns.OpenComponent<PropertyColumn<PowerShellMiddleware, int>>(74);
                        columns.AddComponentParameter(75, "Property", (System.Linq.Expressions.Expression<Func<PowerShellMiddleware, int>>)(x => x.Timeout));
                        columns.AddComponentParameter(76, "Title", Loc["Timeout"].Value);
                        columns.AddComponentParameter(77, "Class", "col-shrink");
                        columns.AddComponentParameter(78, "Width", "120");
                        // The cell writes the number, a space, then the localized seconds text; a
                        // Timeout of 30 shows as 30 followed by that text.
                        columns.AddAttribute(79, "ChildContent", (RenderFragment)(cell =>
                        {
                            cell.AddContent(80, context.Timeout);
                            cell.AddContent(81, " ");
                            cell.AddContent(82, Loc["Seconds"].Value);
                        }));
                        columns.CloseComponent();

                        columns.AddMarkupContent(83, " ");

                        columns.OpenComponent<PropertyColumn<PowerShellMiddleware, string>>(84);
                        // The module column has no custom cell and no fixed width, so it takes the
                        // remaining space.
                        columns.AddComponentParameter(85, "Property", (System.Linq.Expressions.Expression<Func<PowerShellMiddleware, string>>)(x => x.SourceModule));
                        columns.AddComponentParameter(86, "Title", Loc["Module"].Value);
                        columns.CloseComponent();
                    }));
                    content.CloseComponent();
                }

                content.CloseElement();

                // A single edit form is rendered outside the table, and only after a row has been
                // chosen for editing.
                if (_menuTarget is not null)
                {
                    content.OpenComponent<MiddlewareForm>(87);
                    content.AddComponentParameter(88, "Middleware", _menuTarget);
                    content.AddComponentParameter(89, "Edit", true);
                    // HideTrigger hides the form's own button, so this form only opens through
                    // code in OpenEditForm.
                    content.AddComponentParameter(90, "HideTrigger", true);
                    content.AddComponentParameter(91, "OnSaved", EventCallback.Factory.Create(this, Refresh));
                    // Stores the rendered form instance, so OpenEditForm can call Open on it.
                    content.AddComponentReferenceCapture(92, value => _editForm = (MiddlewareForm)value);
                    content.CloseComponent();
                }
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Setting the target and calling StateHasChanged queues a render that adds or updates the
        /// hidden form. Task.Yield gives that render a chance to run and fill _editForm before it
        /// is checked. Without the yield, the first edit would find _editForm still null and open
        /// nothing.
        /// </summary>
        private async Task OpenEditForm(PowerShellMiddleware middleware)
        {
            _menuTarget = middleware;
            StateHasChanged();
            await Task.Yield();

            // If the form was not captured yet, the call ends quietly without opening anything.
            if (_editForm is not null)
            {
                await _editForm.Open();
            }
        }

        private async Task Delete(PowerShellMiddleware middleware)
        {
            // Shows a modal whose message and title are both localized strings.
            var result = await ConfirmService.Confirm(Loc["ConfirmDelete"].ToString(), Loc["Delete"].ToString());

            // Any answer other than Yes leaves the record untouched.
            if (result == ConfirmResult.Yes)
            {
                // The current identity is passed with the removal to the configuration service.
                var identity = await IdentityService.GetIdentityAsync();
                await ConfigService.RemoveAndSyncAsync(middleware, identity);
                // Reloads from the database, so the removed row disappears and an empty list
                // switches the page to the empty state.
                Refresh();
            }
        }

        /// <summary>
        /// Reloads _items from the database and brackets the load with the loading flag, rendering
        /// before and after the load.
        /// </summary>
        void Refresh()
        {
            _loading = true;
            StateHasChanged();

            // Rows are sorted by Type, then Order, then Name ignoring case. For example, two
            // records of the same type with Order 1 named beta and Alpha list Alpha first, and a
            // record with Order 0 would precede both.
            _items = Database.Get<PowerShellMiddleware>()
                .OrderBy(m => m.Type)
                .ThenBy(m => m.Order)
                .ThenBy(m => m.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();

            _loading = false;
            StateHasChanged();
        }

        /// <summary>
        /// Loads the list before the first render, so _items is usually filled when BuildRenderTree
        /// first runs.
        /// </summary>
        protected override void OnInitialized()
        {
            Refresh();
        }
}
