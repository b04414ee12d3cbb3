/*
 * Exposes module administration over gRPC. Each call is forwarded to the module administration
 * service together with the caller's identity from the underlying HTTP request and the call's
 * cancellation token. When the backing call returns nothing, the method replies with an empty
 * acknowledgement only after that call completes, so an exception reaches the client instead of a
 * success reply. The four single-module calls (get, save, delete and reload) run under the UI
 * culture named in the request context, so localized resource lookups made during those calls use
 * the requested language.
 */
using System.Globalization;
using Daldevel.PowerShellUniversal.Admin.V1;
using Grpc.Core;
using ModuleAdministration = global::Universal.Server.Services.ModuleManagement.ModuleAdministration;

namespace Universal.Server.Services.Admin;

/// <summary>Protobuf adapter for the tenant-neutral PowerShell module administration service.</summary>
internal sealed class AdminModuleGrpcService(ModuleAdministration modules) :
    ModuleAdministrationService.ModuleAdministrationServiceBase
{
    /// <summary>
    /// The request body is not passed on; only the user and the token reach the service.
    /// </summary>
    public override Task<ModuleOptions> GetOptions(ModuleRequest request, ServerCallContext context) =>
        modules.GetOptionsAsync(context.GetHttpContext().User, context.CancellationToken);

    public override Task<ModuleList> ListInstalledModules(ModuleRequest request, ServerCallContext context) =>
        modules.ListInstalledAsync(context.GetHttpContext().User, request, context.CancellationToken);

    public override Task<ModuleList> ListCustomModules(ModuleRequest request, ServerCallContext context) =>
        modules.ListCustomAsync(context.GetHttpContext().User, request, context.CancellationToken);

    public override Task<DiscoverModulesResponse> DiscoverModules(
        DiscoverModulesRequest request,
        ServerCallContext context) =>
        modules.DiscoverAsync(context.GetHttpContext().User, request, context.CancellationToken);

    public override async Task<ModuleAcknowledgement> InstallGalleryModule(
        InstallGalleryModuleRequest request,
        ServerCallContext context)
    {
        await modules.InstallAsync(context.GetHttpContext().User, request, context.CancellationToken);
        return new ModuleAcknowledgement();
    }

    public override Task<ModuleSourceList> ListModuleSources(ModuleRequest request, ServerCallContext context) =>
        modules.ListSourcesAsync(context.GetHttpContext().User, request, context.CancellationToken);

    public override Task<ModuleSourceDefinition> RegisterModuleSource(
        RegisterModuleSourceRequest request,
        ServerCallContext context) =>
        modules.RegisterSourceAsync(context.GetHttpContext().User, request, context.CancellationToken);

    public override async Task<ModuleAcknowledgement> UnregisterModuleSource(
        ModuleRequest request,
        ServerCallContext context)
    {
        await modules.UnregisterSourceAsync(context.GetHttpContext().User, request, context.CancellationToken);
        return new ModuleAcknowledgement();
    }

    /// <summary>
    /// Wrapped in WithCultureAsync, unlike the list and source calls above, which run under
    /// whatever culture is already current.
    /// </summary>
    public override Task<ModuleDefinition> GetModule(ModuleRequest request, ServerCallContext context) =>
        WithCultureAsync(request.Context,
            () => modules.GetAsync(context.GetHttpContext().User, request, context.CancellationToken));

    public override Task<ModuleDefinition> SaveModule(SaveModuleRequest request, ServerCallContext context) =>
        WithCultureAsync(request.Context,
            () => modules.SaveAsync(context.GetHttpContext().User, request, context.CancellationToken));

    public override Task<ModuleAcknowledgement> DeleteModule(ModuleRequest request, ServerCallContext context) =>
        WithCultureAsync(request.Context, async () =>
        {
            await modules.DeleteAsync(context.GetHttpContext().User, request, context.CancellationToken);
            return new ModuleAcknowledgement();
        });

    public override Task<ModuleAcknowledgement> ReloadModule(ModuleRequest request, ServerCallContext context) =>
        WithCultureAsync(request.Context, async () =>
        {
            await modules.ReloadAsync(context.GetHttpContext().User, request, context.CancellationToken);
            return new ModuleAcknowledgement();
        });

    /// <summary>
    /// Runs the action with CurrentUICulture set to the request locale, then restores the caller's
    /// culture even if the action or the culture lookup throws. For example, Locale "de-DE" runs
    /// the action under the German UI culture, while a null context or a blank Locale leaves the
    /// current culture untouched.
    /// </summary>
    private static async Task<T> WithCultureAsync<T>(
        RequestContext? request,
        Func<Task<T>> action)
    {
        // Captured before any change so that the finally block can put it back.
        var previous = CultureInfo.CurrentUICulture;
        try
        {
            if (!string.IsNullOrWhiteSpace(request?.Locale))
            {
                try
                {
                    // GetCultureInfo throws CultureNotFoundException for a name it does not
                    // recognize. That exception is turned into an AdminGrpc.Invalid error that
                    // carries the framework message, and the finally block still restores the
                    // culture.
                    CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo(request.Locale);
                }
                catch (CultureNotFoundException ex)
                {
                    throw AdminGrpc.Invalid(ex.Message);
                }
            }

            // Awaited inside the try so the culture stays set for the whole asynchronous action,
            // not just its synchronous start.
            return await action();
        }
        finally
        {
            CultureInfo.CurrentUICulture = previous;
        }
    }
}
