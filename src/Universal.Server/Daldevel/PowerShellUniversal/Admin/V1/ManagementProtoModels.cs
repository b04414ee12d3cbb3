/*
 * Defines two protocol-buffer message classes that convert between in-memory fields and the tagged
 * binary encoding: a token snapshot with four optional timestamps, two flags and a role string,
 * and a grant request with two strings, a flag, a repeated role list and an int32 day count. Both
 * follow the same path: properties hold state, InternalWriteTo emits set fields in field-number
 * order, CalculateSize predicts the exact byte count of that output, and InternalMergeFrom reads
 * tags back into the same fields. A field change must reach the constants, copy constructor,
 * Equals, GetHashCode, write, size and both merge methods together, or round trips and size
 * prediction drift apart.
 */
namespace Daldevel.PowerShellUniversal.Admin.V1;

/// <summary>
/// Timestamp fields use null to mean absent, while bool and string fields use false and empty to
/// mean absent, so a scalar left at its default is never written and can't be told apart from an
/// unset one after a round trip.
/// </summary>
[global::System.Diagnostics.DebuggerDisplay("{ToString(),nq}")]
public sealed class ManagementAppTokenSnapshot : global::Google.Protobuf.IMessage<ManagementAppTokenSnapshot>, global::Google.Protobuf.IBufferMessage
{
    /// <summary>
    /// Holds tags that InternalMergeFrom could not match; it stays null until the first such tag,
    /// and it is written back after the known fields so unrecognized data survives a
    /// parse-then-write round trip.
    /// </summary>
    private global::Google.Protobuf.UnknownFieldSet? _unknownFields;

    /// <summary>
    /// Every parse starts from a fresh instance made by this factory, so no state carries over
    /// between parsed messages.
    /// </summary>
    public static global::Google.Protobuf.MessageParser<ManagementAppTokenSnapshot> Parser { get; } = new global::Google.Protobuf.MessageParser<ManagementAppTokenSnapshot>(() => new ManagementAppTokenSnapshot());
    /// <summary>
    /// Picks this message's descriptor by its position in
    /// ManagementReflection.Descriptor.MessageTypes, so the index must track the message's place in
    /// that list.
    /// </summary>
    public static global::Google.Protobuf.Reflection.MessageDescriptor Descriptor { get { return ManagementReflection.Descriptor.MessageTypes[26]; } }
    global::Google.Protobuf.Reflection.MessageDescriptor global::Google.Protobuf.IMessage.Descriptor { get { return Descriptor; } }
    /// <summary>
    /// Field numbers combine with a wire type into the tags used below as number * 8 + wire type:
    /// Created (1, length-delimited type 2) gives 10, Revoked (3, varint type 0) gives 24, CanCopy
    /// (7, varint) gives 56.
    /// </summary>
    public const int CreatedFieldNumber = 1;
    private global::Google.Protobuf.WellKnownTypes.Timestamp? created_;
    public const int ExpirationFieldNumber = 2;
    private global::Google.Protobuf.WellKnownTypes.Timestamp? expiration_;
    public const int RevokedFieldNumber = 3;
    private bool revoked_;
    public const int RevokedDateFieldNumber = 4;
    private global::Google.Protobuf.WellKnownTypes.Timestamp? revokedDate_;
    public const int LastUsedFieldNumber = 5;
    private global::Google.Protobuf.WellKnownTypes.Timestamp? lastUsed_;
    public const int RoleFieldNumber = 6;
    private string role_ = "";
    public const int CanCopyFieldNumber = 7;
    private bool canCopy_;

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public ManagementAppTokenSnapshot() {
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public ManagementAppTokenSnapshot(ManagementAppTokenSnapshot other) : this() {
      // Timestamps are cloned so that edits to the copy's timestamps do not reach the source; the
      // role string is shared, which is harmless because strings are immutable.
      created_ = other.created_ != null ? other.created_.Clone() : null;
      expiration_ = other.expiration_ != null ? other.expiration_.Clone() : null;
      revoked_ = other.revoked_;
      revokedDate_ = other.revokedDate_ != null ? other.revokedDate_.Clone() : null;
      lastUsed_ = other.lastUsed_ != null ? other.lastUsed_.Clone() : null;
      role_ = other.role_;
      canCopy_ = other.canCopy_;
      _unknownFields = global::Google.Protobuf.UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public ManagementAppTokenSnapshot Clone() => new ManagementAppTokenSnapshot(this);

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Google.Protobuf.WellKnownTypes.Timestamp Created {
      // A null here means the field is absent and is omitted from output; a non-null but empty
      // Timestamp is still written, as tag 10 and a zero length, so its presence survives a round
      // trip.
      get { return created_; }
      set {
        created_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Google.Protobuf.WellKnownTypes.Timestamp Expiration {
      get { return expiration_; }
      set {
        expiration_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Revoked {
      get { return revoked_; }
      set {
        revoked_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Google.Protobuf.WellKnownTypes.Timestamp RevokedDate {
      get { return revokedDate_; }
      set {
        revokedDate_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Google.Protobuf.WellKnownTypes.Timestamp LastUsed {
      get { return lastUsed_; }
      set {
        lastUsed_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string Role {
      get { return role_; }
      set {
        // Null is rejected with an exception from CheckNotNull; assign the empty string to clear
        // the role, which also keeps it off the wire.
        role_ = global::Google.Protobuf.ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool CanCopy {
      get { return canCopy_; }
      set {
        canCopy_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object? other) {
      return Equals(other as ManagementAppTokenSnapshot);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(ManagementAppTokenSnapshot? other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // Timestamps compare by value through object.Equals, which treats a null field and an empty
      // Timestamp as different.
      if (!object.Equals(Created, other.Created)) return false;
      if (!object.Equals(Expiration, other.Expiration)) return false;
      if (Revoked != other.Revoked) return false;
      if (!object.Equals(RevokedDate, other.RevokedDate)) return false;
      if (!object.Equals(LastUsed, other.LastUsed)) return false;
      if (Role != other.Role) return false;
      if (CanCopy != other.CanCopy) return false;
      // Unknown fields take part, so two messages with identical known fields but different
      // unrecognized data are unequal.
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      // Defaults are skipped so a field at its default contributes nothing; XOR keeps the result
      // independent of field order, and messages equal by Equals get equal hashes.
      int hash = 1;
      if (created_ != null) hash ^= Created.GetHashCode();
      if (expiration_ != null) hash ^= Expiration.GetHashCode();
      if (Revoked != false) hash ^= Revoked.GetHashCode();
      if (revokedDate_ != null) hash ^= RevokedDate.GetHashCode();
      if (lastUsed_ != null) hash ^= LastUsed.GetHashCode();
      if (Role.Length != 0) hash ^= Role.GetHashCode();
      if (CanCopy != false) hash ^= CanCopy.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      // Produces the JSON diagnostic text that the class's DebuggerDisplay shows in the debugger.
      return global::Google.Protobuf.JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(global::Google.Protobuf.CodedOutputStream output) {
      // WriteRawMessage routes back into InternalWriteTo through IBufferMessage, so the encoding
      // lives in one place.
      output.WriteRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void global::Google.Protobuf.IBufferMessage.InternalWriteTo(ref global::Google.Protobuf.WriteContext output) {
      // Fields go out in ascending field number, each as a one-byte tag then its value;
      // CalculateSize must count exactly these bytes or a buffer sized from it will not match the
      // output.
      if (created_ != null) {
        output.WriteRawTag(10);
        output.WriteMessage(Created);
      }
      if (expiration_ != null) {
        output.WriteRawTag(18);
        output.WriteMessage(Expiration);
      }
      if (Revoked != false) {
        // A true bool is encoded as the single varint byte 1, which is why CalculateSize counts it
        // as 1 + 1.
        output.WriteRawTag(24);
        output.WriteBool(Revoked);
      }
      if (revokedDate_ != null) {
        output.WriteRawTag(34);
        output.WriteMessage(RevokedDate);
      }
      if (lastUsed_ != null) {
        output.WriteRawTag(42);
        output.WriteMessage(LastUsed);
      }
      if (Role.Length != 0) {
        output.WriteRawTag(50);
        output.WriteString(Role);
      }
      if (CanCopy != false) {
        output.WriteRawTag(56);
        output.WriteBool(CanCopy);
      }
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      // Each present field costs one tag byte plus its payload. Example: Role = "admin" adds 1 +
      // ComputeStringSize, that is 1 length byte plus 5 UTF-8 bytes, 7 in total.
      int size = 0;
      if (created_ != null) {
        // ComputeMessageSize includes the length prefix that WriteMessage puts before the nested
        // Timestamp bytes.
        size += 1 + global::Google.Protobuf.CodedOutputStream.ComputeMessageSize(Created);
      }
      if (expiration_ != null) {
        size += 1 + global::Google.Protobuf.CodedOutputStream.ComputeMessageSize(Expiration);
      }
      if (Revoked != false) {
        size += 1 + 1;
      }
      if (revokedDate_ != null) {
        size += 1 + global::Google.Protobuf.CodedOutputStream.ComputeMessageSize(RevokedDate);
      }
      if (lastUsed_ != null) {
        size += 1 + global::Google.Protobuf.CodedOutputStream.ComputeMessageSize(LastUsed);
      }
      if (Role.Length != 0) {
        size += 1 + global::Google.Protobuf.CodedOutputStream.ComputeStringSize(Role);
      }
      if (CanCopy != false) {
        size += 1 + 1;
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(ManagementAppTokenSnapshot other) {
      // Merging from null is a no-op rather than an error.
      if (other == null) {
        return;
      }
      // Nested timestamps are merged into the existing instance instead of replaced, so a
      // Timestamp object assigned earlier through the setter is changed in place.
      if (other.created_ != null) {
        if (created_ == null) {
          Created = new global::Google.Protobuf.WellKnownTypes.Timestamp();
        }
        Created.MergeFrom(other.Created);
      }
      if (other.expiration_ != null) {
        if (expiration_ == null) {
          Expiration = new global::Google.Protobuf.WellKnownTypes.Timestamp();
        }
        Expiration.MergeFrom(other.Expiration);
      }
      // Scalars are copied only when the source holds a non-default value, so merging can set
      // Revoked or CanCopy to true but never back to false, and an empty source Role leaves the
      // current one.
      if (other.Revoked != false) {
        Revoked = other.Revoked;
      }
      if (other.revokedDate_ != null) {
        if (revokedDate_ == null) {
          RevokedDate = new global::Google.Protobuf.WellKnownTypes.Timestamp();
        }
        RevokedDate.MergeFrom(other.RevokedDate);
      }
      if (other.lastUsed_ != null) {
        if (lastUsed_ == null) {
          LastUsed = new global::Google.Protobuf.WellKnownTypes.Timestamp();
        }
        LastUsed.MergeFrom(other.LastUsed);
      }
      if (other.Role.Length != 0) {
        Role = other.Role;
      }
      if (other.CanCopy != false) {
        CanCopy = other.CanCopy;
      }
      // Unrecognized data from both sides is combined, so neither side's unknown fields are lost.
      _unknownFields = global::Google.Protobuf.UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(global::Google.Protobuf.CodedInputStream input) {
      input.ReadRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void global::Google.Protobuf.IBufferMessage.InternalMergeFrom(ref global::Google.Protobuf.ParseContext input) {
      uint tag;
      // ReadTag returns 0 at the end of input, which ends the loop; a repeated tag for a scalar or
      // string overwrites the earlier value, while a repeated Timestamp tag merges into the one
      // already read.
      while ((tag = input.ReadTag()) != 0) {
      if ((tag & 7) == 4) {
        // Abort on any end group tag.
        return;
      }
      switch(tag) {
          default:
            // The switch matches the whole tag, so a known field number sent with an unexpected
            // wire type also lands here instead of failing the parse.
            _unknownFields = global::Google.Protobuf.UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          // The Timestamp is created on first sight so ReadMessage has an instance to fill.
          case 10: {
            if (created_ == null) {
              Created = new global::Google.Protobuf.WellKnownTypes.Timestamp();
            }
            input.ReadMessage(Created);
            break;
          }
          case 18: {
            if (expiration_ == null) {
              Expiration = new global::Google.Protobuf.WellKnownTypes.Timestamp();
            }
            input.ReadMessage(Expiration);
            break;
          }
          case 24: {
            Revoked = input.ReadBool();
            break;
          }
          case 34: {
            if (revokedDate_ == null) {
              RevokedDate = new global::Google.Protobuf.WellKnownTypes.Timestamp();
            }
            input.ReadMessage(RevokedDate);
            break;
          }
          case 42: {
            if (lastUsed_ == null) {
              LastUsed = new global::Google.Protobuf.WellKnownTypes.Timestamp();
            }
            input.ReadMessage(LastUsed);
            break;
          }
          case 50: {
            Role = input.ReadString();
            break;
          }
          case 56: {
            CanCopy = input.ReadBool();
            break;
          }
        }
      }
    }
}

/// <summary>
/// Strings default to empty, the flag to false, the day count to 0 and the role list to empty; none
/// of these defaults are written, so a receiver reads an unset ExpirationDays as 0.
/// </summary>
[global::System.Diagnostics.DebuggerDisplay("{ToString(),nq}")]
public sealed class GrantAdminAppTokenRequest : global::Google.Protobuf.IMessage<GrantAdminAppTokenRequest>, global::Google.Protobuf.IBufferMessage
{
    private global::Google.Protobuf.UnknownFieldSet? _unknownFields;

    public static global::Google.Protobuf.MessageParser<GrantAdminAppTokenRequest> Parser { get; } = new global::Google.Protobuf.MessageParser<GrantAdminAppTokenRequest>(() => new GrantAdminAppTokenRequest());
    /// <summary>
    /// Same positional descriptor lookup as the snapshot, one entry further in the list.
    /// </summary>
    public static global::Google.Protobuf.Reflection.MessageDescriptor Descriptor { get { return ManagementReflection.Descriptor.MessageTypes[27]; } }
    global::Google.Protobuf.Reflection.MessageDescriptor global::Google.Protobuf.IMessage.Descriptor { get { return Descriptor; } }
    /// <summary>
    /// Tags below follow number * 8 + wire type: Identity (1, string) gives 10, SystemIdentity (2,
    /// varint) gives 16, Description (3) gives 26, ExpirationDays (5, varint) gives 40.
    /// </summary>
    public const int IdentityFieldNumber = 1;
    private string identity_ = "";
    public const int SystemIdentityFieldNumber = 2;
    private bool systemIdentity_;
    public const int DescriptionFieldNumber = 3;
    private string description_ = "";
    public const int RolesFieldNumber = 4;
    /// <summary>
    /// The codec carries tag 34, field 4 length-delimited, and serves both writing each role and
    /// reading entries back, so it must agree with case 34 in InternalMergeFrom.
    /// </summary>
    private static readonly global::Google.Protobuf.FieldCodec<string> _repeated_roles_codec
        = global::Google.Protobuf.FieldCodec.ForString(34);
    /// <summary>
    /// Readonly and exposed without a setter: callers add or remove roles on this list in place
    /// rather than replacing it.
    /// </summary>
    private readonly global::Google.Protobuf.Collections.RepeatedField<string> roles_ = new global::Google.Protobuf.Collections.RepeatedField<string>();
    public const int ExpirationDaysFieldNumber = 5;
    private int expirationDays_;

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public GrantAdminAppTokenRequest() {
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public GrantAdminAppTokenRequest(GrantAdminAppTokenRequest other) : this() {
      identity_ = other.identity_;
      systemIdentity_ = other.systemIdentity_;
      description_ = other.description_;
      // The list is cloned so the copy's roles can change independently; the strings in it are
      // shared, being immutable.
      roles_ = other.roles_.Clone();
      expirationDays_ = other.expirationDays_;
      _unknownFields = global::Google.Protobuf.UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public GrantAdminAppTokenRequest Clone() => new GrantAdminAppTokenRequest(this);

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string Identity {
      get { return identity_; }
      set {
        // Null is rejected; the empty string is the unset value and is not written.
        identity_ = global::Google.Protobuf.ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool SystemIdentity {
      get { return systemIdentity_; }
      set {
        systemIdentity_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string Description {
      get { return description_; }
      set {
        description_ = global::Google.Protobuf.ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Google.Protobuf.Collections.RepeatedField<string> Roles {
      get { return roles_; }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int ExpirationDays {
      // Any int32 is accepted, including zero and negatives; zero can't be told apart from unset
      // once serialized.
      get { return expirationDays_; }
      set {
        expirationDays_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object? other) {
      return Equals(other as GrantAdminAppTokenRequest);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(GrantAdminAppTokenRequest? other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      if (Identity != other.Identity) return false;
      if (SystemIdentity != other.SystemIdentity) return false;
      if (Description != other.Description) return false;
      // Role lists compare element by element in order, so the same roles in a different order
      // make the messages unequal.
      if(!roles_.Equals(other.roles_)) return false;
      if (ExpirationDays != other.ExpirationDays) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      int hash = 1;
      if (Identity.Length != 0) hash ^= Identity.GetHashCode();
      if (SystemIdentity != false) hash ^= SystemIdentity.GetHashCode();
      if (Description.Length != 0) hash ^= Description.GetHashCode();
      // The role list is hashed unconditionally; its hash comes from its elements, so equal lists
      // hash alike.
      hash ^= roles_.GetHashCode();
      if (ExpirationDays != 0) hash ^= ExpirationDays.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      return global::Google.Protobuf.JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(global::Google.Protobuf.CodedOutputStream output) {
      output.WriteRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void global::Google.Protobuf.IBufferMessage.InternalWriteTo(ref global::Google.Protobuf.WriteContext output) {
      if (Identity.Length != 0) {
        output.WriteRawTag(10);
        output.WriteString(Identity);
      }
      if (SystemIdentity != false) {
        output.WriteRawTag(16);
        output.WriteBool(SystemIdentity);
      }
      if (Description.Length != 0) {
        output.WriteRawTag(26);
        output.WriteString(Description);
      }
      // Writes one tag-34 entry per role in list order and nothing for an empty list; an empty
      // string in the list is still written as the tag plus a zero length.
      roles_.WriteTo(ref output, _repeated_roles_codec);
      if (ExpirationDays != 0) {
        output.WriteRawTag(40);
        // Int32 is written as a varint: 30 takes one byte, while a negative value is sign-extended
        // and takes ten bytes.
        output.WriteInt32(ExpirationDays);
      }
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      int size = 0;
      if (Identity.Length != 0) {
        size += 1 + global::Google.Protobuf.CodedOutputStream.ComputeStringSize(Identity);
      }
      if (SystemIdentity != false) {
        size += 1 + 1;
      }
      if (Description.Length != 0) {
        size += 1 + global::Google.Protobuf.CodedOutputStream.ComputeStringSize(Description);
      }
      // Counts a tag byte plus a length-prefixed string for each role. Example: roles "ops" and
      // "audit" give (1+1+3) + (1+1+5) = 12.
      size += roles_.CalculateSize(_repeated_roles_codec);
      if (ExpirationDays != 0) {
        // Example: ExpirationDays = 30 adds 1 + 1 = 2 bytes; 300 needs two varint bytes, giving 3.
        size += 1 + global::Google.Protobuf.CodedOutputStream.ComputeInt32Size(ExpirationDays);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(GrantAdminAppTokenRequest other) {
      // Merging from null is a no-op rather than an error.
      if (other == null) {
        return;
      }
      // Strings, the flag and the day count are copied only when the source is non-default, so a
      // merge cannot clear Identity or reset ExpirationDays to 0.
      if (other.Identity.Length != 0) {
        Identity = other.Identity;
      }
      if (other.SystemIdentity != false) {
        SystemIdentity = other.SystemIdentity;
      }
      if (other.Description.Length != 0) {
        Description = other.Description;
      }
      // Source roles are appended after the existing ones and never deduplicated, so merging two
      // requests that both list a role keeps it twice.
      roles_.Add(other.roles_);
      if (other.ExpirationDays != 0) {
        ExpirationDays = other.ExpirationDays;
      }
      _unknownFields = global::Google.Protobuf.UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(global::Google.Protobuf.CodedInputStream input) {
      input.ReadRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void global::Google.Protobuf.IBufferMessage.InternalMergeFrom(ref global::Google.Protobuf.ParseContext input) {
      uint tag;
      // Parsing stops at end of input, where ReadTag returns 0; scalar and string fields that
      // repeat on the wire keep the last value read.
      while ((tag = input.ReadTag()) != 0) {
      if ((tag & 7) == 4) {
        // Abort on any end group tag.
        return;
      }
      switch(tag) {
          default:
            // Unmatched tags, including a known field number with the wrong wire type, are kept
            // rather than rejected.
            _unknownFields = global::Google.Protobuf.UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            Identity = input.ReadString();
            break;
          }
          case 16: {
            SystemIdentity = input.ReadBool();
            break;
          }
          case 26: {
            Description = input.ReadString();
            break;
          }
          case 34: {
            // Each tag-34 occurrence appends one role, so roles arrive in wire order and repeats
            // are kept.
            roles_.AddEntriesFrom(ref input, _repeated_roles_codec);
            break;
          }
          case 40: {
            // ReadInt32 keeps the low 32 bits of the varint, which restores a negative value that
            // was written as ten bytes.
            ExpirationDays = input.ReadInt32();
            break;
          }
        }
      }
    }
}
