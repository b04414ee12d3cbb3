/*
 * Awaits the exit of an already started process, with cancellation. On Windows it wraps the
 * process's own handle in a WaitHandle and lets the thread pool complete a TaskCompletionSource
 * when that handle is signalled. Cancellation completes the same source as cancelled, and
 * whichever happens first wins. When not on Windows, or when the handle can't be wrapped, it
 * reopens the process by id and awaits Process.WaitForExitAsync on that copy.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;

namespace PowerShellUniversal.Automation
{
    internal static class ProcessExitWaiter
    {
        public static async Task WaitForExitAsync(System.Diagnostics.Process process, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(process);

            var waitHandle = OperatingSystem.IsWindows() ? TryCreateWaitHandle(process) : null;

            try
            {
                if (waitHandle is not null)
                {
                    await WaitAsync(waitHandle, cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    System.Diagnostics.Process poolProcess;
                    try
                    {
                        // GetProcessById throws ArgumentException when no process with that id is
                        // running, which is taken to mean the process has already exited.
                        poolProcess = System.Diagnostics.Process.GetProcessById(process.Id);
                    }
                    catch (ArgumentException)
                    {
                        return;
                    }

                    using (poolProcess)
                    {
                        await poolProcess.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
                    }
                }
            }
            finally
            {
                (waitHandle as IDisposable)?.Dispose();
            }
        }

        private static ProcessWaitHandle? TryCreateWaitHandle(System.Diagnostics.Process process)
        {
            try
            {
                return new ProcessWaitHandle(process.SafeHandle);
            }
            catch (Win32Exception)
            {
                return null;
            }
        }

        private static async Task WaitAsync(WaitHandle waitHandle, CancellationToken cancellationToken)
        {
            // RunContinuationsAsynchronously keeps the awaiting code from running inline on the
            // thread-pool wait callback or on the thread that cancels the token.
            var continuationStarter = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            var registeredWait = ThreadPool.RegisterWaitForSingleObject(
                waitHandle,
                static (state, _) => ((TaskCompletionSource)state!).TrySetResult(),
                continuationStarter,
                Timeout.Infinite,
                executeOnlyOnce: true);

            try
            {
                // UnsafeRegister skips capturing the ExecutionContext; disposing the registration
                // when the try block ends removes the callback once the wait is over.
                using var cancellationRegistration = cancellationToken.UnsafeRegister(
                    static (state, token) => ((TaskCompletionSource)state!).TrySetCanceled(token),
                    continuationStarter);

                await continuationStarter.Task.ConfigureAwait(false);
            }
            finally
            {
                // Unregistering in finally removes the thread-pool wait on cancellation too, when
                // the process may still be running.
                registeredWait.Unregister(null);
            }
        }

        private sealed class ProcessWaitHandle : WaitHandle
        {
            private readonly SafeProcessHandle _processHandle;
            private bool _referenced;

            public ProcessWaitHandle(SafeProcessHandle processHandle)
            {
                _processHandle = processHandle;
                // DangerousAddRef keeps the process handle from being released while this wait
                // handle uses its raw value, and ownsHandle false leaves closing that handle to
                // its SafeProcessHandle.
                _processHandle.DangerousAddRef(ref _referenced);
                SafeWaitHandle = new SafeWaitHandle(_processHandle.DangerousGetHandle(), false);
            }

            protected override void Dispose(bool explicitDisposing)
            {
                base.Dispose(explicitDisposing);

                // The _referenced flag makes the release happen once, even if Dispose runs more
                // than once.
                if (_referenced)
                {
                    _referenced = false;
                    _processHandle.DangerousRelease();
                }
            }
        }
    }
}
