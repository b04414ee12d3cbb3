// Stand-in for an OpenTelemetry collector (none runs here): a small OTLP/HTTP receiver. It takes
// ExportTraceServiceRequest at POST /v1/traces and ExportMetricsServiceRequest at POST /v1/metrics
// (protobuf, as the OTLP exporter sends them), reads the fields it shows from the protobuf wire
// format (field numbers of the public OTLP protocol), keeps them and writes one line per item.
using System.Collections.Concurrent;
using Google.Protobuf;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace OtlpReceiver;

/// <summary>A span as it arrived: the service.name of its resource, its ids in hex, name, kind and attributes.</summary>
public record ReceivedSpan(string Service, string TraceId, string SpanId, string Name, int Kind, IReadOnlyDictionary<string, string> Attributes);

/// <summary>One data point of a metric: its attributes and value (a histogram's count and sum).</summary>
public record ReceivedPoint(IReadOnlyDictionary<string, string> Attributes, double Value, double Sum);

public record ReceivedMetric(string Service, string Name, string Unit, IReadOnlyList<ReceivedPoint> Points);

public sealed class Receiver : IAsyncDisposable
{
    private readonly WebApplication _app;

    public ConcurrentQueue<ReceivedSpan> Spans { get; } = new();
    public ConcurrentQueue<ReceivedMetric> Metrics { get; } = new();

    /// <summary>The address it listens on, e.g. http://127.0.0.1:4318 (port 0 picks a free one).</summary>
    public string Address => _app.Urls.First();

    public Action<string> Output { get; set; } = Console.WriteLine;

    private Receiver(string url)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(url);
        builder.Logging.ClearProviders();
        _app = builder.Build();
        _app.MapPost("/v1/traces", context => Receive(context, ReadTraces));
        _app.MapPost("/v1/metrics", context => Receive(context, ReadMetrics));
    }

    public static async Task<Receiver> StartAsync(string url)
    {
        var receiver = new Receiver(url);
        await receiver._app.StartAsync();
        return receiver;
    }

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }

    private static async Task Receive(HttpContext context, Action<ByteString> read)
    {
        using var body = new MemoryStream();
        await context.Request.Body.CopyToAsync(body);
        read(ByteString.CopyFrom(body.ToArray()));
        // An empty Export*ServiceResponse: everything was accepted.
        context.Response.ContentType = "application/x-protobuf";
    }

    private void ReadTraces(ByteString request)
    {
        foreach (var resourceSpans in Messages(request, 1))
        {
            var service = ServiceName(resourceSpans);
            foreach (var span in Messages(resourceSpans, 2).SelectMany(scopeSpans => Messages(scopeSpans, 2)))
            {
                var fields = Fields(span).ToList();
                var received = new ReceivedSpan(service,
                    Hex(fields, 1), Hex(fields, 2),
                    fields.Where(m => m.Field == 5).Select(m => ((ByteString)m.Value).ToStringUtf8()).FirstOrDefault(),
                    (int)fields.Where(m => m.Field == 6).Select(m => (ulong)m.Value).FirstOrDefault(),
                    Attributes(span, 9));
                Spans.Enqueue(received);
                Output($"span {received.Service} {received.TraceId} {received.Name} kind={received.Kind} {string.Join(" ", received.Attributes.Select(m => $"{m.Key}={m.Value}"))}");
            }
        }
    }

    private void ReadMetrics(ByteString request)
    {
        foreach (var resourceMetrics in Messages(request, 1))
        {
            var service = ServiceName(resourceMetrics);
            foreach (var metric in Messages(resourceMetrics, 2).SelectMany(scopeMetrics => Messages(scopeMetrics, 2)))
            {
                var fields = Fields(metric).ToList();
                string Text(int field) => fields.Where(m => m.Field == field).Select(m => ((ByteString)m.Value).ToStringUtf8()).FirstOrDefault();
                var points = new List<ReceivedPoint>();
                // gauge (5) and sum (7) hold NumberDataPoints, histogram (9) HistogramDataPoints.
                foreach (var (field, _, value) in fields.Where(m => m.Field is 5 or 7 or 9))
                {
                    foreach (var point in Messages((ByteString)value, 1))
                    {
                        var pointFields = Fields(point).ToList();
                        double Number(int number, bool integer) => pointFields.Where(m => m.Field == number)
                            .Select(m => integer ? (long)(ulong)m.Value : BitConverter.UInt64BitsToDouble((ulong)m.Value)).FirstOrDefault();
                        points.Add(field == 9
                            ? new ReceivedPoint(Attributes(point, 9), Number(4, true), Number(5, false))
                            : new ReceivedPoint(Attributes(point, 7), pointFields.Any(m => m.Field == 6) ? Number(6, true) : Number(4, false), 0));
                    }
                }

                var received = new ReceivedMetric(service, Text(1), Text(3), points);
                Metrics.Enqueue(received);
                Output($"metric {received.Service} {received.Name} {string.Join(" ", points.Select(m => $"[{string.Join(",", m.Attributes.Select(a => $"{a.Key}={a.Value}"))}]={m.Value}"))}");
            }
        }
    }

    /// <summary>The service.name attribute of the Resource (field 1) of a ResourceSpans/ResourceMetrics.</summary>
    private static string ServiceName(ByteString resourceItem) =>
        Messages(resourceItem, 1).Select(resource => Attributes(resource, 1)).Select(m => m.GetValueOrDefault("service.name")).FirstOrDefault();

    /// <summary>KeyValue list at the given field: key (1) and AnyValue (2) as text.</summary>
    private static IReadOnlyDictionary<string, string> Attributes(ByteString message, int field)
    {
        var attributes = new Dictionary<string, string>();
        foreach (var keyValue in Messages(message, field))
        {
            var fields = Fields(keyValue).ToList();
            var key = fields.Where(m => m.Field == 1).Select(m => ((ByteString)m.Value).ToStringUtf8()).FirstOrDefault();
            var value = fields.Where(m => m.Field == 2).Select(m => (ByteString)m.Value).FirstOrDefault();
            attributes[key ?? ""] = value == null ? null : Fields(value).Select(m => m.Field switch
            {
                1 => ((ByteString)m.Value).ToStringUtf8(),
                2 => ((ulong)m.Value != 0).ToString(),
                3 => ((long)(ulong)m.Value).ToString(),
                4 => BitConverter.UInt64BitsToDouble((ulong)m.Value).ToString(),
                _ => "(" + m.Field + ")"
            }).FirstOrDefault();
        }

        return attributes;
    }

    private static string Hex(List<(int Field, WireFormat.WireType Type, object Value)> fields, int field) =>
        fields.Where(m => m.Field == field).Select(m => Convert.ToHexStringLower(((ByteString)m.Value).ToByteArray())).FirstOrDefault();

    private static IEnumerable<ByteString> Messages(ByteString message, int field) =>
        Fields(message).Where(m => m.Field == field && m.Type == WireFormat.WireType.LengthDelimited).Select(m => (ByteString)m.Value);

    /// <summary>The fields of one protobuf message, in order; values are ulong (varint, fixed) or ByteString.</summary>
    private static IEnumerable<(int Field, WireFormat.WireType Type, object Value)> Fields(ByteString message)
    {
        var result = new List<(int, WireFormat.WireType, object)>();
        var input = message.CreateCodedInput();
        uint tag;
        while ((tag = input.ReadTag()) != 0)
        {
            var type = WireFormat.GetTagWireType(tag);
            object value = type switch
            {
                WireFormat.WireType.Varint => input.ReadUInt64(),
                WireFormat.WireType.Fixed64 => input.ReadFixed64(),
                WireFormat.WireType.Fixed32 => (ulong)input.ReadFixed32(),
                WireFormat.WireType.LengthDelimited => input.ReadBytes(),
                _ => throw new InvalidDataException($"Unexpected wire type {type}.")
            };
            result.Add((WireFormat.GetTagFieldNumber(tag), type, value));
        }

        return result;
    }
}
