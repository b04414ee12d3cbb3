/*
 * Runs one external PowerShell host process per worker and talks to it over redirected standard
 * input and output, one JSON line per request and one JSON line per response. CreateAsync starts
 * the host and sends a bootstrap script that parses the given source into a module and imports it.
 * InitializeAsync and InvokeAsync then run scripts against that loaded module. Each call returns
 * only the caller's named variables, converted inside the host under size, depth and type limits.
 * ExecuteAsync lets one request at a time onto the pipe; cancellation, a broken pipe or a bad
 * response kills the host process tree, so later requests cannot succeed.
 */
using System.Collections;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;

namespace PowerShellUniversal.Configuration;

/// <summary>
/// ValuesJson is the raw JSON text of the host's values object; Parameters maps initializer
/// parameter names to type names and is left null when the host reports no initializer metadata.
/// </summary>
public sealed record PortalWorkerSnapshot(string ValuesJson, IReadOnlyDictionary<string, string> Parameters);

// Runs portal initializers and commands in one bounded external host. Only the allowlisted values
// are captured back and returned as JSON.
public sealed class PortalPowerShellWorker : IAsyncDisposable
{
    /// <summary>
    /// Compared against the serialized request's UTF-16 character count, not its byte count.
    /// </summary>
    private const int MaximumRequestLength = 512 * 1024;
    /// <summary>
    /// Matches the host script's own 163840-byte check on the whole response, which sits above its
    /// 131072-byte limit on values.
    /// </summary>
    private const int MaximumResponseBytes = 160 * 1024;
    private readonly Process process;
    /// <summary>
    /// Single-slot gate: the pipe carries no request ids, so overlapping requests would interleave
    /// their lines.
    /// </summary>
    private readonly SemaphoreSlim operation = new(1, 1);
    /// <summary>
    /// Cancelled on dispose and linked into every request, so an in-flight request is aborted and
    /// the host killed.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Started in the constructor and awaited, with a timeout, in DisposeAsync.
    /// </summary>
    private readonly Task errorDrain;
    /// <summary>
    /// Holds at most the first 4096 characters of the host's standard error, guarded by locking on
    /// itself.
    /// </summary>
    private readonly StringBuilder diagnostics = new();
    /// <summary>
    /// Keeps only the first Win32Exception from Kill; DisposeAsync rethrows it wrapped.
    /// </summary>
    private Exception? terminationError;
    /// <summary>
    /// Set to 1 once by Interlocked.Exchange so disposal runs only once.
    /// </summary>
    private int disposed;
    /// <summary>
    /// Converts values to JSON-safe data: null, strings, bools, numbers as doubles within 2^53−1
    /// (9007199254740992 is rejected), dictionaries of at most 128 unique 1–64 character string
    /// keys, and lists of at most 256 items. Each response allows 2048 nodes, depth 8 and 131072
    /// UTF-8 bytes of names, keys and strings. Bootstrap sets read-only globals, including a
    /// synchronized Variables table, parses the source and throws its first parse error. It then
    /// builds and imports a module named after the file. Error records in the output are rethrown,
    /// streams 3–6 are discarded, and an empty response is returned.
    /// </summary>
    private const string BootstrapScript = @"param($source, $path, $apiUrl, $securityContext, $integratedPort)
$ErrorActionPreference = 'Stop'
$WarningPreference = 'SilentlyContinue'
$VerbosePreference = 'SilentlyContinue'
$DebugPreference = 'SilentlyContinue'
$InformationPreference = 'SilentlyContinue'
$ProgressPreference = 'SilentlyContinue'

function global:Convert-PortalValue {
    param($value, [int]$depth)
    $global:PortalNodes++
    if ($global:PortalNodes -gt 2048 -or $depth -gt 8) {
        throw 'Portal values exceed the supported size or nesting limit.'
    }
    if ($null -eq $value) { return $null }
    if ($value -is [string]) {
        if ($value.Length -gt 16384) { throw 'A portal value exceeds the string limit.' }
        $global:PortalBytes += [System.Text.Encoding]::UTF8.GetByteCount($value)
        if ($global:PortalBytes -gt 131072) { throw 'Portal values exceed the supported size.' }
        return $value
    }
    if ($value -is [bool]) { return $value }
    if ($value -is [byte] -or $value -is [sbyte] -or $value -is [short] -or
        $value -is [ushort] -or $value -is [int] -or $value -is [uint] -or
        $value -is [long] -or $value -is [ulong] -or $value -is [single] -or
        $value -is [double] -or $value -is [decimal]) {
        $number = [double]$value
        if (-not [double]::IsFinite($number) -or [math]::Abs($number) -gt 9007199254740991) {
            throw 'A portal number is outside the supported range.'
        }
        return $number
    }
    if ($value -is [System.Collections.IDictionary]) {
        if ($value.Count -gt 128) { throw 'A portal object has too many fields.' }
        $fields = [ordered]@{}
        foreach ($entry in $value.GetEnumerator()) {
            if ($entry.Key -isnot [string] -or $entry.Key.Length -lt 1 -or $entry.Key.Length -gt 64) {
                throw 'Portal object keys must be short strings.'
            }
            $global:PortalBytes += [System.Text.Encoding]::UTF8.GetByteCount($entry.Key)
            if ($global:PortalBytes -gt 131072 -or $fields.Contains($entry.Key)) {
                throw 'Portal object keys exceed the supported size or are duplicated.'
            }
            $fields[$entry.Key] = Convert-PortalValue $entry.Value ($depth + 1)
        }
        return ,$fields
    }
    if ($value -is [System.Collections.IList]) {
        if ($value.Count -gt 256) { throw 'A portal list has too many items.' }
        $items = [System.Collections.Generic.List[object]]::new()
        foreach ($entry in $value) {
            $items.Add((Convert-PortalValue $entry ($depth + 1)))
        }
        return ,($items.ToArray())
    }
    throw ""Portal values cannot contain '$($value.GetType().Name)'.""
}

function global:New-PortalResponse {
    param($allowed, $parameters)
    $global:PortalNodes = 0
    $global:PortalBytes = 0
    $values = [ordered]@{}
    foreach ($name in $allowed) {
        if ($global:Variables.ContainsKey($name)) {
            $global:PortalBytes += [System.Text.Encoding]::UTF8.GetByteCount($name)
            if ($global:PortalBytes -gt 131072) { throw 'Portal values exceed the supported size.' }
            $values[$name] = Convert-PortalValue $global:Variables[$name] 0
        }
    }
    $json = Microsoft.PowerShell.Utility\ConvertTo-Json -InputObject @{
        ok = $true; values = $values; parameters = $parameters
    } -Depth 12 -Compress
    if ([System.Text.Encoding]::UTF8.GetByteCount($json) -gt 163840) {
        throw 'Portal values exceed the supported size.'
    }
    return $json
}

function global:New-PortalError {
    param($record)
    $message = [string]$record.Exception.Message
    if ($message.Length -gt 4096) { $message = $message.Substring(0, 4096) }
    return (Microsoft.PowerShell.Utility\ConvertTo-Json -InputObject @{ ok = $false; error = $message } -Compress)
}

try {
    Set-Variable -Name Variables -Scope Global -Option ReadOnly -Value ([hashtable]::Synchronized(@{}))
    Set-Variable -Name PSU_INTEGRATED_API_URL -Scope Global -Option ReadOnly -Value $apiUrl
    Set-Variable -Name PSUEnvironment -Scope Global -Option ReadOnly -Value 'Integrated'
    Set-Variable -Name SecurityContext -Scope Global -Value $securityContext
    if ($null -ne $integratedPort) {
        Set-Variable -Name PSUIntegratedPort -Scope Global -Option ReadOnly -Value ([int]$integratedPort)
    }
    $tokens = $null
    $errors = $null
    $ast = [System.Management.Automation.Language.Parser]::ParseInput($source, $path, [ref]$tokens, [ref]$errors)
    if ($errors.Count -gt 0) { throw $errors[0].Message }
    $name = [System.IO.Path]::GetFileNameWithoutExtension($path)
    $global:PortalModule = $null
    Microsoft.PowerShell.Core\New-Module -Name $name -ScriptBlock $ast.GetScriptBlock() 2>&1 3>$null 4>$null 5>$null 6>$null |
        Microsoft.PowerShell.Core\ForEach-Object {
            if ($_ -is [System.Management.Automation.ErrorRecord]) { throw $_.Exception }
            if ($_ -is [System.Management.Automation.PSModuleInfo]) { $global:PortalModule = $_ }
        }
    if ($null -eq $global:PortalModule) { throw 'The portal PowerShell module could not be imported.' }
    Microsoft.PowerShell.Core\Import-Module -ModuleInfo $global:PortalModule -Force 2>&1 3>$null 4>$null 5>$null 6>$null |
        Microsoft.PowerShell.Core\ForEach-Object {
            if ($_ -is [System.Management.Automation.ErrorRecord]) { throw $_.Exception }
        }
    New-PortalResponse @() $null
}
catch { New-PortalError $_ }";
    /// <summary>
    /// Chooses Initialize-PSUWidget or Initialize-PSUPage and reports its parameter names and
    /// types, up to 256. When initialize is set, it calls the initializer with only the non-empty
    /// values and rejects any name it doesn't declare. Parameters with no initializer fail only
    /// when initialize is set. Every command name must be an exported function. The comma keeps a
    /// one-item metadata array from being unrolled into a scalar.
    /// </summary>
    private const string InitializeScript = @"param($isWidget, $initialize, $parameters, $commands, $values)
$ErrorActionPreference = 'Stop'
try {
    $name = if ($isWidget) { 'Initialize-PSUWidget' } else { 'Initialize-PSUPage' }
    $initializer = $global:PortalModule.ExportedFunctions[$name]
    $metadata = $null
    if ($null -ne $initializer) {
        $metadata = [System.Collections.Generic.List[object]]::new()
        foreach ($entry in $initializer.Parameters.GetEnumerator()) {
            if ($metadata.Count -ge 256 -or $entry.Key.Length -gt 64 -or $entry.Value.ParameterType.Name.Length -gt 128) {
                throw 'The portal initializer has too many parameters or a parameter name is too long.'
            }
            $metadata.Add(@{ name = $entry.Key; type = $entry.Value.ParameterType.Name })
        }
        if ($initialize) {
            $arguments = @{}
            foreach ($entry in $parameters.GetEnumerator()) {
                if (-not $initializer.Parameters.ContainsKey($entry.Key)) {
                    throw ""Widget parameter '$($entry.Key)' is not declared by $name.""
                }
                if ($entry.Value.Length -gt 0) { $arguments[$entry.Key] = $entry.Value }
            }
            & $initializer @arguments 2>&1 3>$null 4>$null 5>$null 6>$null |
                Microsoft.PowerShell.Core\ForEach-Object {
                    if ($_ -is [System.Management.Automation.ErrorRecord]) { throw $_.Exception }
                }
        }
    }
    elseif ($initialize -and $parameters.Count -gt 0) {
        throw ""Widget parameters require an exported $name function.""
    }
    foreach ($command in $commands) {
        if (-not $global:PortalModule.ExportedFunctions.ContainsKey($command)) {
            throw ""The portal command '$command' is not an exported function.""
        }
    }
    New-PortalResponse $values $(if ($null -eq $metadata) { $null } else { ,($metadata.ToArray()) })
}
catch { New-PortalError $_ }";
    /// <summary>
    /// Replaces the security context, writes each change into the shared Variables table, then
    /// calls the exported command. The argument is passed only as -eventargs, and only if the
    /// command declares that parameter.
    /// </summary>
    private const string InvokeScript = @"param($changes, $command, $hasArgument, $argument, $securityContext, $values)
$ErrorActionPreference = 'Stop'
try {
    $global:SecurityContext = $securityContext
    foreach ($entry in $changes.GetEnumerator()) { $global:Variables[$entry.Key] = $entry.Value }
    $function = $global:PortalModule.ExportedFunctions[$command]
    if ($null -eq $function) { throw 'The portal command is not exported.' }
    $arguments = @{}
    if ($hasArgument) {
        if (-not $function.Parameters.ContainsKey('eventargs')) {
            throw 'The portal command does not accept an event argument.'
        }
        $arguments.eventargs = $argument
    }
    & $function @arguments 2>&1 3>$null 4>$null 5>$null 6>$null |
        Microsoft.PowerShell.Core\ForEach-Object {
            if ($_ -is [System.Management.Automation.ErrorRecord]) { throw $_.Exception }
        }
    New-PortalResponse $values $null
}
catch { New-PortalError $_ }";

    private PortalPowerShellWorker(Process process)
    {
        this.process = process;
        // Draining starts before the bootstrap request, so standard error is read from the host's
        // first output on.
        errorDrain = DrainErrorsAsync();
    }

    public static async Task<PortalPowerShellWorker> CreateAsync(
        string script,
        string scriptPath,
        string apiUrl,
        string securityContext,
        CancellationToken cancellationToken,
        int? integratedPort = null)
    {
        var fileName = OperatingSystem.IsWindows()
            ? "PowerShellUniversal.Host.exe"
            : "PowerShellUniversal.Host";
        // Looks in the Hosts/7.5 subfolder first, then falls back to the application base
        // directory.
        var hostPath = Path.Combine(AppContext.BaseDirectory, "Hosts", "7.5", fileName);
        if (!File.Exists(hostPath))
        {
            hostPath = Path.Combine(AppContext.BaseDirectory, fileName);
        }
        if (!File.Exists(hostPath))
        {
            throw new FileNotFoundException("PowerShellUniversal.Host was not found.", hostPath);
        }

        var info = new ProcessStartInfo(hostPath)
        {
            WorkingDirectory = AppContext.BaseDirectory,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8
        };
        info.ArgumentList.Add("--portalWorker");
        // Bypass the execution policy so the host can import the portal module.
        info.Environment["PSExecutionPolicyPreference"] = "Bypass";

        var hostModules = Path.Combine(AppContext.BaseDirectory, "Modules");
        // The bundled Modules folder comes first, so its modules win over same-named ones later on
        // the inherited path.
        info.Environment["PSModulePath"] =
            hostModules + Path.PathSeparator + Environment.GetEnvironmentVariable("PSModulePath");
        // Checked before the process starts, so a cancelled call never spawns a host.
        cancellationToken.ThrowIfCancellationRequested();
        var process = new Process { StartInfo = info };
        if (!process.Start())
        {
            process.Dispose();
            throw new InvalidOperationException("The portal PowerShell worker could not be started.");
        }

        // The worker owns the process from here; any failure below must dispose it.
        var worker = new PortalPowerShellWorker(process);
        try
        {
            // Only the bootstrap's success matters, so its response is disposed at once; a
            // host-side failure arrives as InvalidOperationException carrying the host's message.
            using var _ = await worker.ExecuteAsync(BootstrapScript, cancellationToken, script, scriptPath, apiUrl, securityContext, integratedPort).ConfigureAwait(false);
            return worker;
        }
        catch (Exception original)
        {
            try
            {
                await worker.DisposeAsync().ConfigureAwait(false);
            }
            catch (Exception cleanup)
            {
                // Reports both the bootstrap failure and the cleanup failure rather than losing
                // either.
                throw new AggregateException("The portal worker failed and could not be cleaned up.", original, cleanup);
            }
            // Rethrows the bootstrap failure with its stack intact once cleanup succeeded.
            throw;
        }
    }

    public async Task<PortalWorkerSnapshot> InitializeAsync(bool isWidget, bool initialize, IReadOnlyDictionary<string, string> parameters, IReadOnlyCollection<string> commands, IReadOnlyCollection<string> values, CancellationToken cancellationToken)
    {
        // The case-insensitive table lets host-side name lookups match regardless of case; keys
        // that differ only by case make Hashtable.Add throw ArgumentException.
        var boundParameters = new Hashtable(StringComparer.OrdinalIgnoreCase);
        foreach (var (key, value) in parameters) boundParameters.Add(key, value);
        using var response = await ExecuteAsync(InitializeScript, cancellationToken, isWidget, initialize, boundParameters, commands.ToArray(), values.ToArray()).ConfigureAwait(false);
        var root = response.RootElement;
        Dictionary<string, string>? metadata = null;
        var parameterMetadata = root.GetProperty("parameters");
        // A JSON null, sent when no initializer is exported, leaves metadata null.
        if (parameterMetadata.ValueKind == JsonValueKind.Array)
        {
            metadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var parameter in parameterMetadata.EnumerateArray())
            {
                metadata.Add(parameter.GetProperty("name").GetString() ?? "", parameter.GetProperty("type").GetString() ?? "");
            }
        }
        return new PortalWorkerSnapshot(root.GetProperty("values").GetRawText(), metadata!);
    }

    public async Task<string> InvokeAsync(IReadOnlyDictionary<string, object?> changes, string command, bool hasArgument, object? argument, string securityContext, IReadOnlyCollection<string> values, CancellationToken cancellationToken)
    {
        // Copied into a case-insensitive Hashtable so the host receives changes as a dictionary it
        // can enumerate.
        var input = new Hashtable(StringComparer.OrdinalIgnoreCase);
        foreach (var (key, value) in changes) input.Add(key, value);
        using var response = await ExecuteAsync(InvokeScript, cancellationToken, input, command, hasArgument, argument, securityContext, values.ToArray()).ConfigureAwait(false);
        return response.RootElement.GetProperty("values").GetRawText();
    }

    private async Task<JsonDocument> ExecuteAsync(string script, CancellationToken cancellationToken, params object?[] arguments)
    {
        // Fails fast on a disposed worker before touching the semaphore or the pipe.
        ObjectDisposedException.ThrowIf(Volatile.Read(ref disposed) != 0, this);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, lifetime.Token);
        // Waiting for the gate can itself be cancelled by either token.
        await operation.WaitAsync(linked.Token).ConfigureAwait(false);
        try
        {
            // Catches a cancellation that raced with acquiring the gate, before anything is
            // written.
            linked.Token.ThrowIfCancellationRequested();
            // Cancelling either the caller or the worker lifetime kills the external host.
            using var registration = linked.Token.Register(static state => ((PortalPowerShellWorker)state!).Terminate(), this);
            // The envelope holds the script text and its positional arguments. Default
            // serialization escapes newlines inside strings, so the request stays on one line.
            var request = JsonSerializer.Serialize(new { close = false, script, arguments });
            if (request.Length > MaximumRequestLength)
            {
                throw new InvalidOperationException("The portal worker request exceeds the supported size.");
            }
            // Writing with the linked token means a stalled pipe write is abandoned on
            // cancellation.
            await process.StandardInput.WriteLineAsync(request.AsMemory(), linked.Token).ConfigureAwait(false);
            await process.StandardInput.FlushAsync(linked.Token).ConfigureAwait(false);
            var responseLine = await ReadResponseAsync(linked.Token).ConfigureAwait(false);
            // A malformed line throws JsonException, which the handler below turns into a host
            // kill.
            var document = JsonDocument.Parse(responseLine);
            if (!document.RootElement.GetProperty("ok").GetBoolean())
            {
                var message = document.RootElement.GetProperty("error").GetString();
                // Disposed here because the caller never receives a failed document.
                document.Dispose();
                throw new InvalidOperationException(message ?? "Portal PowerShell failed.");
            }
            return document;
        }
        catch (OperationCanceledException)
        {
            // A cancelled request may be half-written or its reply unread, leaving the pipe out of
            // step, so the host is killed.
            Terminate();
            throw;
        }
        catch (Exception error) when (error is IOException or ObjectDisposedException or JsonException)
        {
            // If the I/O failure came from a kill triggered by cancellation, it surfaces as
            // cancellation instead.
            linked.Token.ThrowIfCancellationRequested();
            Terminate();
            throw new InvalidOperationException("The portal PowerShell worker stopped or returned an invalid response.", error);
        }
        finally
        {
            // Released on every path, including after a kill, so a waiting request then fails on
            // the dead pipe.
            operation.Release();
        }
    }

    /// <summary>
    /// Reads 1024-character chunks until the first newline and returns the line without its line
    /// ending.
    /// </summary>
    private async Task<string> ReadResponseAsync(CancellationToken cancellationToken)
    {
        var response = new StringBuilder();
        var buffer = new char[1024];
        while (true)
        {
            var count = await process.StandardOutput.ReadAsync(buffer.AsMemory(), cancellationToken).ConfigureAwait(false);
            // A zero read means the host closed standard output, usually because it exited.
            if (count == 0) throw new IOException("The portal worker closed its output.");
            for (var index = 0; index < count; index++)
            {
                if (buffer[index] == '\n')
                {
                    var line = response.ToString();
                    if (line.EndsWith('\r')) line = line[..^1];
                    // The newline must be the chunk's last character. For example, a chunk
                    // "{...}\n{" has data after the newline, which is taken as extra output and
                    // rejected; the byte count is checked here because the loop counts characters.
                    if (index != count - 1 || Encoding.UTF8.GetByteCount(line) > MaximumResponseBytes)
                    {
                        throw new IOException("The portal worker response exceeds the supported size.");
                    }
                    return line;
                }
                // Allows exactly one character past the limit only when it is '\r', so a
                // maximum-size line ending in "\r\n" still passes; any other overflow stops the
                // read early.
                if (response.Length >= MaximumResponseBytes && (response.Length != MaximumResponseBytes || buffer[index] != '\r'))
                {
                    throw new IOException("The portal worker response exceeds the supported size.");
                }
                response.Append(buffer[index]);
            }
        }
    }

    /// <summary>
    /// Reads until the host closes standard error. It keeps the first 4096 characters and discards
    /// the rest, but keeps reading so the error pipe never fills.
    /// </summary>
    private async Task DrainErrorsAsync()
    {
        var buffer = new char[1024];
        int count;
        while ((count = await process.StandardError.ReadAsync(buffer.AsMemory())
            .ConfigureAwait(false)) > 0)
        {
            lock (diagnostics)
            {
                var remaining = 4096 - diagnostics.Length;
                if (remaining > 0)
                {
                    diagnostics.Append(buffer, 0, Math.Min(remaining, count));
                }
            }
        }
    }

    private void Terminate()
    {
        // Kills the whole process tree. InvalidOperationException, raised for example when the
        // process has already exited, is ignored.
        try { process.Kill(true); }
        catch (InvalidOperationException) { }
        catch (System.ComponentModel.Win32Exception error)
        {
            // Only the first failure is kept; later ones are dropped.
            Interlocked.CompareExchange(ref terminationError, error, null);
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        // Cancelling the lifetime trips any in-flight request's registration, so that request
        // throws instead of waiting.
        await lifetime.CancelAsync().ConfigureAwait(false);
        // Kills the host even when no request is pending to trigger a kill.
        Terminate();
        try
        {
            // Each wait is capped at five seconds; a TimeoutException still runs the finally block
            // before it propagates.
            await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
            await errorDrain.WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
        }
        finally
        {
            process.Dispose();
            lifetime.Dispose();
        }
        // Reported only after the process and token source are released.
        if (terminationError is not null)
        {
            throw new InvalidOperationException(
                "The portal PowerShell worker could not be terminated.",
                terminationError);
        }
    }
}
