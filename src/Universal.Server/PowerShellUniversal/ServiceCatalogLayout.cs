/*
 * Lays out authorized service catalog pages as a full viewport-height frame: a header on top, then
 * a nested layout holding the side menu next to the routed page Body, and a footer at the bottom.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace PowerShellUniversal
{
    [Authorize]
    public class ServiceCatalogLayout : LayoutComponentBase
    {
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<AntDesign.Layout>(0);
            builder.AddComponentParameter(1, "style", "height: 100vh");
            builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(outer =>
            {
                outer.OpenComponent<ServiceCatalogHeader>(3);
                outer.CloseComponent();

                outer.OpenComponent<AntDesign.Layout>(4);
                outer.AddComponentParameter(5, "ChildContent", (RenderFragment)(inner =>
                {
                    inner.OpenComponent<ServiceCatalogMenu>(6);
                    inner.CloseComponent();
                    // Body is the page content supplied by the router; placing it after the menu
                    // inside the inner layout puts it beside the sider.
                    inner.AddContent(7, Body);
                }));
                outer.CloseComponent();

                outer.OpenComponent<ConsoleFooter>(8);
                outer.CloseComponent();
            }));
            builder.CloseComponent();
        }
    }
}
