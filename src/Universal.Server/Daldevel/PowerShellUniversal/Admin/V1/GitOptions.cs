/*
 * Holds twenty-one boolean flags as one Protocol Buffers message: a Licensed flag and twenty Can…
 * flags covering edit, git, settings, status, commit, files, deployments, SSH keys, pause and
 * clearing a pinned deployment. Reading goes Parser or MergeFrom(CodedInputStream) into
 * InternalMergeFrom, which maps each wire tag to a property and keeps any other tag in
 * _unknownFields. Writing goes WriteTo into InternalWriteTo, which emits only the flags that are
 * true and then the unknown fields, while CalculateSize predicts that same byte count. Copying,
 * merging, equality and hashing all read the same instance fields, so a change to one flag's
 * handling has to be made in every one of these methods.
 */
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Daldevel.PowerShellUniversal.Admin.V1 {

  #region Messages
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed partial class GitOptions : pb::IMessage<GitOptions>
      , pb::IBufferMessage
  {
    /// <summary>
    /// Shared parser whose factory makes an empty GitOptions; library parse calls such as
    /// Parser.ParseFrom create the instance with it and then fill it through the merge path below.
    /// </summary>
    private static readonly pb::MessageParser<GitOptions> _parser = new pb::MessageParser<GitOptions>(() => new GitOptions());
    /// <summary>
    /// Fields whose tag matches none of the cases in InternalMergeFrom land here, so they are
    /// written back out and count in Equals and GetHashCode; it stays null until the first such
    /// field arrives.
    /// </summary>
    private pb::UnknownFieldSet _unknownFields;

    /// <summary>
    /// Entry point for decoding, for example GitOptions.Parser.ParseFrom(bytes) to get a new
    /// message from encoded data.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<GitOptions> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Index 2 selects the third message type in the GitReflection file descriptor, so this index
      // has to follow the order in which messages are declared in that schema.
      get { return global::Daldevel.PowerShellUniversal.Admin.V1.GitReflection.Descriptor.MessageTypes[2]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      // The interface view returns the same static descriptor, so code that reflects through
      // IMessage sees the same field list as code using the class directly.
      get { return Descriptor; }
    }

    /// <summary>
    /// The parameterless constructor leaves every flag false, which also serves as the starting
    /// point for parsing.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public GitOptions() {
      // OnConstruction is a partial method, and when no other part of the class implements it, C#
      // drops the call entirely.
      OnConstruction();
    }

    partial void OnConstruction();

    /// <summary>
    /// Copy constructor; chaining to this() runs OnConstruction before any field is copied, and
    /// since every field is a bool the copy shares no flag state with the source.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public GitOptions(GitOptions other) : this() {
      licensed_ = other.licensed_;
      canEdit_ = other.canEdit_;
      canReadGit_ = other.canReadGit_;
      canCreateSettings_ = other.canCreateSettings_;
      canUpdateSettings_ = other.canUpdateSettings_;
      canDeleteSettings_ = other.canDeleteSettings_;
      canExecuteGit_ = other.canExecuteGit_;
      canReadStatus_ = other.canReadStatus_;
      canUpdateStatus_ = other.canUpdateStatus_;
      canCommit_ = other.canCommit_;
      canReadFiles_ = other.canReadFiles_;
      canUpdateFiles_ = other.canUpdateFiles_;
      canReadDeployments_ = other.canReadDeployments_;
      canCreateDeployments_ = other.canCreateDeployments_;
      canExecuteDeployments_ = other.canExecuteDeployments_;
      canDeleteDeployments_ = other.canDeleteDeployments_;
      canReadSshKeys_ = other.canReadSshKeys_;
      canCreateSshKeys_ = other.canCreateSshKeys_;
      canDeleteSshKeys_ = other.canDeleteSshKeys_;
      canPause_ = other.canPause_;
      canClearPinnedDeployment_ = other.canClearPinnedDeployment_;
      // The unknown fields are cloned instead of shared, so merging more data into the copy leaves
      // the source's unknown fields untouched.
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    /// <summary>
    /// Clone is the public way to take an independent copy and works by calling the copy
    /// constructor with this instance.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public GitOptions Clone() {
      return new GitOptions(this);
    }

    /// <summary>Field number for the "licensed" field.</summary>
    public const int LicensedFieldNumber = 1;
    /// <summary>
    /// Each backing field starts as false, which is also the proto3 default, so a flag set to false
    /// and a flag never set look the same on the wire and after parsing.
    /// </summary>
    private bool licensed_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Licensed {
      get { return licensed_; }
      set {
        licensed_ = value;
      }
    }

    /// <summary>Field number for the "canEdit" field.</summary>
    public const int CanEditFieldNumber = 2;
    private bool canEdit_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool CanEdit {
      get { return canEdit_; }
      set {
        canEdit_ = value;
      }
    }

    /// <summary>Field number for the "canReadGit" field.</summary>
    public const int CanReadGitFieldNumber = 3;
    private bool canReadGit_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool CanReadGit {
      get { return canReadGit_; }
      set {
        canReadGit_ = value;
      }
    }

    /// <summary>Field number for the "canCreateSettings" field.</summary>
    public const int CanCreateSettingsFieldNumber = 4;
    private bool canCreateSettings_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool CanCreateSettings {
      get { return canCreateSettings_; }
      set {
        canCreateSettings_ = value;
      }
    }

    /// <summary>Field number for the "canUpdateSettings" field.</summary>
    public const int CanUpdateSettingsFieldNumber = 5;
    private bool canUpdateSettings_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool CanUpdateSettings {
      get { return canUpdateSettings_; }
      set {
        canUpdateSettings_ = value;
      }
    }

    /// <summary>Field number for the "canDeleteSettings" field.</summary>
    public const int CanDeleteSettingsFieldNumber = 6;
    private bool canDeleteSettings_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool CanDeleteSettings {
      get { return canDeleteSettings_; }
      set {
        canDeleteSettings_ = value;
      }
    }

    /// <summary>Field number for the "canExecuteGit" field.</summary>
    public const int CanExecuteGitFieldNumber = 7;
    private bool canExecuteGit_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool CanExecuteGit {
      get { return canExecuteGit_; }
      set {
        canExecuteGit_ = value;
      }
    }

    /// <summary>Field number for the "canReadStatus" field.</summary>
    public const int CanReadStatusFieldNumber = 8;
    private bool canReadStatus_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool CanReadStatus {
      get { return canReadStatus_; }
      set {
        canReadStatus_ = value;
      }
    }

    /// <summary>Field number for the "canUpdateStatus" field.</summary>
    public const int CanUpdateStatusFieldNumber = 9;
    private bool canUpdateStatus_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool CanUpdateStatus {
      get { return canUpdateStatus_; }
      set {
        canUpdateStatus_ = value;
      }
    }

    /// <summary>Field number for the "canCommit" field.</summary>
    public const int CanCommitFieldNumber = 10;
    private bool canCommit_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool CanCommit {
      get { return canCommit_; }
      set {
        canCommit_ = value;
      }
    }

    /// <summary>Field number for the "canReadFiles" field.</summary>
    public const int CanReadFilesFieldNumber = 11;
    private bool canReadFiles_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool CanReadFiles {
      get { return canReadFiles_; }
      set {
        canReadFiles_ = value;
      }
    }

    /// <summary>Field number for the "canUpdateFiles" field.</summary>
    public const int CanUpdateFilesFieldNumber = 12;
    private bool canUpdateFiles_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool CanUpdateFiles {
      get { return canUpdateFiles_; }
      set {
        canUpdateFiles_ = value;
      }
    }

    /// <summary>Field number for the "canReadDeployments" field.</summary>
    public const int CanReadDeploymentsFieldNumber = 13;
    private bool canReadDeployments_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool CanReadDeployments {
      get { return canReadDeployments_; }
      set {
        canReadDeployments_ = value;
      }
    }

    /// <summary>Field number for the "canCreateDeployments" field.</summary>
    public const int CanCreateDeploymentsFieldNumber = 14;
    private bool canCreateDeployments_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool CanCreateDeployments {
      get { return canCreateDeployments_; }
      set {
        canCreateDeployments_ = value;
      }
    }

    /// <summary>Field number for the "canExecuteDeployments" field.</summary>
    public const int CanExecuteDeploymentsFieldNumber = 15;
    private bool canExecuteDeployments_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool CanExecuteDeployments {
      get { return canExecuteDeployments_; }
      set {
        canExecuteDeployments_ = value;
      }
    }

    /// <summary>Field number for the "canDeleteDeployments" field.</summary>
    public const int CanDeleteDeploymentsFieldNumber = 16;
    private bool canDeleteDeployments_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool CanDeleteDeployments {
      get { return canDeleteDeployments_; }
      set {
        canDeleteDeployments_ = value;
      }
    }

    /// <summary>Field number for the "canReadSshKeys" field.</summary>
    public const int CanReadSshKeysFieldNumber = 17;
    private bool canReadSshKeys_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool CanReadSshKeys {
      get { return canReadSshKeys_; }
      set {
        canReadSshKeys_ = value;
      }
    }

    /// <summary>Field number for the "canCreateSshKeys" field.</summary>
    public const int CanCreateSshKeysFieldNumber = 18;
    private bool canCreateSshKeys_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool CanCreateSshKeys {
      get { return canCreateSshKeys_; }
      set {
        canCreateSshKeys_ = value;
      }
    }

    /// <summary>Field number for the "canDeleteSshKeys" field.</summary>
    public const int CanDeleteSshKeysFieldNumber = 19;
    private bool canDeleteSshKeys_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool CanDeleteSshKeys {
      get { return canDeleteSshKeys_; }
      set {
        canDeleteSshKeys_ = value;
      }
    }

    /// <summary>Field number for the "canPause" field.</summary>
    public const int CanPauseFieldNumber = 20;
    private bool canPause_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool CanPause {
      get { return canPause_; }
      set {
        canPause_ = value;
      }
    }

    /// <summary>Field number for the "canClearPinnedDeployment" field.</summary>
    public const int CanClearPinnedDeploymentFieldNumber = 21;
    private bool canClearPinnedDeployment_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool CanClearPinnedDeployment {
      get { return canClearPinnedDeployment_; }
      set {
        canClearPinnedDeployment_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      return Equals(other as GitOptions);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(GitOptions other) {
      // A null argument is never equal, even when this message has every flag false.
      if (ReferenceEquals(other, null)) {
        return false;
      }
      // The same instance always matches itself, so the flag comparisons below are skipped.
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // Flags are compared in field-number order, and the method returns false at the first one
      // that differs.
      if (Licensed != other.Licensed) return false;
      if (CanEdit != other.CanEdit) return false;
      if (CanReadGit != other.CanReadGit) return false;
      if (CanCreateSettings != other.CanCreateSettings) return false;
      if (CanUpdateSettings != other.CanUpdateSettings) return false;
      if (CanDeleteSettings != other.CanDeleteSettings) return false;
      if (CanExecuteGit != other.CanExecuteGit) return false;
      if (CanReadStatus != other.CanReadStatus) return false;
      if (CanUpdateStatus != other.CanUpdateStatus) return false;
      if (CanCommit != other.CanCommit) return false;
      if (CanReadFiles != other.CanReadFiles) return false;
      if (CanUpdateFiles != other.CanUpdateFiles) return false;
      if (CanReadDeployments != other.CanReadDeployments) return false;
      if (CanCreateDeployments != other.CanCreateDeployments) return false;
      if (CanExecuteDeployments != other.CanExecuteDeployments) return false;
      if (CanDeleteDeployments != other.CanDeleteDeployments) return false;
      if (CanReadSshKeys != other.CanReadSshKeys) return false;
      if (CanCreateSshKeys != other.CanCreateSshKeys) return false;
      if (CanDeleteSshKeys != other.CanDeleteSshKeys) return false;
      if (CanPause != other.CanPause) return false;
      if (CanClearPinnedDeployment != other.CanClearPinnedDeployment) return false;
      // Static object.Equals treats two null sets as equal, so two messages with identical flags
      // but different unknown fields are not equal.
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      // Starts at 1 and XORs in only the true flags; because true.GetHashCode() is 1, Licensed
      // alone gives 1 ^ 1 = 0, and Licensed plus CanEdit gives 1 ^ 1 ^ 1 = 1.
      int hash = 1;
      if (Licensed != false) hash ^= Licensed.GetHashCode();
      if (CanEdit != false) hash ^= CanEdit.GetHashCode();
      if (CanReadGit != false) hash ^= CanReadGit.GetHashCode();
      if (CanCreateSettings != false) hash ^= CanCreateSettings.GetHashCode();
      if (CanUpdateSettings != false) hash ^= CanUpdateSettings.GetHashCode();
      if (CanDeleteSettings != false) hash ^= CanDeleteSettings.GetHashCode();
      if (CanExecuteGit != false) hash ^= CanExecuteGit.GetHashCode();
      if (CanReadStatus != false) hash ^= CanReadStatus.GetHashCode();
      if (CanUpdateStatus != false) hash ^= CanUpdateStatus.GetHashCode();
      if (CanCommit != false) hash ^= CanCommit.GetHashCode();
      if (CanReadFiles != false) hash ^= CanReadFiles.GetHashCode();
      if (CanUpdateFiles != false) hash ^= CanUpdateFiles.GetHashCode();
      if (CanReadDeployments != false) hash ^= CanReadDeployments.GetHashCode();
      if (CanCreateDeployments != false) hash ^= CanCreateDeployments.GetHashCode();
      if (CanExecuteDeployments != false) hash ^= CanExecuteDeployments.GetHashCode();
      if (CanDeleteDeployments != false) hash ^= CanDeleteDeployments.GetHashCode();
      if (CanReadSshKeys != false) hash ^= CanReadSshKeys.GetHashCode();
      if (CanCreateSshKeys != false) hash ^= CanCreateSshKeys.GetHashCode();
      if (CanDeleteSshKeys != false) hash ^= CanDeleteSshKeys.GetHashCode();
      if (CanPause != false) hash ^= CanPause.GetHashCode();
      if (CanClearPinnedDeployment != false) hash ^= CanClearPinnedDeployment.GetHashCode();
      // Unknown fields change the hash only when at least one was read, matching their part in
      // Equals.
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      // Produces the JSON-style text of the message, which the DebuggerDisplay attribute on the
      // class shows in the debugger.
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      output.WriteRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      if (Licensed != false) {
        // The tag is the field number shifted left three bits combined with wire type 0 (varint):
        // field 1 gives 1 << 3 = 8, field 2 gives 16, and so on up to field 15 at 120.
        output.WriteRawTag(8);
        output.WriteBool(Licensed);
      }
      if (CanEdit != false) {
        output.WriteRawTag(16);
        output.WriteBool(CanEdit);
      }
      if (CanReadGit != false) {
        output.WriteRawTag(24);
        output.WriteBool(CanReadGit);
      }
      if (CanCreateSettings != false) {
        output.WriteRawTag(32);
        output.WriteBool(CanCreateSettings);
      }
      if (CanUpdateSettings != false) {
        output.WriteRawTag(40);
        output.WriteBool(CanUpdateSettings);
      }
      if (CanDeleteSettings != false) {
        output.WriteRawTag(48);
        output.WriteBool(CanDeleteSettings);
      }
      if (CanExecuteGit != false) {
        output.WriteRawTag(56);
        output.WriteBool(CanExecuteGit);
      }
      if (CanReadStatus != false) {
        output.WriteRawTag(64);
        output.WriteBool(CanReadStatus);
      }
      if (CanUpdateStatus != false) {
        output.WriteRawTag(72);
        output.WriteBool(CanUpdateStatus);
      }
      if (CanCommit != false) {
        output.WriteRawTag(80);
        output.WriteBool(CanCommit);
      }
      if (CanReadFiles != false) {
        output.WriteRawTag(88);
        output.WriteBool(CanReadFiles);
      }
      if (CanUpdateFiles != false) {
        output.WriteRawTag(96);
        output.WriteBool(CanUpdateFiles);
      }
      if (CanReadDeployments != false) {
        output.WriteRawTag(104);
        output.WriteBool(CanReadDeployments);
      }
      if (CanCreateDeployments != false) {
        output.WriteRawTag(112);
        output.WriteBool(CanCreateDeployments);
      }
      if (CanExecuteDeployments != false) {
        output.WriteRawTag(120);
        output.WriteBool(CanExecuteDeployments);
      }
      if (CanDeleteDeployments != false) {
        // Field 16 gives 16 << 3 = 128, which does not fit in one varint byte, so it is written as
        // the two bytes 128 and 1; fields 17 to 21 follow the same pattern with 136, 144, 152, 160
        // and 168.
        output.WriteRawTag(128, 1);
        output.WriteBool(CanDeleteDeployments);
      }
      if (CanReadSshKeys != false) {
        output.WriteRawTag(136, 1);
        output.WriteBool(CanReadSshKeys);
      }
      if (CanCreateSshKeys != false) {
        output.WriteRawTag(144, 1);
        output.WriteBool(CanCreateSshKeys);
      }
      if (CanDeleteSshKeys != false) {
        output.WriteRawTag(152, 1);
        output.WriteBool(CanDeleteSshKeys);
      }
      if (CanPause != false) {
        output.WriteRawTag(160, 1);
        output.WriteBool(CanPause);
      }
      if (CanClearPinnedDeployment != false) {
        output.WriteRawTag(168, 1);
        output.WriteBool(CanClearPinnedDeployment);
      }
      // Unknown fields go after all known fields, so data this class cannot interpret still
      // survives a read-then-write round trip.
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      int size = 0;
      if (Licensed != false) {
        // A true flag with field number 1 to 15 costs one tag byte plus one value byte.
        size += 1 + 1;
      }
      if (CanEdit != false) {
        size += 1 + 1;
      }
      if (CanReadGit != false) {
        size += 1 + 1;
      }
      if (CanCreateSettings != false) {
        size += 1 + 1;
      }
      if (CanUpdateSettings != false) {
        size += 1 + 1;
      }
      if (CanDeleteSettings != false) {
        size += 1 + 1;
      }
      if (CanExecuteGit != false) {
        size += 1 + 1;
      }
      if (CanReadStatus != false) {
        size += 1 + 1;
      }
      if (CanUpdateStatus != false) {
        size += 1 + 1;
      }
      if (CanCommit != false) {
        size += 1 + 1;
      }
      if (CanReadFiles != false) {
        size += 1 + 1;
      }
      if (CanUpdateFiles != false) {
        size += 1 + 1;
      }
      if (CanReadDeployments != false) {
        size += 1 + 1;
      }
      if (CanCreateDeployments != false) {
        size += 1 + 1;
      }
      if (CanExecuteDeployments != false) {
        size += 1 + 1;
      }
      if (CanDeleteDeployments != false) {
        // Fields 16 to 21 need a two-byte tag plus one value byte, so with all twenty-one flags
        // true the total is 15 × 2 + 6 × 3 = 48 bytes, plus any unknown fields.
        size += 2 + 1;
      }
      if (CanReadSshKeys != false) {
        size += 2 + 1;
      }
      if (CanCreateSshKeys != false) {
        size += 2 + 1;
      }
      if (CanDeleteSshKeys != false) {
        size += 2 + 1;
      }
      if (CanPause != false) {
        size += 2 + 1;
      }
      if (CanClearPinnedDeployment != false) {
        size += 2 + 1;
      }
      if (_unknownFields != null) {
        // Unknown fields add their own encoded size, which keeps this total in step with the final
        // step of InternalWriteTo.
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(GitOptions other) {
      // A null source leaves this message unchanged and does not throw.
      if (other == null) {
        return;
      }
      if (other.Licensed != false) {
        Licensed = other.Licensed;
      }
      if (other.CanEdit != false) {
        CanEdit = other.CanEdit;
      }
      if (other.CanReadGit != false) {
        CanReadGit = other.CanReadGit;
      }
      if (other.CanCreateSettings != false) {
        CanCreateSettings = other.CanCreateSettings;
      }
      if (other.CanUpdateSettings != false) {
        CanUpdateSettings = other.CanUpdateSettings;
      }
      if (other.CanDeleteSettings != false) {
        CanDeleteSettings = other.CanDeleteSettings;
      }
      if (other.CanExecuteGit != false) {
        CanExecuteGit = other.CanExecuteGit;
      }
      if (other.CanReadStatus != false) {
        CanReadStatus = other.CanReadStatus;
      }
      if (other.CanUpdateStatus != false) {
        CanUpdateStatus = other.CanUpdateStatus;
      }
      if (other.CanCommit != false) {
        CanCommit = other.CanCommit;
      }
      if (other.CanReadFiles != false) {
        CanReadFiles = other.CanReadFiles;
      }
      if (other.CanUpdateFiles != false) {
        CanUpdateFiles = other.CanUpdateFiles;
      }
      if (other.CanReadDeployments != false) {
        CanReadDeployments = other.CanReadDeployments;
      }
      if (other.CanCreateDeployments != false) {
        CanCreateDeployments = other.CanCreateDeployments;
      }
      if (other.CanExecuteDeployments != false) {
        CanExecuteDeployments = other.CanExecuteDeployments;
      }
      if (other.CanDeleteDeployments != false) {
        CanDeleteDeployments = other.CanDeleteDeployments;
      }
      if (other.CanReadSshKeys != false) {
        CanReadSshKeys = other.CanReadSshKeys;
      }
      if (other.CanCreateSshKeys != false) {
        CanCreateSshKeys = other.CanCreateSshKeys;
      }
      if (other.CanDeleteSshKeys != false) {
        CanDeleteSshKeys = other.CanDeleteSshKeys;
      }
      if (other.CanPause != false) {
        CanPause = other.CanPause;
      }
      if (other.CanClearPinnedDeployment != false) {
        CanClearPinnedDeployment = other.CanClearPinnedDeployment;
      }
      // Unknown fields from both messages are combined instead of replaced, so nothing read by
      // either message is lost.
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      input.ReadRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
        // The low three bits of a tag are the wire type; for example tag 12 is field 1 with wire
        // type 4, which stops the loop here.
        if ((tag & 7) == 4) {
          // Abort on any end group tag.
          return;
        }
        switch(tag) {
          default:
            // Any tag not listed, including a known field number with an unexpected wire type such
            // as 10 (field 1, wire type 2), is kept as an unknown field instead of raising an
            // error.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 8: {
            // Tag 8 is field 1 with varint wire type, the same value InternalWriteTo writes for
            // Licensed.
            Licensed = input.ReadBool();
            break;
          }
          case 16: {
            CanEdit = input.ReadBool();
            break;
          }
          case 24: {
            CanReadGit = input.ReadBool();
            break;
          }
          case 32: {
            CanCreateSettings = input.ReadBool();
            break;
          }
          case 40: {
            CanUpdateSettings = input.ReadBool();
            break;
          }
          case 48: {
            CanDeleteSettings = input.ReadBool();
            break;
          }
          case 56: {
            CanExecuteGit = input.ReadBool();
            break;
          }
          case 64: {
            CanReadStatus = input.ReadBool();
            break;
          }
          case 72: {
            CanUpdateStatus = input.ReadBool();
            break;
          }
          case 80: {
            CanCommit = input.ReadBool();
            break;
          }
          case 88: {
            CanReadFiles = input.ReadBool();
            break;
          }
          case 96: {
            CanUpdateFiles = input.ReadBool();
            break;
          }
          case 104: {
            CanReadDeployments = input.ReadBool();
            break;
          }
          case 112: {
            CanCreateDeployments = input.ReadBool();
            break;
          }
          case 120: {
            CanExecuteDeployments = input.ReadBool();
            break;
          }
          // ReadTag returns the decoded varint, so the two bytes 128 and 1 written for field 16
          // arrive here as the single value 128.
          case 128: {
            CanDeleteDeployments = input.ReadBool();
            break;
          }
          case 136: {
            CanReadSshKeys = input.ReadBool();
            break;
          }
          case 144: {
            CanCreateSshKeys = input.ReadBool();
            break;
          }
          case 152: {
            CanDeleteSshKeys = input.ReadBool();
            break;
          }
          case 160: {
            CanPause = input.ReadBool();
            break;
          }
          case 168: {
            // Tag 168 closes the known range at field 21; any larger field number falls through to
            // the default case and into the unknown fields.
            CanClearPinnedDeployment = input.ReadBool();
            break;
          }
        }
      }
    }
  }
  #endregion
}

#endregion Designer generated code
