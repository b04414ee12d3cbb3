// LogonUserEx expects a username & domain pair. When handed a UPN, split off
// the domain suffix and keep the full UPN for directory lookups.
namespace PowerShellUniversal.Automation
{
    /// <summary>
    /// Immutable result of Normalize. It holds the name and domain to pass to logon, the context
    /// for directory lookups, and the account name and UPN kept separately.
    /// </summary>
    internal sealed class WindowsAccountInfo
    {
        public WindowsAccountInfo(
            string originalValue,
            string logonUserName,
            string logonDomain,
            string directoryContextName,
            string samAccountName,
            string? userPrincipalName)
        {
            OriginalValue = originalValue;
            LogonUserName = logonUserName;
            LogonDomain = logonDomain;
            DirectoryContextName = directoryContextName;
            SamAccountName = samAccountName;
            UserPrincipalName = userPrincipalName;
        }

        public string OriginalValue { get; }

        public string LogonUserName { get; }

        public string LogonDomain { get; }

        public string DirectoryContextName { get; }

        public string SamAccountName { get; }

        public string? UserPrincipalName { get; }

        /// <summary>
        /// Normalize sets SamAccountName in every branch, so this is true for each instance it
        /// creates.
        /// </summary>
        public bool HasDirectoryIdentity => UserPrincipalName != null || SamAccountName != null;
    }

    internal static class WindowsAccountNormalizer
    {
        public static WindowsAccountInfo Normalize(string userName)
        {
            // Null, empty and whitespace-only names throw ArgumentException before any parsing.
            ArgumentException.ThrowIfNullOrWhiteSpace(userName);

            // Domain\User and COMPUTER\User are already the forms LogonUserEx wants.
            int slashIndex = userName.IndexOf('\\');
            // Splits at the first backslash. CONTOSO\alice gives user alice and domain CONTOSO.
            // .\alice keeps . as the logon domain but looks up the directory on this machine.
            if (slashIndex >= 0)
            {
                string suppliedDomain = userName[..slashIndex];
                string samAccountName = userName[(slashIndex + 1)..];
                string directoryContext = suppliedDomain == "."
                    ? Environment.MachineName
                    : suppliedDomain;

                return new WindowsAccountInfo(
                    originalValue: userName,
                    logonUserName: samAccountName,
                    logonDomain: suppliedDomain,
                    directoryContextName: directoryContext,
                    samAccountName: samAccountName,
                    userPrincipalName: null);
            }

            int atIndex = userName.LastIndexOf('@');
            if (atIndex > 0 && atIndex < userName.Length - 1)
            {
                string samAccountName = userName[..atIndex];
                string userPrincipalName = userName[(atIndex + 1)..];

                return new WindowsAccountInfo(
                    originalValue: userName,
                    logonUserName: samAccountName,
                    logonDomain: userPrincipalName,
                    directoryContextName: userPrincipalName,
                    samAccountName: samAccountName,
                    userPrincipalName: userName);
            }

            // A bare name such as alice is treated as a local account, with logon domain . and
            // this machine as the directory context.
            return new WindowsAccountInfo(
                originalValue: userName,
                logonUserName: userName,
                logonDomain: ".",
                directoryContextName: Environment.MachineName,
                samAccountName: userName,
                userPrincipalName: null);
        }
    }
}
