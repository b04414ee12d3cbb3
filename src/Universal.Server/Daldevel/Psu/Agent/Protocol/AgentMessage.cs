using pb = global::Google.Protobuf;
using pbr = global::Google.Protobuf.Reflection;

namespace Daldevel.Psu.Agent.Protocol {

[System.Diagnostics.DebuggerDisplay("{ToString(),nq}")]
public sealed class AgentMessage : pb::IMessage<AgentMessage>
    , pb::IBufferMessage
{
  private static readonly pb::MessageParser<AgentMessage> _parser = new pb::MessageParser<AgentMessage>(() => new AgentMessage());
  private pb::UnknownFieldSet _unknownFields;

  [System.Diagnostics.DebuggerNonUserCode]
  [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public static pb::MessageParser<AgentMessage> Parser { get { return _parser; } }

  [System.Diagnostics.DebuggerNonUserCode]
  [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public static pbr::MessageDescriptor Descriptor {
    get { return global::Daldevel.Psu.Agent.Protocol.AgentReflection.Descriptor.MessageTypes[0]; }
  }

  [System.Diagnostics.DebuggerNonUserCode]
  [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  pbr::MessageDescriptor pb::IMessage.Descriptor {
    get { return Descriptor; }
  }

  [System.Diagnostics.DebuggerNonUserCode]
  [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public AgentMessage() {
  }

  [System.Diagnostics.DebuggerNonUserCode]
  [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public AgentMessage(AgentMessage other) : this() {
    requestId_ = other.requestId_;
    agentId_ = other.agentId_;
    connectionId_ = other.connectionId_;
    timestamp_ = other.timestamp_ != null ? other.timestamp_.Clone() : null;
    switch (other.PayloadCase) {
      case PayloadOneofCase.RegisterAgent:
        RegisterAgent = other.RegisterAgent.Clone();
        break;
      case PayloadOneofCase.Heartbeat:
        Heartbeat = other.Heartbeat.Clone();
        break;
      case PayloadOneofCase.ProcessStarted:
        ProcessStarted = other.ProcessStarted.Clone();
        break;
      case PayloadOneofCase.ProcessCompleted:
        ProcessCompleted = other.ProcessCompleted.Clone();
        break;
      case PayloadOneofCase.StreamData:
        StreamData = other.StreamData.Clone();
        break;
      case PayloadOneofCase.StreamClosed:
        StreamClosed = other.StreamClosed.Clone();
        break;
      case PayloadOneofCase.Diagnostic:
        Diagnostic = other.Diagnostic.Clone();
        break;
    }

    _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
  }

  [System.Diagnostics.DebuggerNonUserCode]
  [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public AgentMessage Clone() {
    return new AgentMessage(this);
  }

  /// <summary>Field number for the "request_id" field.</summary>
  public const int RequestIdFieldNumber = 1;
  private string requestId_ = "";
  [System.Diagnostics.DebuggerNonUserCode]
  [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public string RequestId {
    get { return requestId_; }
    set {
      requestId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
    }
  }

  /// <summary>Field number for the "agent_id" field.</summary>
  public const int AgentIdFieldNumber = 2;
  private string agentId_ = "";
  [System.Diagnostics.DebuggerNonUserCode]
  [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public string AgentId {
    get { return agentId_; }
    set {
      agentId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
    }
  }

  /// <summary>Field number for the "connection_id" field.</summary>
  public const int ConnectionIdFieldNumber = 3;
  private string connectionId_ = "";
  [System.Diagnostics.DebuggerNonUserCode]
  [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public string ConnectionId {
    get { return connectionId_; }
    set {
      connectionId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
    }
  }

  /// <summary>Field number for the "timestamp" field.</summary>
  public const int TimestampFieldNumber = 4;
  private global::Google.Protobuf.WellKnownTypes.Timestamp timestamp_;
  [System.Diagnostics.DebuggerNonUserCode]
  [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public global::Google.Protobuf.WellKnownTypes.Timestamp Timestamp {
    get { return timestamp_; }
    set {
      timestamp_ = value;
    }
  }

  /// <summary>Field number for the "register_agent" field.</summary>
  public const int RegisterAgentFieldNumber = 10;
  [System.Diagnostics.DebuggerNonUserCode]
  [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public global::Daldevel.Psu.Agent.Protocol.RegisterAgent RegisterAgent {
    get { return payloadCase_ == PayloadOneofCase.RegisterAgent ? (global::Daldevel.Psu.Agent.Protocol.RegisterAgent) payload_ : null; }
    set {
      payload_ = value;
      payloadCase_ = value == null ? PayloadOneofCase.None : PayloadOneofCase.RegisterAgent;
    }
  }

  /// <summary>Field number for the "heartbeat" field.</summary>
  public const int HeartbeatFieldNumber = 11;
  [System.Diagnostics.DebuggerNonUserCode]
  [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public global::Daldevel.Psu.Agent.Protocol.AgentHeartbeat Heartbeat {
    get { return payloadCase_ == PayloadOneofCase.Heartbeat ? (global::Daldevel.Psu.Agent.Protocol.AgentHeartbeat) payload_ : null; }
    set {
      payload_ = value;
      payloadCase_ = value == null ? PayloadOneofCase.None : PayloadOneofCase.Heartbeat;
    }
  }

  /// <summary>Field number for the "process_started" field.</summary>
  public const int ProcessStartedFieldNumber = 20;
  [System.Diagnostics.DebuggerNonUserCode]
  [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public global::Daldevel.Psu.Agent.Protocol.ProcessStarted ProcessStarted {
    get { return payloadCase_ == PayloadOneofCase.ProcessStarted ? (global::Daldevel.Psu.Agent.Protocol.ProcessStarted) payload_ : null; }
    set {
      payload_ = value;
      payloadCase_ = value == null ? PayloadOneofCase.None : PayloadOneofCase.ProcessStarted;
    }
  }

  /// <summary>Field number for the "process_completed" field.</summary>
  public const int ProcessCompletedFieldNumber = 21;
  [System.Diagnostics.DebuggerNonUserCode]
  [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public global::Daldevel.Psu.Agent.Protocol.ProcessCompleted ProcessCompleted {
    get { return payloadCase_ == PayloadOneofCase.ProcessCompleted ? (global::Daldevel.Psu.Agent.Protocol.ProcessCompleted) payload_ : null; }
    set {
      payload_ = value;
      payloadCase_ = value == null ? PayloadOneofCase.None : PayloadOneofCase.ProcessCompleted;
    }
  }

  /// <summary>Field number for the "stream_data" field.</summary>
  public const int StreamDataFieldNumber = 40;
  [System.Diagnostics.DebuggerNonUserCode]
  [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public global::Daldevel.Psu.Agent.Protocol.StreamData StreamData {
    get { return payloadCase_ == PayloadOneofCase.StreamData ? (global::Daldevel.Psu.Agent.Protocol.StreamData) payload_ : null; }
    set {
      payload_ = value;
      payloadCase_ = value == null ? PayloadOneofCase.None : PayloadOneofCase.StreamData;
    }
  }

  /// <summary>Field number for the "stream_closed" field.</summary>
  public const int StreamClosedFieldNumber = 41;
  [System.Diagnostics.DebuggerNonUserCode]
  [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public global::Daldevel.Psu.Agent.Protocol.StreamClosed StreamClosed {
    get { return payloadCase_ == PayloadOneofCase.StreamClosed ? (global::Daldevel.Psu.Agent.Protocol.StreamClosed) payload_ : null; }
    set {
      payload_ = value;
      payloadCase_ = value == null ? PayloadOneofCase.None : PayloadOneofCase.StreamClosed;
    }
  }

  /// <summary>Field number for the "diagnostic" field.</summary>
  public const int DiagnosticFieldNumber = 50;
  [System.Diagnostics.DebuggerNonUserCode]
  [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public global::Daldevel.Psu.Agent.Protocol.AgentDiagnostic Diagnostic {
    get { return payloadCase_ == PayloadOneofCase.Diagnostic ? (global::Daldevel.Psu.Agent.Protocol.AgentDiagnostic) payload_ : null; }
    set {
      payload_ = value;
      payloadCase_ = value == null ? PayloadOneofCase.None : PayloadOneofCase.Diagnostic;
    }
  }

  private object payload_;
  /// <summary>Enum of possible cases for the "payload" oneof.</summary>
  public enum PayloadOneofCase {
    None = 0,
    RegisterAgent = 10,
    Heartbeat = 11,
    ProcessStarted = 20,
    ProcessCompleted = 21,
    StreamData = 40,
    StreamClosed = 41,
    Diagnostic = 50,
  }
  private PayloadOneofCase payloadCase_;
  [System.Diagnostics.DebuggerNonUserCode]
  [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public PayloadOneofCase PayloadCase {
    get { return payloadCase_; }
  }

  [System.Diagnostics.DebuggerNonUserCode]
  [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public void ClearPayload() {
    payloadCase_ = PayloadOneofCase.None;
    payload_ = null;
  }

  [System.Diagnostics.DebuggerNonUserCode]
  [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public override bool Equals(object other) {
    return Equals(other as AgentMessage);
  }

  [System.Diagnostics.DebuggerNonUserCode]
  [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public bool Equals(AgentMessage other) {
    if (ReferenceEquals(other, null)) {
      return false;
    }
    if (ReferenceEquals(other, this)) {
      return true;
    }
    if (RequestId != other.RequestId) return false;
    if (AgentId != other.AgentId) return false;
    if (ConnectionId != other.ConnectionId) return false;
    if (!object.Equals(Timestamp, other.Timestamp)) return false;
    if (!object.Equals(RegisterAgent, other.RegisterAgent)) return false;
    if (!object.Equals(Heartbeat, other.Heartbeat)) return false;
    if (!object.Equals(ProcessStarted, other.ProcessStarted)) return false;
    if (!object.Equals(ProcessCompleted, other.ProcessCompleted)) return false;
    if (!object.Equals(StreamData, other.StreamData)) return false;
    if (!object.Equals(StreamClosed, other.StreamClosed)) return false;
    if (!object.Equals(Diagnostic, other.Diagnostic)) return false;
    if (PayloadCase != other.PayloadCase) return false;
    return Equals(_unknownFields, other._unknownFields);
  }

  [System.Diagnostics.DebuggerNonUserCode]
  [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public override int GetHashCode() {
    int hash = 1;
    if (RequestId.Length != 0) hash ^= RequestId.GetHashCode();
    if (AgentId.Length != 0) hash ^= AgentId.GetHashCode();
    if (ConnectionId.Length != 0) hash ^= ConnectionId.GetHashCode();
    if (timestamp_ != null) hash ^= Timestamp.GetHashCode();
    if (payloadCase_ == PayloadOneofCase.RegisterAgent) hash ^= RegisterAgent.GetHashCode();
    if (payloadCase_ == PayloadOneofCase.Heartbeat) hash ^= Heartbeat.GetHashCode();
    if (payloadCase_ == PayloadOneofCase.ProcessStarted) hash ^= ProcessStarted.GetHashCode();
    if (payloadCase_ == PayloadOneofCase.ProcessCompleted) hash ^= ProcessCompleted.GetHashCode();
    if (payloadCase_ == PayloadOneofCase.StreamData) hash ^= StreamData.GetHashCode();
    if (payloadCase_ == PayloadOneofCase.StreamClosed) hash ^= StreamClosed.GetHashCode();
    if (payloadCase_ == PayloadOneofCase.Diagnostic) hash ^= Diagnostic.GetHashCode();
    hash ^= (int) payloadCase_;
    if (_unknownFields != null) {
      hash ^= _unknownFields.GetHashCode();
    }
    return hash;
  }

  [System.Diagnostics.DebuggerNonUserCode]
  [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public override string ToString() {
    return pb::JsonFormatter.ToDiagnosticString(this);
  }

  [System.Diagnostics.DebuggerNonUserCode]
  [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public void WriteTo(pb::CodedOutputStream output) {
    output.WriteRawMessage(this);
  }
  [System.Diagnostics.DebuggerNonUserCode]
  [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
    if (RequestId.Length != 0) {
      output.WriteRawTag(10);
      output.WriteString(RequestId);
    }
    if (AgentId.Length != 0) {
      output.WriteRawTag(18);
      output.WriteString(AgentId);
    }
    if (ConnectionId.Length != 0) {
      output.WriteRawTag(26);
      output.WriteString(ConnectionId);
    }
    if (timestamp_ != null) {
      output.WriteRawTag(34);
      output.WriteMessage(Timestamp);
    }
    if (payloadCase_ == PayloadOneofCase.RegisterAgent) {
      output.WriteRawTag(82);
      output.WriteMessage(RegisterAgent);
    }
    if (payloadCase_ == PayloadOneofCase.Heartbeat) {
      output.WriteRawTag(90);
      output.WriteMessage(Heartbeat);
    }
    if (payloadCase_ == PayloadOneofCase.ProcessStarted) {
      output.WriteRawTag(162, 1);
      output.WriteMessage(ProcessStarted);
    }
    if (payloadCase_ == PayloadOneofCase.ProcessCompleted) {
      output.WriteRawTag(170, 1);
      output.WriteMessage(ProcessCompleted);
    }
    if (payloadCase_ == PayloadOneofCase.StreamData) {
      output.WriteRawTag(194, 2);
      output.WriteMessage(StreamData);
    }
    if (payloadCase_ == PayloadOneofCase.StreamClosed) {
      output.WriteRawTag(202, 2);
      output.WriteMessage(StreamClosed);
    }
    if (payloadCase_ == PayloadOneofCase.Diagnostic) {
      output.WriteRawTag(146, 3);
      output.WriteMessage(Diagnostic);
    }
    if (_unknownFields != null) {
      _unknownFields.WriteTo(ref output);
    }
  }

  [System.Diagnostics.DebuggerNonUserCode]
  [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public int CalculateSize() {
    int size = 0;
    if (RequestId.Length != 0) {
      size += 1 + pb::CodedOutputStream.ComputeStringSize(RequestId);
    }
    if (AgentId.Length != 0) {
      size += 1 + pb::CodedOutputStream.ComputeStringSize(AgentId);
    }
    if (ConnectionId.Length != 0) {
      size += 1 + pb::CodedOutputStream.ComputeStringSize(ConnectionId);
    }
    if (timestamp_ != null) {
      size += 1 + pb::CodedOutputStream.ComputeMessageSize(Timestamp);
    }
    if (payloadCase_ == PayloadOneofCase.RegisterAgent) {
      size += 1 + pb::CodedOutputStream.ComputeMessageSize(RegisterAgent);
    }
    if (payloadCase_ == PayloadOneofCase.Heartbeat) {
      size += 1 + pb::CodedOutputStream.ComputeMessageSize(Heartbeat);
    }
    if (payloadCase_ == PayloadOneofCase.ProcessStarted) {
      size += 2 + pb::CodedOutputStream.ComputeMessageSize(ProcessStarted);
    }
    if (payloadCase_ == PayloadOneofCase.ProcessCompleted) {
      size += 2 + pb::CodedOutputStream.ComputeMessageSize(ProcessCompleted);
    }
    if (payloadCase_ == PayloadOneofCase.StreamData) {
      size += 2 + pb::CodedOutputStream.ComputeMessageSize(StreamData);
    }
    if (payloadCase_ == PayloadOneofCase.StreamClosed) {
      size += 2 + pb::CodedOutputStream.ComputeMessageSize(StreamClosed);
    }
    if (payloadCase_ == PayloadOneofCase.Diagnostic) {
      size += 2 + pb::CodedOutputStream.ComputeMessageSize(Diagnostic);
    }
    if (_unknownFields != null) {
      size += _unknownFields.CalculateSize();
    }
    return size;
  }

  [System.Diagnostics.DebuggerNonUserCode]
  [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public void MergeFrom(AgentMessage other) {
    if (other == null) {
      return;
    }
    if (other.RequestId.Length != 0) {
      RequestId = other.RequestId;
    }
    if (other.AgentId.Length != 0) {
      AgentId = other.AgentId;
    }
    if (other.ConnectionId.Length != 0) {
      ConnectionId = other.ConnectionId;
    }
    if (other.timestamp_ != null) {
      if (timestamp_ == null) {
        Timestamp = new global::Google.Protobuf.WellKnownTypes.Timestamp();
      }
      Timestamp.MergeFrom(other.Timestamp);
    }
    switch (other.PayloadCase) {
      case PayloadOneofCase.RegisterAgent:
        if (RegisterAgent == null) {
          RegisterAgent = new global::Daldevel.Psu.Agent.Protocol.RegisterAgent();
        }
        RegisterAgent.MergeFrom(other.RegisterAgent);
        break;
      case PayloadOneofCase.Heartbeat:
        if (Heartbeat == null) {
          Heartbeat = new global::Daldevel.Psu.Agent.Protocol.AgentHeartbeat();
        }
        Heartbeat.MergeFrom(other.Heartbeat);
        break;
      case PayloadOneofCase.ProcessStarted:
        if (ProcessStarted == null) {
          ProcessStarted = new global::Daldevel.Psu.Agent.Protocol.ProcessStarted();
        }
        ProcessStarted.MergeFrom(other.ProcessStarted);
        break;
      case PayloadOneofCase.ProcessCompleted:
        if (ProcessCompleted == null) {
          ProcessCompleted = new global::Daldevel.Psu.Agent.Protocol.ProcessCompleted();
        }
        ProcessCompleted.MergeFrom(other.ProcessCompleted);
        break;
      case PayloadOneofCase.StreamData:
        if (StreamData == null) {
          StreamData = new global::Daldevel.Psu.Agent.Protocol.StreamData();
        }
        StreamData.MergeFrom(other.StreamData);
        break;
      case PayloadOneofCase.StreamClosed:
        if (StreamClosed == null) {
          StreamClosed = new global::Daldevel.Psu.Agent.Protocol.StreamClosed();
        }
        StreamClosed.MergeFrom(other.StreamClosed);
        break;
      case PayloadOneofCase.Diagnostic:
        if (Diagnostic == null) {
          Diagnostic = new global::Daldevel.Psu.Agent.Protocol.AgentDiagnostic();
        }
        Diagnostic.MergeFrom(other.Diagnostic);
        break;
    }

    _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
  }

  [System.Diagnostics.DebuggerNonUserCode]
  [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public void MergeFrom(pb::CodedInputStream input) {
    input.ReadRawMessage(this);
  }
  [System.Diagnostics.DebuggerNonUserCode]
  [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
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
          RequestId = input.ReadString();
          break;
        }
        case 18: {
          AgentId = input.ReadString();
          break;
        }
        case 26: {
          ConnectionId = input.ReadString();
          break;
        }
        case 34: {
          if (timestamp_ == null) {
            Timestamp = new global::Google.Protobuf.WellKnownTypes.Timestamp();
          }
          input.ReadMessage(Timestamp);
          break;
        }
        case 82: {
          global::Daldevel.Psu.Agent.Protocol.RegisterAgent subBuilder = new global::Daldevel.Psu.Agent.Protocol.RegisterAgent();
          if (payloadCase_ == PayloadOneofCase.RegisterAgent) {
            subBuilder.MergeFrom(RegisterAgent);
          }
          input.ReadMessage(subBuilder);
          RegisterAgent = subBuilder;
          break;
        }
        case 90: {
          global::Daldevel.Psu.Agent.Protocol.AgentHeartbeat subBuilder = new global::Daldevel.Psu.Agent.Protocol.AgentHeartbeat();
          if (payloadCase_ == PayloadOneofCase.Heartbeat) {
            subBuilder.MergeFrom(Heartbeat);
          }
          input.ReadMessage(subBuilder);
          Heartbeat = subBuilder;
          break;
        }
        case 162: {
          global::Daldevel.Psu.Agent.Protocol.ProcessStarted subBuilder = new global::Daldevel.Psu.Agent.Protocol.ProcessStarted();
          if (payloadCase_ == PayloadOneofCase.ProcessStarted) {
            subBuilder.MergeFrom(ProcessStarted);
          }
          input.ReadMessage(subBuilder);
          ProcessStarted = subBuilder;
          break;
        }
        case 170: {
          global::Daldevel.Psu.Agent.Protocol.ProcessCompleted subBuilder = new global::Daldevel.Psu.Agent.Protocol.ProcessCompleted();
          if (payloadCase_ == PayloadOneofCase.ProcessCompleted) {
            subBuilder.MergeFrom(ProcessCompleted);
          }
          input.ReadMessage(subBuilder);
          ProcessCompleted = subBuilder;
          break;
        }
        case 322: {
          global::Daldevel.Psu.Agent.Protocol.StreamData subBuilder = new global::Daldevel.Psu.Agent.Protocol.StreamData();
          if (payloadCase_ == PayloadOneofCase.StreamData) {
            subBuilder.MergeFrom(StreamData);
          }
          input.ReadMessage(subBuilder);
          StreamData = subBuilder;
          break;
        }
        case 330: {
          global::Daldevel.Psu.Agent.Protocol.StreamClosed subBuilder = new global::Daldevel.Psu.Agent.Protocol.StreamClosed();
          if (payloadCase_ == PayloadOneofCase.StreamClosed) {
            subBuilder.MergeFrom(StreamClosed);
          }
          input.ReadMessage(subBuilder);
          StreamClosed = subBuilder;
          break;
        }
        case 402: {
          global::Daldevel.Psu.Agent.Protocol.AgentDiagnostic subBuilder = new global::Daldevel.Psu.Agent.Protocol.AgentDiagnostic();
          if (payloadCase_ == PayloadOneofCase.Diagnostic) {
            subBuilder.MergeFrom(Diagnostic);
          }
          input.ReadMessage(subBuilder);
          Diagnostic = subBuilder;
          break;
        }
      }
    }
  }
}

}
