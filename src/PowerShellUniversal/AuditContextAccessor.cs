/*
 * Holds the ambient AuditContext for the current asynchronous flow and lets callers replace it for
 * a bounded region. BeginScope stores the new context in an AsyncLocal and returns a handle whose
 * disposal puts back whatever context was current before. Nested scopes therefore need to be
 * disposed innermost first for each level to be restored correctly.
 */
using System;
using System.Threading;

namespace PowerShellUniversal
{
    public sealed class AuditContextAccessor : IAuditContextAccessor
    {
        /// <summary>
        /// AsyncLocal values follow the async execution context, so separate concurrent flows each
        /// see their own context.
        /// </summary>
        private readonly AsyncLocal<AuditContext> _current = new AsyncLocal<AuditContext>();

        public AuditContext Current => _current.Value;

        public IDisposable BeginScope(AuditContext context)
        {
            if (context == null)
            {
                throw new ArgumentNullException(nameof(context));
            }

            var previous = _current.Value;
            _current.Value = context;

            return new Scope(_current, previous);
        }

        private sealed class Scope : IDisposable
        {
            private readonly AsyncLocal<AuditContext> _current;
            private readonly AuditContext _previous;
            private bool _disposed;

            public Scope(AsyncLocal<AuditContext> current, AuditContext previous)
            {
                _current = current;
                _previous = previous;
            }

            public void Dispose()
            {
                // Later Dispose calls do nothing, so disposing twice cannot overwrite a context
                // that was set after the first disposal.
                if (_disposed)
                {
                    return;
                }

                _current.Value = _previous;
                _disposed = true;
            }
        }
    }
}
