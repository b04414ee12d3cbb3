/*
 * Tracks which audit context (a source plus an optional route and actor) applies to the current
 * asynchronous flow. BeginScope installs a context and returns a handle whose disposal puts back
 * whatever was there before. Nested scopes therefore unwind to the outer one when they are
 * disposed innermost first.
 */
using System;
using System.Threading;

namespace PowerShellUniversal
{
    public sealed class AuditContext
    {
        public AuditContext(string source, string route = null, string actor = null)
        {
            Source = source;
            Route = route;
            Actor = actor;
        }

        public string Source { get; }

        public string Route { get; }

        public string Actor { get; }
    }

    public sealed class AuditContextAccessor : IAuditContextAccessor
    {
        /// <summary>
        /// AsyncLocal keeps a value per async flow: it passes down into awaited calls and child
        /// tasks, but a value set inside an async method is not seen by its caller after it
        /// returns.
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
                // A second Dispose does nothing, so it cannot overwrite a context that was
                // installed after the first Dispose.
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
