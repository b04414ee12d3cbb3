/*
 * Loads a Windows user profile once per user SID and shares it through a reference count. Acquire
 * returns null when loading is not requested or the process is neither Local System nor an
 * administrator. Otherwise it bumps the count for an already loaded SID, or duplicates the token,
 * loads the profile and records both handles. Release decrements the count under the same lock
 * and, at zero, unloads the profile, closes the duplicated token and drops the entry.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using Microsoft.Extensions.Logging;
using static PowerShellUniversal.Native;
using WindowsIdentity = System.Security.Principal.WindowsIdentity;

namespace PowerShellUniversal.Automation
{
    /// <summary>
    /// Carries only the SID, which Release uses to find the shared profile entry.
    /// </summary>
    internal sealed class WindowsUserProfileLease
    {
        public WindowsUserProfileLease(string userSid)
        {
            UserSid = userSid;
        }

        public string UserSid { get; }
    }

    [SupportedOSPlatform("windows")]
    internal static class WindowsUserProfileManager
    {
        /// <summary>
        /// One entry per loaded profile, keyed by the SID string with ordinal comparison. Reads and
        /// writes happen inside SyncRoot, so the count and the load stay consistent.
        /// </summary>
        private static readonly ConcurrentDictionary<string, ProfileReference> ProfileReferences =
            new(StringComparer.Ordinal);

        private static readonly object SyncRoot = new();

        private static readonly SecurityIdentifier LocalSystemSid =
            new(WellKnownSidType.LocalSystemSid, null);

        /// <summary>
        /// Token is the duplicated handle this class owns and later uses to unload the profile. The
        /// count starts at 1 for the acquirer that loaded it.
        /// </summary>
        private sealed class ProfileReference
        {
            public ProfileReference(nint token, nint profile)
            {
                Token = token;
                Profile = profile;
                ReferenceCount = 1;
            }

            public nint Token { get; }

            public nint Profile { get; }

            public int ReferenceCount { get; set; }
        }

        public static WindowsUserProfileLease? Acquire(nint userToken, string userName, bool loadUserProfile, ILogger logger)
        {
            if (!loadUserProfile)
                return null;

            if (!CanLoadUserProfiles())
            {
                logger.LogDebug("Skipping user profile load because the current process is not running as an administrator or Local System.");
                return null;
            }

            // The SID is read outside the lock, and two tokens for the same user map to the same
            // entry.
            string userSid = GetUserSid(userToken);

            lock (SyncRoot)
            {
                // When the profile is already loaded, only the count grows; the caller's token is
                // neither duplicated nor kept.
                if (ProfileReferences.TryGetValue(userSid, out var existingProfile))
                {
                    existingProfile.ReferenceCount++;
                    return new WindowsUserProfileLease(userSid);
                }

                // The duplicate keeps a handle valid for the later unload even after the caller
                // closes its own token.
                nint ownedToken = DuplicateTokenHandle(userToken);
                try
                {
                    PROFILEINFO profileInfo = new()
                    {
                        dwSize = Marshal.SizeOf<PROFILEINFO>(),
                        lpUserName = userName
                    };

                    if (!Native.LoadUserProfile(ownedToken, ref profileInfo))
                    {
                        // The last Win32 error is read right after the failed call, before
                        // anything else can overwrite it.
                        int errorCode = Marshal.GetLastWin32Error();
                        throw new Exception($"Failed to load user profile ({errorCode}). {new Win32Exception(errorCode)}");
                    }

                    ProfileReferences[userSid] = new ProfileReference(ownedToken, profileInfo.hProfile);

                    return new WindowsUserProfileLease(userSid);
                }
                catch
                {
                    // Nothing has been stored in the table, so the duplicated handle is closed
                    // here before the error propagates.
                    Native.CloseHandle(ownedToken);
                    throw;
                }
            }
        }

        public static void Release(WindowsUserProfileLease? profileLease, ILogger logger)
        {
            if (profileLease is null)
                return;

            lock (SyncRoot)
            {
                // A release for an SID with no entry returns quietly, and the guard below keeps
                // the count from dropping under zero.
                if (!ProfileReferences.TryGetValue(profileLease.UserSid, out var profileReference))
                    return;

                if (profileReference.ReferenceCount > 0)
                    profileReference.ReferenceCount--;

                if (profileReference.ReferenceCount > 0)
                    return;

                // A failed unload is only logged. The token is still closed and the entry removed,
                // so a later Acquire loads the profile afresh.
                if (!Native.UnloadUserProfile(profileReference.Token, profileReference.Profile))
                {
                    int errorCode = Marshal.GetLastWin32Error();
                    logger.LogWarning(
                        "Failed to unload user profile for {UserSid} ({ErrorCode}). {ErrorMessage}",
                        profileLease.UserSid,
                        errorCode,
                        new Win32Exception(errorCode).Message);
                }

                Native.CloseHandle(profileReference.Token);
                ProfileReferences.TryRemove(profileLease.UserSid, out _);
            }
        }

        private static bool CanLoadUserProfiles()
        {
            using var currentIdentity = WindowsIdentity.GetCurrent();

            if (currentIdentity.User is not null && currentIdentity.User.Equals(LocalSystemSid))
                return true;

            var principal = new WindowsPrincipal(currentIdentity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }

        private static nint DuplicateTokenHandle(nint userToken)
        {
            using var currentProcess = Native.GetCurrentProcess();
            // Source and target are both this process. DUPLICATE_SAME_ACCESS copies the original
            // access, so the zero access mask is ignored, and the new handle is not inheritable.
            if (!Native.DuplicateHandle(
                    currentProcess,
                    userToken,
                    currentProcess,
                    out var ownedToken,
                    0,
                    false,
                    Native.DUPLICATE_SAME_ACCESS))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            return ownedToken;
        }

        private static string GetUserSid(nint userToken)
        {
            using var windowsIdentity = new WindowsIdentity(userToken);

            return windowsIdentity.User?.Value
                ?? throw new InvalidOperationException("Failed to determine the user SID for the logon token.");
        }
    }
}
