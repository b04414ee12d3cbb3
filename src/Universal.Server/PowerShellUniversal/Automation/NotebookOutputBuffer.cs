/*
 * Collects runner output into plain-text and markdown blocks under a UTF-8 byte budget, turning
 * prefixed JSON records into markdown tables. AppendRecord sends ordinary records to AppendText
 * and framed ones through AppendFrame. A Start frame opens a table, Row frames fill it, and End or
 * Group frames close it. Reserve charges each fragment against the budget. Overrunning the budget
 * or a malformed frame sets a flag and calls the stop callback at most once; all later input is
 * then dropped. Complete joins the blocks into one string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace PowerShellUniversal.Automation;

internal sealed class NotebookOutputBuffer
{
    internal bool Exceeded { get; private set; }
    internal bool InvalidFormat { get; private set; }

    private static readonly Regex AnsiSequence = new("\u001B\\[[0-?]*[ -/]*[@-~]", RegexOptions.CultureInvariant);

    private readonly int maximumOutputBytes;
    private readonly string framePrefix;
    private readonly Action stopRunner;
    /// <summary>
    /// Ordered output pieces; consecutive text appends merge into the last non-markdown block,
    /// while each table run gets its own markdown block.
    /// </summary>
    private readonly List<(bool IsMarkdown, StringBuilder Text)> blocks = [];
    private string? tableHeader;
    /// <summary>
    /// Null means the next row must open a new markdown block and repeat the header, even while
    /// tableHeader is still set.
    /// </summary>
    private StringBuilder? tableBlock;
    private int columns;
    private int bytes;
    private bool stopped;

    public NotebookOutputBuffer(int maximumBytes, string framePrefix, Action stop)
    {
        maximumOutputBytes = maximumBytes;
        this.framePrefix = framePrefix;
        stopRunner = stop;
    }

    internal void AppendText(string text)
    {
        // Text interrupts a table, so a later row starts a fresh block that carries the header
        // again.
        tableBlock = null;
        if (!Reserve(text)) return;
        if (blocks.Count == 0 || blocks[^1].IsMarkdown) blocks.Add((false, new StringBuilder()));
        blocks[^1].Text.Append(text);
    }

    internal void AppendRecord(PSObject record)
    {
        if (Exceeded || InvalidFormat) return;
        var content = record.ToString();
        if (!content.StartsWith(framePrefix, StringComparison.Ordinal))
        {
            AppendText(content + Environment.NewLine);
            return;
        }
        // Rejects oversized frames before parsing; with a budget of 1000 bytes, anything over
        // 10096 characters is refused.
        if (content.Length > maximumOutputBytes * 6 + 4096)
        {
            Exceed();
            return;
        }
        try
        {
            // GetProperty throws KeyNotFoundException for a missing property and GetString throws
            // InvalidOperationException for a non-string value, so the catches below turn any such
            // frame into a formatting failure.
            using var document = JsonDocument.Parse(content[framePrefix.Length..]);
            AppendFrame(document.RootElement);
        }
        catch (JsonException) { FailFormatting(); }
        catch (InvalidOperationException) { FailFormatting(); }
        catch (KeyNotFoundException) { FailFormatting(); }
    }

    private void AppendFrame(JsonElement frame)
    {
        switch (frame.GetProperty("Kind").GetString())
        {
            case "Start":
                var headers = Values(frame, "Headers");
                var alignments = Values(frame, "Alignments");
                columns = headers.Length;
                if (columns == 0)
                {
                    FailFormatting();
                    return;
                }
                tableHeader = Row(headers.Select(EscapeCell)) +
                    Row(Enumerable.Range(0, columns).Select(index => index < alignments.Length ? (alignments[index] switch { "2" => ":---:", "3" => "---:", _ => "---" }) : "---"));
                tableBlock = null;
                // The header is only checked here; its bytes are charged later with the first row
                // that uses it.
                if (System.Text.Encoding.UTF8.GetByteCount(tableHeader) > maximumOutputBytes) Exceed();
                break;
            // A Row arriving before any Start skips this case and reaches default, which fails
            // formatting.
            case "Row" when tableHeader is not null:
                var values = Values(frame, "Values");
                if (values.Length != columns)
                {
                    FailFormatting();
                    return;
                }
                var block = Row(Enumerable.Range(0, columns).Select(index => EscapeCell(index < values.Length ? values[index] : "")));
                var prefix = tableBlock is null ? tableHeader : "";
                var fragment = prefix + block;
                if (!Reserve(fragment)) return;
                if (tableBlock is null)
                {
                    tableBlock = new StringBuilder();
                    blocks.Add((true, tableBlock));
                }
                tableBlock.Append(fragment);
                break;
            case "Group":
                tableBlock = null;
                var label = frame.GetProperty("Text").GetString() ?? "";
                if (label.Length > 0) AppendText(label + Environment.NewLine);
                break;
            case "End":
                tableHeader = null;
                tableBlock = null;
                break;
            case "Text":
                AppendText(frame.GetProperty("Text").GetString() + Environment.NewLine);
                break;
            default:
                FailFormatting();
                break;
        }
    }

    internal NotebookExecutionOutput Complete(bool hadErrors)
    {
        var rendered = blocks.Select(block => new NotebookExecutionBlock(block.Text.ToString(), block.IsMarkdown)).ToArray();
        return new NotebookExecutionOutput(string.Concat(rendered.Select(block => block.Text)), hadErrors)
        {
            // Blocks stays empty unless at least one table was emitted, so callers can fall back
            // to the plain text.
            Blocks = rendered.Any(block => block.IsMarkdown) ? rendered : [],
        };
    }

    private bool Reserve(string text)
    {
        if (Exceeded || InvalidFormat) return false;
        var added = System.Text.Encoding.UTF8.GetByteCount(text);
        // Written as a subtraction to compare against the remaining room; with a budget of 100, 90
        // used and an 11-byte fragment, 11 > 10 exceeds.
        if (added > maximumOutputBytes - bytes)
        {
            Exceed();
            return false;
        }
        bytes += added;
        return true;
    }

    private void Exceed()
    {
        if (!Exceeded)
        {
            Exceeded = true;
            StopOnce();
        }
    }

    private void FailFormatting()
    {
        InvalidFormat = true;
        StopOnce();
    }

    private void StopOnce()
    {
        if (stopped) return;
        stopped = true;
        stopRunner();
    }

    /// <summary>
    /// Non-string elements render as raw JSON text, so 5 becomes "5" and null becomes "null".
    /// </summary>
    private static string[] Values(JsonElement frame, string property) => frame.GetProperty(property).EnumerateArray().Select(value => value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : value.ToString()).ToArray();
    private static string Row(IEnumerable<string> values) => "| " + string.Join(" | ", values) + " |" + Environment.NewLine;
    private static string EscapeCell(string text)
    {
        var escaped = new StringBuilder();
        // Line breaks become spaces so a cell never splits a table row.
        var value = AnsiSequence.Replace(text, "").Replace("\r\n", " ").Replace('\r', ' ').Replace('\n', ' ');
        // Every ASCII punctuation character gets a backslash, so "a|b" becomes "a\|b"; letters,
        // digits and spaces pass through.
        foreach (var ch in value) { if (ch is >= '!' and <= '/' or >= ':' and <= '@' or >= '[' and <= '`' or >= '{' and <= '~') escaped.Append('\\'); escaped.Append(ch); }
        return escaped.ToString();
    }

}

public sealed record NotebookParameterMetadata(bool HasParameterBlock, ScriptParameters Definitions);
