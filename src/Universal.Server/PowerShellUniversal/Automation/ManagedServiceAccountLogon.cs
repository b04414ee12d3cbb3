using System;
using System.Buffers;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using Microsoft.Extensions.Logging;

namespace PowerShellUniversal.Automation;

/// <summary>
/// The outcome of a single <c>LogonUser</c> attempt.
/// </summary>
internal readonly record struct LogonAttempt(bool Succeeded, nint Token, int Error);

/// <summary>
/// Logs on a group managed service account without requiring <c>PSU_Password</c>.
///
/// <para>
/// When the service runs as Local System a placeholder password is tried first. If it is
/// rejected, or when running as any other identity, the account's current managed password
/// is read from Active Directory and used to log on.
/// </para>
/// </summary>
internal sealed class ManagedServiceAccountLogon
{
    /// <summary>
    /// ERROR_LOGON_FAILURE. Returned when the placeholder password does not match the
    /// account's current password.
    /// </summary>
    private const int ErrorLogonFailure = 1326;

    /// <summary>
    /// ERROR_LOGON_TYPE_NOT_GRANTED. Returned when the account does not hold the logon right
    /// required by the requested logon type. LOGON32_LOGON_SERVICE, which requires
    /// "Log on as a service", is tried first and LOGON32_LOGON_BATCH, which requires
    /// "Log on as a batch job", is the fallback.
    /// </summary>
    private const int ErrorLogonTypeNotGranted = 1385;

    /// <summary>
    /// LOGON32_LOGON_BATCH.
    /// </summary>
    private const int LogonTypeBatch = 4;

    /// <summary>
    /// LOGON32_LOGON_SERVICE.
    /// </summary>
    private const int LogonTypeService = 5;

    /// <summary>
    /// LOGON32_PROVIDER_DEFAULT.
    /// </summary>
    private const int LogonProviderDefault = 0;

    /// <summary>
    /// Placeholder tried as the password before the managed password is read. It is not
    /// expected to authenticate; the GUID makes an accidental match improbable.
    /// </summary>
    internal const string PasswordPlaceholder = "_SA_{262E99C9-6160-4871-ACEC-4E61736B6F21}";

    /// <summary>
    /// These delegates are injected so the order of attempts can be exercised without a real
    /// Windows logon or directory access.
    /// </summary>
    private readonly Func<bool> _isLocalSystem;
    private readonly Func<string, string, char[], int, LogonAttempt> _logon;
    private readonly Func<string, string, char[]> _retrievePassword;

    /// <summary>
    /// The password is passed as a raw pointer so that marshalling makes no string copy that could
    /// not be cleared afterwards.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "LogonUserW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool LogonUserWithPasswordBuffer(string userName, string domain, nint password, int logonType, int logonProvider, ref nint token);

    public ManagedServiceAccountLogon(
        Func<bool> isLocalSystem,
        Func<string, string, char[], int, LogonAttempt> logon,
        Func<string, string, char[]> retrievePassword)
    {
        ArgumentNullException.ThrowIfNull(isLocalSystem);
        ArgumentNullException.ThrowIfNull(logon);
        ArgumentNullException.ThrowIfNull(retrievePassword);

        _isLocalSystem = isLocalSystem;
        _logon = logon;
        _retrievePassword = retrievePassword;
    }

    /// <summary>
    /// Creates the logon used in production.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static ManagedServiceAccountLogon CreateDefault()
    {
        return new ManagedServiceAccountLogon(IsLocalSystem, LogonUser, ManagedServiceAccountPasswordReader.ReadCurrentPassword);
    }

    /// <summary>
    /// Logs on the account without a supplied password and returns the logon token.
    /// </summary>
    /// <remarks>
    /// The placeholder is only attempted when running as Local System. Otherwise the managed
    /// password is read from Active Directory directly.
    /// </remarks>
    /// <exception cref="InvalidOperationException">The account could not be logged on.</exception>
    public nint LogOn(string userName, string domain, ILogger logger)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(userName);
        ArgumentNullException.ThrowIfNull(logger);

        var placeholderError = 0;

        // Only Local System tries the placeholder. ERROR_LOGON_FAILURE falls through to reading
        // the managed password. Any other error, including a logon type still not granted after
        // the batch fallback, ends the attempt here.
        if (_isLocalSystem())
        {
            var attempt = LogOnWithFallback(userName, domain, PasswordPlaceholder.ToCharArray());
            if (attempt.Succeeded)
            {
                return attempt.Token;
            }

            if (attempt.Error != ErrorLogonFailure)
            {
                throw CreateLogonFailure(attempt.Error);
            }

            // This is kept only so that a later failure message can mention that the placeholder
            // was rejected.
            placeholderError = attempt.Error;
            logger.LogDebug("The managed service account placeholder was rejected for {Domain}\\{UserName} ({Error}). Reading the managed password from Active Directory.", domain, userName, placeholderError);
        }

        char[] password;
        try
        {
            // Only ManagedPasswordUnavailableException is wrapped with context. Any other
            // exception propagates unchanged.
            password = _retrievePassword(userName, domain);
        }
        catch (ManagedPasswordUnavailableException ex)
        {
            var detail = placeholderError != 0
                ? $"The managed service account placeholder was rejected ({placeholderError}) and "
                : string.Empty;

            throw new InvalidOperationException($"Failed to login '{domain}\\{userName}' without a password. {detail}Reading the managed password from Active Directory failed: {ex.Message}", ex);
        }

        try
        {
            var attempt = LogOnWithFallback(userName, domain, password);
            if (!attempt.Succeeded)
            {
                throw CreateLogonFailure(attempt.Error);
            }

            return attempt.Token;
        }
        finally
        {
            // The buffer is cleared on success and on failure alike, because no caller of LogOn
            // ever receives it.
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(MemoryMarshal.AsBytes(password.AsSpan()));
        }
    }

    /// <summary>
    /// Service logon is tried first. Batch logon is tried only when the service logon right is
    /// missing. Any other error is returned after the single attempt.
    /// </summary>
    private LogonAttempt LogOnWithFallback(string userName, string domain, char[] password)
    {
        var attempt = _logon(userName, domain, password, LogonTypeService);
        if (!attempt.Succeeded && attempt.Error == ErrorLogonTypeNotGranted)
        {
            attempt = _logon(userName, domain, password, LogonTypeBatch);
        }

        return attempt;
    }

    private static InvalidOperationException CreateLogonFailure(int error)
    {
        var message = $"Failed to login user ({error}). {new Win32Exception(error).Message}";
        if (error == ErrorLogonTypeNotGranted)
        {
            message += " Grant the account the 'Log on as a service' or 'Log on as a batch job' user right on this computer.";
        }

        return new InvalidOperationException(message);
    }

    [SupportedOSPlatform("windows")]
    private static bool IsLocalSystem()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return identity.IsSystem;
    }

    [SupportedOSPlatform("windows")]
    private static LogonAttempt LogonUser(string userName, string domain, char[] password, int logonType)
    {
        // Copy the password into a pinned, NUL-terminated buffer so that it can be cleared
        // after use.
        var buffer = new char[password.Length + 1];
        // The buffer is pinned so the GC cannot move it and leave an uncleared copy of the
        // password behind. The extra element stays zero and terminates the string.
        var handle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
        try
        {
            password.CopyTo(buffer, 0);

            var token = nint.Zero;
            var succeeded = LogonUserWithPasswordBuffer(userName, domain, handle.AddrOfPinnedObject(), logonType, LogonProviderDefault, ref token);
            // The error is read immediately, before any other interop call can overwrite the last
            // error.
            var error = succeeded ? 0 : Marshal.GetLastWin32Error();

            if (!succeeded && token != nint.Zero)
            {
                // A token handed back on failure is closed here, as the caller receives no
                // reference to release it through.
                Native.CloseHandle(token);
                token = nint.Zero;
            }

            return new LogonAttempt(succeeded, token, error);
        }
        finally
        {
            // The buffer is zeroed while it is still pinned, then released.
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(MemoryMarshal.AsBytes(buffer.AsSpan()));
            handle.Free();
        }
    }
}

internal sealed class ManagedPasswordUnavailableException : Exception
{
    public ManagedPasswordUnavailableException(string message) : base(message)
    {
    }

    public ManagedPasswordUnavailableException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
