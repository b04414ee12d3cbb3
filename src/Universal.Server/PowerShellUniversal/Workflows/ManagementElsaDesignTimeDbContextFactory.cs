/*
 * Gives EF Core's design-time tools the Elsa management context, built by the shared base.
 */
using Elsa.Persistence.EFCore.Modules.Management;

namespace PowerShellUniversal.Workflows;

internal sealed class ManagementElsaDesignTimeDbContextFactory : ElsaDesignTimeDbContextFactoryBase<ManagementElsaDbContext>;
