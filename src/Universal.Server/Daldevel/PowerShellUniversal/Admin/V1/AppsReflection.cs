/*
 * Builds the protobuf reflection descriptor for Admin/V1/apps.proto and exposes it through the
 * Descriptor property. The static constructor runs once and decodes a base64 blob into the
 * serialized descriptor bytes. It links those bytes against five dependency descriptors: the
 * Common, Apis and Configuration descriptors from this namespace, plus FieldMask and Timestamp
 * from the well-known types. It then binds each of the 24 message types to its CLR class, parser
 * and property names. Anything that needs message metadata for these types reads it through
 * Descriptor, so the static constructor has to finish before that metadata is available.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Daldevel.PowerShellUniversal.Admin.V1 {

  /// <summary>Holder for reflection information generated from Admin/V1/apps.proto</summary>
  public static class AppsReflection {

    #region Descriptor
    /// <summary>File descriptor for Admin/V1/apps.proto</summary>
    public static pbr::FileDescriptor Descriptor {
      // Reads the field that the static constructor fills in. The runtime runs that constructor
      // before the first static member access, so a caller never sees the field before it is
      // assigned. If construction threw, every later access throws TypeInitializationException
      // instead of returning null.
      get { return descriptor; }
    }
    /// <summary>
    /// Assigned exactly once, inside the static constructor. Nothing in this class writes it again,
    /// so every caller shares the same descriptor instance for the life of the application domain.
    /// </summary>
    private static pbr::FileDescriptor descriptor;

    /// <summary>
    /// The runtime runs this static constructor at most once, and other threads block until it
    /// finishes. The order inside it matters: the bytes are decoded first, then the dependency
    /// descriptors are resolved, and only then is the descriptor built and assigned to the field.
    /// Any exception thrown here, such as a format error in the embedded data or a mismatch between
    /// the type table and the descriptor, makes the whole class permanently unusable for that
    /// process.
    /// </summary>
    static AppsReflection() {
      // The string pieces are concatenated with no separators before decoding. Each piece is only
      // a slice of one continuous base64 text, not a record of its own, so editing, reordering or
      // trimming any single piece corrupts the serialized descriptor. Convert.FromBase64String
      // throws FormatException if the joined text is not valid base64. Bytes that decode but are
      // not a well-formed descriptor fail later, inside FromGeneratedCode.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "ChNBZG1pbi9WMS9hcHBzLnByb3RvEihkZXZvbHV0aW9ucy5wb3dlcnNoZWxs",
            "dW5pdmVyc2FsLmFkbWluLnYxGhVBZG1pbi9WMS9jb21tb24ucHJvdG8aE0Fk",
            "bWluL1YxL2FwaXMucHJvdG8aHEFkbWluL1YxL2NvbmZpZ3VyYXRpb24ucHJv",
            "dG8aIGdvb2dsZS9wcm90b2J1Zi9maWVsZF9tYXNrLnByb3RvGh9nb29nbGUv",
            "cHJvdG9idWYvdGltZXN0YW1wLnByb3RvIroHCgNBcHASRwoIcmVzb3VyY2UY",
            "ASABKAsyNS5kZXZvbHV0aW9ucy5wb3dlcnNoZWxsdW5pdmVyc2FsLmFkbWlu",
            "LnYxLlJlc291cmNlUmVmEhMKC2Rlc2NyaXB0aW9uGAIgASgJEg8KB2NvbnRl",
            "bnQYAyABKAkSEAoIYmFzZV91cmwYBCABKAkSEwoLZW52aXJvbm1lbnQYBSAB",
            "KAkSDQoFcm9sZXMYBiADKAkSFQoNYXV0aGVudGljYXRlZBgHIAEoCBIRCglw",
            "dWJsaXNoZWQYCCABKAgSSgoHdmVyc2lvbhgJIAEoCzI5LmRldm9sdXRpb25z",
            "LnBvd2Vyc2hlbGx1bml2ZXJzYWwuYWRtaW4udjEuUmVzb3VyY2VWZXJzaW9u",
            "Eg4KBnN0YXR1cxgKIAEoCRIRCglob3N0X25hbWUYCyABKAkSDgoGbW9kdWxl",
            "GAwgASgJEg8KB2NvbW1hbmQYDSABKAkSFgoObW9kdWxlX2NvbnRlbnQYDiAB",
            "KAkSEgoKY3JlZGVudGlhbBgPIAEoCRIMCgR0YWdzGBAgAygJEh0KFWF2YWls",
            "YWJsZV9pbl9icmFuY2hlcxgRIAMoCRIXCg9jb21wdXRlcl9ncm91cHMYEiAD",
            "KAkSEAoIY3JpdGljYWwYEyABKAgSGwoTZGlzYWJsZV9lcnJvcl90b2FzdBgU",
            "IAEoCBIgChhkaXNhYmxlX2ludGVyYWN0aXZlX2hvc3QYFSABKAgSDwoHZmF2",
            "aWNvbhgWIAEoCRIZCgxpZGxlX3RpbWVvdXQYFyABKAVIAIgBARIXCg9zZXNz",
            "aW9uX3RpbWVvdXQYGCABKAUSGgoSZGlzYWJsZV9hdXRvX3N0YXJ0GBkgASgI",
            "EhMKC2F1dG9fZGVwbG95GBogASgIEhMKC21haW50ZW5hbmNlGBsgASgIEhEK",
            "CXJlYWRfb25seRgcIAEoCBIVCg1zb3VyY2VfbW9kdWxlGB0gASgJEhoKEnNv",
            "dXJjZV9tb2R1bGVfYmFzZRgeIAEoCRISCgpjYW5fdXBkYXRlGB8gASgIEhIK",
            "CmNhbl9kZWxldGUYICABKAgSEwoLY2FuX2V4ZWN1dGUYISABKAgSEAoIbGlj",
            "ZW5zZWQYIiABKAgSGwoTdXNlc19pbmxpbmVfY29udGVudBgjIAEoCBIUCgxj",
            "b21tYW5kX2hlbHAYJCABKAkSEQoJZmlsZV9uYW1lGCUgASgJEhoKEmNvbW1h",
            "bmRfZGVmaW5pdGlvbhgmIAEoCEIPCg1faWRsZV90aW1lb3V0IsEDCgpBcHBP",
            "cHRpb25zEhIKCmNhbl9jcmVhdGUYASABKAgSGAoQY2FuX2VkaXRfY29uc29s",
            "ZRgCIAEoCBIQCghsaWNlbnNlZBgDIAEoCBITCgtnaXRfZW5hYmxlZBgEIAEo",
            "CBIUCgxlbnZpcm9ubWVudHMYBSADKAkSEwoLY3JlZGVudGlhbHMYBiADKAkS",
            "DQoFcm9sZXMYByADKAkSDAoEdGFncxgIIAMoCRIQCghicmFuY2hlcxgJIAMo",
            "CRIXCg9jb21wdXRlcl9ncm91cHMYCiADKAkSVgoJdGVtcGxhdGVzGAsgAygL",
            "MkMuZGV2b2x1dGlvbnMucG93ZXJzaGVsbHVuaXZlcnNhbC5hZG1pbi52MS5B",
            "cHBPcHRpb25zLlRlbXBsYXRlc0VudHJ5EhEKCXBhZ2Vfc2l6ZRgMIAEoBRJO",
            "Cgp0YWdfc3R5bGVzGA0gAygLMjouZGV2b2x1dGlvbnMucG93ZXJzaGVsbHVu",
            "aXZlcnNhbC5hZG1pbi52MS5WYXJpYWJsZVRhZ1N0eWxlGjAKDlRlbXBsYXRl",
            "c0VudHJ5EgsKA2tleRgBIAEoCRINCgV2YWx1ZRgCIAEoCToCOAEikAEKEEFw",
            "cEFjdGlvblJlcXVlc3QSSQoHY29udGV4dBgBIAEoCzI4LmRldm9sdXRpb25z",
            "LnBvd2Vyc2hlbGx1bml2ZXJzYWwuYWRtaW4udjEuUmVxdWVzdENvbnRleHQS",
            "DgoGYXBwX2lkGAIgASgJEg4KBmFjdGlvbhgDIAEoCRIRCgljb25maXJtZWQY",
            "BCABKAgijwEKB0FwcFBhZ2USCgoCaWQYASABKAkSDgoGYXBwX2lkGAIgASgJ",
            "EgwKBG5hbWUYAyABKAkSCwoDdXJsGAQgASgJEhMKC2Rlc2NyaXB0aW9uGAUg",
            "ASgJEhAKCHJldmlzaW9uGAYgASgJEhIKCmNhbl91cGRhdGUYByABKAgSEgoK",
            "Y2FuX2RlbGV0ZRgIIAEoCCJMCghBcHBQYWdlcxJACgVwYWdlcxgBIAMoCzIx",
            "LmRldm9sdXRpb25zLnBvd2Vyc2hlbGx1bml2ZXJzYWwuYWRtaW4udjEuQXBw",
            "UGFnZSLsAQoSU2F2ZUFwcFBhZ2VSZXF1ZXN0EkkKB2NvbnRleHQYASABKAsy",
            "OC5kZXZvbHV0aW9ucy5wb3dlcnNoZWxsdW5pdmVyc2FsLmFkbWluLnYxLlJl",
            "cXVlc3RDb250ZXh0Ej8KBHBhZ2UYAiABKAsyMS5kZXZvbHV0aW9ucy5wb3dl",
            "cnNoZWxsdW5pdmVyc2FsLmFkbWluLnYxLkFwcFBhZ2USGQoRZXhwZWN0ZWRf",
            "cmV2aXNpb24YAyABKAkSLwoLdXBkYXRlX21hc2sYBCABKAsyGi5nb29nbGUu",
            "cHJvdG9idWYuRmllbGRNYXNrIp8CCg5BcHBGaWxlUmVxdWVzdBJJCgdjb250",
            "ZXh0GAEgASgLMjguZGV2b2x1dGlvbnMucG93ZXJzaGVsbHVuaXZlcnNhbC5h",
            "ZG1pbi52MS5SZXF1ZXN0Q29udGV4dBIOCgZhcHBfaWQYAiABKAkSDAoEcGF0",
            "aBgDIAEoCRIPCgdjb250ZW50GAQgASgJEhkKEWV4cGVjdGVkX3JldmlzaW9u",
            "GAUgASgJEg4KBmNyZWF0ZRgGIAEoCBIRCglkaXJlY3RvcnkYByABKAgSDgoG",
            "dXBsb2FkGAggASgMEhEKCWlzX3VwbG9hZBgJIAEoCBIPCgdwYWdlX2lkGAog",
            "ASgJEhMKC2Rlc3RpbmF0aW9uGAsgASgJEgwKBGNvcHkYDCABKAgibAoHQXBw",
            "RmlsZRIMCgRwYXRoGAEgASgJEgwKBG5hbWUYAiABKAkSEQoJZGlyZWN0b3J5",
            "GAMgASgIEg8KB2NvbnRlbnQYBCABKAkSEAoIcmV2aXNpb24YBSABKAkSDwoH",
            "cGFnZV9pZBgGIAEoCSJMCghBcHBGaWxlcxJACgVmaWxlcxgBIAMoCzIxLmRl",
            "dm9sdXRpb25zLnBvd2Vyc2hlbGx1bml2ZXJzYWwuYWRtaW4udjEuQXBwRmls",
            "ZSJECg1BcHBCcmVha3BvaW50EgoKAmlkGAEgASgJEhIKCnByb2Nlc3NfaWQY",
            "AiABKAUSEwoLcnVuc3BhY2VfaWQYAyABKAUiXgoOQXBwQnJlYWtwb2ludHMS",
            "TAoLYnJlYWtwb2ludHMYASADKAsyNy5kZXZvbHV0aW9ucy5wb3dlcnNoZWxs",
            "dW5pdmVyc2FsLmFkbWluLnYxLkFwcEJyZWFrcG9pbnQilAEKD0FwcERlYnVn",
            "UmVxdWVzdBJJCgdjb250ZXh0GAEgASgLMjguZGV2b2x1dGlvbnMucG93ZXJz",
            "aGVsbHVuaXZlcnNhbC5hZG1pbi52MS5SZXF1ZXN0Q29udGV4dBIOCgZhcHBf",
            "aWQYAiABKAkSFQoNYnJlYWtwb2ludF9pZBgDIAEoCRIPCgdjb21tYW5kGAQg",
            "ASgJIiAKDkFwcERlYnVnT3V0cHV0Eg4KBm91dHB1dBgBIAEoCSKhAQoPTGlz",
            "dEFwcHNSZXF1ZXN0EkkKB2NvbnRleHQYASABKAsyOC5kZXZvbHV0aW9ucy5w",
            "b3dlcnNoZWxsdW5pdmVyc2FsLmFkbWluLnYxLlJlcXVlc3RDb250ZXh0EkMK",
            "BHBhZ2UYAiABKAsyNS5kZXZvbHV0aW9ucy5wb3dlcnNoZWxsdW5pdmVyc2Fs",
            "LmFkbWluLnYxLlBhZ2VSZXF1ZXN0IpEBChBMaXN0QXBwc1Jlc3BvbnNlEjsK",
            "BGFwcHMYASADKAsyLS5kZXZvbHV0aW9ucy5wb3dlcnNoZWxsdW5pdmVyc2Fs",
            "LmFkbWluLnYxLkFwcBJACgRwYWdlGAIgASgLMjIuZGV2b2x1dGlvbnMucG93",
            "ZXJzaGVsbHVuaXZlcnNhbC5hZG1pbi52MS5QYWdlSW5mbyJ/Cg1HZXRBcHBS",
            "ZXF1ZXN0EkkKB2NvbnRleHQYASABKAsyOC5kZXZvbHV0aW9ucy5wb3dlcnNo",
            "ZWxsdW5pdmVyc2FsLmFkbWluLnYxLlJlcXVlc3RDb250ZXh0EgoKAmlkGAIg",
            "ASgJEhcKD2luY2x1ZGVfY29udGVudBgDIAEoCCLjAQoOU2F2ZUFwcFJlcXVl",
            "c3QSSQoHY29udGV4dBgBIAEoCzI4LmRldm9sdXRpb25zLnBvd2Vyc2hlbGx1",
            "bml2ZXJzYWwuYWRtaW4udjEuUmVxdWVzdENvbnRleHQSOgoDYXBwGAIgASgL",
            "Mi0uZGV2b2x1dGlvbnMucG93ZXJzaGVsbHVuaXZlcnNhbC5hZG1pbi52MS5B",
            "cHASGQoRZXhwZWN0ZWRfcmV2aXNpb24YAyABKAkSLwoLdXBkYXRlX21hc2sY",
            "BCABKAsyGi5nb29nbGUucHJvdG9idWYuRmllbGRNYXNrIpsBChJWYWxpZGF0",
            "ZUFwcFJlcXVlc3QSSQoHY29udGV4dBgBIAEoCzI4LmRldm9sdXRpb25zLnBv",
            "d2Vyc2hlbGx1bml2ZXJzYWwuYWRtaW4udjEuUmVxdWVzdENvbnRleHQSOgoD",
            "YXBwGAIgASgLMi0uZGV2b2x1dGlvbnMucG93ZXJzaGVsbHVuaXZlcnNhbC5h",
            "ZG1pbi52MS5BcHAifwoRUHVibGlzaEFwcFJlcXVlc3QSSQoHY29udGV4dBgB",
            "IAEoCzI4LmRldm9sdXRpb25zLnBvd2Vyc2hlbGx1bml2ZXJzYWwuYWRtaW4u",
            "djEuUmVxdWVzdENvbnRleHQSDgoGYXBwX2lkGAIgASgJEg8KB3B1Ymxpc2gY",
            "AyABKAgipwIKCkFwcFNlc3Npb24SCgoCaWQYASABKAkSQgoDYXBwGAIgASgL",
            "MjUuZGV2b2x1dGlvbnMucG93ZXJzaGVsbHVuaXZlcnNhbC5hZG1pbi52MS5S",
            "ZXNvdXJjZVJlZhIQCghpZGVudGl0eRgDIAEoCRIwCgxjb25uZWN0ZWRfYXQY",
            "BCABKAsyGi5nb29nbGUucHJvdG9idWYuVGltZXN0YW1wEjQKEGxhc3RfYWN0",
            "aXZpdHlfYXQYBSABKAsyGi5nb29nbGUucHJvdG9idWYuVGltZXN0YW1wEk8K",
            "CWVuZHBvaW50cxgGIAMoCzI8LmRldm9sdXRpb25zLnBvd2Vyc2hlbGx1bml2",
            "ZXJzYWwuYWRtaW4udjEuQXBwU2Vzc2lvbkVuZHBvaW50ImkKEkFwcFNlc3Np",
            "b25FbmRwb2ludBIKCgJpZBgBIAEoCRIeChZhdmVyYWdlX2V4ZWN1dGlvbl90",
            "aW1lGAIgASgFEhIKCnByb2Nlc3NfaWQYAyABKAUSEwoLcnVuc3BhY2VfaWQY",
            "BCABKAUiuAEKFkxpc3RBcHBTZXNzaW9uc1JlcXVlc3QSSQoHY29udGV4dBgB",
            "IAEoCzI4LmRldm9sdXRpb25zLnBvd2Vyc2hlbGx1bml2ZXJzYWwuYWRtaW4u",
            "djEuUmVxdWVzdENvbnRleHQSDgoGYXBwX2lkGAIgASgJEkMKBHBhZ2UYAyAB",
            "KAsyNS5kZXZvbHV0aW9ucy5wb3dlcnNoZWxsdW5pdmVyc2FsLmFkbWluLnYx",
            "LlBhZ2VSZXF1ZXN0IqMBChdMaXN0QXBwU2Vzc2lvbnNSZXNwb25zZRJGCghz",
            "ZXNzaW9ucxgBIAMoCzI0LmRldm9sdXRpb25zLnBvd2Vyc2hlbGx1bml2ZXJz",
            "YWwuYWRtaW4udjEuQXBwU2Vzc2lvbhJACgRwYWdlGAIgASgLMjIuZGV2b2x1",
            "dGlvbnMucG93ZXJzaGVsbHVuaXZlcnNhbC5hZG1pbi52MS5QYWdlSW5mbyJ9",
            "ChtUZXJtaW5hdGVBcHBTZXNzaW9uc1JlcXVlc3QSSQoHY29udGV4dBgBIAEo",
            "CzI4LmRldm9sdXRpb25zLnBvd2Vyc2hlbGx1bml2ZXJzYWwuYWRtaW4udjEu",
            "UmVxdWVzdENvbnRleHQSEwoLc2Vzc2lvbl9pZHMYAiADKAkygRYKGEFwcEFk",
            "bWluaXN0cmF0aW9uU2VydmljZRJ+Cg1HZXRBcHBPcHRpb25zEjcuZGV2b2x1",
            "dGlvbnMucG93ZXJzaGVsbHVuaXZlcnNhbC5hZG1pbi52MS5HZXRBcHBSZXF1",
            "ZXN0GjQuZGV2b2x1dGlvbnMucG93ZXJzaGVsbHVuaXZlcnNhbC5hZG1pbi52",
            "MS5BcHBPcHRpb25zEnYKCUludm9rZUFwcBI6LmRldm9sdXRpb25zLnBvd2Vy",
            "c2hlbGx1bml2ZXJzYWwuYWRtaW4udjEuQXBwQWN0aW9uUmVxdWVzdBotLmRl",
            "dm9sdXRpb25zLnBvd2Vyc2hlbGx1bml2ZXJzYWwuYWRtaW4udjEuQXBwEnsK",
            "DExpc3RBcHBQYWdlcxI3LmRldm9sdXRpb25zLnBvd2Vyc2hlbGx1bml2ZXJz",
            "YWwuYWRtaW4udjEuR2V0QXBwUmVxdWVzdBoyLmRldm9sdXRpb25zLnBvd2Vy",
            "c2hlbGx1bml2ZXJzYWwuYWRtaW4udjEuQXBwUGFnZXMSfgoLU2F2ZUFwcFBh",
            "Z2USPC5kZXZvbHV0aW9ucy5wb3dlcnNoZWxsdW5pdmVyc2FsLmFkbWluLnYx",
            "LlNhdmVBcHBQYWdlUmVxdWVzdBoxLmRldm9sdXRpb25zLnBvd2Vyc2hlbGx1",
            "bml2ZXJzYWwuYWRtaW4udjEuQXBwUGFnZRKPAQoNRGVsZXRlQXBwUGFnZRI8",
            "LmRldm9sdXRpb25zLnBvd2Vyc2hlbGx1bml2ZXJzYWwuYWRtaW4udjEuU2F2",
            "ZUFwcFBhZ2VSZXF1ZXN0GkAuZGV2b2x1dGlvbnMucG93ZXJzaGVsbHVuaXZl",
            "cnNhbC5hZG1pbi52MS5EZWxldGVSZXNvdXJjZVJlc3BvbnNlEnwKDExpc3RB",
            "cHBGaWxlcxI4LmRldm9sdXRpb25zLnBvd2Vyc2hlbGx1bml2ZXJzYWwuYWRt",
            "aW4udjEuQXBwRmlsZVJlcXVlc3QaMi5kZXZvbHV0aW9ucy5wb3dlcnNoZWxs",
            "dW5pdmVyc2FsLmFkbWluLnYxLkFwcEZpbGVzEnoKC1JlYWRBcHBGaWxlEjgu",
            "ZGV2b2x1dGlvbnMucG93ZXJzaGVsbHVuaXZlcnNhbC5hZG1pbi52MS5BcHBG",
            "aWxlUmVxdWVzdBoxLmRldm9sdXRpb25zLnBvd2Vyc2hlbGx1bml2ZXJzYWwu",
            "YWRtaW4udjEuQXBwRmlsZRJ7CgxXcml0ZUFwcEZpbGUSOC5kZXZvbHV0aW9u",
            "cy5wb3dlcnNoZWxsdW5pdmVyc2FsLmFkbWluLnYxLkFwcEZpbGVSZXF1ZXN0",
            "GjEuZGV2b2x1dGlvbnMucG93ZXJzaGVsbHVuaXZlcnNhbC5hZG1pbi52MS5B",
            "cHBGaWxlEosBCg1EZWxldGVBcHBGaWxlEjguZGV2b2x1dGlvbnMucG93ZXJz",
            "aGVsbHVuaXZlcnNhbC5hZG1pbi52MS5BcHBGaWxlUmVxdWVzdBpALmRldm9s",
            "dXRpb25zLnBvd2Vyc2hlbGx1bml2ZXJzYWwuYWRtaW4udjEuRGVsZXRlUmVz",
            "b3VyY2VSZXNwb25zZRJ+Cg9UcmFuc2ZlckFwcEZpbGUSOC5kZXZvbHV0aW9u",
            "cy5wb3dlcnNoZWxsdW5pdmVyc2FsLmFkbWluLnYxLkFwcEZpbGVSZXF1ZXN0",
            "GjEuZGV2b2x1dGlvbnMucG93ZXJzaGVsbHVuaXZlcnNhbC5hZG1pbi52MS5B",
            "cHBGaWxlEokBCgpSZWFkQXBwTG9nEkAuZGV2b2x1dGlvbnMucG93ZXJzaGVs",
            "bHVuaXZlcnNhbC5hZG1pbi52MS5SZWFkRW5kcG9pbnRMb2dSZXF1ZXN0Gjku",
            "ZGV2b2x1dGlvbnMucG93ZXJzaGVsbHVuaXZlcnNhbC5hZG1pbi52MS5FbmRw",
            "b2ludExvZ1BhZ2UShwEKEkxpc3RBcHBCcmVha3BvaW50cxI3LmRldm9sdXRp",
            "b25zLnBvd2Vyc2hlbGx1bml2ZXJzYWwuYWRtaW4udjEuR2V0QXBwUmVxdWVz",
            "dBo4LmRldm9sdXRpb25zLnBvd2Vyc2hlbGx1bml2ZXJzYWwuYWRtaW4udjEu",
            "QXBwQnJlYWtwb2ludHMSjQEKFkV4ZWN1dGVBcHBEZWJ1Z0NvbW1hbmQSOS5k",
            "ZXZvbHV0aW9ucy5wb3dlcnNoZWxsdW5pdmVyc2FsLmFkbWluLnYxLkFwcERl",
            "YnVnUmVxdWVzdBo4LmRldm9sdXRpb25zLnBvd2Vyc2hlbGx1bml2ZXJzYWwu",
            "YWRtaW4udjEuQXBwRGVidWdPdXRwdXQSgQEKCExpc3RBcHBzEjkuZGV2b2x1",
            "dGlvbnMucG93ZXJzaGVsbHVuaXZlcnNhbC5hZG1pbi52MS5MaXN0QXBwc1Jl",
            "cXVlc3QaOi5kZXZvbHV0aW9ucy5wb3dlcnNoZWxsdW5pdmVyc2FsLmFkbWlu",
            "LnYxLkxpc3RBcHBzUmVzcG9uc2UScAoGR2V0QXBwEjcuZGV2b2x1dGlvbnMu",
            "cG93ZXJzaGVsbHVuaXZlcnNhbC5hZG1pbi52MS5HZXRBcHBSZXF1ZXN0Gi0u",
            "ZGV2b2x1dGlvbnMucG93ZXJzaGVsbHVuaXZlcnNhbC5hZG1pbi52MS5BcHAS",
            "cgoHU2F2ZUFwcBI4LmRldm9sdXRpb25zLnBvd2Vyc2hlbGx1bml2ZXJzYWwu",
            "YWRtaW4udjEuU2F2ZUFwcFJlcXVlc3QaLS5kZXZvbHV0aW9ucy5wb3dlcnNo",
            "ZWxsdW5pdmVyc2FsLmFkbWluLnYxLkFwcBKOAQoJRGVsZXRlQXBwEj8uZGV2",
            "b2x1dGlvbnMucG93ZXJzaGVsbHVuaXZlcnNhbC5hZG1pbi52MS5EZWxldGVS",
            "ZXNvdXJjZVJlcXVlc3QaQC5kZXZvbHV0aW9ucy5wb3dlcnNoZWxsdW5pdmVy",
            "c2FsLmFkbWluLnYxLkRlbGV0ZVJlc291cmNlUmVzcG9uc2UShwEKC1ZhbGlk",
            "YXRlQXBwEjwuZGV2b2x1dGlvbnMucG93ZXJzaGVsbHVuaXZlcnNhbC5hZG1p",
            "bi52MS5WYWxpZGF0ZUFwcFJlcXVlc3QaOi5kZXZvbHV0aW9ucy5wb3dlcnNo",
            "ZWxsdW5pdmVyc2FsLmFkbWluLnYxLlZhbGlkYXRpb25SZXN1bHQSfgoKUHVi",
            "bGlzaEFwcBI7LmRldm9sdXRpb25zLnBvd2Vyc2hlbGx1bml2ZXJzYWwuYWRt",
            "aW4udjEuUHVibGlzaEFwcFJlcXVlc3QaMy5kZXZvbHV0aW9ucy5wb3dlcnNo",
            "ZWxsdW5pdmVyc2FsLmFkbWluLnYxLk9wZXJhdGlvbhKWAQoPTGlzdEFwcFNl",
            "c3Npb25zEkAuZGV2b2x1dGlvbnMucG93ZXJzaGVsbHVuaXZlcnNhbC5hZG1p",
            "bi52MS5MaXN0QXBwU2Vzc2lvbnNSZXF1ZXN0GkEuZGV2b2x1dGlvbnMucG93",
            "ZXJzaGVsbHVuaXZlcnNhbC5hZG1pbi52MS5MaXN0QXBwU2Vzc2lvbnNSZXNw",
            "b25zZRKUAQoUVGVybWluYXRlQXBwU2Vzc2lvbnMSRS5kZXZvbHV0aW9ucy5w",
            "b3dlcnNoZWxsdW5pdmVyc2FsLmFkbWluLnYxLlRlcm1pbmF0ZUFwcFNlc3Np",
            "b25zUmVxdWVzdBo1LmRldm9sdXRpb25zLnBvd2Vyc2hlbGx1bml2ZXJzYWwu",
            "YWRtaW4udjEuQmF0Y2hSZXN1bHRCK6oCKERldm9sdXRpb25zLlBvd2VyU2hl",
            "bGxVbml2ZXJzYWwuQWRtaW4uVjFiBnByb3RvMw=="));
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { global::Daldevel.PowerShellUniversal.Admin.V1.CommonReflection.Descriptor, global::Daldevel.PowerShellUniversal.Admin.V1.ApisReflection.Descriptor, global::Daldevel.PowerShellUniversal.Admin.V1.ConfigurationReflection.Descriptor, global::Google.Protobuf.WellKnownTypes.FieldMaskReflection.Descriptor, global::Google.Protobuf.WellKnownTypes.TimestampReflection.Descriptor, },
          new pbr::GeneratedClrTypeInfo(null, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.App), global::Daldevel.PowerShellUniversal.Admin.V1.App.Parser, new[]{ "Resource", "Description", "Content", "BaseUrl", "Environment", "Roles", "Authenticated", "Published", "Version", "Status", "HostName", "Module", "Command", "ModuleContent", "Credential", "Tags", "AvailableInBranches", "ComputerGroups", "Critical", "DisableErrorToast", "DisableInteractiveHost", "Favicon", "IdleTimeout", "SessionTimeout", "DisableAutoStart", "AutoDeploy", "Maintenance", "ReadOnly", "SourceModule", "SourceModuleBase", "CanUpdate", "CanDelete", "CanExecute", "Licensed", "UsesInlineContent", "CommandHelp", "FileName", "CommandDefinition" }, new[]{ "IdleTimeout" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.AppOptions), global::Daldevel.PowerShellUniversal.Admin.V1.AppOptions.Parser, new[]{ "CanCreate", "CanEditConsole", "Licensed", "GitEnabled", "Environments", "Credentials", "Roles", "Tags", "Branches", "ComputerGroups", "Templates", "PageSize", "TagStyles" }, null, null, null, new pbr::GeneratedClrTypeInfo[] { null, }),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.AppActionRequest), global::Daldevel.PowerShellUniversal.Admin.V1.AppActionRequest.Parser, new[]{ "Context", "AppId", "Action", "Confirmed" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.AppPage), global::Daldevel.PowerShellUniversal.Admin.V1.AppPage.Parser, new[]{ "Id", "AppId", "Name", "Url", "Description", "Revision", "CanUpdate", "CanDelete" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.AppPages), global::Daldevel.PowerShellUniversal.Admin.V1.AppPages.Parser, new[]{ "Pages" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.SaveAppPageRequest), global::Daldevel.PowerShellUniversal.Admin.V1.SaveAppPageRequest.Parser, new[]{ "Context", "Page", "ExpectedRevision", "UpdateMask" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.AppFileRequest), global::Daldevel.PowerShellUniversal.Admin.V1.AppFileRequest.Parser, new[]{ "Context", "AppId", "Path", "Content", "ExpectedRevision", "Create", "Directory", "Upload", "IsUpload", "PageId", "Destination", "Copy" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.AppFile), global::Daldevel.PowerShellUniversal.Admin.V1.AppFile.Parser, new[]{ "Path", "Name", "Directory", "Content", "Revision", "PageId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.AppFiles), global::Daldevel.PowerShellUniversal.Admin.V1.AppFiles.Parser, new[]{ "Files" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.AppBreakpoint), global::Daldevel.PowerShellUniversal.Admin.V1.AppBreakpoint.Parser, new[]{ "Id", "ProcessId", "RunspaceId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.AppBreakpoints), global::Daldevel.PowerShellUniversal.Admin.V1.AppBreakpoints.Parser, new[]{ "Breakpoints" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.AppDebugRequest), global::Daldevel.PowerShellUniversal.Admin.V1.AppDebugRequest.Parser, new[]{ "Context", "AppId", "BreakpointId", "Command" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.AppDebugOutput), global::Daldevel.PowerShellUniversal.Admin.V1.AppDebugOutput.Parser, new[]{ "Output" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.ListAppsRequest), global::Daldevel.PowerShellUniversal.Admin.V1.ListAppsRequest.Parser, new[]{ "Context", "Page" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.ListAppsResponse), global::Daldevel.PowerShellUniversal.Admin.V1.ListAppsResponse.Parser, new[]{ "Apps", "Page" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.GetAppRequest), global::Daldevel.PowerShellUniversal.Admin.V1.GetAppRequest.Parser, new[]{ "Context", "Id", "IncludeContent" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.SaveAppRequest), global::Daldevel.PowerShellUniversal.Admin.V1.SaveAppRequest.Parser, new[]{ "Context", "App", "ExpectedRevision", "UpdateMask" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.ValidateAppRequest), global::Daldevel.PowerShellUniversal.Admin.V1.ValidateAppRequest.Parser, new[]{ "Context", "App" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.PublishAppRequest), global::Daldevel.PowerShellUniversal.Admin.V1.PublishAppRequest.Parser, new[]{ "Context", "AppId", "Publish" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.AppSession), global::Daldevel.PowerShellUniversal.Admin.V1.AppSession.Parser, new[]{ "Id", "App", "Identity", "ConnectedAt", "LastActivityAt", "Endpoints" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.AppSessionEndpoint), global::Daldevel.PowerShellUniversal.Admin.V1.AppSessionEndpoint.Parser, new[]{ "Id", "AverageExecutionTime", "ProcessId", "RunspaceId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.ListAppSessionsRequest), global::Daldevel.PowerShellUniversal.Admin.V1.ListAppSessionsRequest.Parser, new[]{ "Context", "AppId", "Page" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.ListAppSessionsResponse), global::Daldevel.PowerShellUniversal.Admin.V1.ListAppSessionsResponse.Parser, new[]{ "Sessions", "Page" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.TerminateAppSessionsRequest), global::Daldevel.PowerShellUniversal.Admin.V1.TerminateAppSessionsRequest.Parser, new[]{ "Context", "SessionIds" }, null, null, null, null)
          }));
    }
    #endregion
  }
}

#endregion Designer generated code
