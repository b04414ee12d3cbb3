/*
 * Shows the persistence settings page to signed-in users. When the component initializes it reads
 * every PersistenceSetting from the injected database into a list for the page to render.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AntDesign;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Localization;
using PowerShellUniversal;
using Universal.Server.Translations;
namespace Universal.Server.Pages.Settings
{
    [Authorize]
    [Layout(typeof(MainLayout))]
    [Route("/admin/settings/persistence")]
    public partial class PerisistenceSettings : ComponentBase
    {
        private IEnumerable<PersistenceSetting> items;
        protected override async Task OnInitializedAsync()
        {
            await base.OnInitializedAsync();
            // ToList runs the query once, so the page renders from a fixed copy and does not query
            // the database again on each render.
            items = database.Get<PersistenceSetting>().ToList();
        }

        [Inject]
        private IStringLocalizer<Resources> Loc { get; set; }

        [Inject]
        private IDatabase database { get; set; }
    }
}
