using System.Linq.Expressions;
using System.Reflection;
using Hangfire;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace PowerShellUniversal;

/// <summary>
/// This node's row in the Computer table, and methods run on a computer. The row is found by the
/// node name (INodeNameService when registered, else the NodeName setting, else the machine
/// name) and created on first use. A method for this computer runs in the background on a scope
/// of its own; one for another computer is queued as a Hangfire job on that computer's queue (its
/// name in lower case, letters and digits only, as NodeNameService names the queue a node works).
/// </summary>
[Service(typeof(IComputerService), ServiceLifetime.Transient)]
public class ComputerService : IComputerService
{
    private readonly IDatabase _database;
    private readonly IConfiguration _configuration;
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<ComputerService> _logger;
    private static readonly SemaphoreSlim Creating = new(1, 1);

    public ComputerService(IDatabase database, IConfiguration configuration, IServiceProvider serviceProvider, ILogger<ComputerService> logger)
    {
        _database = database;
        _configuration = configuration;
        _serviceProvider = serviceProvider;
        _logger = logger;
    }

    private string NodeName => _serviceProvider.GetService<INodeNameService>()?.GetNodeName()
        ?? (string.IsNullOrEmpty(_configuration["NodeName"]) ? Environment.MachineName : _configuration["NodeName"]);

    public bool IsOnline => GetThisComputer().Status != ComputerStatus.Offline;

    public Computer GetThisComputer() => GetThisComputerAsync().GetAwaiter().GetResult();

    public async Task<Computer> GetThisComputerAsync()
    {
        var name = NodeName;
        var computer = await _database.GetTable<Computer>().FirstOrDefaultAsync(m => m.Name == name);
        if (computer != null)
        {
            return computer;
        }

        // The row is looked for again and created under a lock, so that two first callers don't
        // each insert one (a later read would find the first, not the one the other updated).
        await Creating.WaitAsync();
        try
        {
            return await _database.GetTable<Computer>().FirstOrDefaultAsync(m => m.Name == name)
                ?? await _database.GetTable<Computer>().InsertAsync(new Computer { Name = name, HeartBeat = DateTime.UtcNow, Status = ComputerStatus.Online });
        }
        finally
        {
            Creating.Release();
        }
    }

    public Computer GetComputer(string computerName) => _database.GetTable<Computer>().FirstOrDefault(m => m.Name == computerName);

    public Task UpdateComputerAsync(Computer computer) => _database.GetTable<Computer>().UpdateAsync(computer);

    public Task DeleteAsync(Computer computer) => _database.GetTable<Computer>().DeleteAsync(computer);

    public async Task SetLoadingInfoAsync(string state, bool clear = false)
    {
        var computer = await GetThisComputerAsync();
        computer.LoadingInfo = clear ? null : state;
        computer.Status = clear ? ComputerStatus.Online : ComputerStatus.Loading;
        await UpdateComputerAsync(computer);
    }

    public async Task SetOnlineAsync()
    {
        var computer = await GetThisComputerAsync();
        computer.Status = ComputerStatus.Online;
        computer.HeartBeat = DateTime.UtcNow;
        await UpdateComputerAsync(computer);
    }

    public void RunMethod<T>(Expression<Action<T>> method) => RunMethod(NodeName, method);

    public void RunMethod<T>(string computerName, Expression<Action<T>> method)
    {
        if (!string.Equals(computerName, NodeName, StringComparison.OrdinalIgnoreCase))
        {
            _serviceProvider.GetRequiredService<IBackgroundJobClient>().Enqueue(QueueOf(computerName), method);
            return;
        }

        // The call is taken apart so that a Task it returns is awaited and its failure logged.
        var call = (MethodCallExpression)method.Body;
        var arguments = call.Arguments.Select(m => Expression.Lambda(m).Compile().DynamicInvoke()).ToArray();
        var scopeFactory = _serviceProvider.GetRequiredService<IServiceScopeFactory>();
        _ = Task.Run(async () =>
        {
            using var scope = scopeFactory.CreateScope();
            try
            {
                var target = scope.ServiceProvider.GetService<T>() ?? ActivatorUtilities.CreateInstance<T>(scope.ServiceProvider);
                if (call.Method.Invoke(target, arguments) is Task task)
                {
                    await task;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex is TargetInvocationException { InnerException: not null } ? ex.InnerException : ex, "{Method} failed on {ComputerName}.", method, computerName);
            }
        });
    }

    /// <summary>
    /// A recurring Hangfire job on this node's queue.
    /// </summary>
    public void ScheduleMethod<T>(string id, string cron, Expression<Action<T>> method) =>
        _serviceProvider.GetRequiredService<IRecurringJobManager>().AddOrUpdate(id, QueueOf(NodeName), method, cron);

    public void UnscheduleMethod<T>(string id) => _serviceProvider.GetRequiredService<IRecurringJobManager>().RemoveIfExists(id);

    private static string QueueOf(string computerName) => new(computerName.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());

    // Computer groups and random group members have no caller in the server's build; the group
    // services that would answer them are not part of it.
    public bool ComputerInAnyGroup(IEnumerable<string> groupNames) => throw new NotSupportedException();

    public bool ComputerInGroup(string groupName) => throw new NotSupportedException();

    public Task<bool> ComputerInGroupAsync(string nodeName, string groupName) => throw new NotSupportedException();

    public Task<string> GetRandomComputerFromGroupAsync(string group) => throw new NotSupportedException();

    public Task<IEnumerable<string>> GetAllComputerGroupAsync(string group) => throw new NotSupportedException();
}
