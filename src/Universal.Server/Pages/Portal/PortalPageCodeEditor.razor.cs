/*
 * Blazor admin page for editing one Avalonia-type portal page, chosen by the route's Name. Each
 * time parameters are set, it looks the page up in the database. For pages that are read-only,
 * come from a module, or are not persisted to the database, it then overwrites the XAML and script
 * content with what is read from the page's files. After a save that renames the page, it lets the
 * editor permit one navigation and replaces the URL with the new name.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using PowerShellUniversal;
using Universal.Server.Translations;

namespace Universal.Server.Pages.Portal
{
    [Authorize]
    [Layout(typeof(MainLayout))]
    [Route("/admin/portal/pages/{Name}")]
    public partial class PortalPageCodeEditor
    {
        /// <summary>
        /// Stays null when no Avalonia page matches Name, ignoring case.
        /// </summary>
        PowerShellUniversal.PortalPage? _page;
        PowerShellUniversal.PortalCodeEditor<PowerShellUniversal.PortalPage>? _editor;

        [Parameter]
        public string? Name { get; set; }

        Task HandleSaved(PowerShellUniversal.PortalPage page)
        {
            // This comparison is case-sensitive while the lookup ignores case, so a rename that
            // only changes case still redirects.
            if (Name == page.Name)
            {
                return Task.CompletedTask;
            }

            // Called before NavigateTo so that the editor lets this redirect through; it is
            // skipped when no editor is set.
            _editor?.AllowNextNavigation();
            // A name such as "My Page" becomes "My%20Page"; replace: true keeps the old-name URL
            // out of the browser history.
            NavigationManager.NavigateTo($"./admin/portal/pages/{Uri.EscapeDataString(page.Name)}", replace: true);
            return Task.CompletedTask;
        }

        protected override void OnParametersSet()
        {
            // Runs on every parameter change, so navigating to another Name reloads the page.
            _page = Database.Get<PowerShellUniversal.PortalPage>()
                .FirstOrDefault(m => m.Name.EqualsIgnoreCase(Name) && m.Type == PowerShellUniversal.PortalContentType.Avalonia);
            // The XAML and script of a page kept in the repository, or given by a module, are in its files.
            if (_page != null && (_page.ReadOnly || !string.IsNullOrWhiteSpace(_page.SourceModule) || !PersistencePolicy.IsDatabase<PowerShellUniversal.PortalPage>()))
                (_page.XamlContent, _page.PowerShellContent) = Universal.Server.Services.Admin.PortalDefinitionFiles.Read(FileService,
                    Universal.Server.Services.Admin.PortalContentFiles.ResolveRoot(ConfigurationService.RepositoryDirectory, _page.SourceModuleBase), "pages", _page.Name);
        }

        [Inject]
        IStringLocalizer<Resources> Loc { get; set; } = default!;

        [Inject]
        NavigationManager NavigationManager { get; set; } = default!;

        [Inject]
        PowerShellUniversal.IDatabase Database { get; set; } = default!;

        [Inject]
        PowerShellUniversal.Interfaces.IConfigurationPersistencePolicy PersistencePolicy { get; set; } = default!;

        [Inject]
        PowerShellUniversal.IFileService FileService { get; set; } = default!;

        [Inject]
        PowerShellUniversal.IConfigurationService ConfigurationService { get; set; } = default!;
    }
}
