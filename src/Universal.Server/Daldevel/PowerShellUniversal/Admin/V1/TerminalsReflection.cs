#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Daldevel.PowerShellUniversal.Admin.V1 {

  #region Static variables
  /// <summary>
  /// Holds only static state, so there is exactly one descriptor per application domain, shared by
  /// every terminal message type that reports its metadata through it.
  /// </summary>
  public static class TerminalsReflection {

    #region Descriptor
    /// <summary>
    /// Set once by the static constructor and never reassigned. A failure during construction
    /// leaves the type unusable rather than leaving this field null and readable.
    /// </summary>
    private static pbr::FileDescriptor descriptor;
    /// <summary>
    /// Any access runs the static constructor first if it has not run yet. Callers therefore always
    /// see a fully built descriptor, or a TypeInitializationException if building it threw. That
    /// exception is cached and rethrown on each later access.
    /// </summary>
    public static pbr::FileDescriptor Descriptor {
      get { return descriptor; }
    }
    #endregion

    #region Constructor
    /// <summary>
    /// Runs before the first use of any static member of this class. The order of work matters: the
    /// bytes must be decoded before FromGeneratedCode can parse them. The dependency descriptors
    /// must also exist before this file's descriptor can resolve the types it refers to.
    /// </summary>
    static TerminalsReflection() {
      // The descriptor is embedded as base64 text split across concatenated literals.
      // Convert.FromBase64String throws FormatException on malformed input or bad padding. The
      // bytes must stay byte-for-byte unchanged, because their layout is what FromGeneratedCode
      // parses.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "ChhBZG1pbi9WMS90ZXJtaW5hbHMucHJvdG8SKGRldm9sdXRpb25zLnBvd2Vy",
            "c2hlbGx1bml2ZXJzYWwuYWRtaW4udjEaFUFkbWluL1YxL2NvbW1vbi5wcm90",
            "bxofZ29vZ2xlL3Byb3RvYnVmL3RpbWVzdGFtcC5wcm90byLIAwoIVGVybWlu",
            "YWwSRwoIcmVzb3VyY2UYASABKAsyNS5kZXZvbHV0aW9ucy5wb3dlcnNoZWxs",
            "dW5pdmVyc2FsLmFkbWluLnYxLlJlc291cmNlUmVmEkYKBXN0YXRlGAIgASgO",
            "MjcuZGV2b2x1dGlvbnMucG93ZXJzaGVsbHVuaXZlcnNhbC5hZG1pbi52MS5U",
            "ZXJtaW5hbFN0YXRlEhMKC2NvbXB1dGVyX2lkGAMgASgJEhMKC2Vudmlyb25t",
            "ZW50GAQgASgJEg0KBW93bmVyGAUgASgJEi4KCmNyZWF0ZWRfYXQYBiABKAsy",
            "Gi5nb29nbGUucHJvdG9idWYuVGltZXN0YW1wEjQKEGxhc3RfYWN0aXZpdHlf",
            "YXQYByABKAsyGi5nb29nbGUucHJvdG9idWYuVGltZXN0YW1wEhMKC2luc3Rh",
            "bmNlX2lkGAggASgJEg4KBmpvYl9pZBgJIAEoCRIVCg1hZG1pbmlzdHJhdG9y",
            "GAogASgIEh0KFWhvc3RfcmVkcmF3c192aWV3cG9ydBgLIAEoCBIPCgdjb2x1",
            "bW5zGAwgASgFEgwKBHJvd3MYDSABKAUSEgoKcHJvY2Vzc19pZBgOIAEoBSKm",
            "AQoUTGlzdFRlcm1pbmFsc1JlcXVlc3QSSQoHY29udGV4dBgBIAEoCzI4LmRl",
            "dm9sdXRpb25zLnBvd2Vyc2hlbGx1bml2ZXJzYWwuYWRtaW4udjEuUmVxdWVz",
            "dENvbnRleHQSQwoEcGFnZRgCIAEoCzI1LmRldm9sdXRpb25zLnBvd2Vyc2hl",
            "bGx1bml2ZXJzYWwuYWRtaW4udjEuUGFnZVJlcXVlc3QioAEKFUxpc3RUZXJt",
            "aW5hbHNSZXNwb25zZRJFCgl0ZXJtaW5hbHMYASADKAsyMi5kZXZvbHV0aW9u",
            "cy5wb3dlcnNoZWxsdW5pdmVyc2FsLmFkbWluLnYxLlRlcm1pbmFsEkAKBHBh",
            "Z2UYAiABKAsyMi5kZXZvbHV0aW9ucy5wb3dlcnNoZWxsdW5pdmVyc2FsLmFk",
            "bWluLnYxLlBhZ2VJbmZvIrsCChVDcmVhdGVUZXJtaW5hbFJlcXVlc3QSSQoH",
            "Y29udGV4dBgBIAEoCzI4LmRldm9sdXRpb25zLnBvd2Vyc2hlbGx1bml2ZXJz",
            "YWwuYWRtaW4udjEuUmVxdWVzdENvbnRleHQSDAoEbmFtZRgCIAEoCRITCgtj",
            "b21wdXRlcl9pZBgDIAEoCRITCgtlbnZpcm9ubWVudBgEIAEoCRIPCgdjb2x1",
            "bW5zGAUgASgFEgwKBHJvd3MYBiABKAUSFQoNZGVmaW5pdGlvbl9pZBgHIAEo",
            "CRJKCgdwdXJwb3NlGAggASgOMjkuZGV2b2x1dGlvbnMucG93ZXJzaGVsbHVu",
            "aXZlcnNhbC5hZG1pbi52MS5UZXJtaW5hbFB1cnBvc2USDgoGam9iX2lkGAkg",
            "ASgJEg0KBXJlc2V0GAogASgIInYKFENsb3NlVGVybWluYWxSZXF1ZXN0EkkK",
            "B2NvbnRleHQYASABKAsyOC5kZXZvbHV0aW9ucy5wb3dlcnNoZWxsdW5pdmVy",
            "c2FsLmFkbWluLnYxLlJlcXVlc3RDb250ZXh0EhMKC3Rlcm1pbmFsX2lkGAIg",
            "ASgJIo8BChVBdHRhY2hUZXJtaW5hbFJlcXVlc3QSSQoHY29udGV4dBgBIAEo",
            "CzI4LmRldm9sdXRpb25zLnBvd2Vyc2hlbGx1bml2ZXJzYWwuYWRtaW4udjEu",
            "UmVxdWVzdENvbnRleHQSEwoLdGVybWluYWxfaWQYAiABKAkSFgoOYWZ0ZXJf",
            "c2VxdWVuY2UYAyABKAQiowEKGFNlbmRUZXJtaW5hbElucHV0UmVxdWVzdBJJ",
            "Cgdjb250ZXh0GAEgASgLMjguZGV2b2x1dGlvbnMucG93ZXJzaGVsbHVuaXZl",
            "cnNhbC5hZG1pbi52MS5SZXF1ZXN0Q29udGV4dBITCgt0ZXJtaW5hbF9pZBgC",
            "IAEoCRIMCgRkYXRhGAMgASgMEhkKEXByb3RvY29sX3Jlc3BvbnNlGAQgASgI",
            "IpYBChVSZXNpemVUZXJtaW5hbFJlcXVlc3QSSQoHY29udGV4dBgBIAEoCzI4",
            "LmRldm9sdXRpb25zLnBvd2Vyc2hlbGx1bml2ZXJzYWwuYWRtaW4udjEuUmVx",
            "dWVzdENvbnRleHQSEwoLdGVybWluYWxfaWQYAiABKAkSDwoHY29sdW1ucxgD",
            "IAEoBRIMCgRyb3dzGAQgASgFIi8KFVRlcm1pbmFsSW5wdXRBY2NlcHRlZBIW",
            "Cg5pbnB1dF9zZXF1ZW5jZRgBIAEoBCK+AgoVVGVybWluYWxTZXJ2ZXJNZXNz",
            "YWdlEhMKC3Rlcm1pbmFsX2lkGAEgASgJEhAKCHNlcXVlbmNlGAIgASgEEkoK",
            "Bm91dHB1dBgKIAEoCzI4LmRldm9sdXRpb25zLnBvd2Vyc2hlbGx1bml2ZXJz",
            "YWwuYWRtaW4udjEuVGVybWluYWxPdXRwdXRIABJXCg1zdGF0ZV9jaGFuZ2Vk",
            "GAsgASgLMj4uZGV2b2x1dGlvbnMucG93ZXJzaGVsbHVuaXZlcnNhbC5hZG1p",
            "bi52MS5UZXJtaW5hbFN0YXRlQ2hhbmdlZEgAEk4KCWhlYXJ0YmVhdBgMIAEo",
            "CzI5LmRldm9sdXRpb25zLnBvd2Vyc2hlbGx1bml2ZXJzYWwuYWRtaW4udjEu",
            "U3RyZWFtSGVhcnRiZWF0SABCCQoHcGF5bG9hZCJNCg5UZXJtaW5hbE91dHB1",
            "dBIMCgRkYXRhGAEgASgMEi0KCXRpbWVzdGFtcBgCIAEoCzIaLmdvb2dsZS5w",
            "cm90b2J1Zi5UaW1lc3RhbXAicwoUVGVybWluYWxTdGF0ZUNoYW5nZWQSRgoF",
            "c3RhdGUYASABKA4yNy5kZXZvbHV0aW9ucy5wb3dlcnNoZWxsdW5pdmVyc2Fs",
            "LmFkbWluLnYxLlRlcm1pbmFsU3RhdGUSEwoLcmVhc29uX2NvZGUYAiABKAkq",
            "wwEKDVRlcm1pbmFsU3RhdGUSHgoaVEVSTUlOQUxfU1RBVEVfVU5TUEVDSUZJ",
            "RUQQABIdChlURVJNSU5BTF9TVEFURV9DT05ORUNUSU5HEAESHAoYVEVSTUlO",
            "QUxfU1RBVEVfQ09OTkVDVEVEEAISHwobVEVSTUlOQUxfU1RBVEVfRElTQ09O",
            "TkVDVEVEEAMSGQoVVEVSTUlOQUxfU1RBVEVfQ0xPU0VEEAQSGQoVVEVSTUlO",
            "QUxfU1RBVEVfRkFJTEVEEAUqlwEKD1Rlcm1pbmFsUHVycG9zZRIgChxURVJN",
            "SU5BTF9QVVJQT1NFX1VOU1BFQ0lGSUVEEAASHwobVEVSTUlOQUxfUFVSUE9T",
            "RV9BVVRPTUFUSU9OEAESIgoeVEVSTUlOQUxfUFVSUE9TRV9BRE1JTklTVFJB",
            "VE9SEAISHQoZVEVSTUlOQUxfUFVSUE9TRV9ERUJVR0dFUhADMoUJCg9UZXJt",
            "aW5hbFNlcnZpY2USkAEKDUxpc3RUZXJtaW5hbHMSPi5kZXZvbHV0aW9ucy5w",
            "b3dlcnNoZWxsdW5pdmVyc2FsLmFkbWluLnYxLkxpc3RUZXJtaW5hbHNSZXF1",
            "ZXN0Gj8uZGV2b2x1dGlvbnMucG93ZXJzaGVsbHVuaXZlcnNhbC5hZG1pbi52",
            "MS5MaXN0VGVybWluYWxzUmVzcG9uc2UShQEKDkNyZWF0ZVRlcm1pbmFsEj8u",
            "ZGV2b2x1dGlvbnMucG93ZXJzaGVsbHVuaXZlcnNhbC5hZG1pbi52MS5DcmVh",
            "dGVUZXJtaW5hbFJlcXVlc3QaMi5kZXZvbHV0aW9ucy5wb3dlcnNoZWxsdW5p",
            "dmVyc2FsLmFkbWluLnYxLlRlcm1pbmFsEoIBCgtHZXRUZXJtaW5hbBI/LmRl",
            "dm9sdXRpb25zLnBvd2Vyc2hlbGx1bml2ZXJzYWwuYWRtaW4udjEuQXR0YWNo",
            "VGVybWluYWxSZXF1ZXN0GjIuZGV2b2x1dGlvbnMucG93ZXJzaGVsbHVuaXZl",
            "cnNhbC5hZG1pbi52MS5UZXJtaW5hbBKEAQoORGV0YWNoVGVybWluYWwSPi5k",
            "ZXZvbHV0aW9ucy5wb3dlcnNoZWxsdW5pdmVyc2FsLmFkbWluLnYxLkNsb3Nl",
            "VGVybWluYWxSZXF1ZXN0GjIuZGV2b2x1dGlvbnMucG93ZXJzaGVsbHVuaXZl",
            "cnNhbC5hZG1pbi52MS5UZXJtaW5hbBKDAQoNQ2xvc2VUZXJtaW5hbBI+LmRl",
            "dm9sdXRpb25zLnBvd2Vyc2hlbGx1bml2ZXJzYWwuYWRtaW4udjEuQ2xvc2VU",
            "ZXJtaW5hbFJlcXVlc3QaMi5kZXZvbHV0aW9ucy5wb3dlcnNoZWxsdW5pdmVy",
            "c2FsLmFkbWluLnYxLlRlcm1pbmFsEpQBCg5BdHRhY2hUZXJtaW5hbBI/LmRl",
            "dm9sdXRpb25zLnBvd2Vyc2hlbGx1bml2ZXJzYWwuYWRtaW4udjEuQXR0YWNo",
            "VGVybWluYWxSZXF1ZXN0Gj8uZGV2b2x1dGlvbnMucG93ZXJzaGVsbHVuaXZl",
            "cnNhbC5hZG1pbi52MS5UZXJtaW5hbFNlcnZlck1lc3NhZ2UwARKYAQoRU2Vu",
            "ZFRlcm1pbmFsSW5wdXQSQi5kZXZvbHV0aW9ucy5wb3dlcnNoZWxsdW5pdmVy",
            "c2FsLmFkbWluLnYxLlNlbmRUZXJtaW5hbElucHV0UmVxdWVzdBo/LmRldm9s",
            "dXRpb25zLnBvd2Vyc2hlbGx1bml2ZXJzYWwuYWRtaW4udjEuVGVybWluYWxJ",
            "bnB1dEFjY2VwdGVkEpIBCg5SZXNpemVUZXJtaW5hbBI/LmRldm9sdXRpb25z",
            "LnBvd2Vyc2hlbGx1bml2ZXJzYWwuYWRtaW4udjEuUmVzaXplVGVybWluYWxS",
            "ZXF1ZXN0Gj8uZGV2b2x1dGlvbnMucG93ZXJzaGVsbHVuaXZlcnNhbC5hZG1p",
            "bi52MS5UZXJtaW5hbElucHV0QWNjZXB0ZWRCK6oCKERldm9sdXRpb25zLlBv",
            "d2VyU2hlbGxVbml2ZXJzYWwuQWRtaW4uVjFiBnByb3RvMw=="));
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { global::Daldevel.PowerShellUniversal.Admin.V1.CommonReflection.Descriptor, global::Google.Protobuf.WellKnownTypes.TimestampReflection.Descriptor, },
          new pbr::GeneratedClrTypeInfo(new[] {typeof(global::Daldevel.PowerShellUniversal.Admin.V1.TerminalState), typeof(global::Daldevel.PowerShellUniversal.Admin.V1.TerminalPurpose), }, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.Terminal), global::Daldevel.PowerShellUniversal.Admin.V1.Terminal.Parser, new[]{ "Resource", "State", "ComputerId", "Environment", "Owner", "CreatedAt", "LastActivityAt", "InstanceId", "JobId", "Administrator", "HostRedrawsViewport", "Columns", "Rows", "ProcessId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.ListTerminalsRequest), global::Daldevel.PowerShellUniversal.Admin.V1.ListTerminalsRequest.Parser, new[]{ "Context", "Page" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.ListTerminalsResponse), global::Daldevel.PowerShellUniversal.Admin.V1.ListTerminalsResponse.Parser, new[]{ "Terminals", "Page" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.CreateTerminalRequest), global::Daldevel.PowerShellUniversal.Admin.V1.CreateTerminalRequest.Parser, new[]{ "Context", "Name", "ComputerId", "Environment", "Columns", "Rows", "DefinitionId", "Purpose", "JobId", "Reset" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.CloseTerminalRequest), global::Daldevel.PowerShellUniversal.Admin.V1.CloseTerminalRequest.Parser, new[]{ "Context", "TerminalId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.AttachTerminalRequest), global::Daldevel.PowerShellUniversal.Admin.V1.AttachTerminalRequest.Parser, new[]{ "Context", "TerminalId", "AfterSequence" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.SendTerminalInputRequest), global::Daldevel.PowerShellUniversal.Admin.V1.SendTerminalInputRequest.Parser, new[]{ "Context", "TerminalId", "Data", "ProtocolResponse" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.ResizeTerminalRequest), global::Daldevel.PowerShellUniversal.Admin.V1.ResizeTerminalRequest.Parser, new[]{ "Context", "TerminalId", "Columns", "Rows" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.TerminalInputAccepted), global::Daldevel.PowerShellUniversal.Admin.V1.TerminalInputAccepted.Parser, new[]{ "InputSequence" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.TerminalServerMessage), global::Daldevel.PowerShellUniversal.Admin.V1.TerminalServerMessage.Parser, new[]{ "TerminalId", "Sequence", "Output", "StateChanged", "Heartbeat" }, new[]{ "Payload" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.TerminalOutput), global::Daldevel.PowerShellUniversal.Admin.V1.TerminalOutput.Parser, new[]{ "Data", "Timestamp" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.TerminalStateChanged), global::Daldevel.PowerShellUniversal.Admin.V1.TerminalStateChanged.Parser, new[]{ "State", "ReasonCode" }, null, null, null, null)
          }));
    }
    #endregion

  }
  #endregion
}

#endregion Designer generated code
