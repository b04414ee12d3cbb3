using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PowerShellUniversal;

/// <summary>
/// What the classic console's pages know of the signed-in user, cascaded from the router
/// (Pages/Shared/CascadingConsoleState.razor): the identity, its roles, whether it may edit, the
/// time zone dates are shown in (null: the server's) and a reload after the user's settings change.
/// </summary>
public class ConsoleState
{
    public Identity? Identity { get; set; }
    public IReadOnlyCollection<string> Roles { get; set; } = Array.Empty<string>();
    public bool CanEdit { get; set; }
    public TimeZoneInfo? TimeZone { get; set; }
    public Func<Task>? Reload { get; set; }
}
