/*
 * Razor component whose render tree writes only a fixed level-three heading as static markup, with
 * no parameters or state.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using PowerShellUniversal;
using PowerShellUniversal.Platform;

namespace Universal.Server.Pages.Platform;

public class LibraryCardsView : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.AddMarkupContent(0, "<h3>LibraryCardsView</h3>");
    }
}
