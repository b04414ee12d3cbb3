/*
 * Portal page reachable by notebook name or numeric id, handing whichever was given to
 * NotebookReader as text.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace PowerShellUniversal;

[Authorize]
[Layout(typeof(PortalLayout))]
[Route("/portal/notebooks/name/{Name}")]
[Route("/portal/notebooks/{Id:long}")]
public class PortalNotebook : ComponentBase
{
    [Parameter]
    public string? Name { get; set; }

    [Parameter]
    public long? Id { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<NotebookReader>(0);
        builder.AddComponentParameter(1, "Name", Name);
        builder.AddComponentParameter(2, "Id", Id?.ToString());
        // Keying on the id, or the name when no id is given, makes navigation between notebooks
        // recreate the reader.
        builder.SetKey(Id?.ToString() ?? Name);
        builder.CloseComponent();
    }
}
