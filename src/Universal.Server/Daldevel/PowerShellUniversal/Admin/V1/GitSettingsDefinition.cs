/*
 * Holds one Git sync configuration as a Protocol Buffers message and converts it to and from the
 * binary wire format. Each value lives in a private backing field behind a property, and string
 * setters refuse null, so the string fields are never null. InternalWriteTo and CalculateSize walk
 * the fields in the same order with the same skip-if-default tests, so the size computed up front
 * matches the bytes written. InternalMergeFrom reads tags in any order and routes each to a
 * setter. It keeps tags it does not recognise in _unknownFields, which are written back out
 * unchanged. Clone, Equals, GetHashCode and MergeFrom(GitSettingsDefinition) all cover the same
 * full set of fields plus the unknown ones.
 */
using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;

namespace Daldevel.PowerShellUniversal.Admin.V1
{
    /// <summary>
    /// DebuggerDisplay shows the JSON-style text from ToString in the debugger; the class is
    /// sealed, so the copy constructor and Clone only ever deal with this exact type.
    /// </summary>
    [global::System.Diagnostics.DebuggerDisplay("{ToString(),nq}")]
    public sealed class GitSettingsDefinition : pb::IMessage<GitSettingsDefinition>, pb::IMessage, global::System.IEquatable<GitSettingsDefinition>, pb::IDeepCloneable<GitSettingsDefinition>, pb::IBufferMessage
    {
        /// <summary>
        /// One parser is shared by all callers; its factory makes a fresh empty instance for each
        /// parse, so parsed messages never share state with each other.
        /// </summary>
        private static readonly pb::MessageParser<GitSettingsDefinition> _parser = new pb::MessageParser<GitSettingsDefinition>(() => new GitSettingsDefinition());
        /// <summary>
        /// Holds fields read from the wire that match no case in InternalMergeFrom; it stays null
        /// until the first such field arrives, so every use either checks for null or goes through
        /// an UnknownFieldSet helper that takes the possibly-null set.
        /// </summary>
        private pb::UnknownFieldSet _unknownFields;

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public static pb::MessageParser<GitSettingsDefinition> Parser { get { return _parser; } }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public static pbr::MessageDescriptor Descriptor
        {
            // Selects entry 26 of the message list on GitReflection's file descriptor; if that
            // list were reordered, this fixed index would pick another message's descriptor.
            get { return GitReflection.Descriptor.MessageTypes[26]; }
        }

        /// <summary>
        /// Explicit interface member, so code holding only an IMessage gets the same static
        /// descriptor.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        pbr::MessageDescriptor pb::IMessage.Descriptor
        {
            get { return Descriptor; }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public GitSettingsDefinition()
        {
        }

        /// <summary>
        /// Strings are immutable, so copying their references is enough; the environment variable
        /// list is copied with Clone, so the new message gets its own list rather than sharing the
        /// source's reference.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public GitSettingsDefinition(GitSettingsDefinition other) : this()
        {
            id_ = other.id_;
            name_ = other.name_;
            remote_ = other.remote_;
            branch_ = other.branch_;
            syncBehavior_ = other.syncBehavior_;
            mode_ = other.mode_;
            credentialType_ = other.credentialType_;
            userName_ = other.userName_;
            password_ = other.password_;
            sshKey_ = other.sshKey_;
            externalGit_ = other.externalGit_;
            interval_ = other.interval_;
            environmentVariables_ = other.environmentVariables_.Clone();
            hasPassword_ = other.hasPassword_;
            readOnly_ = other.readOnly_;
            paused_ = other.paused_;
            revision_ = other.revision_;
            canUpdate_ = other.canUpdate_;
            canDelete_ = other.canDelete_;
            canApply_ = other.canApply_;
            isCurrent_ = other.isCurrent_;
            _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
        }

        /// <summary>
        /// Goes through the copy constructor, so a field added to the class but not to that
        /// constructor would silently be left at its default in clones.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public GitSettingsDefinition Clone()
        {
            return new GitSettingsDefinition(this);
        }

        /// <summary>
        /// Each FieldNumber constant is the field's number in the message schema and forms the high
        /// bits of its wire tag, tag = number &lt;&lt; 3 | wire type; field 1 with varint type 0
        /// gives the tag 8 used in InternalWriteTo and InternalMergeFrom.
        /// </summary>
        public const int IdFieldNumber = 1;
        private long id_;
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public long Id
        {
            get { return id_; }
            set { id_ = value; }
        }

        public const int NameFieldNumber = 2;
        /// <summary>
        /// String fields start as empty, the proto3 default, and an empty string counts as unset:
        /// it is never written and never overrides a value during a merge.
        /// </summary>
        private string name_ = "";
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string Name
        {
            get { return name_; }
            // CheckNotNull throws ArgumentNullException on null, which keeps the invariant that
            // the Length tests elsewhere never meet a null string.
            set { name_ = pb::ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        public const int RemoteFieldNumber = 3;
        private string remote_ = "";
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string Remote
        {
            get { return remote_; }
            set { remote_ = pb::ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        public const int BranchFieldNumber = 4;
        private string branch_ = "";
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string Branch
        {
            get { return branch_; }
            set { branch_ = pb::ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        public const int SyncBehaviorFieldNumber = 5;
        private string syncBehavior_ = "";
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string SyncBehavior
        {
            get { return syncBehavior_; }
            set { syncBehavior_ = pb::ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        public const int ModeFieldNumber = 6;
        private string mode_ = "";
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string Mode
        {
            get { return mode_; }
            set { mode_ = pb::ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        public const int CredentialTypeFieldNumber = 7;
        private string credentialType_ = "";
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string CredentialType
        {
            get { return credentialType_; }
            set { credentialType_ = pb::ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        public const int UserNameFieldNumber = 8;
        private string userName_ = "";
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string UserName
        {
            get { return userName_; }
            set { userName_ = pb::ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        public const int PasswordFieldNumber = 9;
        private string password_ = "";
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string Password
        {
            get { return password_; }
            set { password_ = pb::ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        public const int SshKeyFieldNumber = 10;
        private string sshKey_ = "";
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string SshKey
        {
            get { return sshKey_; }
            set { sshKey_ = pb::ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        public const int ExternalGitFieldNumber = 11;
        private bool externalGit_;
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool ExternalGit
        {
            get { return externalGit_; }
            set { externalGit_ = value; }
        }

        /// <summary>
        /// Interval is an int32 varint on the wire; a negative value is sign-extended and takes ten
        /// bytes, which ComputeInt32Size accounts for.
        /// </summary>
        public const int IntervalFieldNumber = 12;
        private int interval_;
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public int Interval
        {
            get { return interval_; }
            set { interval_ = value; }
        }

        public const int EnvironmentVariablesFieldNumber = 13;
        /// <summary>
        /// Codec for field 13 with tag 106 = 13 &lt;&lt; 3 | 2, the length-delimited wire type;
        /// each list entry is written as its own tag, length prefix and UTF-8 bytes.
        /// </summary>
        private static readonly pb::FieldCodec<string> _repeated_environmentVariables_codec = pb::FieldCodec.ForString(106);
        /// <summary>
        /// Readonly and exposed without a setter, so callers change the list in place; it is never
        /// null, and an empty list writes nothing.
        /// </summary>
        private readonly pbc::RepeatedField<string> environmentVariables_ = new pbc::RepeatedField<string>();
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public pbc::RepeatedField<string> EnvironmentVariables
        {
            get { return environmentVariables_; }
        }

        public const int HasPasswordFieldNumber = 14;
        private bool hasPassword_;
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool HasPassword
        {
            get { return hasPassword_; }
            set { hasPassword_ = value; }
        }

        public const int ReadOnlyFieldNumber = 15;
        private bool readOnly_;
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool ReadOnly
        {
            get { return readOnly_; }
            set { readOnly_ = value; }
        }

        public const int PausedFieldNumber = 16;
        private bool paused_;
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool Paused
        {
            get { return paused_; }
            set { paused_ = value; }
        }

        public const int RevisionFieldNumber = 17;
        private string revision_ = "";
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string Revision
        {
            get { return revision_; }
            set { revision_ = pb::ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        public const int CanUpdateFieldNumber = 18;
        private bool canUpdate_;
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool CanUpdate
        {
            get { return canUpdate_; }
            set { canUpdate_ = value; }
        }

        public const int CanDeleteFieldNumber = 19;
        private bool canDelete_;
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool CanDelete
        {
            get { return canDelete_; }
            set { canDelete_ = value; }
        }

        public const int CanApplyFieldNumber = 20;
        private bool canApply_;
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool CanApply
        {
            get { return canApply_; }
            set { canApply_ = value; }
        }

        public const int IsCurrentFieldNumber = 21;
        private bool isCurrent_;
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool IsCurrent
        {
            get { return isCurrent_; }
            set { isCurrent_ = value; }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override bool Equals(object other)
        {
            // The as cast turns an argument of any other type into null, which the typed overload
            // reports as not equal.
            return Equals(other as GitSettingsDefinition);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool Equals(GitSettingsDefinition other)
        {
            // Null is never equal, and the same reference is equal without comparing any fields.
            if (ReferenceEquals(other, null)) return false;
            if (ReferenceEquals(other, this)) return true;
            if (Id != other.Id) return false;
            // String != compares ordinally and case-sensitively, so a Name of "Main" and one of
            // "main" make the messages unequal.
            if (Name != other.Name) return false;
            if (Remote != other.Remote) return false;
            if (Branch != other.Branch) return false;
            if (SyncBehavior != other.SyncBehavior) return false;
            if (Mode != other.Mode) return false;
            if (CredentialType != other.CredentialType) return false;
            if (UserName != other.UserName) return false;
            if (Password != other.Password) return false;
            if (SshKey != other.SshKey) return false;
            if (ExternalGit != other.ExternalGit) return false;
            if (Interval != other.Interval) return false;
            // RepeatedField equality compares entries position by position, so the same variables
            // in a different order make the messages unequal.
            if (!environmentVariables_.Equals(other.environmentVariables_)) return false;
            if (HasPassword != other.HasPassword) return false;
            if (ReadOnly != other.ReadOnly) return false;
            if (Paused != other.Paused) return false;
            if (Revision != other.Revision) return false;
            if (CanUpdate != other.CanUpdate) return false;
            if (CanDelete != other.CanDelete) return false;
            if (CanApply != other.CanApply) return false;
            if (IsCurrent != other.IsCurrent) return false;
            // Static object.Equals treats two null unknown-field sets as equal, and a null set
            // against a non-null one as unequal.
            return Equals(_unknownFields, other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override int GetHashCode()
        {
            // Starts at 1 and XORs in the hash of each field that differs from its default,
            // skipping defaults the same way the writer does; two messages that Equals accepts
            // skip the same fields and so reach the same value.
            int hash = 1;
            if (Id != 0L) hash ^= Id.GetHashCode();
            if (Name.Length != 0) hash ^= Name.GetHashCode();
            if (Remote.Length != 0) hash ^= Remote.GetHashCode();
            if (Branch.Length != 0) hash ^= Branch.GetHashCode();
            if (SyncBehavior.Length != 0) hash ^= SyncBehavior.GetHashCode();
            if (Mode.Length != 0) hash ^= Mode.GetHashCode();
            if (CredentialType.Length != 0) hash ^= CredentialType.GetHashCode();
            if (UserName.Length != 0) hash ^= UserName.GetHashCode();
            if (Password.Length != 0) hash ^= Password.GetHashCode();
            if (SshKey.Length != 0) hash ^= SshKey.GetHashCode();
            if (ExternalGit) hash ^= ExternalGit.GetHashCode();
            if (Interval != 0) hash ^= Interval.GetHashCode();
            // The list is hashed even when empty, since RepeatedField supplies its own hash over
            // its entries.
            hash ^= environmentVariables_.GetHashCode();
            if (HasPassword) hash ^= HasPassword.GetHashCode();
            if (ReadOnly) hash ^= ReadOnly.GetHashCode();
            if (Paused) hash ^= Paused.GetHashCode();
            if (Revision.Length != 0) hash ^= Revision.GetHashCode();
            if (CanUpdate) hash ^= CanUpdate.GetHashCode();
            if (CanDelete) hash ^= CanDelete.GetHashCode();
            if (CanApply) hash ^= CanApply.GetHashCode();
            if (IsCurrent) hash ^= IsCurrent.GetHashCode();
            if (_unknownFields != null)
            {
                hash ^= _unknownFields.GetHashCode();
            }
            return hash;
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override string ToString()
        {
            // ToDiagnosticString renders every set field as JSON text, and DebuggerDisplay on the
            // class shows this same text.
            return pb::JsonFormatter.ToDiagnosticString(this);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void WriteTo(pb::CodedOutputStream output)
        {
            // WriteRawMessage sets up a WriteContext over the stream and calls InternalWriteTo
            // below through IBufferMessage.
            output.WriteRawMessage(this);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output)
        {
            // Fields are written in ascending field number and only when not at their default, so
            // a message with every field at its default and no unknown fields encodes to zero
            // bytes.
            if (Id != 0L)
            {
                // Tag 8 is field 1 as a varint; the Id follows as a varint, so a negative Id takes
                // ten bytes.
                output.WriteRawTag(8);
                output.WriteInt64(Id);
            }
            if (Name.Length != 0)
            {
                // Tag 18 = 2 << 3 | 2 marks a length-delimited value, so WriteString emits the
                // UTF-8 byte count and then the bytes.
                output.WriteRawTag(18);
                output.WriteString(Name);
            }
            if (Remote.Length != 0)
            {
                output.WriteRawTag(26);
                output.WriteString(Remote);
            }
            if (Branch.Length != 0)
            {
                output.WriteRawTag(34);
                output.WriteString(Branch);
            }
            if (SyncBehavior.Length != 0)
            {
                output.WriteRawTag(42);
                output.WriteString(SyncBehavior);
            }
            if (Mode.Length != 0)
            {
                output.WriteRawTag(50);
                output.WriteString(Mode);
            }
            if (CredentialType.Length != 0)
            {
                output.WriteRawTag(58);
                output.WriteString(CredentialType);
            }
            if (UserName.Length != 0)
            {
                output.WriteRawTag(66);
                output.WriteString(UserName);
            }
            if (Password.Length != 0)
            {
                output.WriteRawTag(74);
                output.WriteString(Password);
            }
            if (SshKey.Length != 0)
            {
                output.WriteRawTag(82);
                output.WriteString(SshKey);
            }
            if (ExternalGit)
            {
                // Booleans use wire type 0 and a single value byte; tag 88 = 11 << 3.
                output.WriteRawTag(88);
                output.WriteBool(ExternalGit);
            }
            if (Interval != 0)
            {
                output.WriteRawTag(96);
                output.WriteInt32(Interval);
            }
            // Writes one tag-106 entry per string in list order, including empty strings; an empty
            // list writes nothing.
            environmentVariables_.WriteTo(ref output, _repeated_environmentVariables_codec);
            if (HasPassword)
            {
                output.WriteRawTag(112);
                output.WriteBool(HasPassword);
            }
            if (ReadOnly)
            {
                output.WriteRawTag(120);
                output.WriteBool(ReadOnly);
            }
            if (Paused)
            {
                // Field 16 gives tag 16 << 3 = 128, which no longer fits in seven bits, so its
                // varint takes two bytes, 0x80 then 0x01, passed here as 128 and 1.
                output.WriteRawTag(128, 1);
                output.WriteBool(Paused);
            }
            if (Revision.Length != 0)
            {
                // Field 17 as length-delimited is 17 << 3 | 2 = 138, encoded by the same varint
                // rule as the two bytes 138 and 1.
                output.WriteRawTag(138, 1);
                output.WriteString(Revision);
            }
            if (CanUpdate)
            {
                output.WriteRawTag(144, 1);
                output.WriteBool(CanUpdate);
            }
            if (CanDelete)
            {
                output.WriteRawTag(152, 1);
                output.WriteBool(CanDelete);
            }
            if (CanApply)
            {
                output.WriteRawTag(160, 1);
                output.WriteBool(CanApply);
            }
            if (IsCurrent)
            {
                output.WriteRawTag(168, 1);
                output.WriteBool(IsCurrent);
            }
            if (_unknownFields != null)
            {
                // Unknown fields go out last, after all known ones, so fields this class does not
                // recognise survive a read-and-write round trip.
                _unknownFields.WriteTo(ref output);
            }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public int CalculateSize()
        {
            // Mirrors InternalWriteTo term for term: tag length plus value length under the same
            // default test, so changing one method without the other makes the computed size
            // disagree with the bytes written.
            int size = 0;
            if (Id != 0L) size += 1 + pb::CodedOutputStream.ComputeInt64Size(Id);
            // ComputeStringSize counts the length prefix plus the UTF-8 bytes, so a Name of "main"
            // adds 1 + (1 + 4) = 6.
            if (Name.Length != 0) size += 1 + pb::CodedOutputStream.ComputeStringSize(Name);
            if (Remote.Length != 0) size += 1 + pb::CodedOutputStream.ComputeStringSize(Remote);
            if (Branch.Length != 0) size += 1 + pb::CodedOutputStream.ComputeStringSize(Branch);
            if (SyncBehavior.Length != 0) size += 1 + pb::CodedOutputStream.ComputeStringSize(SyncBehavior);
            if (Mode.Length != 0) size += 1 + pb::CodedOutputStream.ComputeStringSize(Mode);
            if (CredentialType.Length != 0) size += 1 + pb::CodedOutputStream.ComputeStringSize(CredentialType);
            if (UserName.Length != 0) size += 1 + pb::CodedOutputStream.ComputeStringSize(UserName);
            if (Password.Length != 0) size += 1 + pb::CodedOutputStream.ComputeStringSize(Password);
            if (SshKey.Length != 0) size += 1 + pb::CodedOutputStream.ComputeStringSize(SshKey);
            // A true bool costs one tag byte and one value byte.
            if (ExternalGit) size += 1 + 1;
            if (Interval != 0) size += 1 + pb::CodedOutputStream.ComputeInt32Size(Interval);
            // Counts each entry's tag, length prefix and bytes; two entries "A=1" and "B=2" add 2
            // × (1 + 1 + 3) = 10.
            size += environmentVariables_.CalculateSize(_repeated_environmentVariables_codec);
            if (HasPassword) size += 1 + 1;
            if (ReadOnly) size += 1 + 1;
            // Fields 16 to 21 need two-byte tags, hence 2 + 1 for each true flag and 2 plus the
            // string size for Revision.
            if (Paused) size += 2 + 1;
            if (Revision.Length != 0) size += 2 + pb::CodedOutputStream.ComputeStringSize(Revision);
            if (CanUpdate) size += 2 + 1;
            if (CanDelete) size += 2 + 1;
            if (CanApply) size += 2 + 1;
            if (IsCurrent) size += 2 + 1;
            if (_unknownFields != null)
            {
                size += _unknownFields.CalculateSize();
            }
            return size;
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void MergeFrom(GitSettingsDefinition other)
        {
            // A null source is ignored rather than rejected.
            if (other == null)
            {
                return;
            }
            // Only non-default values are copied over, so a merge can set a field but never clear
            // it back to 0, empty or false; merging a source whose Branch is "" keeps the target's
            // Branch.
            if (other.Id != 0L) Id = other.Id;
            if (other.Name.Length != 0) Name = other.Name;
            if (other.Remote.Length != 0) Remote = other.Remote;
            if (other.Branch.Length != 0) Branch = other.Branch;
            if (other.SyncBehavior.Length != 0) SyncBehavior = other.SyncBehavior;
            if (other.Mode.Length != 0) Mode = other.Mode;
            if (other.CredentialType.Length != 0) CredentialType = other.CredentialType;
            if (other.UserName.Length != 0) UserName = other.UserName;
            if (other.Password.Length != 0) Password = other.Password;
            if (other.SshKey.Length != 0) SshKey = other.SshKey;
            if (other.ExternalGit) ExternalGit = other.ExternalGit;
            if (other.Interval != 0) Interval = other.Interval;
            // The list is appended to, not replaced: merging ["A=1"] into a target already holding
            // ["A=1"] leaves two entries.
            environmentVariables_.Add(other.environmentVariables_);
            if (other.HasPassword) HasPassword = other.HasPassword;
            if (other.ReadOnly) ReadOnly = other.ReadOnly;
            if (other.Paused) Paused = other.Paused;
            if (other.Revision.Length != 0) Revision = other.Revision;
            if (other.CanUpdate) CanUpdate = other.CanUpdate;
            if (other.CanDelete) CanDelete = other.CanDelete;
            if (other.CanApply) CanApply = other.CanApply;
            if (other.IsCurrent) IsCurrent = other.IsCurrent;
            // The source's unknown fields are added to this message's set, which is created if it
            // is still null.
            _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void MergeFrom(pb::CodedInputStream input)
        {
            // ReadRawMessage builds a ParseContext over the stream and calls InternalMergeFrom,
            // which merges into the current values rather than resetting them first.
            input.ReadRawMessage(this);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input)
        {
            uint tag;
            // ReadTag returns 0 at the end of the input, which ends the loop; a scalar field that
            // appears twice is read twice, and the later value wins.
            while ((tag = input.ReadTag()) != 0)
            {
                // Wire type 4 is an end-group tag, meaning this message was read as a nested group
                // and its end has been reached, so parsing returns to the caller.
                if ((tag & 7) == 4)
                {
                    return;
                }
                switch (tag)
                {
                    // Any tag not listed below, including a known field number arriving with an
                    // unexpected wire type, is kept in _unknownFields instead of being dropped.
                    default:
                        _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                        break;
                    // Case labels are full tags, not field numbers: 8 is field 1 as a varint.
                    case 8:
                        Id = input.ReadInt64();
                        break;
                    case 18:
                        Name = input.ReadString();
                        break;
                    case 26:
                        Remote = input.ReadString();
                        break;
                    case 34:
                        Branch = input.ReadString();
                        break;
                    case 42:
                        SyncBehavior = input.ReadString();
                        break;
                    case 50:
                        Mode = input.ReadString();
                        break;
                    case 58:
                        CredentialType = input.ReadString();
                        break;
                    case 66:
                        UserName = input.ReadString();
                        break;
                    case 74:
                        Password = input.ReadString();
                        break;
                    case 82:
                        SshKey = input.ReadString();
                        break;
                    case 88:
                        ExternalGit = input.ReadBool();
                        break;
                    case 96:
                        Interval = input.ReadInt32();
                        break;
                    case 106:
                        // Appends the string carried by this tag, so repeated tag-106 entries
                        // build the list in arrival order on top of any entries already there.
                        environmentVariables_.AddEntriesFrom(ref input, _repeated_environmentVariables_codec);
                        break;
                    case 112:
                        HasPassword = input.ReadBool();
                        break;
                    case 120:
                        ReadOnly = input.ReadBool();
                        break;
                    // The two-byte tags from InternalWriteTo arrive here already decoded as a
                    // single varint value, so field 16 is matched as 128 and field 17 as 138.
                    case 128:
                        Paused = input.ReadBool();
                        break;
                    case 138:
                        Revision = input.ReadString();
                        break;
                    case 144:
                        CanUpdate = input.ReadBool();
                        break;
                    case 152:
                        CanDelete = input.ReadBool();
                        break;
                    case 160:
                        CanApply = input.ReadBool();
                        break;
                    case 168:
                        IsCurrent = input.ReadBool();
                        break;
                }
            }
        }
    }
}
