using System.CodeDom.Compiler;
using System.Diagnostics;
using Google.Protobuf;
using Google.Protobuf.Collections;
using Google.Protobuf.Reflection;

namespace Daldevel.PowerShellUniversal.Admin.V1;

[DebuggerDisplay("{ToString(),nq}")]
public sealed class UserSettingsSnapshot : IMessage<UserSettingsSnapshot>, IEquatable<UserSettingsSnapshot>, IDeepCloneable<UserSettingsSnapshot>, IBufferMessage
{
    public const int UserNameFieldNumber = 1;
    public const int AuthenticationMethodFieldNumber = 2;
    public const int LocalAccountFieldNumber = 3;
    public const int RolesFieldNumber = 4;
    public const int PermissionsFieldNumber = 5;
    public const int ClaimsFieldNumber = 6;
    public const int AppCodeByDefaultFieldNumber = 7;
    public const int ShowGetStartedFieldNumber = 8;
    public const int MenuFieldNumber = 9;
    public const int DefaultMenuFieldNumber = 10;
    public const int PagesFieldNumber = 11;
    public const int TabsFieldNumber = 12;
    public const int RevisionFieldNumber = 13;
    public const int ThemeFieldNumber = 14;
    public const int PageSizeFieldNumber = 15;
    public const int TimeZoneIdFieldNumber = 16;
    public const int TimeZoneDisplayNameFieldNumber = 17;
    public const int UseWasmAdminConsoleFieldNumber = 18;
    public const int AdminConsoleChoiceAvailableFieldNumber = 19;

    private static readonly MessageParser<UserSettingsSnapshot> _parser = new(() => new UserSettingsSnapshot());
    private static readonly FieldCodec<string> _repeated_roles_codec = FieldCodec.ForString(34u);
    private static readonly FieldCodec<string> _repeated_permissions_codec = FieldCodec.ForString(42u);
    private static readonly FieldCodec<UserClaim> _repeated_claims_codec = FieldCodec.ForMessage(50u, UserClaim.Parser);
    private static readonly FieldCodec<UserMenuPage> _repeated_pages_codec = FieldCodec.ForMessage(90u, UserMenuPage.Parser);
    private static readonly FieldCodec<UserSettingsTab> _repeated_tabs_codec = FieldCodec.ForMessage(98u, UserSettingsTab.Parser);

    private UnknownFieldSet _unknownFields;
    private string userName_ = "";
    private string authenticationMethod_ = "";
    private bool localAccount_;
    private readonly RepeatedField<string> roles_ = new();
    private readonly RepeatedField<string> permissions_ = new();
    private readonly RepeatedField<UserClaim> claims_ = new();
    private bool appCodeByDefault_;
    private bool showGetStarted_;
    private UserMenuLayout menu_;
    private UserMenuLayout defaultMenu_;
    private readonly RepeatedField<UserMenuPage> pages_ = new();
    private readonly RepeatedField<UserSettingsTab> tabs_ = new();
    private string revision_ = "";
    private string theme_ = "";
    private int pageSize_;
    private string timeZoneId_ = "";
    private string timeZoneDisplayName_ = "";
    private bool useWasmAdminConsole_;
    private bool adminConsoleChoiceAvailable_;

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public static MessageParser<UserSettingsSnapshot> Parser => _parser;

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public static MessageDescriptor Descriptor => UserSettingsReflection.Descriptor.MessageTypes[1];

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    MessageDescriptor IMessage.Descriptor => Descriptor;

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public UserSettingsSnapshot()
    {
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public UserSettingsSnapshot(UserSettingsSnapshot other) : this()
    {
        userName_ = other.userName_;
        authenticationMethod_ = other.authenticationMethod_;
        localAccount_ = other.localAccount_;
        roles_ = other.roles_.Clone();
        permissions_ = other.permissions_.Clone();
        claims_ = other.claims_.Clone();
        appCodeByDefault_ = other.appCodeByDefault_;
        showGetStarted_ = other.showGetStarted_;
        menu_ = other.menu_?.Clone();
        defaultMenu_ = other.defaultMenu_?.Clone();
        pages_ = other.pages_.Clone();
        tabs_ = other.tabs_.Clone();
        revision_ = other.revision_;
        theme_ = other.theme_;
        pageSize_ = other.pageSize_;
        timeZoneId_ = other.timeZoneId_;
        timeZoneDisplayName_ = other.timeZoneDisplayName_;
        useWasmAdminConsole_ = other.useWasmAdminConsole_;
        adminConsoleChoiceAvailable_ = other.adminConsoleChoiceAvailable_;
        _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public UserSettingsSnapshot Clone() => new(this);

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public string UserName
    {
        get => userName_;
        set => userName_ = ProtoPreconditions.CheckNotNull(value, "value");
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public string AuthenticationMethod
    {
        get => authenticationMethod_;
        set => authenticationMethod_ = ProtoPreconditions.CheckNotNull(value, "value");
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public bool LocalAccount
    {
        get => localAccount_;
        set => localAccount_ = value;
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public RepeatedField<string> Roles => roles_;

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public RepeatedField<string> Permissions => permissions_;

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public RepeatedField<UserClaim> Claims => claims_;

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public bool AppCodeByDefault
    {
        get => appCodeByDefault_;
        set => appCodeByDefault_ = value;
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public bool ShowGetStarted
    {
        get => showGetStarted_;
        set => showGetStarted_ = value;
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public UserMenuLayout Menu
    {
        get => menu_;
        set => menu_ = value;
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public UserMenuLayout DefaultMenu
    {
        get => defaultMenu_;
        set => defaultMenu_ = value;
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public RepeatedField<UserMenuPage> Pages => pages_;

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public RepeatedField<UserSettingsTab> Tabs => tabs_;

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public string Revision
    {
        get => revision_;
        set => revision_ = ProtoPreconditions.CheckNotNull(value, "value");
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public string Theme
    {
        get => theme_;
        set => theme_ = ProtoPreconditions.CheckNotNull(value, "value");
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public int PageSize
    {
        get => pageSize_;
        set => pageSize_ = value;
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public string TimeZoneId
    {
        get => timeZoneId_;
        set => timeZoneId_ = ProtoPreconditions.CheckNotNull(value, "value");
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public string TimeZoneDisplayName
    {
        get => timeZoneDisplayName_;
        set => timeZoneDisplayName_ = ProtoPreconditions.CheckNotNull(value, "value");
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public bool UseWasmAdminConsole
    {
        get => useWasmAdminConsole_;
        set => useWasmAdminConsole_ = value;
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public bool AdminConsoleChoiceAvailable
    {
        get => adminConsoleChoiceAvailable_;
        set => adminConsoleChoiceAvailable_ = value;
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public override bool Equals(object other) => Equals(other as UserSettingsSnapshot);

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public bool Equals(UserSettingsSnapshot other)
    {
        if (other is null)
        {
            return false;
        }
        if (ReferenceEquals(other, this))
        {
            return true;
        }
        if (UserName != other.UserName) return false;
        if (AuthenticationMethod != other.AuthenticationMethod) return false;
        if (LocalAccount != other.LocalAccount) return false;
        if (!roles_.Equals(other.roles_)) return false;
        if (!permissions_.Equals(other.permissions_)) return false;
        if (!claims_.Equals(other.claims_)) return false;
        if (AppCodeByDefault != other.AppCodeByDefault) return false;
        if (ShowGetStarted != other.ShowGetStarted) return false;
        if (!object.Equals(Menu, other.Menu)) return false;
        if (!object.Equals(DefaultMenu, other.DefaultMenu)) return false;
        if (!pages_.Equals(other.pages_)) return false;
        if (!tabs_.Equals(other.tabs_)) return false;
        if (Revision != other.Revision) return false;
        if (Theme != other.Theme) return false;
        if (PageSize != other.PageSize) return false;
        if (TimeZoneId != other.TimeZoneId) return false;
        if (TimeZoneDisplayName != other.TimeZoneDisplayName) return false;
        if (UseWasmAdminConsole != other.UseWasmAdminConsole) return false;
        if (AdminConsoleChoiceAvailable != other.AdminConsoleChoiceAvailable) return false;
        return object.Equals(_unknownFields, other._unknownFields);
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public override int GetHashCode()
    {
        var hash = 1;
        if (UserName.Length != 0) hash ^= UserName.GetHashCode();
        if (AuthenticationMethod.Length != 0) hash ^= AuthenticationMethod.GetHashCode();
        if (LocalAccount) hash ^= LocalAccount.GetHashCode();
        hash ^= roles_.GetHashCode();
        hash ^= permissions_.GetHashCode();
        hash ^= claims_.GetHashCode();
        if (AppCodeByDefault) hash ^= AppCodeByDefault.GetHashCode();
        if (ShowGetStarted) hash ^= ShowGetStarted.GetHashCode();
        if (menu_ != null) hash ^= Menu.GetHashCode();
        if (defaultMenu_ != null) hash ^= DefaultMenu.GetHashCode();
        hash ^= pages_.GetHashCode();
        hash ^= tabs_.GetHashCode();
        if (Revision.Length != 0) hash ^= Revision.GetHashCode();
        if (Theme.Length != 0) hash ^= Theme.GetHashCode();
        if (PageSize != 0) hash ^= PageSize.GetHashCode();
        if (TimeZoneId.Length != 0) hash ^= TimeZoneId.GetHashCode();
        if (TimeZoneDisplayName.Length != 0) hash ^= TimeZoneDisplayName.GetHashCode();
        if (UseWasmAdminConsole) hash ^= UseWasmAdminConsole.GetHashCode();
        if (AdminConsoleChoiceAvailable) hash ^= AdminConsoleChoiceAvailable.GetHashCode();
        if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
        return hash;
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public override string ToString() => JsonFormatter.ToDiagnosticString(this);

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public void WriteTo(CodedOutputStream output)
    {
        output.WriteRawMessage(this);
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    void IBufferMessage.InternalWriteTo(ref WriteContext output)
    {
        if (UserName.Length != 0)
        {
            output.WriteRawTag(10);
            output.WriteString(UserName);
        }
        if (AuthenticationMethod.Length != 0)
        {
            output.WriteRawTag(18);
            output.WriteString(AuthenticationMethod);
        }
        if (LocalAccount)
        {
            output.WriteRawTag(24);
            output.WriteBool(LocalAccount);
        }
        roles_.WriteTo(ref output, _repeated_roles_codec);
        permissions_.WriteTo(ref output, _repeated_permissions_codec);
        claims_.WriteTo(ref output, _repeated_claims_codec);
        if (AppCodeByDefault)
        {
            output.WriteRawTag(56);
            output.WriteBool(AppCodeByDefault);
        }
        if (ShowGetStarted)
        {
            output.WriteRawTag(64);
            output.WriteBool(ShowGetStarted);
        }
        if (menu_ != null)
        {
            output.WriteRawTag(74);
            output.WriteMessage(Menu);
        }
        if (defaultMenu_ != null)
        {
            output.WriteRawTag(82);
            output.WriteMessage(DefaultMenu);
        }
        pages_.WriteTo(ref output, _repeated_pages_codec);
        tabs_.WriteTo(ref output, _repeated_tabs_codec);
        if (Revision.Length != 0)
        {
            output.WriteRawTag(106);
            output.WriteString(Revision);
        }
        if (Theme.Length != 0)
        {
            output.WriteRawTag(114);
            output.WriteString(Theme);
        }
        if (PageSize != 0)
        {
            output.WriteRawTag(120);
            output.WriteInt32(PageSize);
        }
        if (TimeZoneId.Length != 0)
        {
            output.WriteRawTag(130, 1);
            output.WriteString(TimeZoneId);
        }
        if (TimeZoneDisplayName.Length != 0)
        {
            output.WriteRawTag(138, 1);
            output.WriteString(TimeZoneDisplayName);
        }
        if (UseWasmAdminConsole)
        {
            output.WriteRawTag(144, 1);
            output.WriteBool(UseWasmAdminConsole);
        }
        if (AdminConsoleChoiceAvailable)
        {
            output.WriteRawTag(152, 1);
            output.WriteBool(AdminConsoleChoiceAvailable);
        }
        _unknownFields?.WriteTo(ref output);
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public int CalculateSize()
    {
        var size = 0;
        if (UserName.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(UserName);
        if (AuthenticationMethod.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(AuthenticationMethod);
        if (LocalAccount) size += 1 + 1;
        size += roles_.CalculateSize(_repeated_roles_codec);
        size += permissions_.CalculateSize(_repeated_permissions_codec);
        size += claims_.CalculateSize(_repeated_claims_codec);
        if (AppCodeByDefault) size += 1 + 1;
        if (ShowGetStarted) size += 1 + 1;
        if (menu_ != null) size += 1 + CodedOutputStream.ComputeMessageSize(Menu);
        if (defaultMenu_ != null) size += 1 + CodedOutputStream.ComputeMessageSize(DefaultMenu);
        size += pages_.CalculateSize(_repeated_pages_codec);
        size += tabs_.CalculateSize(_repeated_tabs_codec);
        if (Revision.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(Revision);
        if (Theme.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(Theme);
        if (PageSize != 0) size += 1 + CodedOutputStream.ComputeInt32Size(PageSize);
        if (TimeZoneId.Length != 0) size += 2 + CodedOutputStream.ComputeStringSize(TimeZoneId);
        if (TimeZoneDisplayName.Length != 0) size += 2 + CodedOutputStream.ComputeStringSize(TimeZoneDisplayName);
        if (UseWasmAdminConsole) size += 2 + 1;
        if (AdminConsoleChoiceAvailable) size += 2 + 1;
        if (_unknownFields != null) size += _unknownFields.CalculateSize();
        return size;
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public void MergeFrom(UserSettingsSnapshot other)
    {
        if (other is null)
        {
            return;
        }
        if (other.UserName.Length != 0) UserName = other.UserName;
        if (other.AuthenticationMethod.Length != 0) AuthenticationMethod = other.AuthenticationMethod;
        if (other.LocalAccount) LocalAccount = other.LocalAccount;
        roles_.Add(other.roles_);
        permissions_.Add(other.permissions_);
        claims_.Add(other.claims_);
        if (other.AppCodeByDefault) AppCodeByDefault = other.AppCodeByDefault;
        if (other.ShowGetStarted) ShowGetStarted = other.ShowGetStarted;
        if (other.menu_ != null)
        {
            menu_ ??= new UserMenuLayout();
            Menu.MergeFrom(other.Menu);
        }
        if (other.defaultMenu_ != null)
        {
            defaultMenu_ ??= new UserMenuLayout();
            DefaultMenu.MergeFrom(other.DefaultMenu);
        }
        pages_.Add(other.pages_);
        tabs_.Add(other.tabs_);
        if (other.Revision.Length != 0) Revision = other.Revision;
        if (other.Theme.Length != 0) Theme = other.Theme;
        if (other.PageSize != 0) PageSize = other.PageSize;
        if (other.TimeZoneId.Length != 0) TimeZoneId = other.TimeZoneId;
        if (other.TimeZoneDisplayName.Length != 0) TimeZoneDisplayName = other.TimeZoneDisplayName;
        if (other.UseWasmAdminConsole) UseWasmAdminConsole = other.UseWasmAdminConsole;
        if (other.AdminConsoleChoiceAvailable) AdminConsoleChoiceAvailable = other.AdminConsoleChoiceAvailable;
        _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public void MergeFrom(CodedInputStream input)
    {
        input.ReadRawMessage(this);
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    void IBufferMessage.InternalMergeFrom(ref ParseContext input)
    {
        uint tag;
        while ((tag = input.ReadTag()) != 0)
        {
            if ((tag & 7) == 4)
            {
                return;
            }
            switch (tag)
            {
                default:
                    _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                    break;
                case 10:
                    UserName = input.ReadString();
                    break;
                case 18:
                    AuthenticationMethod = input.ReadString();
                    break;
                case 24:
                    LocalAccount = input.ReadBool();
                    break;
                case 34:
                    roles_.AddEntriesFrom(ref input, _repeated_roles_codec);
                    break;
                case 42:
                    permissions_.AddEntriesFrom(ref input, _repeated_permissions_codec);
                    break;
                case 50:
                    claims_.AddEntriesFrom(ref input, _repeated_claims_codec);
                    break;
                case 56:
                    AppCodeByDefault = input.ReadBool();
                    break;
                case 64:
                    ShowGetStarted = input.ReadBool();
                    break;
                case 74:
                    menu_ ??= new UserMenuLayout();
                    input.ReadMessage(Menu);
                    break;
                case 82:
                    defaultMenu_ ??= new UserMenuLayout();
                    input.ReadMessage(DefaultMenu);
                    break;
                case 90:
                    pages_.AddEntriesFrom(ref input, _repeated_pages_codec);
                    break;
                case 98:
                    tabs_.AddEntriesFrom(ref input, _repeated_tabs_codec);
                    break;
                case 106:
                    Revision = input.ReadString();
                    break;
                case 114:
                    Theme = input.ReadString();
                    break;
                case 120:
                    PageSize = input.ReadInt32();
                    break;
                case 130:
                    TimeZoneId = input.ReadString();
                    break;
                case 138:
                    TimeZoneDisplayName = input.ReadString();
                    break;
                case 144:
                    UseWasmAdminConsole = input.ReadBool();
                    break;
                case 152:
                    AdminConsoleChoiceAvailable = input.ReadBool();
                    break;
            }
        }
    }
}
