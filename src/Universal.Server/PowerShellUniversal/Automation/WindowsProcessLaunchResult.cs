/*
 * Windows-only immutable result of launching a process, holding its id, its raw process handle and
 * the user profile lease tied to it, all set once in the constructor.
 */
using System;
using System.Runtime.Versioning;

namespace PowerShellUniversal.Automation
{
    [SupportedOSPlatform("windows")]
    internal sealed class WindowsProcessLaunchResult
    {
        public WindowsProcessLaunchResult(uint processId, IntPtr processHandle, WindowsUserProfileLease profileLease)
        {
            ProcessId = processId;
            ProcessHandle = processHandle;
            ProfileLease = profileLease;
        }

        public uint ProcessId { get; }
        public IntPtr ProcessHandle { get; }
        public WindowsUserProfileLease ProfileLease { get; }
    }
}
