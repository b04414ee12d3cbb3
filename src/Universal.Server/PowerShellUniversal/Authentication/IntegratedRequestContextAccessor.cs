/*
 * Holds the current SecurityContext in a static AsyncLocal. The value flows with the async call
 * chain and is shared by every accessor instance. Push swaps in a new context and returns a scope
 * whose Dispose restores the previous one, so nested pushes must be disposed in reverse order.
 */
using System;
using System.Threading;
using Microsoft.Extensions.DependencyInjection;

namespace PowerShellUniversal.Authentication;

/// <summary>
/// Provides access to the current integrated authentication context for the executing request or background execution.
/// </summary>
[Service(typeof(IIntegratedRequestContextAccessor), ServiceLifetime.Transient)]
public class IntegratedRequestContextAccessor : IIntegratedRequestContextAccessor
{
    private static readonly AsyncLocal<SecurityContext?> CurrentSecurityContext = new();

    public SecurityContext? Current => CurrentSecurityContext.Value;

    public IDisposable Push(SecurityContext? securityContext)
    {
        var previousSecurityContext = CurrentSecurityContext.Value;
        CurrentSecurityContext.Value = securityContext;

        return new RestoreScope(previousSecurityContext);
    }

    private sealed class RestoreScope : IDisposable
    {
        private readonly SecurityContext? previousSecurityContext;

        public RestoreScope(SecurityContext? previous)
        {
            this.previousSecurityContext = previous;
        }

        public void Dispose()
        {
            CurrentSecurityContext.Value = previousSecurityContext;
        }
    }
}
