using System;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace PowerShellUniversal
{
    /// <summary>
    /// A feature that supplies the database provider.
    /// </summary>
    public interface IDatabaseFeature : IFeature
    {
        /// <summary>
        /// Indicates that the database provider returns singleton objects.
        /// </summary>
        bool Singleton { get; }

      
        /// <summary>
        /// Resolves the database instance from the service provider.
        /// </summary>
        IDatabase GetDatabase(IServiceProvider serviceProvider);

        /// <summary>
        /// Prepares the database provider.
        /// </summary>
        void InitializeDatabase(IConfiguration configuration, ILogger logger);
    }
}
