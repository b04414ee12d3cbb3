#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbr = global::Google.Protobuf.Reflection;
namespace Daldevel.Psu.Agent.Protocol {

  /// <summary>
  /// Static holder with no instance state; it owns the one shared FileDescriptor for the message
  /// types listed in its constructor.
  /// </summary>
  public static class AgentReflection {

    #region Descriptor
    /// <summary>
    /// Reading this triggers the static constructor if it has not run yet, so a caller always gets
    /// the fully built descriptor; if construction failed, the read throws instead of returning.
    /// </summary>
    public static pbr::FileDescriptor Descriptor {
      get { return descriptor; }
    }
    /// <summary>
    /// Written only once, in the static constructor; nothing else in the shown code assigns it.
    /// </summary>
    private static pbr::FileDescriptor descriptor;

    /// <summary>
    /// The runtime runs this at most once, before the first access to a static member, and
    /// serializes concurrent first accesses, so no locking is needed. If decoding or building
    /// throws, the type stays unusable and every later access to Descriptor throws
    /// TypeInitializationException.
    /// </summary>
    static AgentReflection() {
      // string.Concat joins the short pieces into one Base64 text before decoding, so the pieces
      // only mean something together. Changing any piece changes the decoded descriptor, and
      // malformed Base64 makes FromBase64String throw FormatException inside the static
      // constructor.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "ChJQcm90b3MvYWdlbnQucHJvdG8SHGRldm9sdXRpb25zLnBzdS5hZ2VudC5w",
            "b2MudjEaH2dvb2dsZS9wcm90b2J1Zi90aW1lc3RhbXAucHJvdG8i8AQKDEFn",
            "ZW50TWVzc2FnZRISCgpyZXF1ZXN0X2lkGAEgASgJEhAKCGFnZW50X2lkGAIg",
            "ASgJEhUKDWNvbm5lY3Rpb25faWQYAyABKAkSLQoJdGltZXN0YW1wGAQgASgL",
            "MhouZ29vZ2xlLnByb3RvYnVmLlRpbWVzdGFtcBJFCg5yZWdpc3Rlcl9hZ2Vu",
            "dBgKIAEoCzIrLmRldm9sdXRpb25zLnBzdS5hZ2VudC5wb2MudjEuUmVnaXN0",
            "ZXJBZ2VudEgAEkEKCWhlYXJ0YmVhdBgLIAEoCzIsLmRldm9sdXRpb25zLnBz",
            "dS5hZ2VudC5wb2MudjEuQWdlbnRIZWFydGJlYXRIABJHCg9wcm9jZXNzX3N0",
            "YXJ0ZWQYFCABKAsyLC5kZXZvbHV0aW9ucy5wc3UuYWdlbnQucG9jLnYxLlBy",
            "b2Nlc3NTdGFydGVkSAASSwoRcHJvY2Vzc19jb21wbGV0ZWQYFSABKAsyLi5k",
            "ZXZvbHV0aW9ucy5wc3UuYWdlbnQucG9jLnYxLlByb2Nlc3NDb21wbGV0ZWRI",
            "ABI/CgtzdHJlYW1fZGF0YRgoIAEoCzIoLmRldm9sdXRpb25zLnBzdS5hZ2Vu",
            "dC5wb2MudjEuU3RyZWFtRGF0YUgAEkMKDXN0cmVhbV9jbG9zZWQYKSABKAsy",
            "Ki5kZXZvbHV0aW9ucy5wc3UuYWdlbnQucG9jLnYxLlN0cmVhbUNsb3NlZEgA",
            "EkMKCmRpYWdub3N0aWMYMiABKAsyLS5kZXZvbHV0aW9ucy5wc3UuYWdlbnQu",
            "cG9jLnYxLkFnZW50RGlhZ25vc3RpY0gAQgkKB3BheWxvYWQikwQKDVNlcnZl",
            "ck1lc3NhZ2USEgoKcmVxdWVzdF9pZBgBIAEoCRIVCg1jb25uZWN0aW9uX2lk",
            "GAIgASgJEi0KCXRpbWVzdGFtcBgDIAEoCzIaLmdvb2dsZS5wcm90b2J1Zi5U",
            "aW1lc3RhbXASSwoRcmVnaXN0ZXJfYWNjZXB0ZWQYCiABKAsyLi5kZXZvbHV0",
            "aW9ucy5wc3UuYWdlbnQucG9jLnYxLlJlZ2lzdGVyQWNjZXB0ZWRIABJCCglo",
            "ZWFydGJlYXQYCyABKAsyLS5kZXZvbHV0aW9ucy5wc3UuYWdlbnQucG9jLnYx",
            "LlNlcnZlckhlYXJ0YmVhdEgAEkMKDXN0YXJ0X3Byb2Nlc3MYFCABKAsyKi5k",
            "ZXZvbHV0aW9ucy5wc3UuYWdlbnQucG9jLnYxLlN0YXJ0UHJvY2Vzc0gAEkEK",
            "DHN0b3BfcHJvY2VzcxgVIAEoCzIpLmRldm9sdXRpb25zLnBzdS5hZ2VudC5w",
            "b2MudjEuU3RvcFByb2Nlc3NIABI/CgtzdHJlYW1fZGF0YRgoIAEoCzIoLmRl",
            "dm9sdXRpb25zLnBzdS5hZ2VudC5wb2MudjEuU3RyZWFtRGF0YUgAEkMKDXN0",
            "cmVhbV9jbG9zZWQYKSABKAsyKi5kZXZvbHV0aW9ucy5wc3UuYWdlbnQucG9j",
            "LnYxLlN0cmVhbUNsb3NlZEgAQgkKB3BheWxvYWQiyAIKDVJlZ2lzdGVyQWdl",
            "bnQSEAoIYWdlbnRfaWQYASABKAkSEwoLaW5zdGFuY2VfaWQYAiABKAkSFAoM",
            "ZGlzcGxheV9uYW1lGAMgASgJEhQKDG1hY2hpbmVfbmFtZRgEIAEoCRIKCgJv",
            "cxgFIAEoCRIUCgxhcmNoaXRlY3R1cmUYBiABKAkSFQoNYWdlbnRfdmVyc2lv",
            "bhgHIAEoCRIYChBwcm90b2NvbF92ZXJzaW9uGAggASgJEkMKDGNhcGFiaWxp",
            "dGllcxgJIAMoCzItLmRldm9sdXRpb25zLnBzdS5hZ2VudC5wb2MudjEuQWdl",
            "bnRDYXBhYmlsaXR5EkwKE3Bvd2Vyc2hlbGxfcnVudGltZXMYCiADKAsyLy5k",
            "ZXZvbHV0aW9ucy5wc3UuYWdlbnQucG9jLnYxLlBvd2VyU2hlbGxSdW50aW1l",
            "IikKEFJlZ2lzdGVyQWNjZXB0ZWQSFQoNY29ubmVjdGlvbl9pZBgBIAEoCSIw",
            "Cg9BZ2VudENhcGFiaWxpdHkSDAoEbmFtZRgBIAEoCRIPCgd2ZXJzaW9uGAIg",
            "ASgJIn8KEVBvd2VyU2hlbGxSdW50aW1lEhIKCnJ1bnRpbWVfaWQYASABKAkS",
            "DAoEa2luZBgCIAEoCRIPCgd2ZXJzaW9uGAMgASgJEhcKD2V4ZWN1dGFibGVf",
            "cGF0aBgEIAEoCUoECAUQBlIYc3VwcG9ydHNfbmFtZWRfcGlwZV9wc3JwIi0K",
            "DkFnZW50SGVhcnRiZWF0EhsKE3J1bm5pbmdfcHJvY2Vzc19pZHMYASADKAki",
            "EQoPU2VydmVySGVhcnRiZWF0IpUDCgxTdGFydFByb2Nlc3MSFgoOY29ycmVs",
            "YXRpb25faWQYASABKAkSEQoJc3RyZWFtX2lkGAIgASgJEhIKCmV4ZWN1dGFi",
            "bGUYBCABKAkSEQoJYXJndW1lbnRzGAUgAygJEhkKEXdvcmtpbmdfZGlyZWN0",
            "b3J5GAYgASgJElAKC2Vudmlyb25tZW50GAcgAygLMjsuZGV2b2x1dGlvbnMu",
            "cHN1LmFnZW50LnBvYy52MS5TdGFydFByb2Nlc3MuRW52aXJvbm1lbnRFbnRy",
            "eRJKCghtZXRhZGF0YRgIIAMoCzI4LmRldm9sdXRpb25zLnBzdS5hZ2VudC5w",
            "b2MudjEuU3RhcnRQcm9jZXNzLk1ldGFkYXRhRW50cnkaMgoQRW52aXJvbm1l",
            "bnRFbnRyeRILCgNrZXkYASABKAkSDQoFdmFsdWUYAiABKAk6AjgBGi8KDU1l",
            "dGFkYXRhRW50cnkSCwoDa2V5GAEgASgJEg0KBXZhbHVlGAIgASgJOgI4AUoE",
            "CAMQBFIPbmFtZWRfcGlwZV9uYW1lIjsKC1N0b3BQcm9jZXNzEhYKDmNvcnJl",
            "bGF0aW9uX2lkGAEgASgJEhQKDGtpbGxfcHJvY2VzcxgDIAEoCCI8Cg5Qcm9j",
            "ZXNzU3RhcnRlZBIWCg5jb3JyZWxhdGlvbl9pZBgBIAEoCRISCgpwcm9jZXNz",
            "X2lkGAMgASgFImYKEFByb2Nlc3NDb21wbGV0ZWQSFgoOY29ycmVsYXRpb25f",
            "aWQYASABKAkSEQoJZXhpdF9jb2RlGAMgASgFEhAKCGNhbmNlbGVkGAQgASgI",
            "EhUKDWVycm9yX21lc3NhZ2UYBSABKAkiVgoKU3RyZWFtRGF0YRIRCglzdHJl",
            "YW1faWQYASABKAkSEAoIc2VxdWVuY2UYAiABKAQSDAoEZGF0YRgDIAEoDBIV",
            "Cg1lbmRfb2Zfc3RyZWFtGAQgASgIIkAKDFN0cmVhbUNsb3NlZBIRCglzdHJl",
            "YW1faWQYASABKAkSDgoGcmVhc29uGAIgASgJEg0KBWVycm9yGAMgASgIIrcB",
            "Cg9BZ2VudERpYWdub3N0aWMSDQoFbGV2ZWwYASABKAkSDwoHbWVzc2FnZRgC",
            "IAEoCRJRCgpwcm9wZXJ0aWVzGAMgAygLMj0uZGV2b2x1dGlvbnMucHN1LmFn",
            "ZW50LnBvYy52MS5BZ2VudERpYWdub3N0aWMuUHJvcGVydGllc0VudHJ5GjEK",
            "D1Byb3BlcnRpZXNFbnRyeRILCgNrZXkYASABKAkSDQoFdmFsdWUYAiABKAk6",
            "AjgBMnYKDEFnZW50Q29udHJvbBJmCgdDb25uZWN0EiouZGV2b2x1dGlvbnMu",
            "cHN1LmFnZW50LnBvYy52MS5BZ2VudE1lc3NhZ2UaKy5kZXZvbHV0aW9ucy5w",
            "c3UuYWdlbnQucG9jLnYxLlNlcnZlck1lc3NhZ2UoATABQiGqAh5EZXZvbHV0",
            "aW9ucy5Qc3UuQWdlbnQuUHJvdG9jb2xiBnByb3RvMw=="));
      // FromGeneratedCode parses the bytes, resolves type references against the dependency array,
      // and pairs each GeneratedClrTypeInfo with a message by position, so entry order and
      // property-name order must match the serialized messages and fields. Timestamp is listed as
      // a dependency because AgentMessage and ServerMessage each carry a Timestamp field. Those
      // two also group their payload cases under one oneof named Payload. The trailing arrays on
      // StartProcess (two slots) and AgentDiagnostic (one slot) hold null for nested types that
      // have no CLR class of their own.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { global::Google.Protobuf.WellKnownTypes.TimestampReflection.Descriptor, },
          new pbr::GeneratedClrTypeInfo(null, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(AgentMessage), AgentMessage.Parser, new[]{ "RequestId", "AgentId", "ConnectionId", "Timestamp", "RegisterAgent", "Heartbeat", "ProcessStarted", "ProcessCompleted", "StreamData", "StreamClosed", "Diagnostic" }, new[]{ "Payload" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(ServerMessage), ServerMessage.Parser, new[]{ "RequestId", "ConnectionId", "Timestamp", "RegisterAccepted", "Heartbeat", "StartProcess", "StopProcess", "StreamData", "StreamClosed" }, new[]{ "Payload" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(RegisterAgent), RegisterAgent.Parser, new[]{ "AgentId", "InstanceId", "DisplayName", "MachineName", "Os", "Architecture", "AgentVersion", "ProtocolVersion", "Capabilities", "PowershellRuntimes" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(RegisterAccepted), RegisterAccepted.Parser, new[]{ "ConnectionId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(AgentCapability), AgentCapability.Parser, new[]{ "Name", "Version" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(PowerShellRuntime), PowerShellRuntime.Parser, new[]{ "RuntimeId", "Kind", "Version", "ExecutablePath" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(AgentHeartbeat), AgentHeartbeat.Parser, new[]{ "RunningProcessIds" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(ServerHeartbeat), ServerHeartbeat.Parser, null, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(StartProcess), StartProcess.Parser, new[]{ "CorrelationId", "StreamId", "Executable", "Arguments", "WorkingDirectory", "Environment", "Metadata" }, null, null, null, new pbr::GeneratedClrTypeInfo[] { null, null, }),
            new pbr::GeneratedClrTypeInfo(typeof(StopProcess), StopProcess.Parser, new[]{ "CorrelationId", "KillProcess" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(ProcessStarted), ProcessStarted.Parser, new[]{ "CorrelationId", "ProcessId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(ProcessCompleted), ProcessCompleted.Parser, new[]{ "CorrelationId", "ExitCode", "Canceled", "ErrorMessage" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(StreamData), StreamData.Parser, new[]{ "StreamId", "Sequence", "Data", "EndOfStream" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(StreamClosed), StreamClosed.Parser, new[]{ "StreamId", "Reason", "Error" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(AgentDiagnostic), AgentDiagnostic.Parser, new[]{ "Level", "Message", "Properties" }, null, null, null, new pbr::GeneratedClrTypeInfo[] { null, })
          }));
    }
    #endregion

  }
}

#endregion Designer generated code
