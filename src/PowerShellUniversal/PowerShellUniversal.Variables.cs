/*
 * Holds the data models for named variables and secret vaults, the Windows interop declarations
 * for starting a process under another account, the authorization attributes, and a per-async-flow
 * counter for role policy runs. Variable and Vault are both DataContract models whose members
 * carry fixed Order numbers. Both treat their case-insensitive Name as their whole identity. The
 * interop declarations cover the usual sequence: log a user on, load the profile, build an
 * environment block, create the process with that token, and then release each handle or block.
 * The permission attribute encodes a resource and access pair into an authorization policy name
 * and can decode it back.
 */
namespace PowerShellUniversal
{
    using System;
    using System.Buffers;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;
    using System.Linq;
    using System.Management.Automation;
    using System.Runtime.InteropServices;
    using System.Runtime.Serialization;
    using System.Security.Cryptography;
    using Microsoft.AspNetCore.Authorization;
    using ProtoBuf;
    using ProtoBuf.Grpc;

    /// <summary>
    /// Equals and GetHashCode look only at Name, ignoring case. Two variables named "Foo" and "foo"
    /// therefore collide in sets and dictionaries even if every other field differs. Each
    /// DataMember Order fixes that field's serialized position, so changing an existing number
    /// changes the serialized layout.
    /// </summary>
    [SerializerHint("New-PSUVariable")]
    [ModelDescription("A named value available across scripts, endpoints, and apps, with optional secret vault integration for storing sensitive data.")]
    [DataContract]
    public class Variable : IConfigurationNameModel, ITaggable
    {
        /// <summary>
        /// Leaves Name at "Variable" and Type at "System.String", the two property initializers.
        /// </summary>
        public Variable()
        {

        }

        /// <summary>
        /// Only Name is set here; Tags still starts as an empty list and Type as "System.String".
        /// </summary>
        public Variable(string name)
        {
            this.Name = name;
        }

        [DataMember(Order = 1)]
        public long Id { get; set; }

        [SerializerHint("Name")]
        [DataMember(Order = 2)]
        public string Name { get; set; } = "Variable";

        /// <summary>
        /// DisplayValue tries to read this text as PowerShell CLIXML and falls back to the raw
        /// string.
        /// </summary>
        [SerializerHint("Value", typeof(VariableValue))]
        [DataMember(Order = 3)]
        public string Value { get; set; }

        [DataMember(Order = 4)]
        public string UserName { get; set; }

        [DataMember(Order = 5)]
        public string Password { get; set; }

        [DataMember(Order = 6)]
        public bool Secret { get; set; }

        [SerializerHint("Vault")]
        [DataMember(Order = 7)]
        public string Vault { get; set; }

        [DataMember(Order = 8)]
        [SerializerHint("Type", "System.String")]
        public string Type { get; set; } = "System.String";

        [SerializerHint("Description")]
        [DataMember(Order = 9)]
        public string Description { get; set; }

        [DataMember(Order = 10)]
        public bool MissingSecret { get; set; }

        [SerializerHint("DisableRunAsSupport", typeof(SwitchParameter))]
        [DataMember(Order = 11)]
        public bool DisableRunAsSupport { get; set; }

        [DataMember(Order = 12)]
        public bool DeleteSecret { get; set; }

        [DataMember(Order = 13)]
        public bool ReadOnly { get; set; }

        [SerializerHint("Database", typeof(SwitchParameter))]
        [DataMember(Order = 14)]
        public bool Database { get; set; }

        [DataMember(Order = 15)]
        [SerializerHint("Role")]
        public List<string> Role { get; set; }

        [DataMember(Order = 16)]
        [SerializerHint("Scope", VariableScope.Global)]
        public VariableScope Scope { get; set; }

        [DataMember(Order = 17)]
        [SerializerHint("Tag")]
        public IList<string> Tags { get; set; } = new List<string>();

        /// <summary>
        /// Tag is an alias over Tags that EF leaves unmapped. The getter returns the same list
        /// object, while the setter copies the sequence with ToList, so later changes to the source
        /// don't show through. Setting null gives a fresh empty list.
        /// </summary>
        [NotMapped]
        public IEnumerable<string> Tag
        {
            get => Tags;
            set => Tags = value == null ? new List<string>() : value.ToList();
        }

        /// <summary>
        /// Unlike Tag, this alias passes null through, so Role can be null after assignment.
        /// </summary>
        [NotMapped]
        public IEnumerable<string> Roles
        {
            get => this.Role;
            set => this.Role = (value == null ? null : value.ToList());
        }

        [DataMember(Order = 18)]
        public bool Force { get; set; }

        [SerializerHint("Module")]
        [DataMember(Order = 19)]
        public string Module { get; set; }

        [DataMember(Order = 20)]
        [SerializerHint("Required", typeof(System.Management.Automation.SwitchParameter))]
        public bool Required { get; set; }

        [DataMember(Order = 21)]
        [SerializerHint("PasswordNotRequired", typeof(SwitchParameter))]
        public bool PasswordNotRequired { get; set; }

        [DataMember(Order = 22)]
        public string SourceModule { get; set; }

        [DataMember(Order = 23)]
        public string SourceModuleBase { get; set; }

        [DataMember(Order = 24)]
        public string Command { get; set; }

        /// <summary>
        /// Null or empty Value yields an empty string. Otherwise the text goes through
        /// PSSerializer.Deserialize and ToString. Any exception, from either call, returns Value
        /// unchanged. For example, plain text such as "hello" that fails to parse as CLIXML comes
        /// back as "hello".
        /// </summary>
        public string DisplayValue
        {
            get
            {
                if (string.IsNullOrEmpty(Value))
                {
                    return string.Empty;
                }

                try
                {
                    return PSSerializer.Deserialize(Value).ToString();
                }
                catch
                {
                    return Value;
                }
            }
        }

        /// <summary>
        /// Matches by name only, ignoring case. If either Name is null the result is false, so a
        /// variable with a null name isn't equal even to itself.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is Variable item)
            {
                return item?.Name?.Equals(Name, StringComparison.OrdinalIgnoreCase) == true;
            }

            return false;
        }

        /// <summary>
        /// Name must be non-null when the variable is hashed, because the ordinal comparer throws
        /// ArgumentNullException on null.
        /// </summary>
        public override int GetHashCode()
        {
            return StringComparer.OrdinalIgnoreCase.GetHashCode(Name);
        }

        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>
    /// Adds no members; it differs from Variable only by its runtime type.
    /// </summary>
    public class SecretVariable : Variable
    {
        public SecretVariable()
        {
        }
    }

    /// <summary>
    /// A plain id, name and value holder; Variable.Value names this type in its serializer hint.
    /// </summary>
    public class VariableValue : IModel
    {
        public VariableValue()
        {
        }

        public long Id { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
    }

    /// <summary>
    /// Like Variable, identity is the name, ignoring case. Name starts as an empty string, and
    /// Equals reads item.Name without a null check, so the compared vault's Name must not be null.
    /// Type has no initializer, so it stays null on a new instance until it is set.
    /// </summary>
    [SerializerHint("New-PSUSecretVault")]
    [ModelDescription("A secret vault registration that integrates an external secret store for use with PowerShell Universal variables and credentials.")]
    [DataContract]
    public class Vault : IConfigurationRequiredNameModel, IPermissible
    {
        /// <summary>
        /// AzureKeyVaultType and DefaultType are the shown values for Type; DefaultType matches the
        /// default given in the Type hint.
        /// </summary>
        public const string AzureKeyVaultType = "AzureKeyVault";

        public const string DefaultType = "SecretManagement";

        [DataMember(Order = 1)]
        public long Id { get; set; }

        [SerializerHint("Name")]
        [DataMember(Order = 2)]
        public string Name { get; set; } = string.Empty;

        [SerializerHint("Type", "SecretManagement")]
        [DataMember(Order = 3)]
        public string Type { get; set; }

        [DataMember(Order = 4)]
        public string ModuleName { get; set; }

        [SerializerHint("Description")]
        [DataMember(Order = 5)]
        public string Description { get; set; }

        [SerializerHint("VaultUri")]
        [DataMember(Order = 6)]
        public string VaultUri { get; set; }

        /// <summary>
        /// The hint records VaultAuthenticationType.Default as this member's default.
        /// </summary>
        [SerializerHint("AuthenticationType", VaultAuthenticationType.Default)]
        [DataMember(Order = 7)]
        public VaultAuthenticationType AuthenticationType { get; set; }

        [SerializerHint("TenantId")]
        [DataMember(Order = 8)]
        public string TenantId { get; set; }

        [SerializerHint("ClientId")]
        [DataMember(Order = 9)]
        public string ClientId { get; set; }

        [SerializerHint("ClientSecretVariable")]
        [DataMember(Order = 10)]
        public string ClientSecretVariable { get; set; }

        [SerializerHint("ManagedIdentityClientId")]
        [DataMember(Order = 11)]
        public string ManagedIdentityClientId { get; set; }

        [DataMember(Order = 12)]
        public bool ReadOnly { get; set; }

        [DataMember(Order = 13)]
        public string Module { get; set; }

        [DataMember(Order = 14)]
        public string SourceModule { get; set; }

        [DataMember(Order = 15)]
        public string SourceModuleBase { get; set; }

        [DataMember(Order = 16)]
        public string Command { get; set; }

        public override bool Equals(object obj)
        {
            if (obj is Vault item)
            {
                return item.Name.Equals(Name, StringComparison.OrdinalIgnoreCase);
            }

            return false;
        }

        public override int GetHashCode()
        {
            return StringComparer.OrdinalIgnoreCase.GetHashCode(Name);
        }

        /// <summary>
        /// Copies all sixteen data members one by one. The members are strings, bools, a long and
        /// an enum, so the copy shares no mutable state with the source. A new data member must be
        /// added here too, or copies will silently drop it.
        /// </summary>
        public Vault Copy()
        {

            return new Vault
            {
                Id = Id,
                Name = Name,
                Type = Type,
                ModuleName = ModuleName,
                Description = Description,
                VaultUri = VaultUri,
                AuthenticationType = AuthenticationType,
                TenantId = TenantId,
                ClientId = ClientId,
                ClientSecretVariable = ClientSecretVariable,
                ManagedIdentityClientId = ManagedIdentityClientId,
                ReadOnly = ReadOnly,
                Module = Module,
                SourceModule = SourceModule,
                SourceModuleBase = SourceModuleBase,
                Command = Command
            };

        }

        /// <summary>
        /// Explicit IPermissible members are reachable only through the interface; they tie vaults
        /// to the "platform.vaults" resource and return null for ReadPermission.
        /// </summary>
        string IPermissible.Resource => "platform.vaults";

        string IPermissible.ReadPermission => null;
    }

    /// <summary>
    /// Holds P/Invoke signatures and Win32 constants. Several constants appear twice: as int fields
    /// here and in the nested classes. CreateProcessFlags uses uint to match CreateProcessAsUser's
    /// dwCreationFlags parameter. LOGON32_LOGON_NETWORK exists only in LogonType.
    /// </summary>
    public class Native
    {

        /// <summary>
        /// These values are Win32 constants and must stay equal to their twins in the nested
        /// classes.
        /// </summary>
        public const int
            LOGON32_LOGON_INTERACTIVE = 2, //start an interactive session

            LOGON32_LOGON_BATCH = 4,
            LOGON32_LOGON_SERVICE = 5,
            LOGON32_LOGON_NEW_CREDENTIALS = 9,
            LOGON32_PROVIDER_DEFAULT = 0,
            CREATE_UNICODE_ENVIRONMENT = 0x00000400,
            CREATE_NO_WINDOW = 0x08000000,
            CREATE_NEW_CONSOLE = 0x00000010,
            DUPLICATE_SAME_ACCESS = 2;


        public static class LogonType
        {
            public const int LOGON32_LOGON_INTERACTIVE = 2, LOGON32_LOGON_NETWORK = 3, LOGON32_LOGON_BATCH = 4, LOGON32_LOGON_SERVICE = 5, LOGON32_LOGON_NEW_CREDENTIALS = 9;
        }

        public static class LogonProvider
        {
            public const int LOGON32_PROVIDER_DEFAULT = 0;
        }

        public static class CreateProcessFlags
        {
            public const uint CREATE_NEW_CONSOLE = 0x00000010, CREATE_UNICODE_ENVIRONMENT = 0x00000400, CREATE_NO_WINDOW = 0x08000000;
        }

        public class HandleOptions
        {
            /// <summary>
            /// STILL_ACTIVE is the exit code Windows reports for a process that has not yet exited.
            /// </summary>
            internal const int STILL_ACTIVE = 0x00000103;
            internal const int TOKEN_ADJUST_PRIVILEGES = 32;
        }


        /// <summary>
        /// Before the call, PROFILEINFO.dwSize must hold the marshalled struct size. On success
        /// hProfile is filled in and must later be passed to UnloadUserProfile with the same token.
        /// </summary>
        [DllImport("userenv.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool LoadUserProfile(IntPtr hToken, ref PROFILEINFO lpProfileInfo);

        [DllImport("userenv.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool UnloadUserProfile(IntPtr hToken, IntPtr hProfile);

        /// <summary>
        /// Disables the process's cached predefined HKEY_CURRENT_USER handle, so registry access
        /// follows the current user's token rather than a cached hive.
        /// </summary>
        [DllImport("Advapi32.dll")]
        public static extern int RegDisablePredefinedCache();

        /// <summary>
        /// Binds to the Unicode LogonUserW. On false, Marshal.GetLastWin32Error holds the reason,
        /// because SetLastError is set. The token placed in phToken belongs to the caller and must
        /// be closed with CloseHandle.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool LogonUser(string lpszUsername, string lpszDomain, string lpszPassword, int dwLogonType, int dwLogonProvider, ref IntPtr phToken);

        /// <summary>
        /// The block it builds is Unicode, so passing it to CreateProcessAsUser requires
        /// CREATE_UNICODE_ENVIRONMENT. It must be freed with DestroyEnvironmentBlock.
        /// </summary>
        [DllImport("userenv.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool CreateEnvironmentBlock(ref IntPtr lpEnvironment, IntPtr hToken, bool bInherit);

        [DllImport("userenv.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool DestroyEnvironmentBlock(IntPtr lpEnvironment);

        /// <summary>
        /// lpCommandLine is a StringBuilder because the Win32 call may write into that buffer. The
        /// process and thread handles returned in PROCESS_INFORMATION must each be closed by the
        /// caller.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool CreateProcessAsUser
        (
            IntPtr hToken,
            string lpApplicationName,
            System.Text.StringBuilder lpCommandLine,
            IntPtr lpProcessAttributes,
            IntPtr lpThreadAttributes,
            bool bInheritHandle,
            uint dwCreationFlags,
            IntPtr lpEnvironment,
            string lpCurrentDirectory,
            ref STARTUPINFO lpStartupInfo,
            ref PROCESS_INFORMATION lpProcessInformation
        );

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// The out SafeFileHandle objects release the pipe ends when disposed.
        /// SECURITY_ATTRIBUTES.bInheritHandle decides whether a child process can inherit them, and
        /// nSize 0 asks for the default buffer size.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool CreatePipe(out Microsoft.Win32.SafeHandles.SafeFileHandle hReadPipe, out Microsoft.Win32.SafeHandles.SafeFileHandle hWritePipe, ref SECURITY_ATTRIBUTES lpPipeAttributes, int nSize);

        /// <summary>
        /// Returns a pseudo-handle for the calling process, the usual source and target for
        /// DuplicateHandle.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern Microsoft.Win32.SafeHandles.SafeProcessHandle GetCurrentProcess();

        /// <summary>
        /// This overload takes and returns SafeHandle types. The IntPtr overload below leaves
        /// closing the duplicate to the caller. With DUPLICATE_SAME_ACCESS in dwOptions,
        /// dwDesiredAccess is ignored.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, BestFitMapping = false)]

        internal static extern bool DuplicateHandle(
            Microsoft.Win32.SafeHandles.SafeProcessHandle hSourceProcessHandle,
            SafeHandle hSourceHandle,
            Microsoft.Win32.SafeHandles.SafeProcessHandle hTargetProcess,
            out Microsoft.Win32.SafeHandles.SafeFileHandle targetHandle,
            int dwDesiredAccess,
            bool bInheritHandle,
            int dwOptions);

        [DllImport("kernel32.dll", SetLastError = true)]

        public static extern bool DuplicateHandle(Microsoft.Win32.SafeHandles.SafeProcessHandle hSourceProcessHandle, IntPtr hSourceHandle, Microsoft.Win32.SafeHandles.SafeProcessHandle hTargetProcess, out IntPtr targetHandle, int dwDesiredAccess, bool bInheritHandle, int dwOptions);

        /// <summary>
        /// C# structs use sequential layout by default, so field order here must match the Win32
        /// definition. cb must be set to the marshalled size, and the hStd handles take effect only
        /// when dwFlags asks for standard handles.
        /// </summary>
        public struct STARTUPINFO
        {
            public int cb;
            [MarshalAs(UnmanagedType.LPWStr)] public string lpReserved;
            [MarshalAs(UnmanagedType.LPWStr)] public string lpDesktop;
            [MarshalAs(UnmanagedType.LPWStr)] public string lpTitle;
            public uint dwX;
            public uint dwY;
            public uint dwXSize;
            public uint dwYSize;
            public uint dwXCountChars;
            public uint dwYCountChars;
            public uint dwFillAttribute;
            public uint dwFlags;
            public short wShowWindow;
            public short cbReserved2;
            public IntPtr lpReserved2;
            public IntPtr hStdInput;
            public IntPtr hStdOutput;
            public IntPtr hStdError;
        }

        public struct PROCESS_INFORMATION
        {
            public IntPtr hProcess;
            public IntPtr hThread;
            public uint dwProcessId;
            public uint dwThreadId;
        }

        /// <summary>
        /// nLength must hold the struct size. bool marshals as a four-byte Win32 BOOL by default.
        /// </summary>
        public struct SECURITY_ATTRIBUTES
        {
            public uint nLength;
            public IntPtr lpSecurityDescriptor;
            public bool bInheritHandle;
        }

        /// <summary>
        /// With CharSet.Auto on LoadUserProfile, LPTStr strings marshal as Unicode on current
        /// Windows .NET. lpUserName is the field the call requires.
        /// </summary>
        public struct PROFILEINFO
        {
            public int dwSize;
            public int dwFlags;
            [MarshalAs(UnmanagedType.LPTStr)] public string lpUserName;
            [MarshalAs(UnmanagedType.LPTStr)] public string lpProfilePath;
            [MarshalAs(UnmanagedType.LPTStr)] public string lpDefaultPath;
            [MarshalAs(UnmanagedType.LPTStr)] public string lpServerName;
            [MarshalAs(UnmanagedType.LPTStr)] public string lpPolicyPath;
            public IntPtr hProfile;
        }

    }

    /// <summary>
    /// Only stores a resource and access pair.
    /// </summary>
    public class PermissibleResourceAttribute : Attribute
    {
        public PermissibleResourceAttribute(string resource, string access)
        {
            this.Resource = resource;
            this.Access = access;
        }

        public string Resource { get; }
        public string Access { get; }
    }

    public class GrpcResourceResolverAttribute : Attribute
    {
        public GrpcResourceResolverAttribute(string resolver)
        {
            this.Resolver = resolver;
        }

        public string Resolver { get; }
    }

    public class GrpcFineGrainedPermissionAttribute : Attribute
    {
        public GrpcFineGrainedPermissionAttribute(string permissionCheck)
        {
            this.PermissionCheck = permissionCheck;
        }

        public string PermissionCheck { get; }
    }

    public class PermissionNoneAttribute : Attribute
    {
        public PermissionNoneAttribute(string description = null)
        {
            Description = description;
        }

        public string Description { get; }
    }

    /// <summary>
    /// The policy name is the prefix, a separator and "resource/access". For example,
    /// ("platform.vaults", "write") gives "PERMISSION__platform.vaults/write".
    /// </summary>
    public class PermissionAttribute : AuthorizeAttribute
    {
        internal const string PolicyPrefix = "PERMISSION_";

        private const string Separator = "_";

        public PermissionAttribute(string resource, string access)
        {
            this.Policy = $"{PolicyPrefix}{Separator}{resource}/{access}";
        }

        /// <summary>
        /// Removes every occurrence of the prefix, then all leading underscores. The example
        /// decodes back to "platform.vaults/write", but a resource that itself begins with "_"
        /// loses those characters.
        /// </summary>
        public static string GetPermissionsFromPolicy(string policyName)
        {
            return policyName.Replace(PolicyPrefix, string.Empty).TrimStart(Separator.ToCharArray());
        }

    }

    public static class PowerShellUniversalHostVersion
    {
        /// <summary>
        /// Read once at type initialization; falls back to 1.0 when the assembly reports no
        /// version.
        /// </summary>
        public static Version Current { get; } = typeof(PowerShellUniversalHostVersion).Assembly.GetName().Version ?? new Version(1, 0);
    }

    /// <summary>
    /// Tracks nesting depth per async flow. Enter adds one and returns a scope whose Dispose
    /// subtracts one, so each scope must be disposed exactly once. Nested calls work: two Enters
    /// give depth 2, one Dispose leaves 1, and IsActive stays true until depth returns to 0.
    /// </summary>
    public static class RolePolicyExecutionContext
    {
        private static readonly System.Threading.AsyncLocal<int> ExecutionDepth = new System.Threading.AsyncLocal<int>();

        public static bool IsActive => ExecutionDepth.Value > 0;

        public static IDisposable Enter()
        {
            // AsyncLocal values flow into child tasks but not back out. Enter and Dispose must
            // therefore run in the same flow, and an Enter inside an awaited async method isn't
            // seen by its caller once that method returns.
            ExecutionDepth.Value++;
            return new Scope();
        }

        private sealed class Scope : IDisposable
        {
            public void Dispose()
            {
                ExecutionDepth.Value--;
            }
        }
    }
}
