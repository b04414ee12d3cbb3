using System;
using System.Collections.Generic;
using System.Threading;

namespace PowerShellUniversal
{
    /// <summary>
    /// Carries server-side operation state through the middleware pipeline.
    /// </summary>
    public abstract class MiddlewareContext
    {
        /// <summary>
        /// Gets or sets the cross-cutting correlation identifier.
        /// </summary>
        public string CorrelationId { get; set; } = Guid.NewGuid().ToString("N");

        /// <summary>
        /// Gets a mutable state bag for domain behaviors.
        /// </summary>
        public IDictionary<string, object> Items { get; } = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Initializes a context.
        /// </summary>
        protected MiddlewareContext(MiddlewareType type, string scope)
        {
            // Type and Scope are fixed at construction; each derived context passes its own pair,
            // such as Http with "Request" or JobExecute with "Attempt".
            Type = type;
            Scope = scope;
        }

        /// <summary>
        /// Gets the operation family captured by the context.
        /// </summary>
        public MiddlewareType Type { get; }

        /// <summary>
        /// Gets or sets the authenticated identity associated with the operation.
        /// </summary>
        public string Identity { get; set; }

        /// <summary>
        /// Gets or sets the Universal node where the operation executes.
        /// </summary>
        public string Node { get; set; }

        /// <summary>
        /// Gets the operation phase.
        /// </summary>
        public string Scope { get; }

        /// <summary>
        /// Gets or sets the cancellation token for the operation.
        /// </summary>
        public CancellationToken CancellationToken { get; set; }

        /// <summary>
        /// Gets or sets the most recently completed middleware name.
        /// </summary>
        public string Middleware { get; set; }

        /// <summary>
        /// Gets or sets the operation result.
        /// </summary>
        public object Result { get; set; }

        /// <summary>
        /// Gets or sets a domain exception.
        /// </summary>
        public System.Exception Exception { get; set; }

        /// <summary>
        /// Gets or sets the aggregate middleware outcome.
        /// </summary>
        public MiddlewareOutcome Outcome { get; set; }

        /// <summary>
        /// Gets or sets the outcome reason.
        /// </summary>
        public string Reason { get; set; }

        /// <summary>
        /// Marks the operation as denied.
        /// </summary>
        public void Deny(string reason = null)
        {
            // Deny and Skip overwrite any earlier outcome and reason, so the last step to call
            // either one decides the result.
            Outcome = MiddlewareOutcome.Denied;
            // A null reason clears any reason left by an earlier step rather than keeping it.
            Reason = reason;
        }

        /// <summary>
        /// Marks the operation as skipped.
        /// </summary>
        public void Skip(string reason = null)
        {
            // Skip is a separate outcome from Denied, so later steps and callers can tell a
            // deliberate skip from a refusal.
            Outcome = MiddlewareOutcome.Skipped;
            Reason = reason;
        }
    }
}
