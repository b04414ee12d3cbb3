using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.DataProtection.EntityFrameworkCore;
using Microsoft.AspNetCore.DataProtection.KeyManagement;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Logging;

namespace PowerShellUniversal.Extensibility.Persistence
{
    /// <summary>
    /// Wires up IXmlRepository to use a DbContext created by IEFContextFactory to use
    /// PSU's connection pooling and database type agnostic repo implementation.
    /// </summary>
    public static class EntityFrameworkCoreDataProtectionExtensions
    {
        /// <summary>
        /// Replaces the key manager's XmlRepository with DataProtectionRepo, so contexts come from
        /// IEFContextFactory instead of a DbContext registered directly in the container.
        /// </summary>
        public static IDataProtectionBuilder PersistKeysToEfFactory<TContext>(this IDataProtectionBuilder builder)
            where TContext : PSUDataContext, IDataProtectionKeyContext
        {
            builder.Services.AddSingleton<IConfigureOptions<KeyManagementOptions>>(services =>
            {
                return new ConfigureOptions<KeyManagementOptions>(options =>
                {
                    // The repository gets the root service provider and creates its own scopes for
                    // each read and write.
                    options.XmlRepository = new DataProtectionRepo<TContext>(services);
                });
            });

            return builder;
        }
    }
}
