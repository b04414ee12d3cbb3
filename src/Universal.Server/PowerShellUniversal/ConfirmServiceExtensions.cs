using AntDesign;
using Universal.Server.Translations;

namespace PowerShellUniversal;

/// <summary>
/// Provides convenience overloads for common confirm prompt use cases.
/// </summary>
public static class ConfirmServiceExtensions
{
    /// <summary>
    /// Shows a warning confirmation dialog with localized confirm/cancel buttons.
    /// </summary>
    /// <param name="service">The confirm service.</param>
    /// <param name="content">The body content shown in the dialog.</param>
    /// <param name="action">The text shown on the confirm action button.</param>
    /// <param name="title">The optional dialog title. Falls back to <paramref name="action"/> when omitted.</param>
    /// <returns>The confirm result.</returns>
    public static Task<ConfirmResult> Confirm(this IConfirmService service, string content, string action, string? title = null)
    {
        // The title falls back to the action text. The primary button shows the action, and the
        // cancel text is looked up in Resources.Culture.
        return service.Show(content, title ?? action, ConfirmButtons.YesNo, ConfirmIcon.Warning,
            new ConfirmButtonOptions
            {
                Button1Props = new ButtonProps() { ChildContent = action, Type = ButtonType.Primary },
                Button2Props = new ButtonProps()
                    { ChildContent = Resources.ResourceManager.GetString(nameof(Resources.Cancel), Resources.Culture) }
            });
    }
}
