/*
 * Backs a Blazor notebook editor. When the Id parameter changes, it loads the notebook and the
 * caller's edit options. It keeps the edited text as a draft and can show a server-rendered
 * preview of that draft. Saves send the revision that was loaded. Preview requests share one slot,
 * _previewCancellation: each new request cancels the previous one, and only the request still in
 * that slot may store results or clear the busy flag. Disposing cancels the lifetime token used by
 * every notebook service call.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Daldevel.PowerShellUniversal.Admin.V1;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Microsoft.AspNetCore.Components;

namespace PowerShellUniversal;

public partial class NotebookEditor : IDisposable
{
    [Parameter]
    public long Id { get; set; }

    private NotebookDefinition? _item;
    private Notebook? _model;
    private bool _canEdit;
    private bool _showPreview;
    private bool _previewBusy;
    private NotebookDocument? _preview;
    private string? _previewError;
    private CancellationTokenSource? _previewCancellation;
    private string _draft = "";
    private readonly CancellationTokenSource _lifetime = new();

    private void OpenPortal()
    {
        var name = _item?.Name;
        // Falls back to the numeric Id when the name is blank, "." or "..", since escaping leaves
        // those as path segments; for example, "a b" becomes "name/a%20b".
        var resource = string.IsNullOrWhiteSpace(name) || name is "." or ".." ? Id.ToString() : $"name/{Uri.EscapeDataString(name)}";
        Navigation.NavigateTo($"./portal/notebooks/{resource}");
    }

    protected override async Task OnParametersSetAsync()
    {
        // Reloads only when a different notebook is requested.
        if (_item?.Id == Id.ToString()) return;
        CancelPreview();
        var caller = (await Authentication.GetAuthenticationStateAsync()).User;
        var notebook = await Notebooks.GetAsync(caller, Id.ToString(), _lifetime.Token);
        _item = notebook;
        var options = await Notebooks.GetOptionsAsync(caller, _lifetime.Token);
        _model = new() { Id = Id, Name = _item.Name, Content = _item.Content };
        _draft = _item.Content;
        _preview = null;
        _canEdit = options.CanEdit && options.CanUpdate && !_item.ReadOnly;
        if (_showPreview) await RefreshPreviewAsync(debounce: false);
    }

    private async Task ContentChangedAsync(string content)
    {
        _draft = content;
        if (_showPreview) await RefreshPreviewAsync(debounce: true);
    }

    private async Task TogglePreviewAsync()
    {
        _showPreview = !_showPreview;
        CancelPreview();
        if (_showPreview) await RefreshPreviewAsync(debounce: false);
    }

    private async Task RefreshPreviewAsync(bool debounce)
    {
        CancelPreview();
        // Linked to the lifetime token and capped at 30 seconds, so either disposal or the timeout
        // cancels the request.
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        cancellation.CancelAfter(TimeSpan.FromSeconds(30));
        _previewCancellation = cancellation;
        _previewBusy = true;
        _previewError = null;
        // Captured before the delay, so the request sends the draft as of this call.
        var content = _draft;
        try
        {
            // Any change within 200 ms cancels this wait through CancelPreview, so only the last
            // change in a burst reaches the server.
            if (debounce) await Task.Delay(200, cancellation.Token);
            var caller = (await Authentication.GetAuthenticationStateAsync()).User;
            var preview = await Notebooks.PreviewAsync(caller, new() { Id = Id.ToString(), Content = content }, cancellation.Token);
            cancellation.Token.ThrowIfCancellationRequested();
            // A superseded request drops its response.
            if (ReferenceEquals(_previewCancellation, cancellation)) _preview = preview;
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // Reports only the timeout; supersession, disposal or hiding the preview cancels
            // silently.
            if (!_lifetime.IsCancellationRequested && ReferenceEquals(_previewCancellation, cancellation) && _showPreview)
                _previewError = Loc["Notebook.PreviewTimedOut"];
        }
        catch (RpcException rpc)
        {
            if (ReferenceEquals(_previewCancellation, cancellation) && !_lifetime.IsCancellationRequested)
                _previewError = cancellation.IsCancellationRequested ? Loc["Notebook.PreviewTimedOut"] : Loc[rpc.Status.Detail];
        }
        finally
        {
            // A superseded request must not clear the busy flag of the newer one.
            if (ReferenceEquals(_previewCancellation, cancellation))
            {
                _previewCancellation = null;
                _previewBusy = false;
            }
        }
    }

    private void CancelPreview()
    {
        // Emptying the slot before cancelling makes in-flight requests see that they are no longer
        // current.
        var cancellation = _previewCancellation;
        _previewCancellation = null;
        cancellation?.Cancel();
        _previewBusy = false;
    }

    private async Task SaveAsync(string content)
    {
        if (_item is null || !_canEdit) throw new InvalidOperationException(Loc["Notebook.ReadOnly"]);
        try
        {
            var copy = _item.Clone();
            copy.Content = content;
            var caller = (await Authentication.GetAuthenticationStateAsync()).User;
            // The response replaces _item, so the next save expects its new revision.
            _item = await Notebooks.SaveAsync(caller, new()
            {
                Definition = copy,
                ExpectedRevision = _item.Revision,
                UpdateMask = new FieldMask { Paths = { "content" } },
            }, _lifetime.Token);
        }
        catch (RpcException error)
        {
            throw new InvalidOperationException(Loc[error.Status.Detail], error);
        }
    }

    public void Dispose()
    {
        // Cancelling the lifetime first lets pending preview handlers skip setting an error.
        _lifetime.Cancel();
        CancelPreview();
    }
}
