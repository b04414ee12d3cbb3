/*
 * Renders a 200-pixel side menu with one inline item linking to /service-catalog, and handles item
 * clicks by navigating itself. The item matches its route fully, so it highlights only on that
 * exact path. Every click goes to Navigate, which sends an item keyed "Help" to an external
 * documentation page and every other item to its RouterLink.
 */
using AntDesign;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;

namespace PowerShellUniversal
{
    public class ServiceCatalogMenu : ComponentBase
    {
        [Inject]
        private NavigationManager NavigationManager { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Sider>(0);
            builder.AddComponentParameter(1, "Width", 200);
            builder.AddComponentParameter(2, "Class", "site-layout-background");
            builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(sider =>
            {
                sider.OpenComponent<Menu>(4);
                sider.AddComponentParameter(5, "Mode", MenuMode.Inline);
                sider.AddComponentParameter(6, "Style", "height: 100%; border-right: 0;");
                // Clicks go through Navigate rather than relying only on the item's RouterLink,
                // which lets one key point outside the app.
                sider.AddComponentParameter(7, "OnMenuItemClicked", EventCallback.Factory.Create<MenuItem>(this, Navigate));
                sider.AddComponentParameter(8, "ChildContent", (RenderFragment)(menu =>
                {
                    menu.OpenComponent<MenuItem>(9);
                    menu.AddComponentParameter(10, "RouterLink", "/service-catalog");
                    menu.AddComponentParameter(11, "RouterMatch", NavLinkMatch.All);
                    menu.AddComponentParameter(12, "Icon", IconType.Outline.Solution);
                    menu.AddComponentParameter(13, "ChildContent", (RenderFragment)(item => item.AddContent(14, "Services")));
                    menu.CloseComponent();
                }));
                sider.CloseComponent();
            }));
            builder.CloseComponent();
        }

        private void Navigate(MenuItem item)
        {
            if (item.Key == "Help")
            {
                this.NavigationManager.NavigateTo("https://docs.vendor.example/dashboard/getting-started");
            }
            else 
            {
                // Any other key, including the Services item's, navigates to its RouterLink, here
                // /service-catalog.
                this.NavigationManager.NavigateTo(item.RouterLink);
            }
        }
    }
}
