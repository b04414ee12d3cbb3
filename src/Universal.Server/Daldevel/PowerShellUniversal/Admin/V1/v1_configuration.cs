/*
 * Declares two serializable protocol buffer messages: one carries a variable update with a request
 * context, an expected revision, a field mask and optional secret, user name and password strings;
 * the other carries a vault record with a resource reference, provider, enabled flag, string map
 * and version. Both classes follow the same cycle. A static parser creates an empty instance, and
 * InternalMergeFrom fills it from the wire tag by tag. InternalWriteTo emits the set fields in
 * field-number order, and CalculateSize returns the byte count that write will produce. Both
 * classes find their schema metadata by position in the shared ConfigurationReflection descriptor,
 * and they keep fields they do not recognise so that writing the message again preserves them.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Daldevel.PowerShellUniversal.Admin.V1 {

  #region Messages

  /// <summary>
  /// Patch-capable request for updating variable metadata and optionally the
  /// secret value while providing optimistic concurrency via revision.
  /// </summary>
  [global::System.Diagnostics.DebuggerDisplay("{ToString(),nq}")]
  public sealed class SaveVariableRequest : pb::IMessage<SaveVariableRequest>
      , pb::IBufferMessage
  {
    /// <summary>
    /// Shared parser; its factory returns a fresh, empty SaveVariableRequest, which the parser then
    /// fills through InternalMergeFrom.
    /// </summary>
    private static readonly pb::MessageParser<SaveVariableRequest> _parser = new pb::MessageParser<SaveVariableRequest>(() => new SaveVariableRequest());
    /// <summary>
    /// Holds fields read from the wire whose tags the switch in InternalMergeFrom does not match.
    /// It stays null until the first such field arrives, so every use checks for null first, and
    /// InternalWriteTo writes these fields out again after the known ones.
    /// </summary>
    private pb::UnknownFieldSet _unknownFields;

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<SaveVariableRequest> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Takes position 10 in the shared file descriptor's message list. This index must stay in
      // step with the order in which the messages are declared in the schema, or reflection and
      // JSON formatting would describe the wrong type.
      get { return global::Daldevel.PowerShellUniversal.Admin.V1.ConfigurationReflection.Descriptor.MessageTypes[10]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public SaveVariableRequest() {
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public SaveVariableRequest(SaveVariableRequest other) : this() {
      // Nested messages and the field mask are cloned, so the copy can change without touching the
      // source. Strings are immutable and the bool is a value, so plain assignment is enough for
      // them, and a null reference stays null.
      context_ = other.context_ != null ? other.context_.Clone() : null;
      variable_ = other.variable_ != null ? other.variable_.Clone() : null;
      expectedRevision_ = other.expectedRevision_;
      newSecretValue_ = other.newSecretValue_;
      updateMask_ = other.updateMask_ != null ? other.updateMask_.Clone() : null;
      userName_ = other.userName_;
      newPassword_ = other.newPassword_;
      valueOnly_ = other.valueOnly_;
      // Unknown fields are cloned as well, so the copy keeps the extra wire data the source
      // carried.
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public SaveVariableRequest Clone() {
      return new SaveVariableRequest(this);
    }

    /// <summary>Field number for the "context" field.</summary>
    public const int ContextFieldNumber = 1;
    /// <summary>
    /// Message-typed fields have no default instance: null means the field is not present, and the
    /// setter accepts null, which clears it.
    /// </summary>
    private global::Daldevel.PowerShellUniversal.Admin.V1.RequestContext context_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Daldevel.PowerShellUniversal.Admin.V1.RequestContext Context {
      get { return context_; }
      set {
        context_ = value;
      }
    }

    /// <summary>Field number for the "variable" field.</summary>
    public const int VariableFieldNumber = 2;
    private global::Daldevel.PowerShellUniversal.Admin.V1.Variable variable_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Daldevel.PowerShellUniversal.Admin.V1.Variable Variable {
      get { return variable_; }
      set {
        variable_ = value;
      }
    }

    /// <summary>Field number for the "expected_revision" field.</summary>
    public const int ExpectedRevisionFieldNumber = 3;
    /// <summary>
    /// Plain proto3 string with no presence flag, so an empty string and an unset field look the
    /// same, and an empty value is never written.
    /// </summary>
    private string expectedRevision_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string ExpectedRevision {
      get { return expectedRevision_; }
      set {
        // CheckNotNull throws on null; to clear this field, assign an empty string instead.
        expectedRevision_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "new_secret_value" field.</summary>
    public const int NewSecretValueFieldNumber = 4;
    /// <summary>
    /// Value the getter returns while newSecretValue_ is null, so callers never receive null.
    /// </summary>
    private readonly static string NewSecretValueDefaultValue = "";

    /// <summary>
    /// Explicit-presence field: null means not sent, which is distinct from a sent empty string.
    /// HasNewSecretValue reads this null check, and ClearNewSecretValue resets the field to null.
    /// </summary>
    private string newSecretValue_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string NewSecretValue {
      get { return newSecretValue_ ?? NewSecretValueDefaultValue; }
      set {
        newSecretValue_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }
    /// <summary>Gets whether the "new_secret_value" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasNewSecretValue {
      // Example: after NewSecretValue = "", this returns true and the empty string is written to
      // the wire; after ClearNewSecretValue it returns false and nothing is written.
      get { return newSecretValue_ != null; }
    }
    /// <summary>Clears the value of the "new_secret_value" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearNewSecretValue() {
      newSecretValue_ = null;
    }

    /// <summary>Field number for the "update_mask" field.</summary>
    public const int UpdateMaskFieldNumber = 5;
    /// <summary>
    /// The mask is only stored, copied, compared and serialized here; nothing in this class applies
    /// it to Variable.
    /// </summary>
    private global::Google.Protobuf.WellKnownTypes.FieldMask updateMask_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Google.Protobuf.WellKnownTypes.FieldMask UpdateMask {
      get { return updateMask_; }
      set {
        updateMask_ = value;
      }
    }

    /// <summary>Field number for the "user_name" field.</summary>
    public const int UserNameFieldNumber = 6;
    private readonly static string UserNameDefaultValue = "";

    /// <summary>
    /// Same presence scheme as newSecretValue_: null means not sent, and the getter falls back to
    /// UserNameDefaultValue.
    /// </summary>
    private string userName_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string UserName {
      get { return userName_ ?? UserNameDefaultValue; }
      set {
        userName_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }
    /// <summary>Gets whether the "user_name" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasUserName {
      get { return userName_ != null; }
    }
    /// <summary>Clears the value of the "user_name" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearUserName() {
      userName_ = null;
    }

    /// <summary>Field number for the "new_password" field.</summary>
    public const int NewPasswordFieldNumber = 7;
    private readonly static string NewPasswordDefaultValue = "";

    /// <summary>
    /// Same presence scheme again: a password set to an empty string is still written with its tag,
    /// whereas an unset one is left out.
    /// </summary>
    private string newPassword_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string NewPassword {
      get { return newPassword_ ?? NewPasswordDefaultValue; }
      set {
        newPassword_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }
    /// <summary>Gets whether the "new_password" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasNewPassword {
      get { return newPassword_ != null; }
    }
    /// <summary>Clears the value of the "new_password" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearNewPassword() {
      newPassword_ = null;
    }

    /// <summary>Field number for the "value_only" field.</summary>
    public const int ValueOnlyFieldNumber = 8;
    /// <summary>
    /// Plain proto3 bool: false is the default and is never written, so a receiver cannot tell
    /// false from absent.
    /// </summary>
    private bool valueOnly_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool ValueOnly {
      get { return valueOnly_; }
      set {
        valueOnly_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      // The as cast turns any argument that is not a SaveVariableRequest into null, and the typed
      // overload treats null as unequal.
      return Equals(other as SaveVariableRequest);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(SaveVariableRequest other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // Nested messages are compared by value through their own Equals, and object.Equals treats
      // two nulls as equal.
      if (!object.Equals(Context, other.Context)) return false;
      if (!object.Equals(Variable, other.Variable)) return false;
      if (ExpectedRevision != other.ExpectedRevision) return false;
      if (NewSecretValue != other.NewSecretValue) return false;
      if (!object.Equals(UpdateMask, other.UpdateMask)) return false;
      if (UserName != other.UserName) return false;
      if (NewPassword != other.NewPassword) return false;
      if (ValueOnly != other.ValueOnly) return false;
      // Unknown fields take part too, so two messages with the same known fields but different
      // extra wire data are unequal.
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      // Starts at 1 and XORs in the hash of each field that would be written, so fields left at
      // their default do not change the hash.
      int hash = 1;
      if (context_ != null) hash ^= Context.GetHashCode();
      if (variable_ != null) hash ^= Variable.GetHashCode();
      if (ExpectedRevision.Length != 0) hash ^= ExpectedRevision.GetHashCode();
      if (HasNewSecretValue) hash ^= NewSecretValue.GetHashCode();
      if (updateMask_ != null) hash ^= UpdateMask.GetHashCode();
      if (HasUserName) hash ^= UserName.GetHashCode();
      if (HasNewPassword) hash ^= NewPassword.GetHashCode();
      if (ValueOnly != false) hash ^= ValueOnly.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      // Renders the message as JSON through the library's diagnostic formatter; the
      // DebuggerDisplay attribute on the class shows this text.
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      // Hands off to the buffer-based writer, which ends up in InternalWriteTo below.
      output.WriteRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Each raw tag is the field number shifted left three bits, ORed with the wire type; field 1
      // as a length-delimited message gives (1<<3)|2 = 10.
      if (context_ != null) {
        output.WriteRawTag(10);
        output.WriteMessage(Context);
      }
      if (variable_ != null) {
        output.WriteRawTag(18);
        output.WriteMessage(Variable);
      }
      // Skipped when empty; tag 26 is (3<<3)|2 for a length-delimited string.
      if (ExpectedRevision.Length != 0) {
        output.WriteRawTag(26);
        output.WriteString(ExpectedRevision);
      }
      // Presence-tracked fields are written whenever set, even when empty: a secret set to an
      // empty string is written as the two bytes 34 and 0.
      if (HasNewSecretValue) {
        output.WriteRawTag(34);
        output.WriteString(NewSecretValue);
      }
      if (updateMask_ != null) {
        output.WriteRawTag(42);
        output.WriteMessage(UpdateMask);
      }
      if (HasUserName) {
        output.WriteRawTag(50);
        output.WriteString(UserName);
      }
      if (HasNewPassword) {
        output.WriteRawTag(58);
        output.WriteString(NewPassword);
      }
      // Bools use wire type 0 (varint), so field 8 gets tag (8<<3)|0 = 64, and only true is ever
      // written.
      if (ValueOnly != false) {
        output.WriteRawTag(64);
        output.WriteBool(ValueOnly);
      }
      // Unknown fields go last, after all known fields, so they are written again exactly as they
      // were kept.
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      // Each condition here mirrors one in InternalWriteTo. The result frames this message when it
      // is nested or length-prefixed, so the two methods must agree.
      int size = 0;
      if (context_ != null) {
        // Every tag in this message fits in one byte because the field numbers are below 16, hence
        // the 1 + ...; ComputeMessageSize includes the length prefix of the nested message.
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(Context);
      }
      if (variable_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(Variable);
      }
      if (ExpectedRevision.Length != 0) {
        // Example: ExpectedRevision "abc" costs 1 tag byte + 1 length byte + 3 UTF-8 bytes = 5.
        size += 1 + pb::CodedOutputStream.ComputeStringSize(ExpectedRevision);
      }
      if (HasNewSecretValue) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(NewSecretValue);
      }
      if (updateMask_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(UpdateMask);
      }
      if (HasUserName) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(UserName);
      }
      if (HasNewPassword) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(NewPassword);
      }
      if (ValueOnly != false) {
        // One tag byte plus one varint byte for the value true.
        size += 1 + 1;
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(SaveVariableRequest other) {
      // Merging null does nothing rather than throwing.
      if (other == null) {
        return;
      }
      // Nested messages merge field by field into the existing instance, which is created first if
      // absent, rather than replacing it.
      if (other.context_ != null) {
        if (context_ == null) {
          Context = new global::Daldevel.PowerShellUniversal.Admin.V1.RequestContext();
        }
        Context.MergeFrom(other.Context);
      }
      if (other.variable_ != null) {
        if (variable_ == null) {
          Variable = new global::Daldevel.PowerShellUniversal.Admin.V1.Variable();
        }
        Variable.MergeFrom(other.Variable);
      }
      // An empty string in other cannot be told apart from unset, so it never overwrites a local
      // value: merging ExpectedRevision "" into "r1" keeps "r1".
      if (other.ExpectedRevision.Length != 0) {
        ExpectedRevision = other.ExpectedRevision;
      }
      // Presence fields are copied whenever they are set in other, so a secret set to an empty
      // string does overwrite a local non-empty one.
      if (other.HasNewSecretValue) {
        NewSecretValue = other.NewSecretValue;
      }
      if (other.updateMask_ != null) {
        if (updateMask_ == null) {
          UpdateMask = new global::Google.Protobuf.WellKnownTypes.FieldMask();
        }
        UpdateMask.MergeFrom(other.UpdateMask);
      }
      if (other.HasUserName) {
        UserName = other.UserName;
      }
      if (other.HasNewPassword) {
        NewPassword = other.NewPassword;
      }
      // Only true is copied, so a merge can never turn ValueOnly from true back to false.
      if (other.ValueOnly != false) {
        ValueOnly = other.ValueOnly;
      }
      // Combines both unknown-field sets; either side may be null.
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      // Delegates to the span-based parser, which calls InternalMergeFrom; parsing into an
      // instance that already holds data merges into it rather than resetting it.
      input.ReadRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      // Reads tags until ReadTag returns 0, which marks the end of the input or of the current
      // length-delimited message.
      while ((tag = input.ReadTag()) != 0) {
        // Wire type 4 ends a group; returning here gives control back to the reader that opened
        // that group.
        if ((tag & 7) == 4) {
          // Abort on any end group tag.
          return;
        }
        switch(tag) {
          default:
            // Any tag that no case matches is kept as an unknown field instead of failing,
            // including a known field number that arrives with an unexpected wire type.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            // A repeat of this tag merges into the instance already read rather than replacing it.
            if (context_ == null) {
              Context = new global::Daldevel.PowerShellUniversal.Admin.V1.RequestContext();
            }
            input.ReadMessage(Context);
            break;
          }
          case 18: {
            if (variable_ == null) {
              Variable = new global::Daldevel.PowerShellUniversal.Admin.V1.Variable();
            }
            input.ReadMessage(Variable);
            break;
          }
          case 26: {
            // Scalar fields take the last value seen when a tag repeats.
            ExpectedRevision = input.ReadString();
            break;
          }
          case 34: {
            // Reading the tag at all marks the field as present, even when the string is empty.
            NewSecretValue = input.ReadString();
            break;
          }
          case 42: {
            if (updateMask_ == null) {
              UpdateMask = new global::Google.Protobuf.WellKnownTypes.FieldMask();
            }
            input.ReadMessage(UpdateMask);
            break;
          }
          case 50: {
            UserName = input.ReadString();
            break;
          }
          case 58: {
            NewPassword = input.ReadString();
            break;
          }
          case 64: {
            // Any nonzero varint reads as true.
            ValueOnly = input.ReadBool();
            break;
          }
        }
      }
    }
  }

  /// <summary>
  /// Holds a vault's resource reference, provider name, enabled flag, string-to-string map and
  /// version. It follows the same parse, write, size and merge cycle as SaveVariableRequest, with a
  /// map field where that class has presence-tracked strings.
  /// </summary>
  [global::System.Diagnostics.DebuggerDisplay("{ToString(),nq}")]
  public sealed class Vault : pb::IMessage<Vault>
      , pb::IBufferMessage
  {
    /// <summary>
    /// Shared parser that builds a fresh Vault for each parse.
    /// </summary>
    private static readonly pb::MessageParser<Vault> _parser = new pb::MessageParser<Vault>(() => new Vault());
    private pb::UnknownFieldSet _unknownFields;

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<Vault> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Position 11 in the shared descriptor's message list, the slot right after
      // SaveVariableRequest at 10.
      get { return global::Daldevel.PowerShellUniversal.Admin.V1.ConfigurationReflection.Descriptor.MessageTypes[11]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public Vault() {
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public Vault(Vault other) : this() {
      resource_ = other.resource_ != null ? other.resource_.Clone() : null;
      provider_ = other.provider_;
      enabled_ = other.enabled_;
      // The map is never null, so its Clone is called without a check and gives the copy its own
      // entries.
      maskedSettings_ = other.maskedSettings_.Clone();
      version_ = other.version_ != null ? other.version_.Clone() : null;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public Vault Clone() {
      return new Vault(this);
    }

    /// <summary>Field number for the "resource" field.</summary>
    public const int ResourceFieldNumber = 1;
    private global::Daldevel.PowerShellUniversal.Admin.V1.ResourceRef resource_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Daldevel.PowerShellUniversal.Admin.V1.ResourceRef Resource {
      get { return resource_; }
      set {
        resource_ = value;
      }
    }

    /// <summary>Field number for the "provider" field.</summary>
    public const int ProviderFieldNumber = 2;
    /// <summary>
    /// An empty provider counts as not set, so it is neither written nor copied by MergeFrom.
    /// </summary>
    private string provider_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string Provider {
      get { return provider_; }
      set {
        provider_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "enabled" field.</summary>
    public const int EnabledFieldNumber = 3;
    private bool enabled_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Enabled {
      get { return enabled_; }
      set {
        enabled_ = value;
      }
    }

    /// <summary>Field number for the "masked_settings" field.</summary>
    public const int MaskedSettingsFieldNumber = 4;
    /// <summary>
    /// Codec for one map entry: the key goes under tag 10 (entry field 1), the value under tag 18
    /// (entry field 2), and each entry is wrapped under the map's own tag 34, which is
    /// (4&lt;&lt;3)|2.
    /// </summary>
    private static readonly pbc::MapField<string, string>.Codec _map_maskedSettings_codec
        = new pbc::MapField<string, string>.Codec(pb::FieldCodec.ForString(10), pb::FieldCodec.ForString(18), 34);
    /// <summary>
    /// Readonly and created together with the instance, so there is no setter; callers change the
    /// map in place, and MergeFrom and the parser add entries to it.
    /// </summary>
    private readonly pbc::MapField<string, string> maskedSettings_ = new pbc::MapField<string, string>();
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public pbc::MapField<string, string> MaskedSettings {
      get { return maskedSettings_; }
    }

    /// <summary>Field number for the "version" field.</summary>
    public const int VersionFieldNumber = 5;
    private global::Daldevel.PowerShellUniversal.Admin.V1.ResourceVersion version_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Daldevel.PowerShellUniversal.Admin.V1.ResourceVersion Version {
      get { return version_; }
      set {
        version_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      return Equals(other as Vault);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(Vault other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      if (!object.Equals(Resource, other.Resource)) return false;
      if (Provider != other.Provider) return false;
      if (Enabled != other.Enabled) return false;
      // Map equality compares the entries by key and value, not by insertion order.
      if (!MaskedSettings.Equals(other.MaskedSettings)) return false;
      if (!object.Equals(Version, other.Version)) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      int hash = 1;
      if (resource_ != null) hash ^= Resource.GetHashCode();
      if (Provider.Length != 0) hash ^= Provider.GetHashCode();
      if (Enabled != false) hash ^= Enabled.GetHashCode();
      // The map's hash is always folded in, even when the map is empty.
      hash ^= MaskedSettings.GetHashCode();
      if (version_ != null) hash ^= Version.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      output.WriteRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      if (resource_ != null) {
        output.WriteRawTag(10);
        output.WriteMessage(Resource);
      }
      if (Provider.Length != 0) {
        output.WriteRawTag(18);
        output.WriteString(Provider);
      }
      if (Enabled != false) {
        output.WriteRawTag(24);
        output.WriteBool(Enabled);
      }
      // Each entry is written as its own tag-34 record holding its key and value; an empty map
      // writes nothing.
      maskedSettings_.WriteTo(ref output, _map_maskedSettings_codec);
      if (version_ != null) {
        output.WriteRawTag(42);
        output.WriteMessage(Version);
      }
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      int size = 0;
      if (resource_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(Resource);
      }
      if (Provider.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(Provider);
      }
      if (Enabled != false) {
        size += 1 + 1;
      }
      // Uses the same codec as the writer, so the count matches what InternalWriteTo emits for the
      // map.
      size += maskedSettings_.CalculateSize(_map_maskedSettings_codec);
      if (version_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(Version);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(Vault other) {
      if (other == null) {
        return;
      }
      if (other.resource_ != null) {
        if (resource_ == null) {
          Resource = new global::Daldevel.PowerShellUniversal.Admin.V1.ResourceRef();
        }
        Resource.MergeFrom(other.Resource);
      }
      // An empty provider in other leaves the local provider unchanged.
      if (other.Provider.Length != 0) {
        Provider = other.Provider;
      }
      // Only true is copied, so a merge never turns off a vault that is enabled locally.
      if (other.Enabled != false) {
        Enabled = other.Enabled;
      }
      // Entries from other are added to this map; a key present on both sides takes the value from
      // other.
      maskedSettings_.MergeFrom(other.maskedSettings_);
      if (other.version_ != null) {
        if (version_ == null) {
          Version = new global::Daldevel.PowerShellUniversal.Admin.V1.ResourceVersion();
        }
        Version.MergeFrom(other.Version);
      }
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      input.ReadRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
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
            if (resource_ == null) {
              Resource = new global::Daldevel.PowerShellUniversal.Admin.V1.ResourceRef();
            }
            input.ReadMessage(Resource);
            break;
          }
          case 18: {
            Provider = input.ReadString();
            break;
          }
          case 24: {
            Enabled = input.ReadBool();
            break;
          }
          case 34: {
            // Each tag-34 record is one entry and is stored under its key, so a repeated key keeps
            // the last value read.
            maskedSettings_.AddEntriesFrom(ref input, _map_maskedSettings_codec);
            break;
          }
          case 42: {
            if (version_ == null) {
              Version = new global::Daldevel.PowerShellUniversal.Admin.V1.ResourceVersion();
            }
            // Merges into any version already read, as for the resource field.
            input.ReadMessage(Version);
            break;
          }
        }
      }
    }
  }

  #endregion

}

#endregion Designer generated code
