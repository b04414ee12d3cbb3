// Stand-in OTLP/HTTP receiver, run on its own: prints each span and metric that arrives.
// Usage: OtlpReceiver http://127.0.0.1:<port>   (point OpenTelemetry:Otlp:Endpoint at <url>/v1/metrics)
if (args.Length != 1)
{
    Console.Error.WriteLine("Usage: OtlpReceiver http://127.0.0.1:<port>");
    return 1;
}

await using var receiver = await OtlpReceiver.Receiver.StartAsync(args[0]);
Console.WriteLine($"OTLP/HTTP receiver listening on {receiver.Address} (/v1/traces, /v1/metrics)");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
return 0;
