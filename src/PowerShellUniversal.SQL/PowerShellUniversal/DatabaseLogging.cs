/*
 * Routes Serilog events into a SQL Server table and removes old rows from the LogEntry table.
 * ConfigureLogging attaches a filtered sub-logger that writes through the MSSqlServer sink with
 * extra columns. Both TruncateAsync overloads open a PsuDbContext on the same connection string
 * and run raw SQL, either emptying LogEntry or deleting rows older than a cutoff.
 */
using Serilog;
using Serilog.Sinks.MSSqlServer;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using Serilog.Core;
using Serilog.Events;
using PowerShellUniversal.SQL;
using Microsoft.EntityFrameworkCore;

namespace PowerShellUniversal
{
    public class DatabaseLogging : IDatabaseLogging
    {
        /// <summary>
        /// Shared by the logging sink and by every PsuDbContext the truncate methods create.
        /// </summary>
        private string _connectionString;
        public DatabaseLogging(string connectionString)
        {
            _connectionString = connectionString;
        }

        /// <summary>
        /// Returns the caller's configuration with one added sub-logger. Events reach the sink only
        /// if their Scope equals target.Scope, or is null when the target scope is System. A null
        /// target.Feature or target.Resource accepts any value of that property. For example, a
        /// target with Scope "System" and a null Feature takes System events from every feature.
        /// </summary>
        public LoggerConfiguration ConfigureLogging(LoggerConfiguration loggerConfiguration, LoggingTarget target, IEnumerable<ILogEventEnricher> enrichers)
        {
            LogEventLevel minimumLevel;
            var tableName = "LogEntry";
            // The `== true` comparison treats a null Properties dictionary the same as a missing
            // key, so the table name stays "LogEntry".
            if (target.Properties?.TryGetValue("TableName", out var tblName) == true)
            {
                tableName = tblName;
            }

            var sinkOpts = new MSSqlServerSinkOptions();
            sinkOpts.TableName = tableName;

            var columnOpts = new ColumnOptions();
            // Extra NVarChar columns written beside the sink's standard ones; Scope, Feature and
            // Resource are declared nullable.
            columnOpts.AdditionalColumns = new Collection<SqlColumn>
                {
                    new SqlColumn() {ColumnName = "EntryId", DataType = System.Data.SqlDbType.NVarChar},
                    new SqlColumn() {ColumnName = "Scope", DataType = System.Data.SqlDbType.NVarChar, AllowNull = true},
                    new SqlColumn() {ColumnName = "Feature", DataType = System.Data.SqlDbType.NVarChar, AllowNull = true},
                    new SqlColumn() {ColumnName = "Resource", DataType = System.Data.SqlDbType.NVarChar, AllowNull = true},
                    new SqlColumn() {ColumnName = "NodeName", DataType = System.Data.SqlDbType.NVarChar},
                };

            // Sends Serilog's internal diagnostics, such as sink write failures, to the console.
            Serilog.Debugging.SelfLog.Enable(Console.Out);

            // Parsing ignores case, so "warning" and "Warning" give the same level.
            Enum.TryParse(target.Level, true, out minimumLevel);
            // The key column becomes a BigInt named LogId, which the batched delete in
            // TruncateAsync(DateTime) selects on.
            columnOpts.Id.ColumnName = "LogId";
            columnOpts.Id.DataType = System.Data.SqlDbType.BigInt;
            // A level that cannot be parsed falls back to Verbose through the TryParse above.
            return loggerConfiguration.WriteTo.Logger(lc => lc.MinimumLevel.Is(minimumLevel).Filter
                .ByIncludingOnly(Serilog.Filters.Matching.WithProperty<string>("Scope", p => p == target.Scope || (target.Scope == "System" && p == null)))
                .Filter.ByIncludingOnly(Serilog.Filters.Matching.WithProperty<string>("Feature", p => target.Feature == null || p == target.Feature))
                .Filter.ByIncludingOnly(Serilog.Filters.Matching.WithProperty<string>("Resource", p => target.Resource == null || p == target.Resource))
                .Enrich.With(enrichers.ToArray()).Enrich.FromLogContext().WriteTo
                .MSSqlServer(_connectionString, sinkOpts, columnOptions: columnOpts, restrictedToMinimumLevel: minimumLevel));

        }

        /// <summary>
        /// Removes every row from LogEntry in one statement; the context is disposed when the
        /// method returns.
        /// </summary>
        public async System.Threading.Tasks.Task TruncateAsync()
        {
            using var sqlcontext = new PsuDbContext(_connectionString);
            await sqlcontext.Database.ExecuteSqlAsync($"TRUNCATE TABLE LogEntry");
        }

        public async System.Threading.Tasks.Task TruncateAsync(DateTime groomDate)
        {
            using var sqlcontext = new PsuDbContext(_connectionString);
            // Turns the absolute groom date into an age in days. A groomDate 30 days ago gives
            // about 30.0, so @cutoff becomes GETDATE() minus 30 days.
            var timespan = DateTime.UtcNow - groomDate;

            // Deletes matching rows 100 at a time with a 400 ms pause per pass. The loop stops
            // once a pass removes fewer than 100 rows. The interpolated value is sent as a
            // parameter.
            await sqlcontext.Database.ExecuteSqlAsync($@"-- specify the number of rows you want 
            --	to delete per 'gulp':
            DECLARE @count int
            SET @count = 100
            -- keep track of the number of rows
            --	impacted by each gulp... once it
            --  drops below the intended number of rows
            --	then you're done... 
            DECLARE @rowcount int
            SET @rowcount = @count
            -- keep date same through entire operation
            DECLARE @cutoff datetime
            SET @cutoff = GETDATE() - {timespan.TotalDays}
            WHILE @count = @rowcount BEGIN
                -- archiving logic goes here... 
                -- (or it can take place BEFORE you 
                --	start with this 'nibbling operation')
                
                -- remember, nibbling deletes aren't the 
                --	only thing you can do, you can also do
                --	UPDATEs, INSERTs, MERGEs, etc. 
                DELETE FROM LogEntry
                WHERE LogId IN (
                    SELECT TOP (@count) LogId 
                    FROM LogEntry WITH(NOLOCK)
                    WHERE
                        [TimeStamp] < @cutoff
                )
                
                -- update the number of rows modified
                -- if it's less than @count, then this was
                -- our last pass... and the WHILE loop
                -- will break
                SET @rowcount = @@ROWCOUNT
                        
                -- a few milliseconds is typically all you'll
                -- need for most operations, but toggle this
                -- value as needed
                WAITFOR DELAY '000:00:00.400'
            END");

            // A final single statement removes any remaining rows older than groomDate, using the
            // date itself as a parameter.
            await sqlcontext.Database.ExecuteSqlAsync($@"DELETE FROM LogEntry WHERE TimeStamp < {groomDate}");
        }
    }
}
