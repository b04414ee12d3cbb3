/*
 * Runs an operation through middleware for a context, in asynchronous forms and one synchronous
 * form.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace PowerShellUniversal
{
    public interface IMiddlewarePipeline
    {
        bool HasMiddleware(MiddlewareType type);
        /// <summary>
        /// The operation receives its CancellationToken from the pipeline, not from the caller.
        /// </summary>
        Task<T> InvokeAsync<T>(MiddlewareContext context, Func<CancellationToken, Task<T>> operation);
        Task InvokeAsync(MiddlewareContext context, Func<CancellationToken, Task> operation);
        T Invoke<T>(MiddlewareContext context, Func<T> operation);
        void Refresh();
    }
}
