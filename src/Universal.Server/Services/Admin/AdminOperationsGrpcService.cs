/*
 * Thin gRPC front for the operation registry. Get and cancel turn a null result into a not-found
 * error, and watch streams events until the registry stops or the call is canceled.
 */
using Daldevel.PowerShellUniversal.Admin.V1;
using Grpc.Core;

namespace Universal.Server.Services.Admin;

internal sealed class AdminOperationsGrpcService(AdminOperationRegistry registry) :
    OperationsService.OperationsServiceBase
{
    public override Task<Operation> GetOperation(
        GetOperationRequest request,
        ServerCallContext context) =>
        Task.FromResult(registry.Get(request.OperationId) ?? throw AdminGrpc.NotFound("Operation"));

    /// <summary>
    /// The registry returns null only for an unknown id; for a known id it throws before reaching
    /// this point.
    /// </summary>
    public override Task<Operation> CancelOperation(
        CancelOperationRequest request,
        ServerCallContext context) =>
        Task.FromResult(registry.Cancel(request.OperationId) ?? throw AdminGrpc.NotFound("Operation"));

    public override Task WatchOperation(
        WatchOperationRequest request,
        IServerStreamWriter<OperationEvent> responseStream,
        ServerCallContext context) =>
        registry.WatchAsync(request.OperationId, request.AfterSequence, responseStream,
            context.CancellationToken);
}
