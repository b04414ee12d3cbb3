/*
 * Renders the Html parameter as raw markup inside a div. After each render, if the markup contains
 * the text class="mermaid", it imports a JavaScript module once and calls its renderMermaid
 * function on that div with a localized error message. DisposeAsync releases the module.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using Universal.Server.Translations;

namespace PowerShellUniversal.Shared;

public class ScriptDocumentation : ComponentBase, IAsyncDisposable
{
    [Parameter]
    public string Html { get; set; } = string.Empty;

    [Inject]
    IStringLocalizer<Resources> Loc { get; set; } = null!;

    [Inject]
    IJSRuntime JsRuntime { get; set; } = null!;

    ElementReference _container;
    IJSObjectReference? _module;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "script-documentation");
        builder.AddElementReferenceCapture(2, value => _container = value);
        // Html is cast to MarkupString, so it is inserted as markup and is not HTML-encoded.
        builder.AddContent(3, (MarkupString)Html);
        builder.CloseElement();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The check is an exact ordinal substring match and runs on every render, not only the
        // first.
        if (!Html.Contains("class=\"mermaid\"", StringComparison.Ordinal))
            return;

        // The ??= imports the module on the first qualifying render and reuses it on later
        // renders.
        _module ??= await JsRuntime.InvokeAsync<IJSObjectReference>(
            "import", "./assets/js/script-documentation.js");
        await _module.InvokeVoidAsync("renderMermaid", _container, Loc["MermaidDiagramRenderError"].ToString());
    }

    public async ValueTask DisposeAsync()
    {
        if (_module is not null)
        {
            // A JSDisconnectedException during disposal is caught and ignored.
            try { await _module.DisposeAsync(); }
            catch (JSDisconnectedException) { }
        }
    }
}
