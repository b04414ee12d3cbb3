/*
 * Defines two protobuf messages: GetSettingsRequest holds a request context, a section name and an
 * expected revision string, and SettingsDocument holds a section, a list of SettingValue entries,
 * a ResourceVersion and a can-update flag. Each class provides copying, equality, hashing,
 * merging, size calculation and binary reading and writing through Google.Protobuf's
 * IBufferMessage path. WriteTo and MergeFrom(CodedInputStream) pass the stream to the library,
 * which calls back into InternalWriteTo and InternalMergeFrom. Fields left at their default (empty
 * string, null message, false) are neither written nor counted in size. Unrecognised fields are
 * kept in _unknownFields and written back out, so they survive a parse-and-write round trip.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Daldevel.PowerShellUniversal.Admin.V1 {

#region Messages
[global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
public sealed partial class GetSettingsRequest : pb::IMessage<GetSettingsRequest>
    , pb::IBufferMessage
{
    /// <summary>
    /// One parser per type, shared by all callers; its factory creates an empty message that
    /// parsing then fills.
    /// </summary>
    private static readonly pb::MessageParser<GetSettingsRequest> _parser = new pb::MessageParser<GetSettingsRequest>(() => new GetSettingsRequest());
    /// <summary>
    /// Stays null until an unrecognised tag is read or merged in, which is why every use checks for
    /// null first.
    /// </summary>
    private pb::UnknownFieldSet _unknownFields;
    public static pb::MessageParser<GetSettingsRequest> Parser { get { return _parser; } }

    public static pbr::MessageDescriptor Descriptor {
      // Position 7 in the message types of the SettingsReflection descriptor; a different index
      // would describe another message.
      get { return global::Daldevel.PowerShellUniversal.Admin.V1.SettingsReflection.Descriptor.MessageTypes[7]; }
    }

    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    public GetSettingsRequest() {
      // Partial hook; if no other part of the class implements it, the language removes the call.
      OnConstruction();
    }

    partial void OnConstruction();

    public GetSettingsRequest(GetSettingsRequest other) : this() {
      // Context is deep-cloned so changes to the copy's context leave the original untouched;
      // strings are shared because they are immutable.
      context_ = other.context_ != null ? other.context_.Clone() : null;
      section_ = other.section_;
      expectedRevision_ = other.expectedRevision_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    public GetSettingsRequest Clone() {
      return new GetSettingsRequest(this);
    }

    /// <summary>Field number for the "context" field.</summary>
    public const int ContextFieldNumber = 1;
    private global::Daldevel.PowerShellUniversal.Admin.V1.RequestContext context_;
    public global::Daldevel.PowerShellUniversal.Admin.V1.RequestContext Context {
      get { return context_; }
      set {
        context_ = value;
      }
    }

    /// <summary>Field number for the "section" field.</summary>
    public const int SectionFieldNumber = 2;
    /// <summary>
    /// Starts as "" rather than null so the Length checks below never throw; the setter rejects
    /// null with CheckNotNull.
    /// </summary>
    private string section_ = "";
    public string Section {
      get { return section_; }
      set {
        section_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "expected_revision" field.</summary>
    public const int ExpectedRevisionFieldNumber = 3;
    private string expectedRevision_ = "";
    public string ExpectedRevision {
      get { return expectedRevision_; }
      set {
        expectedRevision_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    public override bool Equals(object other) {
      return Equals(other as GetSettingsRequest);
    }

    public bool Equals(GetSettingsRequest other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // object.Equals treats two null contexts as equal and avoids calling Equals on a null
      // reference.
      if (!object.Equals(Context, other.Context)) return false;
      if (Section != other.Section) return false;
      if (ExpectedRevision != other.ExpectedRevision) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    public override int GetHashCode() {
      int hash = 1;
      if (context_ != null) hash ^= Context.GetHashCode();
      // Only non-default fields are XORed in, so two equal messages always produce the same hash
      // regardless of field order.
      if (Section.Length != 0) hash ^= Section.GetHashCode();
      if (ExpectedRevision.Length != 0) hash ^= ExpectedRevision.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    public void WriteTo(pb::CodedOutputStream output) {
      output.WriteRawMessage(this);
    }

    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      if (context_ != null) {
        // Tag 10 is (1 << 3) | 2, meaning field 1 is length-delimited; 18 and 26 follow the same
        // pattern for fields 2 and 3.
        output.WriteRawTag(10);
        output.WriteMessage(Context);
      }
      if (Section.Length != 0) {
        output.WriteRawTag(18);
        output.WriteString(Section);
      }
      if (ExpectedRevision.Length != 0) {
        output.WriteRawTag(26);
        output.WriteString(ExpectedRevision);
      }
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    public int CalculateSize() {
      int size = 0;
      if (context_ != null) {
        // The leading 1 is the tag byte, since field numbers below 16 fit in one byte with the
        // wire type; ComputeMessageSize includes the length prefix.
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(Context);
      }
      if (Section.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(Section);
      }
      if (ExpectedRevision.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(ExpectedRevision);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    public void MergeFrom(GetSettingsRequest other) {
      if (other == null) {
        return;
      }
      if (other.context_ != null) {
        // An empty Context is created first so the incoming one is merged field by field instead
        // of replacing the existing one.
        if (context_ == null) {
          Context = new global::Daldevel.PowerShellUniversal.Admin.V1.RequestContext();
        }
        Context.MergeFrom(other.Context);
      }
      // Only non-empty strings overwrite, so a merge can never reset Section or ExpectedRevision
      // back to "".
      if (other.Section.Length != 0) {
        Section = other.Section;
      }
      if (other.ExpectedRevision.Length != 0) {
        ExpectedRevision = other.ExpectedRevision;
      }
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    public void MergeFrom(pb::CodedInputStream input) {
      input.ReadRawMessage(this);
    }

    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      // ReadTag returns 0 at the end of the input, which ends the loop.
      while ((tag = input.ReadTag()) != 0) {
      // Wire type 4 closes a group, so reading stops here and control returns to the enclosing
      // reader.
      if ((tag & 7) == 4) {
        // Abort on any end group tag.
        return;
      }
      switch(tag) {
          default:
            // Unrecognised tags are stored rather than dropped, so InternalWriteTo can emit them
            // again.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            // If field 1 appears more than once, each occurrence merges into the same Context
            // instead of replacing it.
            if (context_ == null) {
              Context = new global::Daldevel.PowerShellUniversal.Admin.V1.RequestContext();
            }
            input.ReadMessage(Context);
            break;
          }
          case 18: {
            // When a string field repeats in the input, the last occurrence wins.
            Section = input.ReadString();
            break;
          }
          case 26: {
            ExpectedRevision = input.ReadString();
            break;
          }
        }
      }
    }
  }

[global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
public sealed partial class SettingsDocument : pb::IMessage<SettingsDocument>
    , pb::IBufferMessage
{
    private static readonly pb::MessageParser<SettingsDocument> _parser = new pb::MessageParser<SettingsDocument>(() => new SettingsDocument());
    private pb::UnknownFieldSet _unknownFields;
    public static pb::MessageParser<SettingsDocument> Parser { get { return _parser; } }

    public static pbr::MessageDescriptor Descriptor {
      // Position 8 in the same descriptor's message types.
      get { return global::Daldevel.PowerShellUniversal.Admin.V1.SettingsReflection.Descriptor.MessageTypes[8]; }
    }

    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    public SettingsDocument() {
      OnConstruction();
    }

    partial void OnConstruction();

    public SettingsDocument(SettingsDocument other) : this() {
      section_ = other.section_;
      // The list is cloned so that adding or removing values on the copy does not change the
      // original's list.
      values_ = other.values_.Clone();
      version_ = other.version_ != null ? other.version_.Clone() : null;
      canUpdate_ = other.canUpdate_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    public SettingsDocument Clone() {
      return new SettingsDocument(this);
    }

    /// <summary>Field number for the "section" field.</summary>
    public const int SectionFieldNumber = 1;
    private string section_ = "";
    public string Section {
      get { return section_; }
      set {
        section_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "values" field.</summary>
    public const int ValuesFieldNumber = 2;
    /// <summary>
    /// Tag 18 is field 2, length-delimited. Writing, sizing and reading all share this codec, so
    /// the three stay consistent.
    /// </summary>
    private static readonly pb::FieldCodec<global::Daldevel.PowerShellUniversal.Admin.V1.SettingValue> _repeated_values_codec
        = pb::FieldCodec.ForMessage(18, global::Daldevel.PowerShellUniversal.Admin.V1.SettingValue.Parser);
    /// <summary>
    /// Read-only with no setter: callers change the contents, and the list is never null, so no
    /// null checks are needed.
    /// </summary>
    private readonly pbc::RepeatedField<global::Daldevel.PowerShellUniversal.Admin.V1.SettingValue> values_ = new pbc::RepeatedField<global::Daldevel.PowerShellUniversal.Admin.V1.SettingValue>();
    public pbc::RepeatedField<global::Daldevel.PowerShellUniversal.Admin.V1.SettingValue> Values {
      get { return values_; }
    }

    /// <summary>Field number for the "version" field.</summary>
    public const int VersionFieldNumber = 3;
    private global::Daldevel.PowerShellUniversal.Admin.V1.ResourceVersion version_;
    public global::Daldevel.PowerShellUniversal.Admin.V1.ResourceVersion Version {
      get { return version_; }
      set {
        version_ = value;
      }
    }

    /// <summary>Field number for the "can_update" field.</summary>
    public const int CanUpdateFieldNumber = 4;
    private bool canUpdate_;
    public bool CanUpdate {
      get { return canUpdate_; }
      set {
        canUpdate_ = value;
      }
    }

    public override bool Equals(object other) {
      return Equals(other as SettingsDocument);
    }

    public bool Equals(SettingsDocument other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      if (Section != other.Section) return false;
      // RepeatedField equality compares elements pairwise in order, so the same values in a
      // different order are not equal.
      if(!values_.Equals(other.values_)) return false;
      if (!object.Equals(Version, other.Version)) return false;
      if (CanUpdate != other.CanUpdate) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    public override int GetHashCode() {
      int hash = 1;
      if (Section.Length != 0) hash ^= Section.GetHashCode();
      hash ^= values_.GetHashCode();
      if (version_ != null) hash ^= Version.GetHashCode();
      if (CanUpdate != false) hash ^= CanUpdate.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    public void WriteTo(pb::CodedOutputStream output) {
      output.WriteRawMessage(this);
    }

    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      if (Section.Length != 0) {
        output.WriteRawTag(10);
        output.WriteString(Section);
      }
      // Each element is written with its own tag 18 and length prefix; an empty list writes
      // nothing.
      values_.WriteTo(ref output, _repeated_values_codec);
      if (version_ != null) {
        output.WriteRawTag(26);
        output.WriteMessage(Version);
      }
      if (CanUpdate != false) {
        // Tag 32 is (4 << 3) | 0, meaning field 4 is a varint.
        output.WriteRawTag(32);
        output.WriteBool(CanUpdate);
      }
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    public int CalculateSize() {
      int size = 0;
      if (Section.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(Section);
      }
      size += values_.CalculateSize(_repeated_values_codec);
      if (version_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(Version);
      }
      if (CanUpdate != false) {
        // One tag byte plus one varint byte for the bool, so a true CanUpdate adds exactly 2
        // bytes.
        size += 1 + 1;
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    public void MergeFrom(SettingsDocument other) {
      if (other == null) {
        return;
      }
      if (other.Section.Length != 0) {
        Section = other.Section;
      }
      // Values are appended, not replaced: merging a document with 3 values into one with 2 leaves
      // 5.
      values_.Add(other.values_);
      if (other.version_ != null) {
        if (version_ == null) {
          Version = new global::Daldevel.PowerShellUniversal.Admin.V1.ResourceVersion();
        }
        Version.MergeFrom(other.Version);
      }
      // A false value never overwrites true, so a merge cannot clear CanUpdate.
      if (other.CanUpdate != false) {
        CanUpdate = other.CanUpdate;
      }
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    public void MergeFrom(pb::CodedInputStream input) {
      input.ReadRawMessage(this);
    }

    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
      if ((tag & 7) == 4) {
        // Abort on any end group tag.
        return;
      }
      switch(tag) {
          default:
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            Section = input.ReadString();
            break;
          }
          case 18: {
            // Each tag-18 entry appends one SettingValue, so the list grows in the order the
            // entries appear on the wire.
            values_.AddEntriesFrom(ref input, _repeated_values_codec);
            break;
          }
          case 26: {
            // Repeated occurrences of field 3 merge into one ResourceVersion, just as Context does
            // in GetSettingsRequest.
            if (version_ == null) {
              Version = new global::Daldevel.PowerShellUniversal.Admin.V1.ResourceVersion();
            }
            input.ReadMessage(Version);
            break;
          }
          case 32: {
            CanUpdate = input.ReadBool();
            break;
          }
        }
      }
    }
  }

#endregion

}

#endregion Designer generated code
