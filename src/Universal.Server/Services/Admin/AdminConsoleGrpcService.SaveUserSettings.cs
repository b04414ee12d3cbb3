/*
 * Saves a partial update of the calling editor's admin settings. The update mask must name only
 * fields from a fixed set, and the request must carry an expected revision. Page size and the WASM
 * console choice get extra checks before anything is written. Only the masked fields are copied
 * inside the identity service's update callback. The response is a fresh settings snapshot read
 * back through GetUserSettings, so it reflects what was stored.
 */
using Daldevel.PowerShellUniversal.Admin.V1;
using Grpc.Core;
using PowerShellUniversal;
using UniversalAutomation.ViewModels;

namespace Universal.Server.Services.Admin;

internal sealed partial class AdminConsoleGrpcService : ConsoleService.ConsoleServiceBase
{
    public override async Task<UserSettingsSnapshot> SaveUserSettings(SaveUserSettingsRequest request, ServerCallContext context)
    {
        var identity = await GetEditorIdentityAsync(context);
        var value = request.Settings ?? throw AdminGrpc.Invalid(nameof(AdminMessageIds.RequiredFields));
        // A missing mask becomes an empty set, which the next check rejects. Duplicate paths
        // collapse, and matching is ordinal, so "Page_Size" is not accepted.
        var fields = request.UpdateMask?.Paths.ToHashSet(StringComparer.Ordinal) ?? [];
        var allowed = new HashSet<string>(StringComparer.Ordinal)
        {
            "app_code_by_default",
            "show_get_started",
            "menu",
            "page_size",
            "use_wasm_admin_console"
        };
        if (fields.Count == 0 || fields.Any(field => !allowed.Contains(field)) || string.IsNullOrWhiteSpace(request.ExpectedRevision))
        {
            throw AdminGrpc.Invalid(nameof(AdminMessageIds.RequiredFields));
        }

        // This only runs when page_size is masked, so an unmasked PageSize of 25 is ignored, while
        // a masked 25 is rejected.
        if (fields.Contains("page_size") && value.PageSize is not 10 and not 20 and not 50 and not 100)
        {
            throw AdminGrpc.Invalid(nameof(AdminMessageIds.RequiredFields));
        }

        // The console choice can only be saved while the host offers it, and the check runs even
        // when the new value is false.
        if (fields.Contains("use_wasm_admin_console"))
        {
            var wasmHost = context.GetHttpContext().RequestServices.GetRequiredService<WasmAdminConsoleHost>();
            if (!wasmHost.Offered)
            {
                throw new RpcException(new Status(StatusCode.FailedPrecondition, nameof(AdminMessageIds.AdminConsoleChoiceUnavailable)));
            }
        }

        // The zone is resolved only to shape the returned snapshot; this method never writes it to
        // the stored settings.
        var zone = ResolveUserTimeZone(value.TimeZoneId);
        // The menu is read before the update begins, so anything ReadUserMenu raises stops the
        // save before the revision check or any write.
        var menu = fields.Contains("menu") ? ReadUserMenu(value.Menu) : null;
        await _identityService.UpdateIdentitySettingsAsync(identity.Id, current =>
        {
            // The revision is compared inside the update, so a save based on settings that have
            // changed since they were read is refused before anything is written.
            if (UserSettingsRevision(current) != request.ExpectedRevision)
            {
                throw new RpcException(new Status(StatusCode.Aborted, "EditorConflict"));
            }

            if (fields.Contains("app_code_by_default"))
            {
                current.AppCodeByDefault = value.AppCodeByDefault;
            }

            if (fields.Contains("menu"))
            {
                // This is set under the same condition that read the menu above.
                current.MenuLayout = menu!;
            }

            if (fields.Contains("show_get_started"))
            {
                current.ShowGetStarted = value.ShowGetStarted;
            }

            if (fields.Contains("page_size"))
            {
                current.PageSize = value.PageSize;
            }

            if (fields.Contains("use_wasm_admin_console"))
            {
                current.UseWasmAdminConsole = value.UseWasmAdminConsole;
            }
        });

        return await GetUserSettings(new UserSettingsRequest { TimeZone = zone.Id }, context);
    }
}
