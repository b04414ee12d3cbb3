/*
 * Sends a command to a job paused at a breakpoint and waits for its output. It first polls the
 * database every 100 ms for the job's Break record, then marks that record Continue with the
 * command through the debugger service, and then polls that service until the record turns to
 * Output. Cancellation is checked on each pass and during each delay.
 */
using PowerShellUniversal;

namespace PowerShellUniversal.Automation;

public static class DebuggerCommandRunner
{
    public static async Task<string> ExecuteAsync(
        IDatabase database,
        IDebuggerService debugger,
        Job job,
        string command,
        CancellationToken cancellationToken)
    {
        PSUBreakpoint? breakpoint;

        do
        {
            cancellationToken.ThrowIfCancellationRequested();
            var activeJob = await database.GetTable<Job>().GetAsync(job.Id);
            // This is rechecked on every pass, so a job that leaves the breakpoint during the wait
            // ends it with an exception instead of looping forever.
            if (activeJob?.Status != JobStatus.InBreakpoint)
            {
                throw new InvalidOperationException("job.no_active_breakpoint");
            }

            breakpoint = await database.GetTable<PSUBreakpoint>().FirstOrDefaultAsync(entry =>
                entry.ProcessId == job.ProcessId &&
                entry.RunspaceId == job.RunspaceId &&
                entry.DebugActionType == DebugActionType.Break);

            if (breakpoint is null)
            {
                await Task.Delay(100, cancellationToken).ConfigureAwait(false);
            }
        }
        while (breakpoint is null);

        breakpoint.Command = command;
        breakpoint.DebugActionType = DebugActionType.Continue;
        await debugger.UpdateBreakpointAsync(breakpoint);

        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var updatedBreakpoint = await debugger.GetBreakpointAsync(breakpoint.Id)
                ?? throw new InvalidOperationException("job.breakpoint_removed");

            if (updatedBreakpoint.DebugActionType == DebugActionType.Output)
            {
                return updatedBreakpoint.Output ?? "";
            }

            await Task.Delay(100, cancellationToken).ConfigureAwait(false);
        }
    }
}
