/*
 * Starts a Windows process under another account's credentials. StartProcess logs the user on,
 * through LogonUser or, when the password equals the placeholder constant, through
 * ManagedServiceAccountLogon. It then acquires a user profile lease, builds a UTF-16 environment
 * block from the user's own environment plus overrides and extra module paths, and calls
 * CreateProcessAsUser with no window. On success the process id, process handle and lease go to
 * the returned result. The thread handle, logon token and both environment blocks are freed
 * whether or not the launch succeeds, and the lease is released here only when the launch fails.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Extensions.Logging;
using Microsoft.PowerShell;

namespace PowerShellUniversal.Automation
{
    [SupportedOSPlatform("windows")]
    internal class ProcessHelper
    {
        /// <summary>
        /// When the supplied password equals this value, LogInOtherUser skips LogonUser and uses
        /// ManagedServiceAccountLogon, and GetLogonConfiguration picks the service logon type.
        /// </summary>
        internal const string ManagedServiceAccountPasswordPlaceholder = "_SA_{262E99C9-6160-4871-ACEC-4E61736B6F21}";

        /// <summary>
        /// The caller takes ownership of the process handle and profile lease inside the returned
        /// WindowsProcessLaunchResult; every other handle or buffer allocated here is freed before
        /// returning or throwing.
        /// </summary>
        public WindowsProcessLaunchResult StartProcess(ProcessStartInfo processStartInfo, ILogger logger,
              IReadOnlyDictionary<string, string> environmentVariables,
              IEnumerable<string> customModulePaths)
        {
            var startupInfo = new Native.STARTUPINFO()
            {
                cb = Marshal.SizeOf(typeof(Native.STARTUPINFO)),
                lpDesktop = String.Empty
            };
            var startupToken = IntPtr.Zero;
            var environment = IntPtr.Zero;
            var environmentAllocation = IntPtr.Zero;
            WindowsUserProfileLease userProfileLease = null;
            // Decides in the finally block whether the lease is released here or handed over to
            // the result.
            var processStarted = false;
            var processInformation = default(Native.PROCESS_INFORMATION);

            try
            {
                startupToken = LogInOtherUser(processStartInfo, logger);
                userProfileLease = WindowsUserProfileManager.Acquire(startupToken, processStartInfo.UserName,
                    processStartInfo.LoadUserProfile, logger);

                // Two pointers are tracked because they are freed differently: the returned block
                // is freed with FreeHGlobal, and the user block from CreateEnvironmentBlock is
                // freed with DestroyEnvironmentBlock.
                environmentAllocation = BuildEnvironmentBlock(startupToken, environmentVariables, customModulePaths, out environment);

                // A bare name such as "pwsh.exe" yields null, so Windows takes the program from
                // the command line and searches for it.
                var applicationName = GetApplicationName(processStartInfo.FileName);
                var commandLine = BuildCommandLine(processStartInfo.FileName, processStartInfo.Arguments);
                // A null directory starts the process in the calling process's current directory.
                var currentDirectory = String.IsNullOrWhiteSpace(processStartInfo.WorkingDirectory) ? null : processStartInfo.WorkingDirectory;

                // CREATE_UNICODE_ENVIRONMENT matches the UTF-16 block produced by
                // BuildEnvironmentBlock.
                processStarted = Native.CreateProcessAsUser(
                    startupToken,
                    applicationName,
                    commandLine,
                    IntPtr.Zero,
                    IntPtr.Zero,
                    false,
                    Native.CreateProcessFlags.CREATE_UNICODE_ENVIRONMENT | Native.CreateProcessFlags.CREATE_NO_WINDOW,
                    environmentAllocation,
                    currentDirectory,
                    ref startupInfo,
                    ref processInformation);

                if (!processStarted)
                {
                    // The last error is read straight after the call, before any other native call
                    // can overwrite it.
                    var error = new Win32Exception(Marshal.GetLastWin32Error());
                    throw new Exception($"Failed to start process '{processStartInfo.FileName}' in '{currentDirectory ?? "<current-directory>"}'. {error.Message}");
                }

                // Only the process handle is handed back, so the primary thread handle is closed
                // at once.
                if (processInformation.hThread != IntPtr.Zero)
                {
                    Native.CloseHandle(processInformation.hThread);
                }

                return new WindowsProcessLaunchResult(processInformation.dwProcessId, processInformation.hProcess, userProfileLease);
            }
            finally
            {
                // This also covers failures before CreateProcessAsUser, such as a failed logon or
                // environment build.
                if (!processStarted)
                {
                    WindowsUserProfileManager.Release(userProfileLease, logger);
                }

                if (environmentAllocation != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(environmentAllocation);
                }

                if (environment != IntPtr.Zero)
                {
                    Native.DestroyEnvironmentBlock(environment);
                }

                if (startupToken != IntPtr.Zero)
                {
                    Native.CloseHandle(startupToken);
                }
            }
        }

        /// <summary>
        /// Starts from the run-as user's environment, applies overrides (a null value deletes the
        /// key), appends custom module paths to PSModulePath, then serialises the result as sorted
        /// NUL-separated UTF-16 text ending in a double NUL.
        /// </summary>
        private static IntPtr BuildEnvironmentBlock(
            IntPtr userToken,
            IReadOnlyDictionary<string, string> environmentVariables,
            IEnumerable<string> customModulePaths,
            out IntPtr inheritedEnvironment)
        {
            inheritedEnvironment = IntPtr.Zero;
            // Keys compare case-insensitively, so an override for "path" replaces the inherited
            // "Path".
            var variables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            if (!Native.CreateEnvironmentBlock(ref inheritedEnvironment, userToken, true))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), "Failed to create the run-as user environment block.");
            }

            CopyEnvironmentVariables(inheritedEnvironment, variables);

            if (environmentVariables != null)
            {
                foreach (var variable in environmentVariables)
                {
                    if (variable.Value == null)
                    {
                        variables.Remove(variable.Key);
                        continue;
                    }

                    variables[variable.Key] = variable.Value;
                }
            }

            if (customModulePaths != null)
            {
                // Example: PSModulePath "C:\A;C:\B" with custom paths "c:\a" and "D:\M" becomes
                // "C:\A;C:\B;D:\M", because "c:\a" matches "C:\A" ignoring case.
                var modulePaths = (variables.GetValueOrDefault("PSModulePath") ?? string.Empty)
                    .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
                    .ToList();

                foreach (var customPath in customModulePaths)
                {
                    if (!modulePaths.Contains(customPath, StringComparer.OrdinalIgnoreCase))
                    {
                        modulePaths.Add(customPath);
                    }
                }

                variables["PSModulePath"] = string.Join(Path.PathSeparator, modulePaths);
            }

            // Returns no block only when nothing is left after the overrides.
            if (variables.Count == 0)
            {
                return IntPtr.Zero;
            }

            // Example: {B=2, a=1} becomes "a=1\0B=2\0\0". The first added NUL ends the last entry
            // and the second ends the block.
            var block = string.Join('\0', variables.OrderBy(v => v.Key, StringComparer.OrdinalIgnoreCase).Select(variable => $"{variable.Key}={variable.Value}")) + "\0\0";
            var bytes = Encoding.Unicode.GetBytes(block);
            var customEnvironment = Marshal.AllocHGlobal(bytes.Length);
            Marshal.Copy(bytes, 0, customEnvironment, bytes.Length);
            return customEnvironment;
        }

        /// <summary>
        /// Returns a logon token handle that the caller must close.
        /// </summary>
        private static IntPtr LogInOtherUser(ProcessStartInfo processStartInfo, ILogger logger)
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                throw new PlatformNotSupportedException();

            if (processStartInfo.Password == null)
                throw new InvalidOperationException("Missing password for alternate-credential process launch.");

            var passwordHandle = IntPtr.Zero;
            var logonConfiguration = GetLogonConfiguration(processStartInfo.Password);
            var password = logonConfiguration.password;
            var logonType = logonConfiguration.logonType;

            // The logon type computed above goes unused on this path, because the
            // managed-service-account logon is used instead.
            if (password == ManagedServiceAccountPasswordPlaceholder)
            {
                return ManagedServiceAccountLogon.CreateDefault().LogOn(processStartInfo.UserName, processStartInfo.Domain, logger);
            }

            var loggedIn = Native.LogonUser(
                processStartInfo.UserName,
                processStartInfo.Domain,
                password,
                logonType,
                Native.LogonProvider.LOGON32_PROVIDER_DEFAULT,
                ref passwordHandle
            );

            // Read before any other native call so the error belongs to LogonUser.
            var error = Marshal.GetLastWin32Error();

            if (!loggedIn)
            {
                Native.CloseHandle(passwordHandle);
                throw new Exception($"Failed to login user ({error}). {new Win32Exception(error)}");
            }

            return passwordHandle;
        }

        internal static (string password, int logonType) GetLogonConfiguration(System.Security.SecureString password)
        {
            var passwordString = SecureStringToString(password);

            if (passwordString == ManagedServiceAccountPasswordPlaceholder)
            {
                return (passwordString, Native.LogonType.LOGON32_LOGON_SERVICE);
            }

            return (passwordString, Native.LogonType.LOGON32_LOGON_BATCH);
        }

        /// <summary>
        /// Walks a native block of NUL-terminated UTF-16 entries and stops at the first empty
        /// entry, which marks the end.
        /// </summary>
        private static void CopyEnvironmentVariables(IntPtr environment, Dictionary<string, string> variables)
        {
            var current = environment;

            while (true)
            {
                var variable = Marshal.PtrToStringUni(current);
                if (string.IsNullOrEmpty(variable))
                {
                    break;
                }

                // Entries may begin with '=', so the search starts at index 1 for them. Example:
                // "=C:=C:\x" gives key "=C:" and value "C:\x".
                var separator = variable[0] == '=' ? variable.IndexOf('=', 1) : variable.IndexOf('=');
                if (separator > -1)
                {
                    variables[variable.Substring(0, separator)] = variable.Substring(separator + 1);
                }

                // Advances past the characters and their terminator at two bytes each. Example:
                // "A=1" moves 8 bytes.
                current += (variable.Length + 1) * 2;
            }
        }

        /// <summary>
        /// Names that contain a directory separator or are rooted are passed as the application
        /// name. Bare names return null so that Windows resolves them.
        /// </summary>
        private static string GetApplicationName(string fileName)
        {
            if (fileName.Contains(Path.DirectorySeparatorChar) || fileName.Contains(Path.AltDirectorySeparatorChar))
            {
                return fileName;
            }

            return Path.IsPathRooted(fileName) ? fileName : null;
        }

        /// <summary>
        /// Only the file name is quoted; arguments are appended verbatim, so callers must quote
        /// them themselves.
        /// </summary>
        private static StringBuilder BuildCommandLine(string fileName, string arguments)
        {
            var commandLine = QuoteArgument(fileName);

            if (!string.IsNullOrWhiteSpace(arguments))
            {
                commandLine += " " + arguments;
            }

            return new StringBuilder(commandLine);
        }

        /// <summary>
        /// Quotes for the Windows command-line parser. Example: a"b c becomes "a\"b c" and C:\My
        /// Dir\ becomes "C:\My Dir\\".
        /// </summary>
        private static string QuoteArgument(string argument)
        {
            if (argument.Length == 0)
            {
                return "\"\"";
            }

            // Text without whitespace or quotes, including backslashes, is returned unchanged.
            if (argument.Any(character => char.IsWhiteSpace(character) || character == '"') == false)
            {
                return argument;
            }

            var builder = new StringBuilder();
            builder.Append('"');
            var slashCount = 0;

            foreach (var character in argument)
            {
                if (character == '\\')
                {
                    slashCount++;
                    continue;
                }

                if (character == '"')
                {
                    // Backslashes before a quote are doubled and one more escapes the quote.
                    // Example: \" becomes \\\".
                    builder.Append('\\', (slashCount * 2) + 1);
                    builder.Append(character);
                    slashCount = 0;
                    continue;
                }

                if (slashCount > 0)
                {
                    builder.Append('\\', slashCount);
                    slashCount = 0;
                }

                builder.Append(character);
            }

            // Trailing backslashes are doubled so the closing quote is not escaped.
            if (slashCount > 0)
            {
                builder.Append('\\', slashCount * 2);
            }

            builder.Append('"');
            return builder.ToString();
        }

        /// <summary>
        /// Null yields null. Otherwise the value is copied through a temporary BSTR that is freed
        /// even if the conversion throws.
        /// </summary>
        private static string SecureStringToString(System.Security.SecureString value)
        {
            if (value == null)
            {
                return null;
            }

            var valuePtr = Marshal.SecureStringToBSTR(value);
            try
            {
                return Marshal.PtrToStringBSTR(valuePtr);
            }
            finally
            {
                Marshal.FreeBSTR(valuePtr);
            }
        }
    }
}
