/*
 * Runs notebook cells one at a time on a single long-lived PowerShell runspace, so variables and
 * functions defined by one cell remain visible to later cells. Each call to ExecuteAsync builds a
 * fresh PowerShell pipeline: the cell script, then an embedded formatter script, then Out-String
 * -Stream. Pipeline output, the error stream and the other streams all feed one
 * NotebookOutputBuffer under a lock, and that buffer supplies the final result. A one-slot
 * semaphore is shared by ExecuteAsync and Dispose, so the runspace is never disposed while a cell
 * is running.
 */
using System;
using System.Collections.Generic;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Security.Claims;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace PowerShellUniversal.Automation
{
    /// <summary>
    /// Notebooks keep one PowerShell session so state survives between cells.
    /// Allowing another cell to execute at the same time would make that
    /// guarantee meaningless, so each session has a tiny async gate.
    /// </summary>
    public sealed class NotebookPowerShellSession : IDisposable
    {
        /// <summary>
        /// 1024 * 1024 = 1,048,576 bytes, passed to the buffer as its limit; when output.Exceeded
        /// is set, the run ends with Notebook.OutputLimit.
        /// </summary>
        private const int MaximumOutputBytes = 1024 * 1024;

        /// <summary>
        /// Pipeline stage between the cell and Out-String. Table format records become one-line
        /// JSON frames that start with the per-run prefix: Start carries headers and alignments,
        /// then Row, Text, Group and End frames follow; every other record passes through
        /// unchanged. $inTable is true only between a table's Start and End, so entries outside
        /// tables stay normal output. The Deserialized. prefix is stripped so remoted format
        /// records also match. For example, a two-column Format-Table over three objects yields
        /// Start, three Row frames, and End.
        /// </summary>
        private const string FormatterScript =
            "param([string]$framePrefix)\r\n" +
            "begin {\r\n" +
            "    $inTable = $false\r\n" +
            "    function Write-NotebookFormat($data) {\r\n" +
            "        $framePrefix + (Microsoft.PowerShell.Utility\\ConvertTo-Json -InputObject $data -Depth 6 -Compress)\r\n" +
            "    }\r\n" +
            "    function Get-NotebookFormatText($entry) {\r\n" +
            "        if ($null -eq $entry) { return }\r\n" +
            "        if ($entry.PSObject.Properties['text']) { $entry.text }\r\n" +
            "        elseif ($entry.PSObject.Properties['propertyValue']) { $entry.propertyValue }\r\n" +
            "        elseif ($entry.PSObject.Properties['formatValueList']) {\r\n" +
            "            foreach ($value in $entry.formatValueList) { Get-NotebookFormatText $value }\r\n" +
            "        }\r\n" +
            "    }\r\n" +
            "}\r\n" +
            "process {\r\n" +
            "    $record = $_\r\n" +
            "    if ($null -eq $record) { return }\r\n" +
            "    $kind = $record.PSTypeNames[0] -replace '^Deserialized\\.', ''\r\n" +
            "    if ($kind -eq 'Microsoft.PowerShell.Commands.Internal.Format.FormatStartData' -and\r\n" +
            "        $record.shapeInfo.PSObject.Properties['tableColumnInfoList']) {\r\n" +
            "        $inTable = $true\r\n" +
            "        Write-NotebookFormat @{\r\n" +
            "            Kind = 'Start'\r\n" +
            "            Headers = @(\r\n" +
            "                foreach ($column in $record.shapeInfo.tableColumnInfoList) {\r\n" +
            "                    if ($record.shapeInfo.hideHeader) { '' }\r\n" +
            "                    elseif ($null -ne $column.label) { [string]$column.label }\r\n" +
            "                    else { [string]$column.propertyName }\r\n" +
            "                }\r\n" +
            "            )\r\n" +
            "            Alignments = @($record.shapeInfo.tableColumnInfoList | ForEach-Object alignment)\r\n" +
            "        }\r\n" +
            "    }\r\n" +
            "    elseif ($inTable -and $kind -eq 'Microsoft.PowerShell.Commands.Internal.Format.FormatEntryData') {\r\n" +
            "        if ($record.formatEntryInfo.PSObject.Properties['formatPropertyFieldList']) {\r\n" +
            "            Write-NotebookFormat @{\r\n" +
            "                Kind = 'Row'\r\n" +
            "                Values = @($record.formatEntryInfo.formatPropertyFieldList | ForEach-Object propertyValue)\r\n" +
            "            }\r\n" +
            "        }\r\n" +
            "        else {\r\n" +
            "            $text = (Get-NotebookFormatText $record.formatEntryInfo) -join ''\r\n" +
            "            if ($text.Length -gt 0) {\r\n" +
            "                Write-NotebookFormat @{\r\n" +
            "                    Kind = 'Text'\r\n" +
            "                    Text = $text\r\n" +
            "                }\r\n" +
            "            }\r\n" +
            "        }\r\n" +
            "    }\r\n" +
            "    elseif ($inTable -and $kind -eq 'Microsoft.PowerShell.Commands.Internal.Format.GroupStartData') {\r\n" +
            "        Write-NotebookFormat @{\r\n" +
            "            Kind = 'Group'\r\n" +
            "            Text = ((Get-NotebookFormatText $record.groupingEntry) -join '').Trim()\r\n" +
            "        }\r\n" +
            "    }\r\n" +
            "    elseif ($inTable -and $kind -eq 'Microsoft.PowerShell.Commands.Internal.Format.GroupEndData') {\r\n" +
            "        Write-NotebookFormat @{ Kind = 'Group'; Text = '' }\r\n" +
            "    }\r\n" +
            "    elseif ($inTable -and $kind -eq 'Microsoft.PowerShell.Commands.Internal.Format.FormatEndData') {\r\n" +
            "        $inTable = $false\r\n" +
            "        Write-NotebookFormat @{ Kind = 'End' }\r\n" +
            "    }\r\n" +
            "    else {\r\n" +
            "        $record\r\n" +
            "    }\r\n" +
            "}";

        /// <summary>
        /// Owned by this session, shared by every cell, and disposed only in Dispose.
        /// </summary>
        private Runspace runspace;
        /// <summary>
        /// Initial count and maximum are both 1, so ExecuteAsync and Dispose never overlap.
        /// </summary>
        private readonly SemaphoreSlim gate;
        /// <summary>
        /// Read and written only while the gate is held.
        /// </summary>
        private bool disposed;

        public NotebookPowerShellSession(Runspace runspace)
        {
            this.runspace = runspace;
            gate = new SemaphoreSlim(1, 1);
            LastUsed = DateTime.UtcNow;
        }

        /// <summary>
        /// Refreshed when a run acquires the gate and again after the invocation finishes without
        /// cancellation, including runs that then fail on output limits.
        /// </summary>
        public DateTime LastUsed { get; private set; }

        /// <summary>
        /// Returns the buffered output plus an error flag. Throws OperationCanceledException on
        /// cancellation and InvalidOperationException when the output buffer reports overflow or
        /// bad formatting.
        /// </summary>
        public async Task<NotebookExecutionOutput> ExecuteAsync(string code, string securityContext, CancellationToken cancellationToken, IReadOnlyDictionary<string, object> parameters = null)
        {
            // If cancellation happens while waiting, this throws before the try, so the finally
            // block does not release a slot that was never taken.
            await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // Checked after acquiring the gate, so a Dispose that ran first is always seen.
                ObjectDisposedException.ThrowIf(disposed, this);
                LastUsed = DateTime.UtcNow;

                // A private PowerShell object on the shared runspace keeps cell
                // streams isolated and lets cancellation stop an arbitrary script
                // without recycling the notebook session.
                using var powershell = PowerShell.Create();
                bool hadErrors;
                Task outputStop;

                powershell.Runspace = runspace;
                // Set-Variable runs as its own invocation on the shared runspace, so
                // $SecurityContext is in session state when the cell runs. Clearing Commands keeps
                // it out of the cell pipeline.
                if (!string.IsNullOrEmpty(securityContext))
                {
                    powershell.AddCommand("Set-Variable").AddParameter("Name", "SecurityContext").AddParameter("Value", securityContext);
                    await powershell.InvokeAsync().ConfigureAwait(false);
                    powershell.Commands.Clear();
                }

                hadErrors = false;
                outputStop = null;
                // The N format gives 32 hex digits, so the frame marker changes on every run and
                // plain cell text is unlikely to begin with it.
                var prefix = $"psu-notebook-{Guid.NewGuid():N}:";
                // The callback lets the buffer stop the pipeline. Stop runs on Task.Run so the
                // event thread that triggered it does not block, and the task is stored so the
                // finally block can await it.
                var output = new NotebookOutputBuffer(MaximumOutputBytes, prefix, () => outputStop = Task.Run(powershell.Stop));
                // Receives what Out-String emits; each DataAdded drains everything pending rather
                // than just one item.
                using var records = new PSDataCollection<PSObject>();
                records.DataAdded += (sender, args) =>
                {
                    foreach (var item in records.ReadAll())
                    {
                        // Stream handlers can fire on different threads, so every write to the
                        // buffer takes this same lock, as Append does too.
                        lock (output)
                        {
                            output.AppendRecord(item);
                        }
                    }
                };

                // Any error record marks the run as failed, even when the script itself keeps
                // going.
                powershell.Streams.Error.DataAdded += (sender, args) =>
                {
                    hadErrors = true;
                    foreach (var item in powershell.Streams.Error.ReadAll())
                    {
                        Append(output, item + Environment.NewLine);
                    }
                };
                powershell.Streams.Warning.DataAdded += (sender, args) =>
                {
                    foreach (var item in powershell.Streams.Warning.ReadAll()) Append(output, item + Environment.NewLine);
                };
                powershell.Streams.Information.DataAdded += (sender, args) =>
                {
                    foreach (var item in powershell.Streams.Information.ReadAll()) Append(output, item + Environment.NewLine);
                };
                powershell.Streams.Verbose.DataAdded += (sender, args) =>
                {
                    foreach (var item in powershell.Streams.Verbose.ReadAll()) Append(output, item + Environment.NewLine);
                };
                powershell.Streams.Debug.DataAdded += (sender, args) =>
                {
                    foreach (var item in powershell.Streams.Debug.ReadAll()) Append(output, item + Environment.NewLine);
                };
                // Progress records are drained and discarded so they do not accumulate in memory.
                powershell.Streams.Progress.DataAdded += (sender, args) => powershell.Streams.Progress.ReadAll();

                // useLocalScope false runs the cell in the session's scope, so its definitions
                // persist for later cells.
                powershell.AddScript(code, false);
                // AddParameter binds to the most recently added command, which here is the cell
                // script.
                if (parameters != null)
                {
                    foreach (var parameter in parameters)
                    {
                        powershell.AddParameter(parameter.Key, parameter.Value);
                    }
                }

                // The pass-through formatter is invoked for each record separately.
                // Keeping the existing Out-String stage available lets unformatted
                // objects retain their normal host behaviour.
                powershell.AddScript(FormatterScript, useLocalScope: true)
                    .AddArgument(prefix)
                    .AddCommand("Microsoft.PowerShell.Utility\\Out-String").AddParameter("Stream");

                // Avoids starting a pipeline when the request is already cancelled.
                cancellationToken.ThrowIfCancellationRequested();

                // No input; results go into records, whose handler forwards them to the buffer as
                // they arrive.
                var invocation = powershell.InvokeAsync<PSObject, PSObject>(null, records);
                // Registered after the invocation starts, so Stop always has a running pipeline to
                // act on; cancellation then surfaces as PipelineStoppedException.
                using var cancellationRegistration = cancellationToken.Register(powershell.Stop);
                try
                {
                    await invocation.ConfigureAwait(false);
                }
                catch (PipelineStoppedException) when (cancellationToken.IsCancellationRequested)
                {
                    // Callers see standard cancellation instead of a PowerShell exception.
                    throw new OperationCanceledException(cancellationToken);
                }
                catch (PipelineStoppedException) when (output.Exceeded || output.InvalidFormat)
                {
                    // Stop was ours, so normalise it into the documented buffer error.
                }
                catch (RuntimeException error) when (error is not PipelineStoppedException)
                {
                    // The browser wants bounded diagnostics, not parser objects.
                    hadErrors = true;
                    Append(output, error.Message + Environment.NewLine);
                }
                finally
                {
                    // Waits for a buffer-triggered Stop to finish before the PowerShell object is
                    // disposed at the end of scope.
                    if (outputStop != null) await outputStop.ConfigureAwait(false);
                }

                // Cancellation that lands after completion still discards the output.
                cancellationToken.ThrowIfCancellationRequested();
                LastUsed = DateTime.UtcNow;
                // The exception messages are fixed keys, not display text.
                if (output.Exceeded) throw new InvalidOperationException("Notebook.OutputLimit");
                if (output.InvalidFormat) throw new InvalidOperationException("Notebook.InvalidFormattedOutput");

                // Combines errors seen on the error stream, script-terminating errors caught
                // above, and PowerShell's own HadErrors flag.
                return output.Complete(hadErrors || powershell.HadErrors);
            }
            finally
            {
                gate.Release();
            }
        }

        /// <summary>
        /// Takes the same lock as the record handler, so text and records reach the buffer one at a
        /// time.
        /// </summary>
        private static void Append(NotebookOutputBuffer output, string text)
        {
            lock (output)
            {
                output.AppendText(text);
            }
        }

        /// <summary>
        /// Blocks on the gate until any running cell finishes. Repeated calls return early once
        /// disposed is set.
        /// </summary>
        public void Dispose()
        {
            gate.Wait();
            try
            {
                if (disposed) return;
                disposed = true;
                runspace.Dispose();
            }
            finally
            {
                gate.Release();
            }
        }
    }
}
