/*
 * Defines exceptions that carry a middleware's type, name, outcome and reason, so that a caller
 * catching one can tell how the middleware stopped the operation. Rejections take any outcome and
 * word their message as skipped or denied. Failures always use the Failed outcome and may wrap the
 * exception that caused them.
 */
using System;

namespace PowerShellUniversal
{
    /// <summary>
    /// Represents a middleware outcome that stops the current pipeline segment.
    /// </summary>
    public abstract class MiddlewareException : Exception
    {
        protected MiddlewareException(MiddlewareType type, string middlewareName, MiddlewareOutcome outcome, string message, Exception innerException = null)
            : base(message, innerException)
        {
            Type = type;
            MiddlewareName = middlewareName;
            Outcome = outcome;
        }

        public MiddlewareType Type { get; }
        public string MiddlewareName { get; }
        public MiddlewareOutcome Outcome { get; }
        /// <summary>
        /// Only the derived constructors set this. It holds the raw reason text, while Message
        /// holds the formatted sentence.
        /// </summary>
        public string Reason { get; protected set; }
    }

    public sealed class MiddlewareRejectedException : MiddlewareException
    {
        public MiddlewareRejectedException(MiddlewareType type, string middlewareName, MiddlewareOutcome outcome, string reason)
            : base(type, middlewareName, outcome, FormatMessage(middlewareName, outcome, reason))
        {
            Reason = reason;
        }

        private static string FormatMessage(string middlewareName, MiddlewareOutcome outcome, string reason)
        {
            // Any outcome other than Skipped, Failed included, is worded as denied.
            var action = outcome == MiddlewareOutcome.Skipped ? "skipped" : "denied";
            // A null or whitespace reason drops the colon and the reason. For example, name "Auth"
            // with Skipped gives "Middleware 'Auth' skipped the operation."
            return string.IsNullOrWhiteSpace(reason)
                ? $"Middleware '{middlewareName}' {action} the operation."
                : $"Middleware '{middlewareName}' {action} the operation: {reason}";
        }
    }

    public sealed class MiddlewareFailedException : MiddlewareException
    {
        /// <summary>
        /// The message is built even when reason is null, in which case nothing follows "failed: ".
        /// </summary>
        public MiddlewareFailedException(MiddlewareType type, string middlewareName, string reason, Exception innerException = null)
            : base(type, middlewareName, MiddlewareOutcome.Failed, $"Middleware '{middlewareName}' failed: {reason}", innerException)
        {
            Reason = reason;
        }
    }
}
