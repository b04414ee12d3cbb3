/*
 * Renders the authenticated admin health-monitoring page: a console page header with localized
 * title and description, a heart icon, a resource key and a licensed flag, which hosts the health
 * monitoring panel as its child content.
 */
using AntDesign;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using PowerShellUniversal;
using Universal.Server.Translations;

namespace Universal.Server.Pages.Platform
{
    [Authorize]
    [Layout(typeof(MainLayout))]
    [Route("/admin/health-monitoring")]
    public class HealthMonitoring : ComponentBase
    {
        [Inject]
        IStringLocalizer<Resources> Loc {get; set;}

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The panel is wrapped in a render fragment so the header decides where to draw it.
            // Fixed literal sequence numbers let Blazor match frames between renders.
            RenderFragment panel = content =>
            {
                content.OpenComponent<HealthMonitoringPanel>(7);
                content.CloseComponent();
            };

            builder.OpenComponent<ConsolePageHeader>(0);
            builder.AddComponentParameter(1, "Title", Loc["HealthMonitoring"].Value);
            builder.AddComponentParameter(2, "Description", Loc["HealthMonitoringDescription"].Value);
            builder.AddComponentParameter(3, "Icon", IconType.Outline.Heart);
            builder.AddComponentParameter(4, "Resource", "platform.healthchecks");
            builder.AddComponentParameter(5, "Licensed", true);
            builder.AddAttribute(6, "ChildContent", panel);
            builder.CloseComponent();
        }
    }
}
