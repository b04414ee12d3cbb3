/*
 * Grants a Windows account access on disk: full control over a directory that its subfolders and
 * files inherit, or read access to a single file. Both methods first resolve the account to a
 * security identifier, and they do nothing when not running on Windows or when no identifier is
 * found.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;

namespace PowerShellUniversal.Automation;

internal static class DirectorySecurity
{
    internal static void SetDirectorySecurity(WindowsAccountInfo account, string repositoryPath)
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return;
        }

        var identity = GetSecurityIdentifier(account);
        if (identity == null)
        {
            return;
        }

        var directoryInfo = new DirectoryInfo(repositoryPath);
        var security = directoryInfo.GetAccessControl();
        security.AddAccessRule(
            new FileSystemAccessRule(
                identity,
                FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                System.Security.AccessControl.AccessControlType.Allow));

        directoryInfo.SetAccessControl(security);
    }

    internal static void GrantFileReadAccess(WindowsAccountInfo account, string filePath)
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return;
        }

        var identity = GetSecurityIdentifier(account);
        if (identity == null)
        {
            return;
        }

        var fileInfo = new FileInfo(filePath);
        var security = fileInfo.GetAccessControl();
        security.AddAccessRule(new FileSystemAccessRule(identity, FileSystemRights.Read, System.Security.AccessControl.AccessControlType.Allow));
        fileInfo.SetAccessControl(security);
    }

    private static SecurityIdentifier? GetSecurityIdentifier(WindowsAccountInfo account)
    {
        // Accounts without a directory identity yield null, which makes both callers return
        // without adding any rule.
        if (!account.HasDirectoryIdentity)
        {
            return null;
        }

        try
        {
            // A user principal name is preferred; otherwise the account is looked up by its
            // directory context name and SAM account name.
            var ntAccount = account.UserPrincipalName != null
                ? new NTAccount(account.UserPrincipalName)
                : new NTAccount(account.DirectoryContextName, account.SamAccountName);
            return (SecurityIdentifier)ntAccount.Translate(typeof(SecurityIdentifier));
        }
        catch (IdentityNotMappedException)
        {
            // Only an unmapped name is turned into null; any other failure from Translate reaches
            // the caller.
            return null;
        }
    }
}
