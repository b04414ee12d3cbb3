/*
 * Wires OpenTelemetry into dependency injection. It sets a resource service name from
 * configuration and adds tracing and metrics with ASP.NET Core instrumentation, and metrics also
 * subscribes to the endpoint meter. An OTLP exporter is added for a signal only when
 * GetSignalEndpoint resolves an endpoint for it, and GetProtocol picks the wire protocol. The
 * endpoint metrics class is registered as a singleton, so only one Meter is created per container.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Configuration;
using PowerShellUniversal.Extensibility;
using OpenTelemetry.Resources;
using OpenTelemetry.Trace;
using OpenTelemetry.Metrics;
using OpenTelemetry.Exporter;

namespace PowerShellUniversal.Plugin.OpenTelemetry;

public class ServiceConfigFeature : IServiceProviderFeature
{
    private static Uri? GetSignalEndpoint(IConfiguration configuration, string signal)
    {
        // The key capitalises the first letter of the signal, so "traces" reads
        // "OpenTelemetry:Otlp:TracesEndpoint". An empty signal would make the slicing throw.
        var explicitSignalEndpoint = configuration[$"OpenTelemetry:Otlp:{signal[..1].ToUpperInvariant()}{signal[1..]}Endpoint"];
        // An explicit per-signal endpoint takes priority over the shared one and is used
        // unchanged.
        if (explicitSignalEndpoint.IsNotNullOrEmpty()) {
            return new Uri(explicitSignalEndpoint);
        }

        var endpoint = configuration["OpenTelemetry:Otlp:Endpoint"];
        // Null means no endpoint at all, and the caller then skips the exporter for this signal.
        if (endpoint.IsNullOrEmpty()) {
            return null;
        }

        var normalizedEndpoint = endpoint;
        if (normalizedEndpoint.EndsWith("/v1/metrics", StringComparison.OrdinalIgnoreCase) &&
            signal.Equals("traces", StringComparison.OrdinalIgnoreCase))
        {
            normalizedEndpoint = normalizedEndpoint[..^"/v1/metrics".Length] + "/v1/traces";
        }

        // A value that is not an absolute URI makes the Uri constructor throw while the services
        // are being configured.
        return new Uri(normalizedEndpoint);
    }

    private static OtlpExportProtocol GetProtocol(IConfiguration configuration)
    {
        var value = configuration["OTEL_EXPORTER_OTLP_PROTOCOL"];
        // "grpc" and "http/protobuf" match in any case. Other text is tried as an enum name
        // without regard to case, such as "HttpProtobuf". Null or unrecognised values fall back to
        // HttpProtobuf.
        return value?.ToLowerInvariant() switch
        {
            "grpc" => OtlpExportProtocol.Grpc,
            "http/protobuf" => OtlpExportProtocol.HttpProtobuf,
            _ => Enum.TryParse(value, true, out OtlpExportProtocol protocol) ? protocol : OtlpExportProtocol.HttpProtobuf,
        };
    }

    public void AddServices(IServiceCollection services, IConfiguration configuration)
    {
        services.AddOpenTelemetry()
            .ConfigureResource(builder => builder.AddService(configuration["OpenTelemetry:ServiceName"] ?? "PowerShellUniversal"))
            .WithTracing(builder =>
            {
                builder.AddAspNetCoreInstrumentation();
                var traceEndpoint = GetSignalEndpoint(configuration, "traces");
                if (traceEndpoint is not null)
                {
                    builder.AddOtlpExporter(exporterOptions =>
                    {
                        exporterOptions.Endpoint = traceEndpoint;
                        exporterOptions.Protocol = GetProtocol(configuration);
                    });
                }
            })
            .WithMetrics(builder =>
            {
                builder.AddAspNetCoreInstrumentation();
                builder.AddMeter(Metrics.OtelEndpointMetrics.MeterName);

                var metricEndpoint = GetSignalEndpoint(configuration, "metrics");
                if (metricEndpoint is not null)
                {
                    builder.AddOtlpExporter((exporterOptions, metricReaderOptions) =>
                    {
                        exporterOptions.Endpoint = metricEndpoint;
                        exporterOptions.Protocol = GetProtocol(configuration);
                        // The periodic reader pushes metrics every 1000 ms.
                        metricReaderOptions.PeriodicExportingMetricReaderOptions.ExportIntervalMilliseconds = 1_000;
                    });
                }
            });

        services.AddSingleton<Metrics.IEndpointMetrics, Metrics.OtelEndpointMetrics>();
    }
}
