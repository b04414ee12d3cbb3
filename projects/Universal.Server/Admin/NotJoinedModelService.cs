using Grpc.Core;
using PowerShellUniversal;
using PowerShellUniversal.Platform;

namespace Universal.Server.Services.Admin;

/// <summary>
/// Stands for a model service whose part is not in this build yet (portal pages and widgets), so
/// that the admin services that take one are still built: each call of it answers Unimplemented.
/// The part's own [Service] registration replaces it.
/// </summary>
internal sealed class NotJoinedModelService<T> : IModelService<T> where T : IModel
{
    private static RpcException NotJoined() => AdminGrpc.Unimplemented($"The {typeof(T).Name} model service");

    public Task<T> CreateAsync(ModelOperationContext<T> context) => throw NotJoined();
    public Task DeleteAsync(ModelOperationContext<T> context) => throw NotJoined();
    public Task<T> UpdateAsync(ModelOperationContext<T> context) => throw NotJoined();
    public Task<T> Get(LongRequest id) => throw NotJoined();
    public Task<IEnumerable<T>> GetAll() => throw NotJoined();
}
