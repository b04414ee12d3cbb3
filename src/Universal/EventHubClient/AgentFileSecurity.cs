/*
 * Checks that a file or directory, and every directory above it, is owned and writable only by
 * trusted Windows accounts, and creates a locked-down configuration directory. ValidatePath walks
 * the path from the root down, rejects any reparse point and passes each component's owner and
 * access rules to ValidateAccessControl, which uses IsTrusted to judge SIDs. IsRequired tells
 * callers when these checks apply: on Windows, when running as SYSTEM, as an administrator or as a
 * Windows service. Every failure is reported through UntrustedPath as a SecurityException carrying
 * a localized message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Resources;
using System.Runtime.Versioning;
using System.Security;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Extensions.Hosting.WindowsServices;

namespace EventHubClient;

public static class AgentFileSecurity
{
    /// <summary>
    /// Compared as text against a SID's Value in IsTrusted, alongside the two well-known trusted
    /// SIDs.
    /// </summary>
    private const string TrustedInstallerSid = "S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464";
    /// <summary>
    /// Generic rights are listed explicitly so that access rules granting generic access also count
    /// as unsafe.
    /// </summary>
    private const FileSystemRights GenericAll = (FileSystemRights)0x10000000;
    private const FileSystemRights GenericWrite = (FileSystemRights)0x40000000;
    /// <summary>
    /// Rights that would let an untrusted account change, delete, re-permission or take ownership
    /// of a path component.
    /// </summary>
    private const FileSystemRights UnsafeRights = FileSystemRights.AppendData |
                                                 FileSystemRights.Write |
                                                 FileSystemRights.Delete |
                                                 FileSystemRights.DeleteSubdirectoriesAndFiles |
                                                 FileSystemRights.ChangePermissions |
                                                 FileSystemRights.TakeOwnership |
                                                 FileSystemRights.WriteExtendedAttributes |
                                                 FileSystemRights.WriteAttributes |
                                                 GenericAll |
                                                 GenericWrite;
    private static readonly ResourceManager Resources = new("EventHubClient.AgentSecurityResources", typeof(AgentFileSecurity).Assembly);

    public static bool IsRequired
    {
        get
        {
            if (!OperatingSystem.IsWindows())
            {
                return false;
            }

            using var identity = WindowsIdentity.GetCurrent();
            var principal = new WindowsPrincipal(identity);
            return identity.IsSystem || principal.IsInRole(WindowsBuiltInRole.Administrator) || WindowsServiceHelpers.IsWindowsService();
        }
    }

    [SupportedOSPlatform("windows")]
    public static void EnsureConfigurationDirectory(string path)
    {
        // Missing components are allowed here because the directory may not exist yet, but any
        // existing parent must already be trusted.
        ValidatePath(path, optional: true, directory: true);
        var security = new DirectorySecurity();
        // Owner is Builtin Administrators and the DACL is protected from inheritance: SYSTEM and
        // Administrators get full control, Builtin Users get read and execute, and all three
        // entries are inherited by files and subdirectories.
        security.SetSecurityDescriptorSddlForm("O:BAG:BAD:P(A;OICI;FA;;;SY)(A;OICI;FA;;;BA)(A;OICI;FRFX;;;BU)");
        new DirectoryInfo(path).Create(security);
        // Re-checked without optional, so the whole chain, including the directory just created or
        // already present, must exist and be trusted.
        ValidatePath(path, optional: false, directory: true);
    }

    [SupportedOSPlatform("windows")]
    public static void ValidatePath(string path, bool optional = false, bool directory = false)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        var fullPath = Path.GetFullPath(path);
        // An optional file that is absent is accepted without checking its parents at all.
        if (optional && !directory)
        {
            try
            {
                File.GetAttributes(fullPath);
            }
            catch (FileNotFoundException)
            {
                return;
            }
            catch (DirectoryNotFoundException)
            {
                return;
            }
        }

        var fileParent = Path.GetDirectoryName(fullPath);
        // Components are pushed from the full path up to the root, so popping checks the root
        // first and works downward.
        var stack = new Stack<string>();
        for (var current = fullPath; current != null; current = Path.GetDirectoryName(current))
        {
            stack.Push(current);
        }

        while (stack.TryPop(out var current))
        {
            FileAttributes attributes;
            try
            {
                attributes = File.GetAttributes(current);
            }
            catch (FileNotFoundException) when (optional)
            {
                // For optional paths, checking stops at the first missing component, since nothing
                // below it exists.
                break;
            }
            catch (DirectoryNotFoundException) when (optional)
            {
                break;
            }

            if ((attributes & FileAttributes.ReparsePoint) != 0)
            {
                throw UntrustedPath(current);
            }

            var security = (attributes & FileAttributes.Directory) == 0
                ? (FileSystemSecurity)new FileInfo(current).GetAccessControl(AccessControlSections.Owner | AccessControlSections.Access)
                : new DirectoryInfo(current).GetAccessControl(AccessControlSections.Owner | AccessControlSections.Access);
            // Only the target and, for a file, its immediate parent are checked strictly; for
            // example, with file C:\a\b\x.json, C:\ and C:\a are ancestors while C:\a\b and x.json
            // are not.
            var ancestor = !string.Equals(current, fullPath, StringComparison.OrdinalIgnoreCase) &&
                           (directory || !string.Equals(current, fileParent, StringComparison.OrdinalIgnoreCase));
            ValidateAccessControl(security, current, ancestor);
        }
    }

    [SupportedOSPlatform("windows")]
    public static void ValidateAccessControl(FileSystemSecurity security, string path, bool ancestor = false)
    {
        ArgumentNullException.ThrowIfNull(security);
        var descriptor = new RawSecurityDescriptor(security.GetSecurityDescriptorBinaryForm(), 0);
        // A null DACL grants everyone access, so it is rejected like an untrusted owner.
        if (descriptor.Owner is null || !IsTrusted(descriptor.Owner) || descriptor.DiscretionaryAcl is null)
        {
            throw UntrustedPath(path);
        }

        // Masking out Write also clears AppendData and the attribute-write bits it includes, so
        // ancestors may let others create entries but not delete, re-permission or take them over.
        var unsafeRights = ancestor ? UnsafeRights & ~FileSystemRights.Write : UnsafeRights;
        foreach (FileSystemAccessRule rule in security.GetAccessRules(true, true, typeof(SecurityIdentifier)))
        {
            // Deny rules and inherit-only rules, which do not apply to this object itself, are
            // ignored; inherited rules are included.
            if (rule.AccessControlType == AccessControlType.Allow &&
                (rule.PropagationFlags & PropagationFlags.InheritOnly) == 0 &&
                (rule.FileSystemRights & unsafeRights) != 0 &&
                !IsTrusted((SecurityIdentifier)rule.IdentityReference))
            {
                throw UntrustedPath(path);
            }
        }
    }

    [SupportedOSPlatform("windows")]
    private static bool IsTrusted(SecurityIdentifier sid) =>
        sid.IsWellKnown(WellKnownSidType.LocalSystemSid) ||
        sid.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid) ||
        sid.Value == TrustedInstallerSid;

    /// <summary>
    /// A missing resource string throws MissingManifestResourceException instead of producing an
    /// empty message.
    /// </summary>
    private static SecurityException UntrustedPath(string path) => new SecurityException(
        string.Format(CultureInfo.CurrentCulture,
            Resources.GetString("UntrustedPath", CultureInfo.CurrentUICulture) ?? throw new MissingManifestResourceException(nameof(UntrustedPath)),
            path));
}
