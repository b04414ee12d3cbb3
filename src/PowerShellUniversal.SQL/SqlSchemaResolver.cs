using System;
using System.Data.Common;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace PowerShellUniversal.SQL
{
    /// <summary>The schema a SQL Server database's tables must be in, and where it came from.</summary>
    internal enum SqlSchemaSource
    {
        /// <summary>A schema set by the user in Data:Schema.</summary>
        Configuration,

        /// <summary>The default schema of the account PowerShell Universal connects as.</summary>
        AccountDefault,

        /// <summary>Nothing set and no default schema found, so dbo is used.</summary>
        Fallback
    }

    /// <summary>What a probe of the SQL Server connection found about where existing tables live.</summary>
    internal sealed record SqlSchemaProbe(string? HistorySchema, string? DefaultSchema);

    /// <summary>The schema PowerShell Universal uses for its tables on a SQL Server database.</summary>
    internal sealed record SqlSchemaSelection(string TableSchema, string HistorySchema, SqlSchemaSource Source);

    /// <summary>Chooses the schema PowerShell Universal's tables are built in.</summary>
    /// <remarks>
    /// The table schema comes from Data:Schema, else the connecting account's default schema, else dbo.
    /// An existing migrations history table is used wherever it already is.
    /// </remarks>
    internal static class SqlSchemaResolver
    {
        internal const string FallbackSchema = "dbo";

        /// <summary>
        /// The history table is looked up unqualified, so it resolves by the login's name
        /// resolution. SCHEMA_NAME() can name a schema that does not exist, so the default is
        /// returned only when SCHEMA_ID finds it, else NULL.
        /// </summary>
        private const string ProbeSql =
            "SELECT OBJECT_SCHEMA_NAME(OBJECT_ID(N'[__EFMigrationsHistory]')) AS HistorySchema, "
            + "CASE WHEN SCHEMA_ID(SCHEMA_NAME()) IS NULL THEN NULL ELSE SCHEMA_NAME() END AS DefaultSchema";

        /// <summary>Probes <paramref name="probeContext"/>'s connection and chooses a schema from what it finds.</summary>
        internal static SqlSchemaSelection Resolve(DbContext probeContext, string? configuredSchema)
        {
            ArgumentNullException.ThrowIfNull(probeContext);
            // The probe runs before the choice, so a configured schema is checked against the live
            // account's default.
            return Choose(Probe(probeContext), configuredSchema);
        }

        internal static SqlSchemaSelection Choose(SqlSchemaProbe probe, string? configuredSchema)
        {
            ArgumentNullException.ThrowIfNull(probe);

            string tableSchema;
            SqlSchemaSource source;
            if (!string.IsNullOrWhiteSpace(configuredSchema))
            {
                // Trimmed so surrounding spaces in Data:Schema do not cause a mismatch, e.g. "
                // Sales " against default "sales".
                tableSchema = ChooseConfigured(configuredSchema.Trim(), probe);
                source = SqlSchemaSource.Configuration;
            }
            else if (!string.IsNullOrWhiteSpace(probe.DefaultSchema))
            {
                tableSchema = probe.DefaultSchema!;
                source = SqlSchemaSource.AccountDefault;
            }
            else
            {
                tableSchema = FallbackSchema;
                source = SqlSchemaSource.Fallback;
            }

            // An existing history table stays where it was found, even if that differs from the
            // table schema, so migrations already applied are still seen.
            var historySchema = string.IsNullOrWhiteSpace(probe.HistorySchema) ? tableSchema : probe.HistorySchema!;

            return new SqlSchemaSelection(tableSchema, historySchema, source);
        }

        private static string ChooseConfigured(string configuredSchema, SqlSchemaProbe probe)
        {
            // Matching ignores case, but the returned name is always "dbo" or the server's own
            // spelling of the default, never the user's casing.
            if (string.Equals(configuredSchema, FallbackSchema, StringComparison.OrdinalIgnoreCase))
            {
                return FallbackSchema;
            }

            if (!string.IsNullOrWhiteSpace(probe.DefaultSchema)
                && string.Equals(configuredSchema, probe.DefaultSchema, StringComparison.OrdinalIgnoreCase))
            {
                return probe.DefaultSchema!;
            }

            // Reports "none" when the account has no usable default schema, so the message still
            // reads sensibly.
            var defaultSchema = string.IsNullOrWhiteSpace(probe.DefaultSchema) ? "none" : $"'{probe.DefaultSchema}'";
            throw new InvalidOperationException(
                $"The schema '{configuredSchema}' set in Data:Schema cannot be used. PowerShell Universal queries its tables "
                + $"without a schema name, so they must be in '{FallbackSchema}' or in the default schema of the account that "
                + $"connects (currently {defaultSchema}). Set Data:Schema to one of those, or change the default schema of the account.");
        }

        /// <summary>
        /// Reads the schema of the history table and the account's default schema over a separate
        /// connection, using the context's execution strategy.
        /// </summary>
        private static SqlSchemaProbe Probe(DbContext context)
        {
            var database = context.Database;

            // The whole open/query/read runs inside the strategy, so a retry starts over with a
            // fresh connection.
            return database.CreateExecutionStrategy().Execute(() =>
            {
                // A separate connection from the connection string leaves the context's own
                // connection state untouched.
                using var connection = new SqlConnection(database.GetConnectionString());
                connection.Open();

                using var command = connection.CreateCommand();
                command.CommandText = ProbeSql;

                using var reader = command.ExecuteReader();
                // A SELECT with no FROM always yields one row; the check guards only against an
                // empty result set.
                if (!reader.Read())
                {
                    throw new InvalidOperationException("No result was returned by the schema probe over the PowerShell Universal connection.");
                }

                return new SqlSchemaProbe(ReadString(reader, 0), ReadString(reader, 1));
            });
        }

        private static string? ReadString(DbDataReader reader, int ordinal)
        {
            // Either column can be NULL: no history table yet, or no existing default schema.
            return reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);
        }
    }
}
