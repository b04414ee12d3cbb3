/*
 * Caps job output by its UTF-8 byte size and can gzip-compress text to Base64. GetLimitBytes turns
 * the KB setting into bytes, giving 0 for any setting of zero or less. Truncate spends the byte
 * budget on the message first and gives the data what remains, using TruncateToByteLength to cut
 * each string to its longest prefix that fits.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using PowerShellUniversal.Services;

namespace PowerShellUniversal.Automation;

internal static class JobOutputGuardrail
{
    internal const string GzipBase64Prefix = "[PSU-COMPRESSED-GZIP-BASE64]";

    public static long GetLimitBytes(Settings settings)
    {
        if (settings.MaxJobOutputSizeKB <= 0)
        {
            return 0;
        }

        return settings.MaxJobOutputSizeKB * 1024L;
    }

    public static JobOutput Truncate(JobOutput jobOutput, int maxBytes)
    {
        if (maxBytes <= 0)
        {
            return null;
        }

        // The message is kept first. With maxBytes 100 and a 30-byte message, data gets up to 70
        // bytes. A 150-byte message is cut to 100 bytes, leaving 0 for data, so data becomes null.
        var messageMaxBytes = Math.Min(GetStringBytes(jobOutput.Message), maxBytes);
        var message = TruncateToByteLength(jobOutput.Message, messageMaxBytes);
        var dataMaxBytes = maxBytes - GetStringBytes(message);
        var data = TruncateToByteLength(jobOutput.Data, dataMaxBytes);

        if (string.IsNullOrEmpty(message) && string.IsNullOrEmpty(data))
        {
            return null;
        }

        return new JobOutput
        {
            Message = message,
            Data = data,
            Timestamp = jobOutput.Timestamp,
            Type = jobOutput.Type,
            JobId = jobOutput.JobId
        };
    }

    public static string TruncateToByteLength(string value, int maxBytes)
    {
        if (String.IsNullOrEmpty(value) || maxBytes <= 0)
        {
            return null;
        }

        if (GetStringBytes(value) <= maxBytes)
        {
            return value;
        }

        var low = 0;
        var high = value.Length;
        // Binary search over character counts for the longest prefix within maxBytes. Rounding mid
        // up guarantees low = mid makes progress, so the loop ends.
        while (low < high)
        {
            var mid = (low + high + 1) / 2;
            if (GetStringBytes(value.Substring(0, mid)) <= maxBytes)
            {
                low = mid;
            }
            else
            {
                high = mid - 1;
            }
        }

        return low == 0 ? null : value.Substring(0, low);
    }

    public static int GetOutputBytes(JobOutput jobOutput)
    {
        return GetStringBytes(jobOutput.Message) + GetStringBytes(jobOutput.Data);
    }

    public static int GetStringBytes(string value)
    {
        return String.IsNullOrEmpty(value) ? 0 : Encoding.UTF8.GetByteCount(value);
    }

    public static string CompressToBase64(string value)
    {
        ArgumentNullException.ThrowIfNull(value);

        // leaveOpen keeps the MemoryStream usable after the inner using block disposes the writer
        // and gzip stream. That disposal flushes the compressed bytes before ToArray reads them.
        using var compressed = new MemoryStream();
        using (var gzip = new GZipStream(compressed, CompressionLevel.SmallestSize, leaveOpen: true))
        using (var writer = new StreamWriter(gzip, Encoding.UTF8))
        {
            writer.Write(value);
        }

        return Convert.ToBase64String(compressed.ToArray());
    }
}
