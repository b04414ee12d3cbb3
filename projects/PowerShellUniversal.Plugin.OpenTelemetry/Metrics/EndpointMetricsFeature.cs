using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace PowerShellUniversal.Plugin.OpenTelemetry.Metrics;

/// <summary>
/// Records each API endpoint run with <see cref="IEndpointMetrics"/>. Runs after routing: a request
/// whose matched endpoint carries the API endpoint (<see cref="PowerShellUniversal.Endpoint"/>) in
/// its metadata is timed, its request and response sizes taken, and counted once it has run.
/// </summary>
public class EndpointMetricsFeature : IWebServerFeature
{
    public void ConfigureServices(IServiceCollection serviceCollection, IConfiguration configuration)
    {
    }

    public void Configure(IApplicationBuilder app)
    {
        var metrics = app.ApplicationServices.GetRequiredService<IEndpointMetrics>();
        app.Use(async (context, next) =>
        {
            var endpoint = context.GetEndpoint()?.Metadata.GetMetadata<PowerShellUniversal.Endpoint>();
            if (endpoint == null)
            {
                await next();
                return;
            }

            var body = context.Response.Body;
            var counter = new CountingStream(body);
            context.Response.Body = counter;
            var stopwatch = Stopwatch.StartNew();
            try
            {
                await next();
            }
            finally
            {
                context.Response.Body = body;
                metrics.IncrementEndpointExecuted(stopwatch.ElapsedMilliseconds, context.Request.ContentLength ?? 0, counter.Written, new List<KeyValuePair<string, object?>>
                {
                    new("http.route", endpoint.Url),
                    new("http.request.method", context.Request.Method),
                    new("http.response.status_code", context.Response.StatusCode)
                });
            }
        });
    }

    /// <summary>
    /// Passes the response through and counts the bytes written.
    /// </summary>
    private sealed class CountingStream(Stream inner) : Stream
    {
        public long Written { get; private set; }

        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() => inner.Flush();
        public override Task FlushAsync(CancellationToken cancellationToken) => inner.FlushAsync(cancellationToken);
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();

        public override void Write(byte[] buffer, int offset, int count) => Write(buffer.AsSpan(offset, count));

        public override void Write(ReadOnlySpan<byte> buffer)
        {
            Written += buffer.Length;
            inner.Write(buffer);
        }

        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
            WriteAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

        public override ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
        {
            Written += buffer.Length;
            return inner.WriteAsync(buffer, cancellationToken);
        }
    }
}
