/*
 * Renders the gallery admin page inside the main layout, and only authorized users can open it. It
 * shows a page header with localized title and description strings and places the modules list
 * inside that header as its child content.
 */
using AntDesign;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using PowerShellUniversal;
using Universal.Server.Translations;

namespace Universal.Server.Pages.Platform
{
    [Authorize]
    [Route("/admin/platform/gallery")]
    [Layout(typeof(MainLayout))]
    public class Gallery : ComponentBase
    {
        [Inject]
        private IStringLocalizer<Resources> Loc { get; set; } = default!;

        /// <summary>
        /// Sequence numbers must stay fixed constants so that the renderer can match frames between
        /// renders.
        /// </summary>
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenComponent<ConsolePageHeader>(0);
            // Indexing the localizer by key and casting the result to string gives the translated
            // text.
            __builder.AddComponentParameter(1, "Title", (string)((Microsoft.Extensions.Localization.IStringLocalizer)Loc)["Gallery"]);
            __builder.AddComponentParameter(2, "Description", (string)((Microsoft.Extensions.Localization.IStringLocalizer)Loc)["LibraryDescription"]);
            __builder.AddComponentParameter(3, "Icon", AntDesign.IconType.Outline.Appstore);
            __builder.AddComponentParameter(4, "Resource", "platform.gallery");
            __builder.AddComponentParameter(5, "DocumentationUrl", "platform/library");
            // The lambda's own builder renders the modules list inside the header's body.
            __builder.AddAttribute(6, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) =>
            {
                __builder2.OpenComponent<PowerShellUniversalModules>(7);
                __builder2.CloseComponent();
            }
            ));
            // The header is closed only after all its parameters and its child content are added.
            __builder.CloseComponent();
        }
    }
}
