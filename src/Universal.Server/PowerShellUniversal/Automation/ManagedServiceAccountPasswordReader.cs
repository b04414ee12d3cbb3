using System;
using System.ComponentModel;
using System.DirectoryServices.Protocols;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;

namespace PowerShellUniversal.Automation;

/// <summary>
/// Reads the managed password of a group managed service account from Active Directory.
/// </summary>
internal static class ManagedServiceAccountPasswordReader
{
    /// <summary>
    /// Flags for DsGetDcName (DS_DIRECTORY_SERVICE_REQUIRED, DS_WRITABLE_REQUIRED and
    /// DS_RETURN_DNS_NAME).
    /// </summary>
    private const uint DsDirectoryServiceRequired = 0x00000010;
    private const uint DsWritableRequired = 0x00001000;
    private const uint DsReturnDnsName = 0x40000000;

    [DllImport("netapi32.dll", EntryPoint = "DsGetDcNameW", CharSet = CharSet.Unicode)]
    private static extern int DsGetDcName(string computerName, string domainName, nint domainGuid, string siteName, uint flags, out nint domainControllerInfo);

    [DllImport("netapi32.dll", EntryPoint = "NetApiBufferFree")]
    private static extern int NetApiBufferFree(nint buffer);

    private const int LdapPort = 389;
    private static readonly TimeSpan LdapTimeout = TimeSpan.FromSeconds(15);

    /// <summary>
    /// The attribute holding the account's <c>MSDS-MANAGEDPASSWORD_BLOB</c>.
    /// </summary>
    private const string ManagedPasswordAttribute = "msDS-ManagedPassword";

    /// <summary>
    /// Returns the account's current password.
    ///
    /// The returned buffer holds cleartext and the caller is responsible for clearing it once
    /// it is no longer required.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static char[] ReadCurrentPassword(string userName, string domain)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(userName);

        // A null or machine-local domain is rejected before any network access, because a managed
        // password exists only in Active Directory.
        if (domain == null || IsLocalDomain(domain))
        {
            throw new ManagedPasswordUnavailableException($"'{userName}' is not a domain account. Only group managed service accounts (gMSA) can be used without a password.");
        }

        var account = $"{domain}\\{userName}";
        var controller = FindDomainController(domain);
        var blob = ReadManagedPasswordBlob(controller, domain, userName, account);

        try
        {
            return ManagedPasswordBlob.ReadCurrentPassword(blob);
        }
        catch (System.IO.InvalidDataException ex)
        {
            throw new ManagedPasswordUnavailableException($"The managed password of '{account}' returned by domain controller '{controller}' cannot be used: {ex.Message} Resetting the password with Reset-ADServiceAccountPassword generates a new one.", ex);
        }
        finally
        {
            // The blob holds the account's password and is cleared once it has been parsed.
            CryptographicOperations.ZeroMemory(blob);
        }
    }

    /// <summary>
    /// Whether the domain refers to this machine rather than to Active Directory.
    /// </summary>
    internal static bool IsLocalDomain(string domain)
    {
        // Blank, "." and this machine's name all refer to the local account database.
        return string.IsNullOrWhiteSpace(domain) || domain == "." || string.Equals(domain, Environment.MachineName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Escapes a search filter assertion per RFC 4515, which is required for any caller
    /// supplied value embedded in a filter.
    /// </summary>
    /// <remarks>
    /// An unescaped value containing <c>)(</c> would terminate the assertion and permit
    /// injection of further clauses.
    /// </remarks>
    internal static string EscapeFilterValue(string value)
    {
        ArgumentNullException.ThrowIfNull(value);

        var escaped = new StringBuilder(value.Length);
        foreach (var ch in value)
        {
            switch (ch)
            {
                // These are the five characters RFC 4515 requires escaping. Everything else passes
                // unchanged, so "svc(1)$" becomes "svc\281\29$".
                case '*': escaped.Append(@"\2a"); break;
                case '(': escaped.Append(@"\28"); break;
                case ')': escaped.Append(@"\29"); break;
                case '\0': escaped.Append(@"\00"); break;
                case '\\': escaped.Append(@"\5c"); break;
                default: escaped.Append(ch); break;
            }
        }

        return escaped.ToString();
    }

    /// <summary>
    /// Normalises a domain controller name to a plain hostname.
    /// </summary>
    /// <remarks>
    /// DsGetDcName returns the name with a leading double backslash, which is not a valid
    /// hostname for the LDAP connection.
    /// </remarks>
    internal static string NormalizeDomainControllerName(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        // For example, "\\dc1" becomes "dc1".
        return name.TrimStart('\\');
    }

    /// <returns>The DNS hostname of a domain controller, preferably a writable one.</returns>
    [SupportedOSPlatform("windows")]
    private static string FindDomainController(string domain)
    {
        // DsReturnDnsName makes the returned name a DNS name, which matches
        // fullyQualifiedDnsHostName on the LDAP identifier.
        var flags = DsDirectoryServiceRequired | DsWritableRequired | DsReturnDnsName;

        // Fall back to any domain controller when no writable one can be located.
        var result = DsGetDcName(null, domain, nint.Zero, null, flags, out var info);
        if (result != 0)
        {
            result = DsGetDcName(null, domain, nint.Zero, null, flags & ~DsWritableRequired, out info);
        }

        if (result != 0)
        {
            throw new ManagedPasswordUnavailableException($"Unable to locate a domain controller for '{domain}' ({result}). {new Win32Exception(result).Message}");
        }

        try
        {
            // The first field of DOMAIN_CONTROLLER_INFO is the pointer to the controller name.
            var address = Marshal.ReadIntPtr(info);
            var name = Marshal.PtrToStringUni(address);

            if (string.IsNullOrWhiteSpace(name))
            {
                throw new ManagedPasswordUnavailableException($"Unable to locate a domain controller for '{domain}'.");
            }

            return NormalizeDomainControllerName(name);
        }
        finally
        {
            // The buffer is released on every path, including when the name is empty.
            NetApiBufferFree(info);
        }
    }

    /// <returns>The raw <c>MSDS-MANAGEDPASSWORD_BLOB</c> for the named account.</returns>
    [SupportedOSPlatform("windows")]
    private static byte[] ReadManagedPasswordBlob(string controller, string domain, string userName, string account)
    {
        try
        {
            // Each call opens and disposes its own connection, and no state is kept between reads.
            using var connection = new LdapConnection(new LdapDirectoryIdentifier(controller, LdapPort, fullyQualifiedDnsHostName: true, connectionless: false));
            // Negotiate binds as the identity of the current process. That identity is the one the
            // directory checks before returning the managed password.
            connection.AuthType = AuthType.Negotiate;
            connection.Timeout = LdapTimeout;
            connection.SessionOptions.ProtocolVersion = 3;

            // Referrals are not followed, so the object is read from this controller only.
            connection.SessionOptions.ReferralChasing = ReferralChasingOptions.None;

            // Sign and seal the connection so that the password blob is protected in transit.
            connection.SessionOptions.Signing = true;
            connection.SessionOptions.Sealing = true;

            connection.Bind();

            // Read the default naming context from RootDSE to use as the search base.
            var rootDse = (SearchResponse)connection.SendRequest(new SearchRequest(string.Empty, "(objectClass=*)", SearchScope.Base, "defaultNamingContext"));
            // A missing attribute or an unexpected entry count yields null, which is rejected
            // below.
            var namingContext = rootDse.Entries.Count == 1 ? rootDse.Entries[0].Attributes["defaultNamingContext"]?[0] as string : null;

            if (string.IsNullOrWhiteSpace(namingContext))
            {
                throw new ManagedPasswordUnavailableException($"Domain controller '{controller}' did not report a default naming context.");
            }

            // userName is caller supplied and must be escaped. It must match sAMAccountName
            // exactly, including the trailing '$'.
            var filter = $"(&(objectClass=msDS-GroupManagedServiceAccount)(sAMAccountName={EscapeFilterValue(userName)}))";
            var search = (SearchResponse)connection.SendRequest(new SearchRequest(namingContext, filter, SearchScope.Subtree, ManagedPasswordAttribute));

            if (search.Entries.Count == 0)
            {
                throw new ManagedPasswordUnavailableException($"No group managed service account with the sAMAccountName '{userName}' exists in '{domain}'. Only gMSAs can be used without a password. Use the account name including its trailing '$'.");
            }

            // Only the first matching entry is used.
            var attribute = search.Entries[0].Attributes[ManagedPasswordAttribute];
            if (attribute == null || attribute.Count == 0)
            {
                throw new ManagedPasswordUnavailableException($"Domain controller '{controller}' did not return the managed password of '{account}' to '{GetCurrentIdentityName()}'. Add the identity PSU runs as to the account's PrincipalsAllowedToRetrieveManagedPassword. Local System, Network Service and virtual accounts (such as the default IIS application pool identity) authenticate to the domain as the computer account, so add the computer account instead.");
            }

            // The value is requested as bytes so that the binary blob is not decoded as text.
            return (byte[])attribute.GetValues(typeof(byte[]))[0];
        }
        catch (DirectoryException ex)
        {
            // LDAP failures are wrapped so that LogOn adds account context to them instead of
            // letting them propagate raw.
            throw new ManagedPasswordUnavailableException($"The LDAP request to domain controller '{controller}' failed: {ex.Message}", ex);
        }
    }

    [SupportedOSPlatform("windows")]
    private static string GetCurrentIdentityName()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return identity.Name;
    }
}
