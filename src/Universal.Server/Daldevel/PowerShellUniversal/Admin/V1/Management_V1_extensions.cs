/*
 * Defines two protobuf messages. One holds page settings: an authentication flag, role, tag and
 * branch string lists, and three content strings. The other holds widget settings: a branch list
 * and the same three strings. Each serializes through WriteTo, which hands off to InternalWriteTo.
 * Each parses through Parser or MergeFrom(CodedInputStream), both of which land in
 * InternalMergeFrom. CalculateSize must agree byte for byte with what InternalWriteTo emits.
 * Fields at their default (false, empty string) are not written, and unrecognised tags are kept in
 * _unknownFields so they survive a parse-and-write round trip.
 */
using Google.Protobuf.Collections;
using Google.Protobuf.Reflection;
using pb = global::Google.Protobuf;
using scg = global::System.Collections.Generic;

namespace Daldevel.PowerShellUniversal.Admin.V1;

/// <summary>
/// The debugger shows an instance as the JSON diagnostic text from ToString instead of the type
/// name.
/// </summary>
[global::System.Diagnostics.DebuggerDisplay("{ToString(),nq}")]
public sealed class PortalPageSettings : pb::IMessage<PortalPageSettings>,
    pb::IBufferMessage {

    /// <summary>
    /// Shared parser whose factory makes a fresh empty message for each parse, which
    /// InternalMergeFrom then fills.
    /// </summary>
    private static readonly pb::MessageParser<PortalPageSettings> _parser = new pb::MessageParser<PortalPageSettings>(() => new PortalPageSettings());
    /// <summary>
    /// Holds fields read with tags this class does not handle; it stays null until one is met, so
    /// the hash, write and size code test for null first.
    /// </summary>
    private pb::UnknownFieldSet _unknownFields;

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<PortalPageSettings> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static MessageDescriptor Descriptor {
        // Looks this message up by its position in the message list of the descriptor held by
        // ManagementReflection; the index has to match where this message sits in that list, or
        // reflection and JSON formatting see the wrong type.
        get { return ManagementReflection.Descriptor.MessageTypes[13]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    MessageDescriptor pb::IMessage.Descriptor {
        get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public PortalPageSettings() {
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public PortalPageSettings(PortalPageSettings other) : this() {
        // The bool and the strings are immutable, so plain assignment is enough for them.
        authentication_ = other.authentication_;
        // The three lists are cloned so that adding to the copy does not change the source, and
        // the reverse.
        roles_ = other.roles_.Clone();
        tags_ = other.tags_.Clone();
        branches_ = other.branches_.Clone();
        renderer_ = other.renderer_;
        xamlContent_ = other.xamlContent_;
        powershellContent_ = other.powershellContent_;
        // Unknown fields are cloned too, so a copy keeps any extra wire data of the source.
        _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public PortalPageSettings Clone() {
        return new PortalPageSettings(this);
    }

    /// <summary>
    /// Field number for the "authentication" field.
    /// </summary>
    public const int AuthenticationFieldNumber = 1;
    /// <summary>
    /// Defaults to false, and false is never written to the wire, so a reader cannot tell an unset
    /// flag from false.
    /// </summary>
    private bool authentication_;
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Authentication {
        get { return authentication_; }
        set {
            authentication_ = value;
        }
    }

    /// <summary>
    /// Field number for the "roles" field.
    /// </summary>
    public const int RolesFieldNumber = 2;
    /// <summary>
    /// Codec for the roles list; 18 is the wire tag for field 2 with the length-delimited type ((2
    /// &lt;&lt; 3) | 2), and each element is written as its own tagged string.
    /// </summary>
    private static readonly pb::FieldCodec<string> _repeated_roles_codec
        = pb::FieldCodec.ForString(18);
    /// <summary>
    /// Readonly and never null; Roles has only a getter, so callers edit this list in place rather
    /// than replacing it.
    /// </summary>
    private readonly RepeatedField<string> roles_ = new RepeatedField<string>();
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public RepeatedField<string> Roles {
        get { return roles_; }
    }

    /// <summary>
    /// Field number for the "tags" field.
    /// </summary>
    public const int TagsFieldNumber = 3;
    private static readonly pb::FieldCodec<string> _repeated_tags_codec
        = pb::FieldCodec.ForString(26);
    private readonly RepeatedField<string> tags_ = new RepeatedField<string>();
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public RepeatedField<string> Tags {
        get { return tags_; }
    }

    /// <summary>
    /// Field number for the "branches" field.
    /// </summary>
    public const int BranchesFieldNumber = 4;
    private static readonly pb::FieldCodec<string> _repeated_branches_codec
        = pb::FieldCodec.ForString(34);
    private readonly RepeatedField<string> branches_ = new RepeatedField<string>();
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public RepeatedField<string> Branches {
        get { return branches_; }
    }

    /// <summary>
    /// Field number for the "renderer" field.
    /// </summary>
    public const int RendererFieldNumber = 5;
    /// <summary>
    /// Starts empty rather than null, and the setter refuses null, so the Length checks in
    /// GetHashCode, InternalWriteTo, CalculateSize and MergeFrom need no null test.
    /// </summary>
    private string renderer_ = "";
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string Renderer {
        get { return renderer_; }
        set {
            // CheckNotNull throws ArgumentNullException for null, so an absent value has to be
            // given as an empty string.
            renderer_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
        }
    }

    /// <summary>
    /// Field number for the "xaml_content" field.
    /// </summary>
    public const int XamlContentFieldNumber = 6;
    private string xamlContent_ = "";
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string XamlContent {
        get { return xamlContent_; }
        set {
            xamlContent_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
        }
    }

    /// <summary>
    /// Field number for the "powershell_content" field.
    /// </summary>
    public const int PowershellContentFieldNumber = 7;
    private string powershellContent_ = "";
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string PowershellContent {
        get { return powershellContent_; }
        set {
            powershellContent_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
        }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
        // The as cast yields null for any other type, which the typed overload turns into false.
        return Equals(other as PortalPageSettings);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(PortalPageSettings other) {
        if (ReferenceEquals(other, null)) {
            return false;
        }
        // Same instance is equal without comparing fields.
        if (ReferenceEquals(other, this)) {
            return true;
        }
        if (Authentication != other.Authentication) return false;
        // RepeatedField equality compares elements in order, so lists [a, b] and [b, a] are
        // unequal.
        if (!roles_.Equals(other.roles_)) return false;
        if (!tags_.Equals(other.tags_)) return false;
        if (!branches_.Equals(other.branches_)) return false;
        if (Renderer != other.Renderer) return false;
        if (XamlContent != other.XamlContent) return false;
        if (PowershellContent != other.PowershellContent) return false;
        // Unknown fields take part, so two messages that match on every known field still differ
        // if one carried extra data from the wire; the static Equals counts two nulls as equal.
        return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
        // Starts at 1 and XORs in each non-default value; skipping false and empty strings keeps
        // the hash in line with Equals, where an unset field and a default one compare equal.
        int hash = 1;
        if (Authentication != false) hash ^= Authentication.GetHashCode();
        hash ^= roles_.GetHashCode();
        hash ^= tags_.GetHashCode();
        hash ^= branches_.GetHashCode();
        if (Renderer.Length != 0) hash ^= Renderer.GetHashCode();
        if (XamlContent.Length != 0) hash ^= XamlContent.GetHashCode();
        if (PowershellContent.Length != 0) hash ^= PowershellContent.GetHashCode();
        if (_unknownFields != null) {
            hash ^= _unknownFields.GetHashCode();
        }
        return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
        // Gives JSON text for diagnostics, not the binary wire form.
        return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
        // WriteRawMessage routes to InternalWriteTo below.
        output.WriteRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
        // Fields go out in field-number order, each behind its tag; 8 is field 1 with the varint
        // wire type ((1 << 3) | 0), and a false flag is skipped.
        if (Authentication != false) {
            output.WriteRawTag(8);
            output.WriteBool(Authentication);
        }
        // Each list writes one tagged entry per element and nothing at all when it is empty.
        roles_.WriteTo(ref output, _repeated_roles_codec);
        tags_.WriteTo(ref output, _repeated_tags_codec);
        branches_.WriteTo(ref output, _repeated_branches_codec);
        if (Renderer.Length != 0) {
            // 42 is field 5, length-delimited ((5 << 3) | 2); WriteString emits the UTF-8 byte
            // length and then the bytes.
            output.WriteRawTag(42);
            output.WriteString(Renderer);
        }
        if (XamlContent.Length != 0) {
            output.WriteRawTag(50);
            output.WriteString(XamlContent);
        }
        if (PowershellContent.Length != 0) {
            output.WriteRawTag(58);
            output.WriteString(PowershellContent);
        }
        if (_unknownFields != null) {
            // Unknown fields go out last and unchanged, which is what lets a parse-then-write keep
            // data this class does not model.
            _unknownFields.WriteTo(ref output);
        }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
        // Must follow InternalWriteTo case for case, so the count matches the bytes that are
        // written.
        int size = 0;
        if (Authentication != false) {
            // One tag byte plus one byte for the bool varint.
            size += 1 + 1;
        }
        size += roles_.CalculateSize(_repeated_roles_codec);
        size += tags_.CalculateSize(_repeated_tags_codec);
        size += branches_.CalculateSize(_repeated_branches_codec);
        if (Renderer.Length != 0) {
            // One tag byte plus the length prefix and UTF-8 bytes; for Renderer "abc" that is 1 +
            // 1 + 3 = 5.
            size += 1 + pb::CodedOutputStream.ComputeStringSize(Renderer);
        }
        if (XamlContent.Length != 0) {
            size += 1 + pb::CodedOutputStream.ComputeStringSize(XamlContent);
        }
        if (PowershellContent.Length != 0) {
            size += 1 + pb::CodedOutputStream.ComputeStringSize(PowershellContent);
        }
        if (_unknownFields != null) {
            size += _unknownFields.CalculateSize();
        }
        return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(PortalPageSettings other) {
        // A null source merges nothing.
        if (other == null) {
            return;
        }
        // Scalars are overwritten only when the source holds a non-default value, so a merge
        // cannot reset a field; a true flag merged with a false one stays true.
        if (other.Authentication != false) {
            Authentication = other.Authentication;
        }
        // Lists are appended, not replaced, and duplicates are kept: roles [x] merged with [x]
        // gives [x, x].
        roles_.Add(other.roles_);
        tags_.Add(other.tags_);
        branches_.Add(other.branches_);
        if (other.Renderer.Length != 0) {
            Renderer = other.Renderer;
        }
        if (other.XamlContent.Length != 0) {
            XamlContent = other.XamlContent;
        }
        if (other.PowershellContent.Length != 0) {
            PowershellContent = other.PowershellContent;
        }
        // Unknown fields from both messages are combined.
        _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
        // ReadRawMessage calls InternalMergeFrom, which adds onto current values rather than
        // clearing them first.
        input.ReadRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
        uint tag;
        // ReadTag returns 0 at the end of input, which ends the loop.
        while ((tag = input.ReadTag()) != 0) {
            // Wire type 4 marks the end of an enclosing group; returning here hands control back
            // to the reader of that group.
            if ((tag & 7) == 4) {
                return;
            }
            switch (tag) {
                default:
                    // Any other tag, including a known field number with an unexpected wire type,
                    // is kept as unknown rather than rejected.
                    _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                    break;
                case 8: {
                    // A later occurrence of a scalar field overwrites an earlier one.
                    Authentication = input.ReadBool();
                    break;
                }
                case 18: {
                    // Each tag 18 adds one role, so entries accumulate across the stream and onto
                    // any roles already present.
                    roles_.AddEntriesFrom(ref input, _repeated_roles_codec);
                    break;
                }
                case 26: {
                    tags_.AddEntriesFrom(ref input, _repeated_tags_codec);
                    break;
                }
                case 34: {
                    branches_.AddEntriesFrom(ref input, _repeated_branches_codec);
                    break;
                }
                case 42: {
                    Renderer = input.ReadString();
                    break;
                }
                case 50: {
                    XamlContent = input.ReadString();
                    break;
                }
                case 58: {
                    PowershellContent = input.ReadString();
                    break;
                }
            }
        }
    }
}

/// <summary>
/// Follows the same pattern as PortalPageSettings but has no flag, roles or tags, and its own
/// numbering: branches is field 1 here and field 4 on the page, so bytes of one message do not
/// parse as the other with the same meaning.
/// </summary>
[global::System.Diagnostics.DebuggerDisplay("{ToString(),nq}")]
public sealed class PortalWidgetSettings : pb::IMessage<PortalWidgetSettings>,
    pb::IBufferMessage {

    private static readonly pb::MessageParser<PortalWidgetSettings> _parser = new pb::MessageParser<PortalWidgetSettings>(() => new PortalWidgetSettings());
    private pb::UnknownFieldSet _unknownFields;

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<PortalWidgetSettings> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static MessageDescriptor Descriptor {
        // Position of this message in the descriptor's message list; it has to match the declared
        // order just as the page message's index does.
        get { return ManagementReflection.Descriptor.MessageTypes[14]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    MessageDescriptor pb::IMessage.Descriptor {
        get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public PortalWidgetSettings() {
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public PortalWidgetSettings(PortalWidgetSettings other) : this() {
        // Only the list needs cloning; the strings are immutable and shared.
        branches_ = other.branches_.Clone();
        renderer_ = other.renderer_;
        xamlContent_ = other.xamlContent_;
        powershellContent_ = other.powershellContent_;
        _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public PortalWidgetSettings Clone() {
        return new PortalWidgetSettings(this);
    }

    /// <summary>
    /// Field number for the "branches" field.
    /// </summary>
    public const int BranchesFieldNumber = 1;
    /// <summary>
    /// 10 is the tag for field 1 with the length-delimited type ((1 &lt;&lt; 3) | 2).
    /// </summary>
    private static readonly pb::FieldCodec<string> _repeated_branches_codec
        = pb::FieldCodec.ForString(10);
    private readonly RepeatedField<string> branches_ = new RepeatedField<string>();
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public RepeatedField<string> Branches {
        get { return branches_; }
    }

    /// <summary>
    /// Field number for the "renderer" field.
    /// </summary>
    public const int RendererFieldNumber = 2;
    /// <summary>
    /// Starts empty, and the setter refuses null, so the Length checks below need no null test.
    /// </summary>
    private string renderer_ = "";
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string Renderer {
        get { return renderer_; }
        set {
            renderer_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
        }
    }

    /// <summary>
    /// Field number for the "xaml_content" field.
    /// </summary>
    public const int XamlContentFieldNumber = 3;
    private string xamlContent_ = "";
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string XamlContent {
        get { return xamlContent_; }
        set {
            xamlContent_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
        }
    }

    /// <summary>
    /// Field number for the "powershell_content" field.
    /// </summary>
    public const int PowershellContentFieldNumber = 4;
    private string powershellContent_ = "";
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string PowershellContent {
        get { return powershellContent_; }
        set {
            powershellContent_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
        }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
        return Equals(other as PortalWidgetSettings);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(PortalWidgetSettings other) {
        if (ReferenceEquals(other, null)) {
            return false;
        }
        if (ReferenceEquals(other, this)) {
            return true;
        }
        // Branch lists must match element by element and in order.
        if (!branches_.Equals(other.branches_)) return false;
        if (Renderer != other.Renderer) return false;
        if (XamlContent != other.XamlContent) return false;
        if (PowershellContent != other.PowershellContent) return false;
        return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
        int hash = 1;
        // The list hash is always mixed in, and the strings only when non-empty, in line with
        // Equals.
        hash ^= branches_.GetHashCode();
        if (Renderer.Length != 0) hash ^= Renderer.GetHashCode();
        if (XamlContent.Length != 0) hash ^= XamlContent.GetHashCode();
        if (PowershellContent.Length != 0) hash ^= PowershellContent.GetHashCode();
        if (_unknownFields != null) {
            hash ^= _unknownFields.GetHashCode();
        }
        return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
        return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
        output.WriteRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
        // Branches go first, then Renderer with tag 18 (field 2), XamlContent with 26 (field 3)
        // and PowershellContent with 34 (field 4), each left out when empty.
        branches_.WriteTo(ref output, _repeated_branches_codec);
        if (Renderer.Length != 0) {
            output.WriteRawTag(18);
            output.WriteString(Renderer);
        }
        if (XamlContent.Length != 0) {
            output.WriteRawTag(26);
            output.WriteString(XamlContent);
        }
        if (PowershellContent.Length != 0) {
            output.WriteRawTag(34);
            output.WriteString(PowershellContent);
        }
        if (_unknownFields != null) {
            _unknownFields.WriteTo(ref output);
        }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
        int size = 0;
        // Mirrors InternalWriteTo; each non-empty string costs one tag byte plus its length prefix
        // and bytes.
        size += branches_.CalculateSize(_repeated_branches_codec);
        if (Renderer.Length != 0) {
            size += 1 + pb::CodedOutputStream.ComputeStringSize(Renderer);
        }
        if (XamlContent.Length != 0) {
            size += 1 + pb::CodedOutputStream.ComputeStringSize(XamlContent);
        }
        if (PowershellContent.Length != 0) {
            size += 1 + pb::CodedOutputStream.ComputeStringSize(PowershellContent);
        }
        if (_unknownFields != null) {
            size += _unknownFields.CalculateSize();
        }
        return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(PortalWidgetSettings other) {
        if (other == null) {
            return;
        }
        // Branches are appended with duplicates kept, while each string is replaced only by a
        // non-empty source value.
        branches_.Add(other.branches_);
        if (other.Renderer.Length != 0) {
            Renderer = other.Renderer;
        }
        if (other.XamlContent.Length != 0) {
            XamlContent = other.XamlContent;
        }
        if (other.PowershellContent.Length != 0) {
            PowershellContent = other.PowershellContent;
        }
        _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
        input.ReadRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
        uint tag;
        // Reads tags until ReadTag returns 0 at the end of input, or until an end-group tag stops
        // it.
        while ((tag = input.ReadTag()) != 0) {
            if ((tag & 7) == 4) {
                return;
            }
            switch (tag) {
                default:
                    // Unrecognised tags are stored rather than dropped, so they are written back
                    // by InternalWriteTo.
                    _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                    break;
                case 10: {
                    // Each tag 10 appends one branch to the existing list.
                    branches_.AddEntriesFrom(ref input, _repeated_branches_codec);
                    break;
                }
                case 18: {
                    Renderer = input.ReadString();
                    break;
                }
                case 26: {
                    XamlContent = input.ReadString();
                    break;
                }
                case 34: {
                    PowershellContent = input.ReadString();
                    break;
                }
            }
        }
    }
}
