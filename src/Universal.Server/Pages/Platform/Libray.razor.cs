/*
 * Admin page that lists script library modules, narrows them by a type tag and a search string,
 * and lets the user save a module, open its project or about page, or download the library again.
 * Reload rebuilds the list and refreshes the library version and update flag. Both initialization
 * and a successful download go through it. The type filter and then the text search are layered
 * onto the module list.
 */
using Microsoft.AspNetCore.Components;
using PowerShellUniversal;
using PowerShellUniversal.Authentication;
using System.Linq;
using PowerShellUniversal.Platform;
using AntDesign;
using System.Collections.Generic;
using System.Threading.Tasks;
using System;
using Microsoft.JSInterop;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Localization;

namespace Universal.Server.Pages.Platform
{
    [Authorize]
    [Layout(typeof(MainLayout))]
    [Route("/admin/platform/library")]
    public partial class Library : ComponentBase
    {
        [Inject]
        private ILibraryService LibraryService { get; set; }
        [Inject]
        private NavigationManager NavigationManager { get; set; }
        [Inject]
        private IMessageService MessageService { get; set; }
        [Inject]
        private IDatabase Database { get; set; }
        [Inject]
        private IJSRuntime JSRuntime { get; set; }
        [Inject]
        IStringLocalizer<Universal.Server.Translations.Resources> Loc { get; set; }
        [Inject]
        private IModuleService moduleService { get; set; }

        IEnumerable<Module> items;
        [Parameter]
        public string Type { get; set; }
        string[] ResourceTypes = new string[] { "API", "App", "Script", "Trigger", "Widget" };
        string searchString;
        bool saving;
        bool updateAvailable = false;
        bool downloading;
        string version;

        [CascadingParameter]
        public ConsoleState ConsoleState { get; set; }

        private bool ModuleInstalled(Module module)
        {
            // A module counts as installed only when a database entry matches both its name and
            // its version, ignoring case, so another installed version of the same name gives
            // false.
            return Database.Modules.ToArray().Any(m => m.Name.EqualsIgnoreCase(module.Name) && m.Version.EqualsIgnoreCase(module.Version));
        }

        private async Task Save(Module module)
        {
            saving = true;
            await MessageService.InfoAsync(Loc["Saving"].ToString());
            await moduleService.SaveModule("PSUScriptLibrary", module.Name, module.Version, false, false);
            await MessageService.SuccessAsync(Loc["Saved"].ToString());
            saving = false;
        }
        private async Task Contribute(Module module)
        {
            await JSRuntime.InvokeVoidAsync("open", module.ProjectUri, "_blank");
        }

        private async Task About(Module module)
        {
            await JSRuntime.InvokeVoidAsync("open", $"https://vendor.example/powershell-universal/modules/{module.Name}", "_blank");
        }

        private async Task DownloadLibrary()
        {
            // The flag covers both the download and the reload that follows it. The finally block
            // clears it whether they succeed or throw, and any exception is shown as an error
            // message.
            downloading = true;
            try
            {
                await LibraryService.DownloadScriptLibrary();
                // Reloading after the download lets the list, version and update flag reflect the
                // downloaded library.
                await Reload();

                MessageService.Success(Loc["LibraryDownloaded"].ToString());
            }
            catch (Exception ex)
            {
                MessageService.Error(ex.Message);
            }
            finally
            {
                downloading = false;
            }
        }

        private async Task OnClick() => await JSRuntime.InvokeVoidAsync("open", "https://github.com/example-org/gallery", "_blank");

        protected override async Task OnInitializedAsync()
        {
            await base.OnInitializedAsync();

            await Reload();
        }

        private async Task Reload()
        {
            items = moduleService.GetLibraryModules();
            updateAvailable = await LibraryService.UpdateAvailable();
            version = await LibraryService.GetVersion();

            // A "type" query string value overwrites Type, and it stays set for later reloads.
            if (NavigationManager.TryGetQueryString<string>("type", out string type))
            {
                Type = type;
            }

            if (Type != null)
            {
                // Tags must match the type as a whole, ignoring case. For example, "app" keeps a
                // module tagged "App" but not one tagged only "Apps".
                items = items.Where(x => x.Tags.Contains(Type, StringComparer.OrdinalIgnoreCase));
            }

            if (!string.IsNullOrEmpty(searchString))
            {
                // This is a case-insensitive substring test on the name, the description or any
                // tag, applied on top of the type filter. For example, "sql" matches a module
                // named "MySqlTools".
                items = items.Where(x => x.Name.Contains(searchString, System.StringComparison.OrdinalIgnoreCase) || x.Description.Contains(searchString, System.StringComparison.OrdinalIgnoreCase) || x.Tags.Any(t => t.Contains(searchString, System.StringComparison.OrdinalIgnoreCase)));
            }

            // Requests a re-render so the narrowed list and refreshed flags appear.
            StateHasChanged();
        }
    }
}
