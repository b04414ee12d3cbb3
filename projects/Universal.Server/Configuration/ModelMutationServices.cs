using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal.Interfaces;
using PowerShellUniversal.Platform;

namespace PowerShellUniversal.Configuration;

/// <summary>
/// The admin services' read-check-write of one record: the record is read afresh, the caller's
/// callback checks (and for updates changes) it, and the record's model service writes it, all
/// under one lock per type, so that two consoles editing the same record can't both pass the
/// caller's revision check. A missing record answers null (update) or false (delete).
/// </summary>
internal static class ModelMutation
{
    internal static async Task<T> RunAsync<T>(SemaphoreSlim gate, Func<Task<T>> work, CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken);
        try { return await work(); }
        finally { gate.Release(); }
    }
}

[Service(typeof(IAuthenticationMethodMutationService), ServiceLifetime.Transient, RequiresDatabase = true)]
public class AuthenticationMethodMutationService(IDatabase database, IModelService<AuthenticationMethod> methods) : IAuthenticationMethodMutationService
{
    private static readonly SemaphoreSlim Gate = new(1, 1);

    public Task<AuthenticationMethod> CreateAsync(AuthenticationMethod item, Func<AuthenticationMethod, CancellationToken, Task> validateAsync, CancellationToken cancellationToken) =>
        ModelMutation.RunAsync(Gate, async () =>
        {
            await validateAsync(item, cancellationToken);
            return await methods.CreateAsync(new ModelOperationContext<AuthenticationMethod>(item));
        }, cancellationToken);

    public Task<AuthenticationMethod> UpdateAsync(long id, Func<AuthenticationMethod, CancellationToken, Task> prepareAsync, CancellationToken cancellationToken) =>
        ModelMutation.RunAsync(Gate, async () =>
        {
            if (database.GetTable<AuthenticationMethod>().Get(id) is not { } item)
                return null;
            await prepareAsync(item, cancellationToken);
            return await methods.UpdateAsync(new ModelOperationContext<AuthenticationMethod>(item));
        }, cancellationToken);

    public Task<bool> DeleteAsync(long id, Func<AuthenticationMethod, CancellationToken, Task> validateAsync, CancellationToken cancellationToken) =>
        ModelMutation.RunAsync(Gate, async () =>
        {
            if (database.GetTable<AuthenticationMethod>().Get(id) is not { } item)
                return false;
            await validateAsync(item, cancellationToken);
            await methods.DeleteAsync(new ModelOperationContext<AuthenticationMethod>(item));
            return true;
        }, cancellationToken);
}

/// <summary>
/// The callbacks get the endpoint's script as it stands: its file's text for a file-backed route,
/// else the stored script block.
/// </summary>
[Service(typeof(IEndpointMutationService), ServiceLifetime.Transient, RequiresDatabase = true)]
public class EndpointMutationService(IDatabase database, IModelService<Endpoint> endpoints, IPathService paths, IFileService files) : IEndpointMutationService
{
    private static readonly SemaphoreSlim Gate = new(1, 1);

    public Task<Endpoint> UpdateAsync(long id, Func<Endpoint, string, CancellationToken, Task> prepareAsync, CancellationToken cancellationToken) =>
        ModelMutation.RunAsync(Gate, async () =>
        {
            if (database.GetTable<Endpoint>().Get(id) is not { } item)
                return null;
            await prepareAsync(item, await ContentAsync(item), cancellationToken);
            return await endpoints.UpdateAsync(new ModelOperationContext<Endpoint>(item));
        }, cancellationToken);

    public Task<bool> DeleteAsync(long id, Func<Endpoint, string, CancellationToken, Task> validateAsync, CancellationToken cancellationToken) =>
        ModelMutation.RunAsync(Gate, async () =>
        {
            if (database.GetTable<Endpoint>().Get(id) is not { } item)
                return false;
            await validateAsync(item, await ContentAsync(item), cancellationToken);
            await endpoints.DeleteAsync(new ModelOperationContext<Endpoint>(item));
            return true;
        }, cancellationToken);

    private async Task<string> ContentAsync(Endpoint item) =>
        string.IsNullOrWhiteSpace(item.Path) || !string.IsNullOrWhiteSpace(item.Module)
            ? item.ScriptBlock ?? ""
            : await files.ReadAllTextAsync(paths.GetEndpointPath(item));
}
