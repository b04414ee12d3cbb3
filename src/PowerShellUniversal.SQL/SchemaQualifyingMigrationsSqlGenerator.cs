using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations;
using Microsoft.EntityFrameworkCore.Update;

namespace PowerShellUniversal.SQL
{
    /// <summary>
    /// The SQL Server migrations generator, extended to write the CREATE TABLE statements it emits for a
    /// <see cref="PsuDbContext"/> into that context's configured migration schema.
    /// </summary>
    /// <remarks>
    /// A schema already set on the operation wins; only operations without one are qualified.
    /// </remarks>
    internal sealed class SchemaQualifyingMigrationsSqlGenerator(
        MigrationsSqlGeneratorDependencies dependencies,
        ICommandBatchPreparer commandBatchPreparer) : SqlServerMigrationsSqlGenerator(dependencies, commandBatchPreparer)
    {
        protected override void Generate(CreateTableOperation operation, Microsoft.EntityFrameworkCore.Metadata.IModel? model, MigrationCommandListBuilder builder, bool terminate = true)
        {
            // The schema is read from the context running the migration; contexts other than
            // PsuDbContext, or a blank schema, leave the operation unchanged.
            var schema = (Dependencies.CurrentContext.Context as PsuDbContext)?.MigrationSchema;
            if (string.IsNullOrWhiteSpace(schema) || !string.IsNullOrEmpty(operation.Schema))
            {
                base.Generate(operation, model, builder, terminate);
                return;
            }

            // Qualify the operation only for the duration of the call rather than copying it.
            operation.Schema = schema;
            try
            {
                base.Generate(operation, model, builder, terminate);
            }
            finally
            {
                // Cleared even if generation throws; this always ends with no schema, since only
                // operations that had none reach here.
                operation.Schema = null;
            }
        }
    }
}
