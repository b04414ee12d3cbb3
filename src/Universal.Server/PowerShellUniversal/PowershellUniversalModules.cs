/*
 * Renders an authorized page that lists PowerShell modules found in the gallery, lets the user
 * search them and installs one that is not yet local. On initialization and on each search change,
 * Filter asks the module service for matching modules and stores them in items, which the table
 * binds to. Each row's Install button calls SaveModule, which saves the module from the PSGallery
 * repository and marks it local. The loading and saving flags drive the spinners on the table and
 * the buttons.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading.Tasks;
using AntDesign;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

namespace PowerShellUniversal
{
    [Authorize]
    [Microsoft.AspNetCore.Components.Layout(typeof(MainLayout))]
    public class PowerShellUniversalModules : ComponentBase
    {
        [Inject]
        private IMessageService messageService { get; set; }

        [Inject]
        private IStringLocalizer<Universal.Server.Translations.Resources> Loc { get; set; }

        [Inject]
        private IModuleService moduleService { get; set; }

        /// <summary>
        /// Null until the first Filter call completes; the table receives whatever this holds on
        /// each render.
        /// </summary>
        IEnumerable<Module> items;
        bool loading = false;
        /// <summary>
        /// One flag is shared by every row, so while any save runs, all Install buttons show as
        /// loading.
        /// </summary>
        bool saving = false;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Space>(0);
            builder.AddComponentParameter(1, "Direction", SpaceDirection.Vertical);
            builder.AddComponentParameter(2, "Style", "width: 100%");
            builder.AddComponentParameter(3, "ChildContent", (RenderFragment)RenderContent);
            builder.CloseComponent();
        }

        private void RenderContent(RenderTreeBuilder content)
        {
            content.OpenComponent<Alert>(4);
            content.AddComponentParameter(5, "ShowIcon", (bool?)true);
            content.AddComponentParameter(6, "Message", Loc["PowerShellUniversalModules"].Value);
            content.CloseComponent();

            content.OpenComponent<Space>(7);
            content.AddComponentParameter(8, "ChildContent", (RenderFragment)RenderSearch);
            content.CloseComponent();

            content.OpenComponent<Table<Module>>(9);
            content.AddComponentParameter(10, "DataSource", items);
            content.AddComponentParameter(11, "Loading", loading);
            content.AddComponentParameter(12, "ColumnDefinitions", (RenderFragment<Module>)RenderColumns);
            content.CloseComponent();
        }

        private void RenderSearch(RenderTreeBuilder search)
        {
            search.OpenComponent<Input<string>>(13);
            search.AddComponentParameter(14, "Placeholder", Loc["Search"].Value);
            search.AddComponentParameter(15, "OnChange", EventCallback.Factory.Create<string>(this, (string str) => Filter(str)));
            search.AddComponentParameter(16, "AllowClear", true);
            search.CloseComponent();
        }

        /// <summary>
        /// Builds the columns for a row. Context is that row's module, and the button's click
        /// handler captures it so the right module is saved.
        /// </summary>
        private RenderFragment RenderColumns(Module context) => columns =>
        {
            columns.OpenComponent<PropertyColumn<Module, string>>(17);
            columns.AddComponentParameter(18, "Property", (Expression<Func<Module, string>>)(x => x.Name));
            columns.AddComponentParameter(19, "Title", Loc["Name"].Value);
            columns.CloseComponent();

            columns.OpenComponent<PropertyColumn<Module, string>>(20);
            columns.AddComponentParameter(21, "Property", (Expression<Func<Module, string>>)(x => x.Version));
            columns.AddComponentParameter(22, "Title", Loc["Version"].Value);
            columns.CloseComponent();

            columns.OpenComponent<ActionColumn>(23);
            columns.AddComponentParameter(24, "ChildContent", (RenderFragment)(action =>
            {
                action.OpenComponent<Button>(25);
                action.AddComponentParameter(26, "Icon", "Save");
                action.AddComponentParameter(27, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SaveModule(context)));
                action.AddComponentParameter(28, "Loading", saving);
                // Local modules cannot be installed again. SaveModule sets IsLocal to true, so
                // after a save this button is disabled on the next render.
                action.AddComponentParameter(29, "Disabled", context.IsLocal);
                action.AddComponentParameter(30, "ChildContent", (RenderFragment)(label => label.AddContent(31, Loc["Install"].Value)));
                action.CloseComponent();
            }));
            columns.CloseComponent();
        };

        private async Task SaveModule(Module module)
        {
            saving = true;
            // Yielding lets the component render with saving set before the service call runs, so
            // the spinner appears at once.
            await Task.Yield();
            // The arguments are the repository name, module name, version, prerelease flag and a
            // final false whose meaning rests with the service.
            await moduleService.SaveModule("PSGallery", module.Name, module.Version, module.Prerelease, false);
            saving = false;
            module.IsLocal = true;
            await messageService.SuccessAsync($"Module {module.Name} {module.Version} saved.");
        }

        private async Task Filter(string search)
        {
            loading = true;
            await Task.Yield();
            // Replaces the whole list with the service result rather than merging it with earlier
            // results.
            this.items = await moduleService.FindModuleInGallery(search, null);
            loading = false;
        }

        protected override async Task OnInitializedAsync()
        {
            // A null search term fetches the initial list that the table shows once loading ends.
            await Filter(null);
        }
    }
}
