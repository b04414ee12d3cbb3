/*
 * Copies a notification's title and description to the clipboard through JavaScript interop, then
 * shows a success or error message.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace PowerShellUniversal;

public partial class NotificationCopyButton : ComponentBase
{
    [Parameter, EditorRequired] public Notification Item { get; set; } = null!;

    private async Task CopyAsync()
    {
        try
        {
            // Title and description are joined by a newline.
            await JavaScriptRuntime.InvokeVoidAsync("copyToClipboard", Item.Title + "\n" + Item.Description, true);
            await MessageService.SuccessAsync(Loc["Copied"].ToString());
        }
        catch (JSException ex)
        {
            // Only JavaScript failures are caught; any other exception propagates.
            await MessageService.ErrorAsync(ex.Message);
        }
    }
}
