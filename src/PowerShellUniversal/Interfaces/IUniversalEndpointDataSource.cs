/*
 * Endpoint change notifications, either deferred through a disposable scope or signalled directly.
 */
using System;

namespace PowerShellUniversal.Interfaces;

public interface IUniversalEndpointDataSource
{
    IDisposable DeferChanges();
    void NotifyChange();
}
