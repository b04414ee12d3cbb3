/*
 * Gives EF Core's design-time tools the Elsa runtime context, built by the shared base.
 */
using Elsa.Persistence.EFCore.Modules.Runtime;

namespace PowerShellUniversal.Workflows;

internal sealed class RuntimeElsaDesignTimeDbContextFactory : ElsaDesignTimeDbContextFactoryBase<RuntimeElsaDbContext>;
