using System.Threading.Tasks;
using AntDesign;

namespace PowerShellUniversal;

/// <summary>The console's yes/no question before a change (a delete), on AntDesign's confirmation dialog.</summary>
public static class ConfirmServiceExtensions
{
    public static Task<ConfirmResult> Confirm(this IConfirmService confirmService, string content, string title) =>
        confirmService.Show(content, title, ConfirmButtons.YesNo, ConfirmIcon.Warning);
}
