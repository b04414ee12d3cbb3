/*
 * An IServer that never listens for requests. Start and stop finish immediately without using the
 * application, and Features starts empty, so a host can be started without serving anything.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Http.Features;

namespace PSUCLI.Mocks;

public class MockServer : IServer
{
    public void Dispose()
    {
    }

    public async Task StartAsync<TContext>(IHttpApplication<TContext> application, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
    }

    public IFeatureCollection Features { get; } = new FeatureCollection();
}
