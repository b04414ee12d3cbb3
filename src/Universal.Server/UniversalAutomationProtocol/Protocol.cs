/*
 * Defines three protobuf message classes, each able to copy, compare, hash, size, serialize and
 * parse itself: a feedback request carrying one message string, its reply with a response string
 * and a cancel flag, and a progress report with activity, operation, percentage, remaining seconds
 * and status text. Writing runs WriteTo, then CodedOutputStream.WriteRawMessage, then
 * InternalWriteTo. Reading runs Parser or MergeFrom(CodedInputStream), then ReadRawMessage, then
 * InternalMergeFrom, so those explicit interface methods hold the real wire logic. Each class
 * reaches its schema through ProtocolReflection.Descriptor by a fixed index into its message list.
 * Fields at their proto3 default (empty string, zero, false) are skipped when writing, sizing,
 * hashing and merging, and tags a class does not handle are kept in _unknownFields so they survive
 * a parse-then-write round trip.
 */
#pragma warning disable 1591, 0612, 3021
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
#region Messages
namespace UniversalAutomationProtocol
{
  /// <summary>
  /// Holds a single text field, Message, as protobuf field number 1; the empty string is its
  /// default and is never put on the wire.
  /// </summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public sealed class requestFeedbackRequest : pb::IMessage<requestFeedbackRequest>
      , pb::IBufferMessage
  {
    /// <summary>
    /// One parser is shared by all callers; its factory makes a fresh empty instance, which parsing
    /// then fills through InternalMergeFrom.
    /// </summary>
    private static readonly pb::MessageParser<requestFeedbackRequest> _parser = new pb::MessageParser<requestFeedbackRequest>(() => new requestFeedbackRequest());
    /// <summary>
    /// Stays null for messages built in code and is only created when a parse or merge meets a tag
    /// this class does not handle, which is why every use checks for null first.
    /// </summary>
    private pb::UnknownFieldSet _unknownFields;

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public static pb::MessageParser<requestFeedbackRequest> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public static pbr::MessageDescriptor Descriptor {
      // Index 0 must match this type's position in the list handed to FromGeneratedCode in
      // ProtocolReflection; reordering one side without the other would bind this class to another
      // message's schema.
      get { return global::UniversalAutomationProtocol.ProtocolReflection.Descriptor.MessageTypes[0]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public requestFeedbackRequest() {
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public requestFeedbackRequest(requestFeedbackRequest other) : this() {
      // Strings are immutable in .NET, so sharing the reference is enough for a copy.
      message_ = other.message_;
      // The unknown-field set is cloned rather than shared, so later merges into the copy do not
      // change the source.
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public requestFeedbackRequest Clone() {
      // Clone is a full copy through the copy constructor, so the result compares Equal to this
      // instance.
      return new requestFeedbackRequest(this);
    }

    /// <summary>Field number for the "message" field.</summary>
    public const int MessageFieldNumber = 1;
    /// <summary>
    /// Starts as the empty string, so Message is never null even on a freshly constructed instance.
    /// </summary>
    private string message_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public string Message {
      get { return message_; }
      set {
        // CheckNotNull throws ArgumentNullException on null, which keeps message_ non-null and
        // lets the Length checks elsewhere run without a null guard.
        message_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public override bool Equals(object other) {
      // The as-cast turns any object of another type into null, which the typed overload answers
      // with false.
      return Equals(other as requestFeedbackRequest);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public bool Equals(requestFeedbackRequest other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // Ordinal string comparison; two instances are equal only when the text and any kept unknown
      // fields both match.
      if (Message != other.Message) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public override int GetHashCode() {
      // Starts at 1 and XORs in only non-default fields, so an empty message hashes to 1 and equal
      // messages hash alike.
      int hash = 1;
      if (Message.Length != 0) hash ^= Message.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public override string ToString() {
      // Produces the JSON diagnostic form, meant for logs rather than for parsing back.
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public void WriteTo(pb::CodedOutputStream output) {
      output.WriteRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      if (Message.Length != 0) {
        // 10 is the tag for field 1 with wire type 2 (length-delimited): (1 << 3) | 2 = 10.
        output.WriteRawTag(10);
        output.WriteString(Message);
      }
      if (_unknownFields != null) {
        // Unknown fields are written after the known ones, so data read from a peer with more
        // fields passes through unchanged.
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public int CalculateSize() {
      int size = 0;
      if (Message.Length != 0) {
        // One byte for tag 10, plus the length prefix and the UTF-8 bytes; for "abc" that is 1 +
        // (1 + 3) = 5. The total must equal exactly what InternalWriteTo emits, because callers
        // such as ToByteArray size their buffer from it.
        size += 1 + pb::CodedOutputStream.ComputeStringSize(Message);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      // An empty message with no unknown fields has size 0 and serializes to no bytes at all.
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public void MergeFrom(requestFeedbackRequest other) {
      if (other == null) {
        return;
      }
      // An empty string in other cannot be told apart from an unset field, so it never clears this
      // instance's text; merging only overwrites with non-empty values.
      if (other.Message.Length != 0) {
        Message = other.Message;
      }
      // Unknown fields from both sides are combined rather than replaced.
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public void MergeFrom(pb::CodedInputStream input) {
      // Goes through the parse context into InternalMergeFrom and merges into the current values
      // instead of resetting them first.
      input.ReadRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      // ReadTag returns 0 at the end of the input or of the current length limit, which ends the
      // loop.
      while ((tag = input.ReadTag()) != 0) {
      switch(tag) {
          default:
            // Any tag other than 10, including field 1 sent with another wire type, is stored as
            // an unknown field instead of failing the parse.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            // If field 1 appears more than once, each occurrence overwrites the last, so the final
            // value on the wire wins.
            Message = input.ReadString();
            break;
          }
        }
      }
    }
  }

  /// <summary>
  /// Reply to a feedback request: Response text as field 1 and a Cancel flag as field 2, both left
  /// off the wire when empty or false.
  /// </summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public sealed class requestFeedbackResponse : pb::IMessage<requestFeedbackResponse>
      , pb::IBufferMessage
  {
    private static readonly pb::MessageParser<requestFeedbackResponse> _parser = new pb::MessageParser<requestFeedbackResponse>(() => new requestFeedbackResponse());
    private pb::UnknownFieldSet _unknownFields;

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public static pb::MessageParser<requestFeedbackResponse> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public static pbr::MessageDescriptor Descriptor {
      // Index 1 pairs with the second entry in ProtocolReflection's type list.
      get { return global::UniversalAutomationProtocol.ProtocolReflection.Descriptor.MessageTypes[1]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public requestFeedbackResponse() {
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public requestFeedbackResponse(requestFeedbackResponse other) : this() {
      response_ = other.response_;
      cancel_ = other.cancel_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public requestFeedbackResponse Clone() {
      return new requestFeedbackResponse(this);
    }

    /// <summary>Field number for the "response" field.</summary>
    public const int ResponseFieldNumber = 1;
    private string response_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public string Response {
      get { return response_; }
      set {
        response_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "cancel" field.</summary>
    public const int CancelFieldNumber = 2;
    /// <summary>
    /// Defaults to false, which is also what a missing field 2 reads as after parsing.
    /// </summary>
    private bool cancel_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public bool Cancel {
      get { return cancel_; }
      set {
        cancel_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public override bool Equals(object other) {
      return Equals(other as requestFeedbackResponse);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public bool Equals(requestFeedbackResponse other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      if (Response != other.Response) return false;
      if (Cancel != other.Cancel) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public override int GetHashCode() {
      // Same XOR scheme as the request; Cancel adds to the hash only when true, so the default
      // instance still hashes to 1.
      int hash = 1;
      if (Response.Length != 0) hash ^= Response.GetHashCode();
      if (Cancel != false) hash ^= Cancel.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public void WriteTo(pb::CodedOutputStream output) {
      output.WriteRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      if (Response.Length != 0) {
        output.WriteRawTag(10);
        output.WriteString(Response);
      }
      if (Cancel != false) {
        // 16 is field 2 with wire type 0 (varint): (2 << 3) | 0 = 16.
        output.WriteRawTag(16);
        output.WriteBool(Cancel);
      }
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public int CalculateSize() {
      int size = 0;
      if (Response.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(Response);
      }
      if (Cancel != false) {
        // One tag byte plus one varint byte, since true encodes as the single byte 1.
        size += 1 + 1;
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public void MergeFrom(requestFeedbackResponse other) {
      if (other == null) {
        return;
      }
      if (other.Response.Length != 0) {
        Response = other.Response;
      }
      // A false Cancel in other never resets a true one here; merging can set the flag but cannot
      // clear it.
      if (other.Cancel != false) {
        Cancel = other.Cancel;
      }
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public void MergeFrom(pb::CodedInputStream input) {
      input.ReadRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
      switch(tag) {
          default:
            // Unrecognised tags go to unknown fields, so this reply still parses when the peer
            // sends extra fields.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            Response = input.ReadString();
            break;
          }
          case 16: {
            // ReadBool treats any non-zero varint as true.
            Cancel = input.ReadBool();
            break;
          }
        }
      }
    }
  }

  /// <summary>
  /// Progress report with fields 1 to 5: Activity and CurrentOperation texts, PercentComplete and
  /// SecondsRemaining integers, and StatusDescription text.
  /// </summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public sealed class reportProgressRequest : pb::IMessage<reportProgressRequest>
      , pb::IBufferMessage
  {
    private static readonly pb::MessageParser<reportProgressRequest> _parser = new pb::MessageParser<reportProgressRequest>(() => new reportProgressRequest());
    private pb::UnknownFieldSet _unknownFields;

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public static pb::MessageParser<reportProgressRequest> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public static pbr::MessageDescriptor Descriptor {
      // Index 2 pairs with the third entry in ProtocolReflection's type list.
      get { return global::UniversalAutomationProtocol.ProtocolReflection.Descriptor.MessageTypes[2]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public reportProgressRequest() {
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public reportProgressRequest(reportProgressRequest other) : this() {
      activity_ = other.activity_;
      currentOperation_ = other.currentOperation_;
      percentComplete_ = other.percentComplete_;
      secondsRemaining_ = other.secondsRemaining_;
      statusDescription_ = other.statusDescription_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public reportProgressRequest Clone() {
      return new reportProgressRequest(this);
    }

    /// <summary>Field number for the "activity" field.</summary>
    public const int ActivityFieldNumber = 1;
    private string activity_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public string Activity {
      get { return activity_; }
      set {
        activity_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "currentOperation" field.</summary>
    public const int CurrentOperationFieldNumber = 2;
    private string currentOperation_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public string CurrentOperation {
      get { return currentOperation_; }
      set {
        currentOperation_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "percentComplete" field.</summary>
    public const int PercentCompleteFieldNumber = 3;
    /// <summary>
    /// No range check: any int is stored, including values above 100 or below 0.
    /// </summary>
    private int percentComplete_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public int PercentComplete {
      get { return percentComplete_; }
      set {
        percentComplete_ = value;
      }
    }

    /// <summary>Field number for the "secondsRemaining" field.</summary>
    public const int SecondsRemainingFieldNumber = 4;
    /// <summary>
    /// The sign is not checked either; a negative value is stored and sent like any other.
    /// </summary>
    private int secondsRemaining_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public int SecondsRemaining {
      get { return secondsRemaining_; }
      set {
        secondsRemaining_ = value;
      }
    }

    /// <summary>Field number for the "statusDescription" field.</summary>
    public const int StatusDescriptionFieldNumber = 5;
    private string statusDescription_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public string StatusDescription {
      get { return statusDescription_; }
      set {
        statusDescription_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public override bool Equals(object other) {
      return Equals(other as reportProgressRequest);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public bool Equals(reportProgressRequest other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      if (Activity != other.Activity) return false;
      if (CurrentOperation != other.CurrentOperation) return false;
      if (PercentComplete != other.PercentComplete) return false;
      if (SecondsRemaining != other.SecondsRemaining) return false;
      if (StatusDescription != other.StatusDescription) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public override int GetHashCode() {
      int hash = 1;
      if (Activity.Length != 0) hash ^= Activity.GetHashCode();
      if (CurrentOperation.Length != 0) hash ^= CurrentOperation.GetHashCode();
      // Integers join the hash only when non-zero, matching how zero counts as unset everywhere
      // else in the class.
      if (PercentComplete != 0) hash ^= PercentComplete.GetHashCode();
      if (SecondsRemaining != 0) hash ^= SecondsRemaining.GetHashCode();
      if (StatusDescription.Length != 0) hash ^= StatusDescription.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public void WriteTo(pb::CodedOutputStream output) {
      output.WriteRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Fields are written in ascending field number order, each only when it differs from its
      // default.
      if (Activity.Length != 0) {
        output.WriteRawTag(10);
        output.WriteString(Activity);
      }
      if (CurrentOperation.Length != 0) {
        // 18 = (2 << 3) | 2, field 2 as a length-delimited string.
        output.WriteRawTag(18);
        output.WriteString(CurrentOperation);
      }
      if (PercentComplete != 0) {
        // 24 = (3 << 3) | 0 and, below, 32 = (4 << 3) | 0; both integers are sent as varints.
        output.WriteRawTag(24);
        output.WriteInt32(PercentComplete);
      }
      if (SecondsRemaining != 0) {
        output.WriteRawTag(32);
        output.WriteInt32(SecondsRemaining);
      }
      if (StatusDescription.Length != 0) {
        // 42 = (5 << 3) | 2 for the status text.
        output.WriteRawTag(42);
        output.WriteString(StatusDescription);
      }
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public int CalculateSize() {
      int size = 0;
      if (Activity.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(Activity);
      }
      if (CurrentOperation.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(CurrentOperation);
      }
      if (PercentComplete != 0) {
        // ComputeInt32Size grows with the value: 50 takes 1 byte, so the field costs 2; 300 takes
        // 2, so it costs 3; a negative number is sign-extended to 10 bytes, so it costs 11.
        size += 1 + pb::CodedOutputStream.ComputeInt32Size(PercentComplete);
      }
      if (SecondsRemaining != 0) {
        size += 1 + pb::CodedOutputStream.ComputeInt32Size(SecondsRemaining);
      }
      if (StatusDescription.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(StatusDescription);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public void MergeFrom(reportProgressRequest other) {
      if (other == null) {
        return;
      }
      if (other.Activity.Length != 0) {
        Activity = other.Activity;
      }
      if (other.CurrentOperation.Length != 0) {
        CurrentOperation = other.CurrentOperation;
      }
      // Zero in other reads as unset, so a report of 0 percent cannot overwrite a non-zero value
      // by merging; the same holds for SecondsRemaining below.
      if (other.PercentComplete != 0) {
        PercentComplete = other.PercentComplete;
      }
      if (other.SecondsRemaining != 0) {
        SecondsRemaining = other.SecondsRemaining;
      }
      if (other.StatusDescription.Length != 0) {
        StatusDescription = other.StatusDescription;
      }
      // Unknown fields are merged last, after the five known fields.
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public void MergeFrom(pb::CodedInputStream input) {
      input.ReadRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
      switch(tag) {
          default:
            // Tags outside 10, 18, 24, 32 and 42 end up here and are kept as unknown fields.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            Activity = input.ReadString();
            break;
          }
          case 18: {
            CurrentOperation = input.ReadString();
            break;
          }
          case 24: {
            // Reads the varint that WriteInt32 produced, so negative values written as 10 bytes
            // come back as the same int.
            PercentComplete = input.ReadInt32();
            break;
          }
          case 32: {
            SecondsRemaining = input.ReadInt32();
            break;
          }
          case 42: {
            StatusDescription = input.ReadString();
            break;
          }
        }
      }
    }
  }

  #endregion

}

#endregion Designer generated code
