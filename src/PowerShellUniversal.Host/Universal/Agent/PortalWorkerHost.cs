using System.Collections;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Text;
using System.Text.Json;

namespace Universal.Agent;

/// <summary>
/// Reads one JSON request per line on stdin and writes exactly one JSON line per request to stdout.
/// </summary>
internal static class PortalWorkerHost
{
    private const int MaximumRequestLength = 512 * 1024;
    private const int MaximumResponseLength = 160 * 1024;

    internal static async Task<int> RunAsync()
    {
        using var input = new StreamReader(Console.OpenStandardInput(), Encoding.UTF8);

        // UTF-8 without a byte order mark, so the first response line is not prefixed with a BOM.
        await using var output = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false))
        {
            AutoFlush = true
        };
        // Console output is silenced so script writes cannot corrupt the line protocol on stdout.
        Console.SetOut(TextWriter.Null);
        Console.SetError(TextWriter.Null);

        var initialSessionState = InitialSessionState.CreateDefault();
        if (OperatingSystem.IsWindows())
        {
            initialSessionState.ExecutionPolicy = Microsoft.PowerShell.ExecutionPolicy.Bypass;
        }

        // A single runspace serves every request, so state left by one script is visible to the
        // next.
        using var runspace = RunspaceFactory.CreateRunspace(initialSessionState);
        runspace.Open();

        while (true)
        {
            var request = await ReadRequestAsync(input);
            if (request == null)
            {
                // End of input with nothing buffered is a clean shutdown.
                return 0;
            }

            string response;
            try
            {
                using var document = JsonDocument.Parse(request);
                // A request must carry a boolean close property; a missing property throws and
                // becomes an error response.
                if (document.RootElement.GetProperty("close").GetBoolean())
                {
                    return 0;
                }

                using var powerShell = PowerShell.Create();
                powerShell.Runspace = runspace;
                powerShell.AddScript(document.RootElement.GetProperty("script").GetString() ??
                                     throw new InvalidOperationException("The portal worker script is missing."));
                foreach (var argument in document.RootElement.GetProperty("arguments").EnumerateArray())
                {
                    powerShell.AddArgument(ReadValue(argument));
                }

                var results = powerShell.Invoke();
                // The script must return exactly one string of at most 160 KiB in UTF-8 bytes;
                // otherwise its first error message is reported.
                if (results.Count != 1 || results[0].BaseObject is not string serializedResponse ||
                    Encoding.UTF8.GetByteCount(serializedResponse) > MaximumResponseLength)
                {
                    throw new InvalidOperationException(powerShell.Streams.Error.FirstOrDefault()?.Exception.Message ??
                                                        "The portal PowerShell worker returned an invalid response.");
                }

                response = serializedResponse;
            }
            catch (Exception ex) when (ex is JsonException or InvalidOperationException or RuntimeException or ArgumentException)
            {
                // Error text is capped at 4096 characters to keep error lines bounded.
                var errorMessage = ex.Message.Length > 4096 ? ex.Message.Substring(0, 4096) : ex.Message;
                response = JsonSerializer.Serialize(new { ok = false, error = errorMessage });
            }

            await output.WriteLineAsync(response);
        }
    }

    /// <summary>
    /// Returns one line without its terminator, or null on clean end of input.
    /// </summary>
    private static async Task<string> ReadRequestAsync(StreamReader input)
    {
        var request = new StringBuilder();
        var buffer = new char[2048];

        while (true)
        {
            var count = await input.ReadAsync(buffer);
            if (count == 0)
            {
                return request.Length == 0 ? null : throw new InvalidDataException("The portal worker request ended unexpectedly.");
            }

            for (var index = 0; index < count; index += 1)
            {
                if (buffer[index] == '\n')
                {
                    // A newline must be the last character read; data after it means the sender
                    // did not wait for a response.
                    if (index != count - 1)
                    {
                        throw new InvalidDataException("The portal worker received overlapping requests.");
                    }

                    var value = request.ToString();
                    return value.EndsWith('\r') ? value[..^1] : value;
                }

                // Allows up to 512 Ki characters, plus one trailing carriage return exactly at the
                // limit for CRLF input.
                if (request.Length >= MaximumRequestLength &&
                    (request.Length != MaximumRequestLength || buffer[index] != '\r'))
                {
                    throw new InvalidDataException("The portal worker request is too large.");
                }

                request.Append(buffer[index]);
            }
        }
    }

    private static object ReadValue(JsonElement value)
    {
        return value.ValueKind switch
        {
            JsonValueKind.Null => null,
            JsonValueKind.String => value.GetString(),
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Number => value.TryGetInt64(out var integer) ? integer : value.GetDouble(),
            JsonValueKind.Array => value.EnumerateArray().Select(ReadValue).ToArray(),
            JsonValueKind.Object => ReadObject(value),
            _ => throw new InvalidOperationException("The portal worker received an unsupported value.")
        };
    }

    private static Hashtable ReadObject(JsonElement value)
    {
        // Keys are case-insensitive like PowerShell hashtables; duplicate names differing only by
        // case make Add throw ArgumentException, returned as an error.
        var values = new Hashtable(StringComparer.OrdinalIgnoreCase);
        foreach (var property in value.EnumerateObject())
        {
            values.Add(property.Name, ReadValue(property.Value));
        }

        return values;
    }
}
