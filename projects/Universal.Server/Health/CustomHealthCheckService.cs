using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PowerShellUniversal.Platform;
using UniversalAutomation;
using UniversalAutomation.Services;

namespace PowerShellUniversal.Health
{
    /// <summary>
    /// The custom health checks New-PSUHealthCheck creates (over gRPC when not in configuration
    /// mode): stored rows, written back to healthChecks.ps1 when the caller asks for it.
    /// </summary>
    [Service(typeof(IModelService<CustomHealthCheck>), ServiceLifetime.Transient, true, RequiresDatabase = true)]
    public class CustomHealthCheckService : IModelService<CustomHealthCheck>
    {
        private readonly IDatabase _database;
        private readonly IPowerShellSerializer _serializer;

        public CustomHealthCheckService(IDatabase database, IPowerShellSerializer serializer)
        {
            _database = database;
            _serializer = serializer;
        }

        [Permission("platform.healthchecks", "create")]
        public Task<CustomHealthCheck> CreateAsync(ModelOperationContext<CustomHealthCheck> context) => ManagementModelMutation.RunWithConfigurationAsync(async () =>
        {
            // Checks are told apart by name (CustomHealthCheck.Equals), so a second one of the
            // same name is refused.
            if (_database.Get<CustomHealthCheck>().Any(m => m.Equals(context.Item)))
            {
                throw new Exception("Health check already exists.");
            }

            var item = await _database.InsertAsync(context.Item);
            await SerializeAsync(context);
            return item;
        });

        [Permission("platform.healthchecks", "delete")]
        public Task DeleteAsync(ModelOperationContext<CustomHealthCheck> context) => ManagementModelMutation.RunWithConfigurationAsync(async () =>
        {
            await _database.DeleteAsync(context.Item);
            await SerializeAsync(context);
        });

        [Permission("platform.healthchecks", "update")]
        public Task<CustomHealthCheck> UpdateAsync(ModelOperationContext<CustomHealthCheck> context) => ManagementModelMutation.RunWithConfigurationAsync(async () =>
        {
            await _database.UpdateAsync(context.Item);
            await SerializeAsync(context);
            return context.Item;
        });

        [Permission("platform.healthchecks", "read")]
        public async Task<CustomHealthCheck> Get(LongRequest id) => await _database.GetTable<CustomHealthCheck>().GetAsync(id);

        [Permission("platform.healthchecks", "read")]
        public async Task<IEnumerable<CustomHealthCheck>> GetAll() => await _database.GetTable<CustomHealthCheck>().GetAsync();

        private Task SerializeAsync(ModelOperationContext<CustomHealthCheck> context) =>
            context.Serialize ? _serializer.SerializeToFileAsync<CustomHealthCheck, string>(m => m.Name) : Task.CompletedTask;
    }

    /// <summary>
    /// Keeps the custom health checks (New-PSUHealthCheck) in the healthChecks.ps1 configuration file.
    /// </summary>
    [Service(typeof(IConfigurationScript))]
    public class HealthChecksConfigurationScript : ConfigurationScript<CustomHealthCheck>
    {
        public HealthChecksConfigurationScript(IConfigurationService configurationService, IDatabase database, ILogger<ConfigurationScript<CustomHealthCheck>> logger, IServiceProvider serviceProvider)
            : base(configurationService, database, logger, serviceProvider)
        {
        }

        public override string FileName => "healthChecks.ps1";

        public override IEnumerable<CustomHealthCheck> GetExistingItems() => Database.GetTable<CustomHealthCheck>().ToArray();
    }
}
