#pragma warning disable 1591, 0612, 3021
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace UniversalDashboardProtocol {

  /// <summary>Holder for reflection information generated from protos/dashboard.proto</summary>
  public static partial class DashboardReflection {

    #region Descriptor
    /// <summary>File descriptor for protos/dashboard.proto</summary>
    public static pbr::FileDescriptor Descriptor {
      // Returns the cached field and does no work of its own. The static constructor has already
      // filled the field in by the time this getter can run, so the result is never null on a
      // successful access.
      get { return descriptor; }
    }
    /// <summary>
    /// Written only by the static constructor and never reassigned afterwards, so every call to
    /// Descriptor returns the same FileDescriptor instance for the life of the process.
    /// </summary>
    private static pbr::FileDescriptor descriptor;

    /// <summary>
    /// Runs once, on first use of the class, and does all the work. If any step throws, for
    /// instance a malformed Base64 chunk or descriptor bytes that do not fit their dependencies,
    /// the runtime wraps the error in a TypeInitializationException. Every later access to the
    /// class then fails with that same exception rather than retrying.
    /// </summary>
    static DashboardReflection() {
      // The chunks are joined with string.Concat before decoding, so a break between chunks may
      // fall anywhere and only the joined text has to be valid Base64. Changing, dropping or
      // reordering any single chunk changes the decoded descriptor bytes as a whole and will
      // usually make parsing fail.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "ChZwcm90b3MvZGFzaGJvYXJkLnByb3RvEhpVbml2ZXJzYWxEYXNoYm9hcmRQ",
            "cm90b2NvbBoTcHJvdG9zL2NvbW1vbi5wcm90byJMChV3ZWJTb2NrZXRQcm94",
            "eU1lc3NhZ2USEwoLbWVzc2FnZVR5cGUYASABKAkSEAoIY2xpZW50SWQYAiAB",
            "KAkSDAoEZGF0YRgDIAEoCSInChFzZXJ2ZXJQb3J0TWVzc2FnZRISCgpjbGll",
            "bnRQb3J0GAEgASgFIj4KE3NldFNlc3Npb25JZFJlcXVlc3QSEQoJc2Vzc2lv",
            "bklkGAEgASgJEhQKDGNvbm5lY3Rpb25JZBgCIAEoCSI/ChtyZXF1ZXN0U3Rh",
            "dGVSZXNwb25zZU1lc3NhZ2USEQoJcmVxdWVzdElkGAEgASgJEg0KBXN0YXRl",
            "GAIgASgJIj8KFnVucmVnaXN0ZXJFdmVudE1lc3NhZ2USDwoHZXZlbnRJZBgB",
            "IAEoCRIUCgxjb25uZWN0aW9uSWQYAiABKAkixgMKFmV4ZWN1dGVFbmRwb2lu",
            "dFJlcXVlc3QSEgoKZW5kcG9pbnRJZBgBIAEoCRIQCghldmVudFVybBgCIAEo",
            "CRITCgtldmVudE1ldGhvZBgDIAEoCRIQCghsb2NhdGlvbhgEIAEoCRIQCgh1",
            "c2VyTmFtZRgFIAEoCRIUCgxjb25uZWN0aW9uSWQYBiABKAkSEQoJc2Vzc2lv",
            "bklkGAcgASgJEkgKCnBhcmFtZXRlcnMYCCADKAsyNC5Vbml2ZXJzYWxEYXNo",
            "Ym9hcmRQcm90b2NvbC5leGVjdXRlRW5kcG9pbnRQYXJhbWV0ZXISRwoJdmFy",
            "aWFibGVzGAkgAygLMjQuVW5pdmVyc2FsRGFzaGJvYXJkUHJvdG9jb2wuZXhl",
            "Y3V0ZUVuZHBvaW50UGFyYW1ldGVyEg0KBXJvbGVzGAogAygJEg8KB2NvbnRl",
            "bnQYCyABKAkSGgoHaGVhZGVycxgMIAMoCzIJLmtleVZhbHVlEhoKB2Nvb2tp",
            "ZXMYDSADKAsyCS5rZXlWYWx1ZRIXCg9jbGFpbXNQcmluY2lwYWwYDiABKAkS",
            "IAoHdXBsb2FkcxgPIAMoCzIPLmtleVZhbHVlVXBsb2FkIjcKGGV4ZWN1dGVF",
            "bmRwb2ludFBhcmFtZXRlchIMCgRuYW1lGAEgASgJEg0KBXZhbHVlGAIgASgJ",
            "IoEBChdleGVjdXRlRW5kcG9pbnRSZXNwb25zZRIMCgRkYXRhGAEgASgJEgwK",
            "BHR5cGUYAiABKAUSHAoUZXh0ZW5kZWRFcnJvck1lc3NhZ2UYAyABKAkSLAoU",
            "bm9uVGVybWluYXRpbmdFcnJvcnMYBCADKAsyDi5zdHJpbmdNZXNzYWdlIisK",
            "E29uRGlzY29ubmVjdE1lc3NhZ2USFAoMY29ubmVjdGlvbklkGAEgASgJIjEK",
            "EnJ1blNjcmlwdFBhcmFtZXRlchIMCgRuYW1lGAEgASgJEg0KBXZhbHVlGAIg",
            "ASgJImoKEHJ1blNjcmlwdE1lc3NhZ2USEgoKZW5kcG9pbnRJZBgBIAEoCRJC",
            "CgpwYXJhbWV0ZXJzGAIgAygLMi4uVW5pdmVyc2FsRGFzaGJvYXJkUHJvdG9j",
            "b2wucnVuU2NyaXB0UGFyYW1ldGVyIqkBChJzdGFydHVwSW5mb01lc3NhZ2US",
            "KgoLZW52aXJvbm1lbnQYASABKAsyFS5leGVjdXRpb25FbnZpcm9ubWVudBIV",
            "Cg1hdXRoZW50aWNhdGVkGAIgASgIEg0KBWRlYnVnGAMgASgIEg8KB3RpbWVv",
            "dXQYBCABKAUSFQoNbm90aWZ5T25FcnJvchgFIAEoCBIZChFkaXNhYmxlU3Rh",
            "cnR1cExvZxgGIAEoCCI0CghlbmRwb2ludBIKCgJpZBgBIAEoCRIcChRhdmVy",
            "YWdlRXhlY3V0aW9uVGltZRgCIAEoBSJ1CgdzZXNzaW9uEgoKAmlkGAEgASgJ",
            "EhMKC2xhc3RUb3VjaGVkGAIgASgJEjcKCWVuZHBvaW50cxgDIAMoCzIkLlVu",
            "aXZlcnNhbERhc2hib2FyZFByb3RvY29sLmVuZHBvaW50EhAKCHVzZXJOYW1l",
            "GAQgASgJIoQBChJkaWFnbm9zdGljc01lc3NhZ2USNQoIc2Vzc2lvbnMYASAD",
            "KAsyIy5Vbml2ZXJzYWxEYXNoYm9hcmRQcm90b2NvbC5zZXNzaW9uEjcKCWVu",
            "ZHBvaW50cxgCIAMoCzIkLlVuaXZlcnNhbERhc2hib2FyZFByb3RvY29sLmVu",
            "ZHBvaW50InIKE2dldERhc2hib2FyZE1lc3NhZ2USDQoFcm9sZXMYASADKAkS",
            "EQoJc2Vzc2lvbklkGAIgASgJEhAKCGFwcFRva2VuGAMgASgJEg4KBmFwaVVy",
            "bBgEIAEoCRIXCg9jbGFpbXNQcmluY2lwYWwYBSABKAkymgIKDUNsaWVudFNl",
            "cnZpY2USWAoTc2VuZFdlYlNvY2tldE1lc3NnZRIxLlVuaXZlcnNhbERhc2hi",
            "b2FyZFByb3RvY29sLndlYlNvY2tldFByb3h5TWVzc2FnZRoMLm51bGxNZXNz",
            "YWdlIgASKgoMc2V0QWdlbnRQb3J0EgouYWdlbnRQb3J0GgwubnVsbE1lc3Nh",
            "Z2UiABIuCgxzdGFydHVwRXJyb3ISDi5zdHJpbmdNZXNzYWdlGgwubnVsbE1l",
            "c3NhZ2UiABIiCgNsb2cSCy5sb2dNZXNzYWdlGgwubnVsbE1lc3NhZ2UiABIv",
            "Cg9zdGFydHVwQ29tcGxldGUSDC5udWxsTWVzc2FnZRoMLm51bGxNZXNzYWdl",
            "IgAyuwYKDVNlcnZlclNlcnZpY2USTQoLc3RhcnR1cEluZm8SLi5Vbml2ZXJz",
            "YWxEYXNoYm9hcmRQcm90b2NvbC5zdGFydHVwSW5mb01lc3NhZ2UaDC5udWxs",
            "TWVzc2FnZSIAEk8KDHNldFNlc3Npb25JZBIvLlVuaXZlcnNhbERhc2hib2Fy",
            "ZFByb3RvY29sLnNldFNlc3Npb25JZFJlcXVlc3QaDC5udWxsTWVzc2FnZSIA",
            "El8KFHJlcXVlc3RTdGF0ZVJlc3BvbnNlEjcuVW5pdmVyc2FsRGFzaGJvYXJk",
            "UHJvdG9jb2wucmVxdWVzdFN0YXRlUmVzcG9uc2VNZXNzYWdlGgwubnVsbE1l",
            "c3NhZ2UiABJVCg91bnJlZ2lzdGVyRXZlbnQSMi5Vbml2ZXJzYWxEYXNoYm9h",
            "cmRQcm90b2NvbC51bnJlZ2lzdGVyRXZlbnRNZXNzYWdlGgwubnVsbE1lc3Nh",
            "Z2UiABJ8Cg9leGVjdXRlRW5kcG9pbnQSMi5Vbml2ZXJzYWxEYXNoYm9hcmRQ",
            "cm90b2NvbC5leGVjdXRlRW5kcG9pbnRSZXF1ZXN0GjMuVW5pdmVyc2FsRGFz",
            "aGJvYXJkUHJvdG9jb2wuZXhlY3V0ZUVuZHBvaW50UmVzcG9uc2UiABJRCgxn",
            "ZXREYXNoYm9hcmQSLy5Vbml2ZXJzYWxEYXNoYm9hcmRQcm90b2NvbC5nZXRE",
            "YXNoYm9hcmRNZXNzYWdlGg4uc3RyaW5nTWVzc2FnZSIAEk8KDG9uRGlzY29u",
            "bmVjdBIvLlVuaXZlcnNhbERhc2hib2FyZFByb3RvY29sLm9uRGlzY29ubmVj",
            "dE1lc3NhZ2UaDC5udWxsTWVzc2FnZSIAEi0KCWZpbmRBc3NldBIOLnN0cmlu",
            "Z01lc3NhZ2UaDi5zdHJpbmdNZXNzYWdlIgASLwoNc2Vzc2lvbkV4aXN0cxIO",
            "LnN0cmluZ01lc3NhZ2UaDC5ib29sTWVzc2FnZSIAElAKDmdldERpYWdub3N0",
            "aWNzEgwubnVsbE1lc3NhZ2UaLi5Vbml2ZXJzYWxEYXNoYm9hcmRQcm90b2Nv",
            "bC5kaWFnbm9zdGljc01lc3NhZ2UiAGIGcHJvdG8z"));
      // FromGeneratedCode parses the bytes, resolves imported types against the dependency array,
      // and pairs the descriptor's messages with the GeneratedClrTypeInfo entries by position. The
      // sixteen entries must therefore keep the order in which the messages are declared, and each
      // property-name array must list its fields in declaration order; for example,
      // executeEndpointRequest carries fifteen names, from EndpointId through Uploads. The outer
      // null, null means the file has no top-level enums or extensions. The four trailing nulls on
      // each entry mean that message has no oneofs, nested enums, extensions or nested messages.
      // Reading CommonReflection.Descriptor here first triggers that class's own static
      // initialisation.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { global::UniversalDashboardProtocol.CommonReflection.Descriptor, },
          new pbr::GeneratedClrTypeInfo(null, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::UniversalDashboardProtocol.webSocketProxyMessage), global::UniversalDashboardProtocol.webSocketProxyMessage.Parser, new[]{ "MessageType", "ClientId", "Data" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::UniversalDashboardProtocol.serverPortMessage), global::UniversalDashboardProtocol.serverPortMessage.Parser, new[]{ "ClientPort" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::UniversalDashboardProtocol.setSessionIdRequest), global::UniversalDashboardProtocol.setSessionIdRequest.Parser, new[]{ "SessionId", "ConnectionId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::UniversalDashboardProtocol.requestStateResponseMessage), global::UniversalDashboardProtocol.requestStateResponseMessage.Parser, new[]{ "RequestId", "State" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::UniversalDashboardProtocol.unregisterEventMessage), global::UniversalDashboardProtocol.unregisterEventMessage.Parser, new[]{ "EventId", "ConnectionId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::UniversalDashboardProtocol.executeEndpointRequest), global::UniversalDashboardProtocol.executeEndpointRequest.Parser, new[]{ "EndpointId", "EventUrl", "EventMethod", "Location", "UserName", "ConnectionId", "SessionId", "Parameters", "Variables", "Roles", "Content", "Headers", "Cookies", "ClaimsPrincipal", "Uploads" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::UniversalDashboardProtocol.executeEndpointParameter), global::UniversalDashboardProtocol.executeEndpointParameter.Parser, new[]{ "Name", "Value" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::UniversalDashboardProtocol.executeEndpointResponse), global::UniversalDashboardProtocol.executeEndpointResponse.Parser, new[]{ "Data", "Type", "ExtendedErrorMessage", "NonTerminatingErrors" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::UniversalDashboardProtocol.onDisconnectMessage), global::UniversalDashboardProtocol.onDisconnectMessage.Parser, new[]{ "ConnectionId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::UniversalDashboardProtocol.runScriptParameter), global::UniversalDashboardProtocol.runScriptParameter.Parser, new[]{ "Name", "Value" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::UniversalDashboardProtocol.runScriptMessage), global::UniversalDashboardProtocol.runScriptMessage.Parser, new[]{ "EndpointId", "Parameters" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::UniversalDashboardProtocol.startupInfoMessage), global::UniversalDashboardProtocol.startupInfoMessage.Parser, new[]{ "Environment", "Authenticated", "Debug", "Timeout", "NotifyOnError", "DisableStartupLog" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::UniversalDashboardProtocol.endpoint), global::UniversalDashboardProtocol.endpoint.Parser, new[]{ "Id", "AverageExecutionTime" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::UniversalDashboardProtocol.session), global::UniversalDashboardProtocol.session.Parser, new[]{ "Id", "LastTouched", "Endpoints", "UserName" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::UniversalDashboardProtocol.diagnosticsMessage), global::UniversalDashboardProtocol.diagnosticsMessage.Parser, new[]{ "Sessions", "Endpoints" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::UniversalDashboardProtocol.getDashboardMessage), global::UniversalDashboardProtocol.getDashboardMessage.Parser, new[]{ "Roles", "SessionId", "AppToken", "ApiUrl", "ClaimsPrincipal" }, null, null, null, null)
          }));
    }
    #endregion
  }
}

#endregion Designer generated code
