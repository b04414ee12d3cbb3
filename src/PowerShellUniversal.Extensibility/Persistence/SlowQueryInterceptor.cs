/*
 * Logs a warning for any EF Core database command whose execution time exceeds a threshold. The
 * four overrides cover synchronous and asynchronous non-query and reader commands. Each compares
 * the duration EF reports against the limit, calls LogSlowQuery when it is over, and then defers
 * to the base implementation, so the result passes through unchanged. Parameter values are added
 * to the logged text only when enabled at construction.
 */
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.Logging;

namespace PowerShellUniversal.Extensibility.Persistence
{
    /// <summary>
    /// An <see cref="IDbCommandInterceptor" /> that intercepts slow queries that take longer than the specified number of milliseconds.
    /// </summary>
    public class SlowQueryInterceptor : DbCommandInterceptor
    {
        /// <summary>
        /// The threshold is strict: with the default of 200, a 200.0 ms command is not logged but a
        /// 200.5 ms one is.
        /// </summary>
        int _slowQueryLimitInMilliseconds;
        bool _logParameterValues;

        ILogger _logger;

        /// <summary>
        /// A null logger is accepted; slow queries are then detected but nothing is written.
        /// </summary>
        public SlowQueryInterceptor(ILogger logger, int slowQueryLimit = 200, bool logParameterValues = false) : base()
        {
            _logger = logger;
            _slowQueryLimitInMilliseconds = slowQueryLimit;
            _logParameterValues = logParameterValues;
        }

        public override int NonQueryExecuted(DbCommand command, CommandExecutedEventData eventData, int result)
        {
            if (eventData.Duration.TotalMilliseconds > _slowQueryLimitInMilliseconds)
            {
                LogSlowQuery(command, eventData);
            }
            return base.NonQueryExecuted(command, eventData, result);
        }

        public override ValueTask<int> NonQueryExecutedAsync(DbCommand command, CommandExecutedEventData eventData, int result, CancellationToken cancellationToken = new CancellationToken())
        {
            if (eventData.Duration.TotalMilliseconds > _slowQueryLimitInMilliseconds)
            {
                LogSlowQuery(command, eventData);
            }
            return base.NonQueryExecutedAsync(command, eventData, result, cancellationToken);
        }

        public override DbDataReader ReaderExecuted(DbCommand command, CommandExecutedEventData eventData, DbDataReader result)
        {
            if (eventData.Duration.TotalMilliseconds > _slowQueryLimitInMilliseconds)
            {
                LogSlowQuery(command, eventData);
            }
            return base.ReaderExecuted(command, eventData, result);
        }

        public override ValueTask<DbDataReader> ReaderExecutedAsync(DbCommand command, CommandExecutedEventData eventData, DbDataReader result, CancellationToken cancellationToken = new CancellationToken())
        {
            if (eventData.Duration.TotalMilliseconds > _slowQueryLimitInMilliseconds)
            {
                LogSlowQuery(command, eventData);
            }
            return base.ReaderExecutedAsync(command, eventData, result, cancellationToken);
        }

        /// <summary>
        /// The duration is logged as a structured value in milliseconds alongside the command text.
        /// </summary>
        void LogSlowQuery(DbCommand command, CommandExecutedEventData eventData)
        {
            var commandText = GetCommandText(command, _logParameterValues);
            _logger?.LogWarning("Slow Query Detected: {CommandText} took {Duration} ms", commandText, eventData.Duration.TotalMilliseconds);
        }

        /// <summary>
        /// Gets the command text with the parameter values to help with diagnosing slow queries.
        /// </summary>
        internal static string GetCommandText(DbCommand command, bool includeParameterValues)
        {
            // When values are excluded or there are no parameters, the raw command text is
            // returned unchanged.
            var commandText = command.CommandText;

            if (includeParameterValues && command.Parameters.Count > 0)
            {
                commandText += " | Parameters: ";

                // Appends "name=value, " for each parameter and leaves a trailing separator, e.g.
                // "SELECT ... | Parameters: @id=5, @name=x, ".
                commandText = command.Parameters.Cast<DbParameter>().Aggregate(commandText,
                    (current, parameter) => current + $"{parameter.ParameterName}={parameter.Value}, ");
            }

            return commandText;
        }
    }
}
