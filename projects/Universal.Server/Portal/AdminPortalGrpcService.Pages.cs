using Grpc.Core;
using Microsoft.Extensions.Logging;
using PowerShellUniversal;
using V1 = Daldevel.PowerShellUniversal.Admin.V1;

namespace Universal.Server.Services.Admin;

/// <summary>
/// Avalonia portal pages as the admin console opens them: OpenPage starts a session with one
/// portal worker for the page and one for each widget its XAML places, and answers each part's
/// XAML and values; InvokePage hands a part's changed inputs and a command to its worker and
/// answers the values the script set. A page or worker that fails answers FailedPrecondition; a
/// failed call closes the session, so the console opens the page again.
/// </summary>
internal sealed partial class AdminPortalGrpcService
{
    public override async Task<V1.PortalPageView> OpenPage(V1.OpenPortalPageRequest request, ServerCallContext context)
    {
        var identity = await RequirePortalAsync(context);
        var page = _database.Get<PortalPage>().ToArray().FirstOrDefault(item => string.Equals(item.Name, request.Name, StringComparison.OrdinalIgnoreCase))
            ?? throw AdminGrpc.NotFound("PortalPage");
        RequirePage(page, context);
        if (page.Type != PortalContentType.Avalonia)
        {
            throw Precondition("The portal page is not an Avalonia page.");
        }

        try
        {
            var definitions = await DefinitionsAsync(page, context);
            using var scope = Context(identity, context);
            return await _pageSessions.OpenAsync(identity.Id, page.Name!, definitions, scope.Context.Id.ToString(), context.CancellationToken);
        }
        catch (Exception exception) when (IsPortalFailure(exception))
        {
            _logger.LogWarning(exception, "Unable to open portal page {Name}.", page.Name);
            throw Precondition(exception.Message);
        }
    }

    public override async Task<V1.PortalPageInstance> InvokePage(V1.InvokePortalPageRequest request, ServerCallContext context)
    {
        var identity = await RequirePortalAsync(context);
        PortalPageSessionManager.PageSession session;
        try
        {
            session = _pageSessions.Require(request.SessionId, identity.Id);
        }
        catch (KeyNotFoundException)
        {
            throw AdminGrpc.NotFound("PortalSession");
        }

        try
        {
            using var scope = Context(identity, context);
            return await _pageSessions.InvokeAsync(session, request.InstanceId, request.Sequence, request.Changes, request.Command,
                request.Argument, scope.Context.Id.ToString(), context.CancellationToken);
        }
        catch (Exception exception) when (IsPortalFailure(exception))
        {
            await CloseAfterFailureAsync(request.SessionId, identity.Id);
            throw Precondition(exception.Message);
        }
    }
}
