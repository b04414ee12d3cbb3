/*
 * Records endpoint execution telemetry with System.Diagnostics.Metrics. One Meter owns a counter
 * and three histograms. Each call to IncrementEndpointExecuted counts one execution and records
 * its duration and its incoming and outgoing content sizes, all under the same tags. The meter
 * name is exposed statically so the OpenTelemetry setup can subscribe to it by name. Disposing the
 * class disposes the meter.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Metrics;

namespace PowerShellUniversal.Plugin.OpenTelemetry.Metrics;

public interface IEndpointMetrics
{
    void IncrementEndpointExecuted(long durationMs, long receivedContentSizeBytes, long returnedContentSizeBytes, List<KeyValuePair<string, object?>> tags);
}

public class OtelEndpointMetrics : IEndpointMetrics, IDisposable
{
    private readonly Meter _meter;
    private readonly Counter<long> _endpointExecutionCounter;
    private readonly Histogram<long> _endpointExecutionDuration;
    private readonly Histogram<long> _endpointExecutingIncomingContentLength;
    private readonly Histogram<long> _endpointExecutingOutgoingContentLength;

    /// <summary>
    /// ServiceConfigFeature passes this to AddMeter, so it has to stay equal to the name given to
    /// the Meter below, or no recordings are exported.
    /// </summary>
    public static string MeterName => "PSU.Endpoints";

    public OtelEndpointMetrics()
    {
        _meter = new Meter(MeterName);
        _endpointExecutionCounter = _meter.CreateCounter<long>("PSU.Endpoint.Execution.Count", "Execution Count", "Counts the number of endpoint executions.");
        _endpointExecutionDuration = _meter.CreateHistogram<long>("PSU.Endpoint.Execution.Duration", "Milliseconds", "Duration of endpoint execution.");
        _endpointExecutingIncomingContentLength = _meter.CreateHistogram<long>("PSU.Endpoint.Execution.IncomingContentLength", "Bytes", "Size of content sent to endpoint.");
        _endpointExecutingOutgoingContentLength = _meter.CreateHistogram<long>("PSU.Endpoint.Execution.OutgoingContentLength", "Bytes", "Size of content returned from endpoint.");
    }

    public void IncrementEndpointExecuted(long durationMs, long receivedContentSizeBytes, long returnedContentSizeBytes, List<KeyValuePair<string, object?>> tags)
    {
        // The caller's pairs are copied into one TagList so that all four instruments get
        // identical dimensions for the same execution.
        var tagsList = new TagList();
        tags.ForEach(x => tagsList.Add(x));
        // Each call adds exactly 1, so the exported count is the number of calls for each tag
        // combination.
        _endpointExecutionCounter.Add(1, tagsList);
        _endpointExecutionDuration.Record(durationMs, tagsList);
        _endpointExecutingIncomingContentLength.Record(receivedContentSizeBytes, tagsList);
        _endpointExecutingOutgoingContentLength.Record(returnedContentSizeBytes, tagsList);
    }

    public void Dispose()
    {
        _meter?.Dispose();
    }
}
