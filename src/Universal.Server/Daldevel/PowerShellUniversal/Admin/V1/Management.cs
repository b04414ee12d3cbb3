/*
 * Implements three protocol buffer messages that can write themselves to the binary wire format,
 * size themselves in advance, parse or merge from a stream, deep-copy and compare. Writing goes
 * from WriteTo into the library's raw writer, which calls back into InternalWriteTo. Parsing goes
 * from MergeFrom or Parser into InternalMergeFrom, which loops over tags until the input ends. A
 * field that holds its default (empty string, zero or false) is skipped on the wire and ignored by
 * merges and hashes, so MergeFrom can never reset a field to its default. Tags the code does not
 * recognise are kept in _unknownFields and written back out, so data it does not read survives a
 * round trip.
 */
using Google.Protobuf;
using Google.Protobuf.Reflection;
using System;
using System.Diagnostics;

namespace Daldevel.PowerShellUniversal.Admin.V1;

/// <summary>
/// Request with two length-delimited string fields, numbered 1 and 2; an unset field is an empty
/// string, never null.
/// </summary>
[DebuggerDisplay("{ToString(),nq}")]
public sealed class RemovePowerShellVersionRequest : IMessage<RemovePowerShellVersionRequest>, IEquatable<RemovePowerShellVersionRequest>, IDeepCloneable<RemovePowerShellVersionRequest>, IBufferMessage
{
    /// <summary>
    /// Tags are derived from these numbers as (number &lt;&lt; 3) | wire type, so Version is 1
    /// &lt;&lt; 3 | 2 = 10 and Scope is 2 &lt;&lt; 3 | 2 = 18, the constants used in
    /// InternalWriteTo and InternalMergeFrom.
    /// </summary>
    public const int VersionFieldNumber = 1;
    public const int ScopeFieldNumber = 2;

    /// <summary>
    /// Holds fields read from the wire under tags this class does not handle; it stays null until
    /// one arrives, which is why every use is null-checked or goes through UnknownFieldSet's static
    /// helpers.
    /// </summary>
    private UnknownFieldSet _unknownFields;
    /// <summary>
    /// Both fields start as empty strings and the setters reject null, so the Length checks
    /// elsewhere never see null.
    /// </summary>
    private string version_ = "";
    private string scope_ = "";

    public RemovePowerShellVersionRequest() { }

    /// <summary>
    /// Deep copy used by Clone: strings are immutable, so sharing them is enough, while the
    /// unknown-field set is cloned so a later merge into either copy leaves the other alone.
    /// </summary>
    public RemovePowerShellVersionRequest(RemovePowerShellVersionRequest other) : this()
    {
        version_ = other.version_;
        scope_ = other.scope_;
        _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
    }

    /// <summary>
    /// Creates an empty instance for each parse and fills it through MergeFrom.
    /// </summary>
    public static MessageParser<RemovePowerShellVersionRequest> Parser { get; } =
        new(() => new RemovePowerShellVersionRequest());

    /// <summary>
    /// Reads entry 7 of ManagementReflection's message list; this index must stay aligned with the
    /// order of that list.
    /// </summary>
    public static MessageDescriptor Descriptor => ManagementReflection.Descriptor.MessageTypes[7];

    MessageDescriptor IMessage.Descriptor => Descriptor;

    public string Version
    {
        get => version_;
        // CheckNotNull throws ArgumentNullException on null, which keeps the field from ever being
        // null.
        set => version_ = ProtoPreconditions.CheckNotNull(value, "value");
    }

    public string Scope
    {
        get => scope_;
        set => scope_ = ProtoPreconditions.CheckNotNull(value, "value");
    }

    public override bool Equals(object other) => Equals(other as RemovePowerShellVersionRequest);

    /// <summary>
    /// Two requests are equal only when both strings match ordinally and their unknown fields are
    /// equal, so requests that differ only in unrecognised data are unequal.
    /// </summary>
    public bool Equals(RemovePowerShellVersionRequest other)
    {
        if (other is null) return false;
        if (ReferenceEquals(other, this)) return true;
        if (Version != other.Version) return false;
        if (Scope != other.Scope) return false;
        return Equals(_unknownFields, other._unknownFields);
    }

    /// <summary>
    /// Starts at 1 and XORs in the hash of each non-default field, so empty fields add nothing and
    /// equal messages hash alike.
    /// </summary>
    public override int GetHashCode()
    {
        int hash = 1;
        if (Version.Length != 0) hash ^= Version.GetHashCode();
        if (Scope.Length != 0) hash ^= Scope.GetHashCode();
        if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
        return hash;
    }

    /// <summary>
    /// Produces JSON-style text, which the DebuggerDisplay attribute shows without quotes.
    /// </summary>
    public override string ToString() => JsonFormatter.ToDiagnosticString(this);

    public void WriteTo(CodedOutputStream output) => output.WriteRawMessage(this);

    /// <summary>
    /// Writes fields in ascending field-number order and skips empty strings; for Scope "abc" it
    /// emits tag 18, length 3, then the three bytes, and any unknown fields come last.
    /// </summary>
    void IBufferMessage.InternalWriteTo(ref WriteContext output)
    {
        if (Version.Length != 0)
        {
            output.WriteRawTag(10);
            output.WriteString(Version);
        }
        if (Scope.Length != 0)
        {
            output.WriteRawTag(18);
            output.WriteString(Scope);
        }
        _unknownFields?.WriteTo(ref output);
    }

    /// <summary>
    /// Must agree byte for byte with InternalWriteTo: each present field costs one tag byte (field
    /// numbers up to 15 fit in one) plus a length prefix and the UTF-8 bytes, so Scope "abc" adds 1
    /// + 1 + 3 = 5.
    /// </summary>
    public int CalculateSize()
    {
        int size = 0;
        if (Version.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(Version);
        if (Scope.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(Scope);
        if (_unknownFields != null) size += _unknownFields.CalculateSize();
        return size;
    }

    /// <summary>
    /// Overwrites only with non-empty values, so merging a message whose Version is empty keeps the
    /// current Version; unknown fields from both sides are combined, and a null argument is
    /// ignored.
    /// </summary>
    public void MergeFrom(RemovePowerShellVersionRequest message)
    {
        if (message == null) return;
        if (message.Version.Length != 0) Version = message.Version;
        if (message.Scope.Length != 0) Scope = message.Scope;
        _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, message._unknownFields);
    }

    /// <summary>
    /// Parses into this instance rather than replacing it, so a field already set survives unless
    /// the input carries that field.
    /// </summary>
    public void MergeFrom(CodedInputStream input) => input.ReadRawMessage(this);

    /// <summary>
    /// Reads tags until ReadTag returns 0 at the end of input, and a repeated field keeps its last
    /// value. A tag with a known field number but a different wire type, such as 8 (field 1 as a
    /// varint), falls to default and is kept as unknown.
    /// </summary>
    void IBufferMessage.InternalMergeFrom(ref ParseContext input)
    {
        uint tag;
        while ((tag = input.ReadTag()) != 0)
        {
            // Wire type 4 marks the end of a group; returning here hands control back to the
            // reader of the enclosing group.
            if ((tag & 7) == 4) return;
            switch (tag)
            {
                case 10:
                    Version = input.ReadString();
                    break;
                case 18:
                    Scope = input.ReadString();
                    break;
                default:
                    _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                    break;
            }
        }
    }

    public RemovePowerShellVersionRequest Clone() => new(this);
}

/// <summary>
/// Reply with no declared fields; everything parsed is stored as unknown fields, so its size,
/// equality and hash depend only on those.
/// </summary>
[DebuggerDisplay("{ToString(),nq}")]
public sealed class PowerShellVersionMutationResponse : IMessage<PowerShellVersionMutationResponse>, IEquatable<PowerShellVersionMutationResponse>, IDeepCloneable<PowerShellVersionMutationResponse>, IBufferMessage
{
    private UnknownFieldSet _unknownFields;

    public PowerShellVersionMutationResponse() { }

    public PowerShellVersionMutationResponse(PowerShellVersionMutationResponse other) : this()
    {
        _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
    }

    public static MessageParser<PowerShellVersionMutationResponse> Parser { get; } =
        new(() => new PowerShellVersionMutationResponse());

    public static MessageDescriptor Descriptor => ManagementReflection.Descriptor.MessageTypes[8];

    MessageDescriptor IMessage.Descriptor => Descriptor;

    public override bool Equals(object other) => Equals(other as PowerShellVersionMutationResponse);

    public bool Equals(PowerShellVersionMutationResponse other)
    {
        if (other is null) return false;
        if (ReferenceEquals(other, this)) return true;
        return Equals(_unknownFields, other._unknownFields);
    }

    public override int GetHashCode()
    {
        int hash = 1;
        if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
        return hash;
    }

    public override string ToString() => JsonFormatter.ToDiagnosticString(this);

    public void WriteTo(CodedOutputStream output) => output.WriteRawMessage(this);

    /// <summary>
    /// Writes only the kept unknown fields, so an instance built locally serialises to zero bytes.
    /// </summary>
    void IBufferMessage.InternalWriteTo(ref WriteContext output)
    {
        _unknownFields?.WriteTo(ref output);
    }

    public int CalculateSize()
    {
        int size = 0;
        if (_unknownFields != null) size += _unknownFields.CalculateSize();
        return size;
    }

    public void MergeFrom(PowerShellVersionMutationResponse message)
    {
        if (message == null) return;
        _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, message._unknownFields);
    }

    public void MergeFrom(CodedInputStream input) => input.ReadRawMessage(this);

    /// <summary>
    /// Every tag except an end-group marker goes into the unknown-field set.
    /// </summary>
    void IBufferMessage.InternalMergeFrom(ref ParseContext input)
    {
        uint tag;
        while ((tag = input.ReadTag()) != 0)
        {
            if ((tag & 7) == 4) return;
            _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
        }
    }

    public PowerShellVersionMutationResponse Clone() => new(this);
}

/// <summary>
/// Listing query with eleven fields: an enum kind, two int32 page values, three bools and five
/// strings; any field left at its default is simply not sent.
/// </summary>
[DebuggerDisplay("{ToString(),nq}")]
public sealed class ManagementQuery : IMessage<ManagementQuery>, IEquatable<ManagementQuery>, IDeepCloneable<ManagementQuery>, IBufferMessage
{
    /// <summary>
    /// The tags in the methods below come from these numbers. Varint fields (enum, int32, bool) use
    /// wire type 0, so Kind is 8, PageIndex 16 and Descending 48. Strings use wire type 2, so
    /// Search is 4 &lt;&lt; 3 | 2 = 34 and Locale is 11 &lt;&lt; 3 | 2 = 90.
    /// </summary>
    public const int KindFieldNumber = 1;
    public const int PageIndexFieldNumber = 2;
    public const int PageSizeFieldNumber = 3;
    public const int SearchFieldNumber = 4;
    public const int SortFieldNumber = 5;
    public const int DescendingFieldNumber = 6;
    public const int DisplayBuiltInFieldNumber = 7;
    public const int RoleFieldNumber = 8;
    public const int ShowRevokedFieldNumber = 9;
    public const int GroupFieldNumber = 10;
    public const int LocaleFieldNumber = 11;

    private UnknownFieldSet _unknownFields;
    private string search_ = "";
    private string sort_ = "";
    private string role_ = "";
    private string group_ = "";
    private string locale_ = "";

    public ManagementQuery() { }

    /// <summary>
    /// Copies the value-type fields and shares the immutable strings; only the unknown-field set
    /// needs its own clone.
    /// </summary>
    public ManagementQuery(ManagementQuery other) : this()
    {
        Kind = other.Kind;
        PageIndex = other.PageIndex;
        PageSize = other.PageSize;
        search_ = other.search_;
        sort_ = other.sort_;
        Descending = other.Descending;
        DisplayBuiltIn = other.DisplayBuiltIn;
        role_ = other.role_;
        ShowRevoked = other.ShowRevoked;
        group_ = other.group_;
        locale_ = other.locale_;
        _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
    }

    /// <summary>
    /// These auto-properties do no checking: Kind takes any numeric value cast to ManagementKind,
    /// and PageIndex and PageSize take negative numbers.
    /// </summary>
    public ManagementKind Kind { get; set; }
    public int PageIndex { get; set; }
    public int PageSize { get; set; }

    public string Search
    {
        get => search_;
        set => search_ = ProtoPreconditions.CheckNotNull(value, "value");
    }

    public string Sort
    {
        get => sort_;
        set => sort_ = ProtoPreconditions.CheckNotNull(value, "value");
    }

    public bool Descending { get; set; }
    public bool DisplayBuiltIn { get; set; }

    public string Role
    {
        get => role_;
        set => role_ = ProtoPreconditions.CheckNotNull(value, "value");
    }

    public bool ShowRevoked { get; set; }

    public string Group
    {
        get => group_;
        set => group_ = ProtoPreconditions.CheckNotNull(value, "value");
    }

    public string Locale
    {
        get => locale_;
        set => locale_ = ProtoPreconditions.CheckNotNull(value, "value");
    }

    public static MessageParser<ManagementQuery> Parser { get; } =
        new(() => new ManagementQuery());

    /// <summary>
    /// Entry 9 of ManagementReflection's message list, after the request and reply above at 7 and
    /// 8.
    /// </summary>
    public static MessageDescriptor Descriptor => ManagementReflection.Descriptor.MessageTypes[9];

    MessageDescriptor IMessage.Descriptor => Descriptor;

    public override bool Equals(object other) => Equals(other as ManagementQuery);

    /// <summary>
    /// Compares all eleven fields and then the unknown fields; strings compare ordinally, so a case
    /// difference in Search or Sort makes two queries unequal.
    /// </summary>
    public bool Equals(ManagementQuery other)
    {
        if (other is null) return false;
        if (ReferenceEquals(other, this)) return true;
        if (Kind != other.Kind) return false;
        if (PageIndex != other.PageIndex) return false;
        if (PageSize != other.PageSize) return false;
        if (Search != other.Search) return false;
        if (Sort != other.Sort) return false;
        if (Descending != other.Descending) return false;
        if (DisplayBuiltIn != other.DisplayBuiltIn) return false;
        if (Role != other.Role) return false;
        if (ShowRevoked != other.ShowRevoked) return false;
        if (Group != other.Group) return false;
        if (Locale != other.Locale) return false;
        return Equals(_unknownFields, other._unknownFields);
    }

    /// <summary>
    /// Uses the same scheme as the request: only non-default fields contribute to the XOR.
    /// </summary>
    public override int GetHashCode()
    {
        int hash = 1;
        if (Kind != 0) hash ^= Kind.GetHashCode();
        if (PageIndex != 0) hash ^= PageIndex.GetHashCode();
        if (PageSize != 0) hash ^= PageSize.GetHashCode();
        if (Search.Length != 0) hash ^= Search.GetHashCode();
        if (Sort.Length != 0) hash ^= Sort.GetHashCode();
        if (Descending) hash ^= Descending.GetHashCode();
        if (DisplayBuiltIn) hash ^= DisplayBuiltIn.GetHashCode();
        if (Role.Length != 0) hash ^= Role.GetHashCode();
        if (ShowRevoked) hash ^= ShowRevoked.GetHashCode();
        if (Group.Length != 0) hash ^= Group.GetHashCode();
        if (Locale.Length != 0) hash ^= Locale.GetHashCode();
        if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
        return hash;
    }

    public override string ToString() => JsonFormatter.ToDiagnosticString(this);

    public void WriteTo(CodedOutputStream output) => output.WriteRawMessage(this);

    /// <summary>
    /// Emits fields in field-number order, each only when it is non-default; a query with only
    /// PageSize 25 writes two bytes, 24 then 25.
    /// </summary>
    void IBufferMessage.InternalWriteTo(ref WriteContext output)
    {
        if (Kind != 0)
        {
            output.WriteRawTag(8);
            output.WriteEnum((int)Kind);
        }
        if (PageIndex != 0)
        {
            output.WriteRawTag(16);
            output.WriteInt32(PageIndex);
        }
        if (PageSize != 0)
        {
            output.WriteRawTag(24);
            output.WriteInt32(PageSize);
        }
        if (Search.Length != 0)
        {
            output.WriteRawTag(34);
            output.WriteString(Search);
        }
        if (Sort.Length != 0)
        {
            output.WriteRawTag(42);
            output.WriteString(Sort);
        }
        if (Descending)
        {
            output.WriteRawTag(48);
            output.WriteBool(Descending);
        }
        if (DisplayBuiltIn)
        {
            output.WriteRawTag(56);
            output.WriteBool(DisplayBuiltIn);
        }
        if (Role.Length != 0)
        {
            output.WriteRawTag(66);
            output.WriteString(Role);
        }
        if (ShowRevoked)
        {
            output.WriteRawTag(72);
            output.WriteBool(ShowRevoked);
        }
        if (Group.Length != 0)
        {
            output.WriteRawTag(82);
            output.WriteString(Group);
        }
        if (Locale.Length != 0)
        {
            output.WriteRawTag(90);
            output.WriteString(Locale);
        }
        _unknownFields?.WriteTo(ref output);
    }

    /// <summary>
    /// Mirrors InternalWriteTo. A true bool costs 2 bytes (the tag plus the value 1). Int32 and
    /// enum values are varints, so PageSize 25 adds 1 + 1 = 2, while a negative value is
    /// sign-extended and its varint takes 10 bytes.
    /// </summary>
    public int CalculateSize()
    {
        int size = 0;
        if (Kind != 0) size += 1 + CodedOutputStream.ComputeEnumSize((int)Kind);
        if (PageIndex != 0) size += 1 + CodedOutputStream.ComputeInt32Size(PageIndex);
        if (PageSize != 0) size += 1 + CodedOutputStream.ComputeInt32Size(PageSize);
        if (Search.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(Search);
        if (Sort.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(Sort);
        if (Descending) size += 2;
        if (DisplayBuiltIn) size += 2;
        if (Role.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(Role);
        if (ShowRevoked) size += 2;
        if (Group.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(Group);
        if (Locale.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(Locale);
        if (_unknownFields != null) size += _unknownFields.CalculateSize();
        return size;
    }

    /// <summary>
    /// Only non-default values overwrite, so a merge can never clear Search, zero PageIndex or set
    /// Descending back to false; to reset one of those, set the property directly.
    /// </summary>
    public void MergeFrom(ManagementQuery message)
    {
        if (message == null) return;
        if (message.Kind != 0) Kind = message.Kind;
        if (message.PageIndex != 0) PageIndex = message.PageIndex;
        if (message.PageSize != 0) PageSize = message.PageSize;
        if (message.Search.Length != 0) Search = message.Search;
        if (message.Sort.Length != 0) Sort = message.Sort;
        if (message.Descending) Descending = message.Descending;
        if (message.DisplayBuiltIn) DisplayBuiltIn = message.DisplayBuiltIn;
        if (message.Role.Length != 0) Role = message.Role;
        if (message.ShowRevoked) ShowRevoked = message.ShowRevoked;
        if (message.Group.Length != 0) Group = message.Group;
        if (message.Locale.Length != 0) Locale = message.Locale;
        _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, message._unknownFields);
    }

    public void MergeFrom(CodedInputStream input) => input.ReadRawMessage(this);

    /// <summary>
    /// Runs the same loop as the request, with each case being a tag built from the constants
    /// above. A string field sent as a varint, or any field number above 11, is kept in the unknown
    /// set.
    /// </summary>
    void IBufferMessage.InternalMergeFrom(ref ParseContext input)
    {
        uint tag;
        while ((tag = input.ReadTag()) != 0)
        {
            if ((tag & 7) == 4) return;
            switch (tag)
            {
                case 8:
                    // ReadEnum returns the raw number, so a value not named in ManagementKind is
                    // stored as it is and written back unchanged.
                    Kind = (ManagementKind)input.ReadEnum();
                    break;
                case 16:
                    PageIndex = input.ReadInt32();
                    break;
                case 24:
                    PageSize = input.ReadInt32();
                    break;
                case 34:
                    Search = input.ReadString();
                    break;
                case 42:
                    Sort = input.ReadString();
                    break;
                case 48:
                    Descending = input.ReadBool();
                    break;
                case 56:
                    DisplayBuiltIn = input.ReadBool();
                    break;
                case 66:
                    Role = input.ReadString();
                    break;
                case 72:
                    ShowRevoked = input.ReadBool();
                    break;
                case 82:
                    Group = input.ReadString();
                    break;
                case 90:
                    Locale = input.ReadString();
                    break;
                default:
                    _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                    break;
            }
        }
    }

    /// <summary>
    /// Deep copy made through the copy constructor.
    /// </summary>
    public ManagementQuery Clone() => new(this);
}
