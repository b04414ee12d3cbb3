/*
 * Builds, once per process, the protobuf file descriptor that gives the message classes their
 * schema. A static constructor decodes an embedded base64 serialized descriptor and links it
 * against CommonReflection.Descriptor as an imported dependency. It then registers each generated
 * CLR type with its parser and property names. The message classes' static Descriptor properties
 * read MessageTypes[n] from the result, so the order of the type list here fixes which index each
 * class has to use.
 */
#pragma warning disable CS0414, CS1591
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace UniversalAutomationProtocol {
  /// <summary>
  /// Reading Descriptor, directly or through a message class's Descriptor property, triggers the
  /// static constructor; the runtime runs it once and blocks other threads until it finishes.
  /// </summary>
  public static class ProtocolReflection {

    #region Descriptor
    /// <summary>
    /// Assigned only in the static constructor and never changed afterwards.
    /// </summary>
    private static pbr::FileDescriptor descriptor;

    public static pbr::FileDescriptor Descriptor {
      get { return descriptor; }
    }

    /// <summary>
    /// Runs before the first access to any static member, so outside callers never see Descriptor
    /// unset.
    /// </summary>
    static ProtocolReflection() {
      // The pieces are joined and base64-decoded into the serialized descriptor bytes; they must
      // stay byte-for-byte as they are, since the field numbers and types the parsers rely on come
      // from this data.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "ChVwcm90b3MvcHJvdG9jb2wucHJvdG8SG1VuaXZlcnNhbEF1dG9tYXRpb25Q",
            "cm90b2NvbBoTcHJvdG9zL2NvbW1vbi5wcm90byIpChZyZXF1ZXN0RmVlZGJh",
            "Y2tSZXF1ZXN0Eg8KB21lc3NhZ2UYASABKAkiOwoXcmVxdWVzdEZlZWRiYWNr",
            "UmVzcG9uc2USEAoIcmVzcG9uc2UYASABKAkSDgoGY2FuY2VsGAIgASgIIpEB",
            "ChVyZXBvcnRQcm9ncmVzc1JlcXVlc3QSEAoIYWN0aXZpdHkYASABKAkSGAoQ",
            "Y3VycmVudE9wZXJhdGlvbhgCIAEoCRIXCg9wZXJjZW50Q29tcGxldGUYAyAB",
            "KAUSGAoQc2Vjb25kc1JlbWFpbmluZxgEIAEoBRIZChFzdGF0dXNEZXNjcmlw",
            "dGlvbhgFIAEoCSI/ChB3cml0ZUhvc3RSZXF1ZXN0Eg8KB21lc3NhZ2UYASAB",
            "KAkSDAoEdHlwZRgCIAEoCRIMCgRkYXRhGAMgASgJIisKFXJlcG9ydFJ1bnNw",
            "YWNlUmVxdWVzdBISCgpydW5zcGFjZUlkGAEgASgFIicKEWNsaWVudFBvcnRS",
            "ZXF1ZXN0EhIKCmNsaWVudFBvcnQYASABKAUiSwoPc2NyaXB0UGFyYW1ldGVy",
            "EgwKBG5hbWUYASABKAkSDQoFdmFsdWUYAiABKAkSDAoEdHlwZRgDIAEoCRIN",
            "CgV2YXVsdBgEIAEoCSLDAgoUZXhlY3V0ZVNjcmlwdFJlcXVlc3QSQAoKcGFy",
            "YW1ldGVycxgBIAMoCzIsLlVuaXZlcnNhbEF1dG9tYXRpb25Qcm90b2NvbC5z",
            "Y3JpcHRQYXJhbWV0ZXISEAoIcGFyZW50SWQYAiABKAMSEAoIYXBwVG9rZW4Y",
            "AyABKAkSDgoGYXBpVXJsGAQgASgJEg0KBWRlYnVnGAUgASgIEgwKBHBvcnQY",
            "BiABKAUSEwoLZXJyb3JBY3Rpb24YByABKAUSFAoMY29tcHV0ZXJOYW1lGAgg",
            "ASgJEg8KB3ZlcmJvc2UYCSABKAgSEgoKaW5mb0FjdGlvbhgKIAEoBRIqCgtl",
            "bnZpcm9ubWVudBgLIAEoCzIVLmV4ZWN1dGlvbkVudmlyb25tZW50EhwKCXZh",
            "cmlhYmxlcxgMIAMoCzIJLnZhcmlhYmxlIooBChVleGVjdXRlU2NyaXB0UmVz",
            "cG9uc2USDwoHc3VjY2VzcxgBIAEoCBINCgVlcnJvchgCIAEoCRI/CgxzY3Jp",
            "cHRPdXRwdXQYAyADKAsyKS5Vbml2ZXJzYWxBdXRvbWF0aW9uUHJvdG9jb2wu",
            "c2NyaXB0T3V0cHV0EhAKCGNhbmNlbGVkGAQgASgIIioKDHNjcmlwdE91dHB1",
            "dBIMCgRkYXRhGAEgASgJEgwKBHR5cGUYAiABKAkywQMKH1VuaXZlcnNhbERh",
            "c2hib2FyZENsaWVudFNlcnZpY2USKgoMc2V0QWdlbnRQb3J0EgouYWdlbnRQ",
            "b3J0GgwubnVsbE1lc3NhZ2UiABJGCgV3cml0ZRItLlVuaXZlcnNhbEF1dG9t",
            "YXRpb25Qcm90b2NvbC53cml0ZUhvc3RSZXF1ZXN0GgwubnVsbE1lc3NhZ2Ui",
            "ABJUCg5yZXBvcnRQcm9ncmVzcxIyLlVuaXZlcnNhbEF1dG9tYXRpb25Qcm90",
            "b2NvbC5yZXBvcnRQcm9ncmVzc1JlcXVlc3QaDC5udWxsTWVzc2FnZSIAElQK",
            "DnJlcG9ydFJ1bnNwYWNlEjIuVW5pdmVyc2FsQXV0b21hdGlvblByb3RvY29s",
            "LnJlcG9ydFJ1bnNwYWNlUmVxdWVzdBoMLm51bGxNZXNzYWdlIgASfgoPcmVx",
            "dWVzdEZlZWRiYWNrEjMuVW5pdmVyc2FsQXV0b21hdGlvblByb3RvY29sLnJl",
            "cXVlc3RGZWVkYmFja1JlcXVlc3QaNC5Vbml2ZXJzYWxBdXRvbWF0aW9uUHJv",
            "dG9jb2wucmVxdWVzdEZlZWRiYWNrUmVzcG9uc2UiADLvAQoYVW5pdmVyc2Fs",
            "RGFzaGJvYXJkU2VydmVyEngKDUV4ZWN1dGVTY3JpcHQSMS5Vbml2ZXJzYWxB",
            "dXRvbWF0aW9uUHJvdG9jb2wuZXhlY3V0ZVNjcmlwdFJlcXVlc3QaMi5Vbml2",
            "ZXJzYWxBdXRvbWF0aW9uUHJvdG9jb2wuZXhlY3V0ZVNjcmlwdFJlc3BvbnNl",
            "IgASKQoJQ2FuY2VsSm9iEgwubnVsbE1lc3NhZ2UaDC5udWxsTWVzc2FnZSIA",
            "Ei4KDlNodXRkb3duU2VydmVyEgwubnVsbE1lc3NhZ2UaDC5udWxsTWVzc2Fn",
            "ZSIAYgZwcm90bzM="));
      // FromGeneratedCode needs CommonReflection.Descriptor built as a dependency, which makes
      // that class's static constructor run first. Each GeneratedClrTypeInfo entry binds one
      // message type, in the same order as the messages inside the descriptor bytes. Each
      // property-name array lists the C# properties in field order, for example "Response" then
      // "Cancel" for fields 1 and 2. The trailing nulls on each entry register no oneofs or nested
      // types for it. An entry out of order, or a misspelled property name, would attach
      // reflection to the wrong member.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { CommonReflection.Descriptor, },
          new pbr::GeneratedClrTypeInfo(null, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::UniversalAutomationProtocol.requestFeedbackRequest), global::UniversalAutomationProtocol.requestFeedbackRequest.Parser, new[]{ "Message" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::UniversalAutomationProtocol.requestFeedbackResponse), global::UniversalAutomationProtocol.requestFeedbackResponse.Parser, new[]{ "Response", "Cancel" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::UniversalAutomationProtocol.reportProgressRequest), global::UniversalAutomationProtocol.reportProgressRequest.Parser, new[]{ "Activity", "CurrentOperation", "PercentComplete", "SecondsRemaining", "StatusDescription" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::UniversalAutomationProtocol.writeHostRequest), global::UniversalAutomationProtocol.writeHostRequest.Parser, new[]{ "Message", "Type", "Data" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::UniversalAutomationProtocol.reportRunspaceRequest), global::UniversalAutomationProtocol.reportRunspaceRequest.Parser, new[]{ "RunspaceId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::UniversalAutomationProtocol.clientPortRequest), global::UniversalAutomationProtocol.clientPortRequest.Parser, new[]{ "ClientPort" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::UniversalAutomationProtocol.scriptParameter), global::UniversalAutomationProtocol.scriptParameter.Parser, new[]{ "Name", "Value", "Type", "Vault" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::UniversalAutomationProtocol.executeScriptRequest), global::UniversalAutomationProtocol.executeScriptRequest.Parser, new[]{ "Parameters", "ParentId", "AppToken", "ApiUrl", "Debug", "Port", "ErrorAction", "ComputerName", "Verbose", "InfoAction", "Environment", "Variables" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::UniversalAutomationProtocol.executeScriptResponse), global::UniversalAutomationProtocol.executeScriptResponse.Parser, new[]{ "Success", "Error", "ScriptOutput", "Canceled" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::UniversalAutomationProtocol.scriptOutput), global::UniversalAutomationProtocol.scriptOutput.Parser, new[]{ "Data", "Type" }, null, null, null, null)
          }));
    }
    #endregion
  }
}

#endregion Designer generated code
