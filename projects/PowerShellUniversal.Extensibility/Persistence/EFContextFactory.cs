using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.DataProtection.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal.Extensibility;

namespace PowerShellUniversal;

/// <summary>
/// Hands out the contexts that EFTable, EFDatabase and the data protection key store work on.
/// The caller disposes each context it gets.
/// </summary>
public class EFContextFactory : IEFContextFactory
{
    private readonly IServiceProvider _serviceProvider;

    public EFContextFactory(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    /// <summary>
    /// local: a context on the configuration-file database (IConfigurationFileDatabase, which
    /// must be an ILocalDatabase); otherwise a context from the registered IDbContextFactory.
    /// Every context is new and opens its own connection, which is what newConnection asks for.
    /// </summary>
    public PSUDataContext GetContext<TContext>(bool local = false, bool newConnection = false) where TContext : PSUDataContext, IDataProtectionKeyContext
    {
        if (local)
        {
            return CreateLocal<TContext>();
        }

        return _serviceProvider.GetRequiredService<IDbContextFactory<TContext>>().CreateDbContext();
    }

    public async Task<PSUDataContext> GetContextAsync<TContext>(bool local = false, bool newConnection = false) where TContext : PSUDataContext
    {
        if (local)
        {
            return CreateLocal<TContext>();
        }

        return await _serviceProvider.GetRequiredService<IDbContextFactory<TContext>>().CreateDbContextAsync().ConfigureAwait(false);
    }

    private TContext CreateLocal<TContext>() where TContext : PSUDataContext
    {
        var localDatabase = _serviceProvider.GetService<IConfigurationFileDatabase>() as ILocalDatabase
            ?? throw new InvalidOperationException("No local configuration file database is registered.");

        // The provider contexts take their connection string in the constructor.
        return (TContext)Activator.CreateInstance(typeof(TContext), localDatabase.ConnectionString);
    }
}
