/*
 * Stops a running server that was started either as a separate Process or inside a PowerShell
 * instance; the constructor used decides which field is set. Stop(true) kills the process.
 * Stop(false) attaches to the process's console, raises Ctrl+C and waits for it to exit.
 * Afterwards any PowerShell instance is stopped, disposed and cleared.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Management.Automation;
using System.Runtime.InteropServices;

namespace PowerShellUniversal
{
    public class UAServer
    {
        public static UAServer Instance { get; set; }

        private const int CTRL_C_EVENT = 0;

        [DllImport("kernel32.dll")]
        static extern bool GenerateConsoleCtrlEvent(uint dwCtrlEvent, uint dwProcessGroupId);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool AttachConsole(uint dwProcessId);

        [DllImport("kernel32.dll", ExactSpelling = true, SetLastError = true)]
        static extern bool FreeConsole();

        [DllImport("kernel32.dll", ExactSpelling = true, SetLastError = true)]
        static extern int GetLastError();

        delegate bool ConsoleCtrlDelegate(uint CtrlType);
        [DllImport("kernel32.dll")]
        static extern bool SetConsoleCtrlHandler(ConsoleCtrlDelegate HandlerRoutine, bool Add);

        private PowerShell _ps;
        private Process _process;

        public UAServer(PowerShell ps)
        {
            this._ps = ps;
        }

        public UAServer(Process process)
        {
            this._process = process;
        }

        public void Stop(bool force)
        {
            if (_process != null)
            {
                // A forced stop kills the process and returns without touching the PowerShell
                // instance.
                if (force)
                {
                    _process.Kill();
                    return;
                }
                else
                {
                    // If attaching to the target's console fails, the Win32 error recorded by that
                    // call is thrown as a Win32Exception.
                    if (AttachConsole((uint)_process.Id))
                    {

                        // A null handler with true makes this process ignore Ctrl+C, so the event
                        // raised next on the shared console does not stop it too. The finally
                        // block restores normal handling.
                        SetConsoleCtrlHandler(null, true);
                        try
                        {
                            // Process group 0 sends the event to every process on the console. If
                            // sending fails, the message is printed and Stop returns, so the
                            // PowerShell branch is skipped while the finally block still runs.
                            if (!GenerateConsoleCtrlEvent(CTRL_C_EVENT, 0))
                            {
                                System.Console.WriteLine("Failed to send event");
                                return;
                            }

                            // Blocks with no timeout until the server exits.
                            _process.WaitForExit();
                            _process.Dispose();
                        }
                        finally
                        {
                            FreeConsole();
                            SetConsoleCtrlHandler(null, false);
                        }
                    }
                    else
                    {
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    }
                }

            }

            // Reached after a graceful process stop, or directly when no process was set. _ps is
            // cleared, so a second Stop skips this block.
            if (_ps != null)
            {
                _ps.Stop();
                _ps.Dispose();
                _ps = null;
            }
        }


    }
}
