/*
 * After the first render that has an identity and an invitation allowed for these settings, marks
 * the invitation as shown in the stored identity settings and in the local copies, then asks the
 * user with a centered confirm dialog. Accepting stores the console opt-in the same way and
 * reloads the page.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Localization;
using Microsoft.AspNetCore.Components;
using AntDesign;
using Universal.Server;
using Universal.Server.Translations;
using UniversalAutomation;

namespace PowerShellUniversal;

public class WasmConsoleInvitation : ComponentBase
{
    /// <summary>
    /// Set before any await, so a render that happens while the updates or the dialog are pending
    /// returns early instead of opening a second dialog.
    /// </summary>
    private bool _shown;

    [Inject] private IStringLocalizer<Resources> Loc { get; set; }
    [Inject] private WasmAdminConsoleHost ConsoleHost { get; set; }
    [Inject] private IIdentityService IdentityService { get; set; }
    [Inject] private NavigationManager NavigationManager { get; set; }
    [Inject] private ModalService ModalService { get; set; }
    [Parameter] public Identity Identity { get; set; }
    [Parameter] public IdentitySettings Settings { get; set; }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (_shown || Identity == null || !ConsoleHost.ShouldInvite(Settings))
            return;

        _shown = true;
        await IdentityService.UpdateIdentitySettingsAsync(Identity.Id, settings =>
        {
            settings.WasmAdminConsoleInvitationShown = true;
        });
        // Keeps the parameter object and the identity's serialized settings in line with the
        // stored update.
        Settings.WasmAdminConsoleInvitationShown = true;
        Identity.Settings = System.Text.Json.JsonSerializer.Serialize(Settings);

        if (await ModalService.ConfirmAsync(new ConfirmOptions
        {
            Title = Loc["TryNewAdminConsole"].ToString(),
            Content = Loc["TryNewAdminConsoleDescription"].ToString(),
            OkText = Loc["TryNewAdminConsoleAccept"].ToString(),
            CancelText = Loc["TryNewAdminConsoleDecline"].ToString(),
            Centered = true
        }))
        {
            await IdentityService.UpdateIdentitySettingsAsync(Identity.Id, settings =>
            {
                settings.UseWasmAdminConsole = true;
            });
            Settings.UseWasmAdminConsole = true;
            Identity.Settings = System.Text.Json.JsonSerializer.Serialize(Settings);
            // A null value removes the console query parameter, and forceLoad makes this a full
            // page reload.
            NavigationManager.NavigateTo(NavigationManager.GetUriWithQueryParameter("console", (string)null), true);
        }
    }
}
