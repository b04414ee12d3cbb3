#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Daldevel.PowerShellUniversal.Admin.V1 {

  #region Reflection
  /// <summary>Holder for reflection information generated from Admin/V1/common.proto</summary>
  public static partial class CommonReflection {

    #region Descriptor
    /// <summary>File descriptor for Admin/V1/common.proto</summary>
    public static pbr::FileDescriptor Descriptor {
      // No null check or lazy build is needed here. The CLR runs the static constructor before any
      // static member is first used, so a caller always sees the finished descriptor. If that
      // constructor threw, for example on malformed Base64, every later access fails with
      // TypeInitializationException rather than returning null.
      get { return descriptor; }
    }
    /// <summary>
    /// Written in exactly one place, the static constructor below, and never reassigned afterwards.
    /// The runtime runs a static constructor once and blocks other threads until it finishes, so
    /// concurrent first readers need no lock to see a fully built value.
    /// </summary>
    private static pbr::FileDescriptor descriptor;

    /// <summary>
    /// The two steps must run in this order. The byte array has to exist before FromGeneratedCode
    /// can parse it, and the field stays null until the second step returns. Nothing else in the
    /// class runs setup, so all initialization of the shared descriptor happens here on first touch
    /// of the type.
    /// </summary>
    static CommonReflection() {
      // string.Concat rebuilds one continuous Base64 string from the literal pieces, so where a
      // piece ends has no meaning; only the joined text matters. FromBase64String then yields the
      // raw serialized descriptor bytes. A changed or dropped character in any piece makes
      // decoding throw FormatException or produces bytes the parser rejects, and either error
      // escapes the static constructor. The bytes must also stay in step with the enum list and
      // type table passed in the next call, because the library matches them by position, not by
      // name.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "ChVBZG1pbi9WMS9jb21tb24ucHJvdG8SKGRldm9sdXRpb25zLnBvd2Vyc2hl",
            "bGx1bml2ZXJzYWwuYWRtaW4udjEaH2dvb2dsZS9wcm90b2J1Zi90aW1lc3Rh",
            "bXAucHJvdG8igwEKDlJlcXVlc3RDb250ZXh0EhYKDmNvcnJlbGF0aW9uX2lk",
            "GAEgASgJEg4KBmxvY2FsZRgCIAEoCRIWCg5jbGllbnRfdmVyc2lvbhgDIAEo",
            "CRIYChBwcm90b2NvbF92ZXJzaW9uGAQgASgJEhcKD2lkZW1wb3RlbmN5X2tl",
            "eRgFIAEoCSLHAQoLUGFnZVJlcXVlc3QSEQoJcGFnZV9zaXplGAEgASgFEhoK",
            "EmNvbnRpbnVhdGlvbl90b2tlbhgCIAEoCRJBCgRzb3J0GAMgAygLMjMuZGV2",
            "b2x1dGlvbnMucG93ZXJzaGVsbHVuaXZlcnNhbC5hZG1pbi52MS5Tb3J0Rmll",
            "bGQSRgoHZmlsdGVycxgEIAMoCzI1LmRldm9sdXRpb25zLnBvd2Vyc2hlbGx1",
            "bml2ZXJzYWwuYWRtaW4udjEuUXVlcnlGaWx0ZXIiWQoIUGFnZUluZm8SGgoS",
            "Y29udGludWF0aW9uX3Rva2VuGAEgASgJEhMKC3RvdGFsX2NvdW50GAIgASgD",
            "EhwKFHRvdGFsX2NvdW50X2lzX2V4YWN0GAMgASgIImYKCVNvcnRGaWVsZBIN",
            "CgVmaWVsZBgBIAEoCRJKCglkaXJlY3Rpb24YAiABKA4yNy5kZXZvbHV0aW9u",
            "cy5wb3dlcnNoZWxsdW5pdmVyc2FsLmFkbWluLnYxLlNvcnREaXJlY3Rpb24i",
            "eAoLUXVlcnlGaWx0ZXISDQoFZmllbGQYASABKAkSSgoIb3BlcmF0b3IYAiAB",
            "KA4yOC5kZXZvbHV0aW9ucy5wb3dlcnNoZWxsdW5pdmVyc2FsLmFkbWluLnYx",
            "LkZpbHRlck9wZXJhdG9yEg4KBnZhbHVlcxgDIAMoCSI5CgtSZXNvdXJjZVJl",
            "ZhIKCgJpZBgBIAEoCRIMCgRuYW1lGAIgASgJEhAKCHJldmlzaW9uGAMgASgJ",
            "ImkKD1Jlc291cmNlVmVyc2lvbhIQCghyZXZpc2lvbhgBIAEoCRIvCgttb2Rp",
            "ZmllZF9hdBgCIAEoCzIaLmdvb2dsZS5wcm90b2J1Zi5UaW1lc3RhbXASEwoL",
            "bW9kaWZpZWRfYnkYAyABKAkiSQoKUGVybWlzc2lvbhIVCg1yZXNvdXJjZV90",
            "eXBlGAEgASgJEhMKC3Jlc291cmNlX2lkGAIgASgJEg8KB2FjdGlvbnMYAyAD",
            "KAki0wEKDkZpZWxkVmlvbGF0aW9uEg0KBWZpZWxkGAEgASgJEgwKBGNvZGUY",
            "AiABKAkSEwoLbWVzc2FnZV9rZXkYAyABKAkSXAoKcGFyYW1ldGVycxgEIAMo",
            "CzJILmRldm9sdXRpb25zLnBvd2Vyc2hlbGx1bml2ZXJzYWwuYWRtaW4udjEu",
            "RmllbGRWaW9sYXRpb24uUGFyYW1ldGVyc0VudHJ5GjEKD1BhcmFtZXRlcnNF",
            "bnRyeRILCgNrZXkYASABKAkSDQoFdmFsdWUYAiABKAk6AjgBIu4CCgtFcnJv",
            "ckRldGFpbBIMCgRjb2RlGAEgASgJEhMKC21lc3NhZ2Vfa2V5GAIgASgJElkK",
            "CnBhcmFtZXRlcnMYAyADKAsyRS5kZXZvbHV0aW9ucy5wb3dlcnNoZWxsdW5p",
            "dmVyc2FsLmFkbWluLnYxLkVycm9yRGV0YWlsLlBhcmFtZXRlcnNFbnRyeRJM",
            "Cgp2aW9sYXRpb25zGAQgAygLMjguZGV2b2x1dGlvbnMucG93ZXJzaGVsbHVu",
            "aXZlcnNhbC5hZG1pbi52MS5GaWVsZFZpb2xhdGlvbhIWCg5jb3JyZWxhdGlv",
            "bl9pZBgFIAEoCRIRCglyZXRyeWFibGUYBiABKAgSGwoTcmV0cnlfYWZ0ZXJf",
            "c2Vjb25kcxgHIAEoBRIYChBjdXJyZW50X3JldmlzaW9uGAggASgJGjEKD1Bh",
            "cmFtZXRlcnNFbnRyeRILCgNrZXkYASABKAkSDQoFdmFsdWUYAiABKAk6AjgB",
            "Im8KEFZhbGlkYXRpb25SZXN1bHQSDQoFdmFsaWQYASABKAgSTAoKdmlvbGF0",
            "aW9ucxgCIAMoCzI4LmRldm9sdXRpb25zLnBvd2Vyc2hlbGx1bml2ZXJzYWwu",
            "YWRtaW4udjEuRmllbGRWaW9sYXRpb24iEQoPU3RyZWFtSGVhcnRiZWF0ItAD",
            "CglPcGVyYXRpb24SCgoCaWQYASABKAkSRwoFc3RhdGUYAiABKA4yOC5kZXZv",
            "bHV0aW9ucy5wb3dlcnNoZWxsdW5pdmVyc2FsLmFkbWluLnYxLk9wZXJhdGlv",
            "blN0YXRlEgwKBGtpbmQYAyABKAkSEAoIcHJvZ3Jlc3MYBCABKAESDQoFcGhh",
            "c2UYBSABKAkSTAoIbWVzc2FnZXMYBiADKAsyOi5kZXZvbHV0aW9ucy5wb3dl",
            "cnNoZWxsdW5pdmVyc2FsLmFkbWluLnYxLk9wZXJhdGlvbk1lc3NhZ2USLgoK",
            "Y3JlYXRlZF9hdBgHIAEoCzIaLmdvb2dsZS5wcm90b2J1Zi5UaW1lc3RhbXAS",
            "MAoMY29tcGxldGVkX2F0GAggASgLMhouZ29vZ2xlLnByb3RvYnVmLlRpbWVz",
            "dGFtcBJJCgZyZXN1bHQYCSABKAsyOS5kZXZvbHV0aW9ucy5wb3dlcnNoZWxs",
            "dW5pdmVyc2FsLmFkbWluLnYxLk9wZXJhdGlvblJlc3VsdBJECgVlcnJvchgK",
            "IAEoCzI1LmRldm9sdXRpb25zLnBvd2Vyc2hlbGx1bml2ZXJzYWwuYWRtaW4u",
            "djEuRXJyb3JEZXRhaWwi1gIKEE9wZXJhdGlvbk1lc3NhZ2USEAoIc2VxdWVu",
            "Y2UYASABKAQSSwoIc2V2ZXJpdHkYAiABKA4yOS5kZXZvbHV0aW9ucy5wb3dl",
            "cnNoZWxsdW5pdmVyc2FsLmFkbWluLnYxLk1lc3NhZ2VTZXZlcml0eRIMCgRj",
            "b2RlGAMgASgJEhMKC21lc3NhZ2Vfa2V5GAQgASgJEl4KCnBhcmFtZXRlcnMY",
            "BSADKAsySi5kZXZvbHV0aW9ucy5wb3dlcnNoZWxsdW5pdmVyc2FsLmFkbWlu",
            "LnYxLk9wZXJhdGlvbk1lc3NhZ2UuUGFyYW1ldGVyc0VudHJ5Ei0KCXRpbWVz",
            "dGFtcBgGIAEoCzIaLmdvb2dsZS5wcm90b2J1Zi5UaW1lc3RhbXAaMQoPUGFy",
            "YW1ldGVyc0VudHJ5EgsKA2tleRgBIAEoCRINCgV2YWx1ZRgCIAEoCToCOAEi",
            "ggIKD09wZXJhdGlvblJlc3VsdBJICglyZXNvdXJjZXMYASADKAsyNS5kZXZv",
            "bHV0aW9ucy5wb3dlcnNoZWxsdW5pdmVyc2FsLmFkbWluLnYxLlJlc291cmNl",
            "UmVmEhMKC2ZpbGVfaGFuZGxlGAIgASgJEl0KCnByb3BlcnRpZXMYAyADKAsy",
            "SS5kZXZvbHV0aW9ucy5wb3dlcnNoZWxsdW5pdmVyc2FsLmFkbWluLnYxLk9w",
            "ZXJhdGlvblJlc3VsdC5Qcm9wZXJ0aWVzRW50cnkaMQoPUHJvcGVydGllc0Vu",
            "dHJ5EgsKA2tleRgBIAEoCRINCgV2YWx1ZRgCIAEoCToCOAEilQIKDk9wZXJh",
            "dGlvbkV2ZW50EhAKCHNlcXVlbmNlGAEgASgEEk0KB21lc3NhZ2UYCiABKAsy",
            "Oi5kZXZvbHV0aW9ucy5wb3dlcnNoZWxsdW5pdmVyc2FsLmFkbWluLnYxLk9w",
            "ZXJhdGlvbk1lc3NhZ2VIABJHCghzbmFwc2hvdBgLIAEoCzIzLmRldm9sdXRp",
            "b25zLnBvd2Vyc2hlbGx1bml2ZXJzYWwuYWRtaW4udjEuT3BlcmF0aW9uSAAS",
            "TgoJaGVhcnRiZWF0GAwgASgLMjkuZGV2b2x1dGlvbnMucG93ZXJzaGVsbHVu",
            "aXZlcnNhbC5hZG1pbi52MS5TdHJlYW1IZWFydGJlYXRIAEIJCgdwYXlsb2Fk",
            "InYKE0dldE9wZXJhdGlvblJlcXVlc3QSSQoHY29udGV4dBgBIAEoCzI4LmRl",
            "dm9sdXRpb25zLnBvd2Vyc2hlbGx1bml2ZXJzYWwuYWRtaW4udjEuUmVxdWVz",
            "dENvbnRleHQSFAoMb3BlcmF0aW9uX2lkGAIgASgJInkKFkNhbmNlbE9wZXJh",
            "dGlvblJlcXVlc3QSSQoHY29udGV4dBgBIAEoCzI4LmRldm9sdXRpb25zLnBv",
            "d2Vyc2hlbGx1bml2ZXJzYWwuYWRtaW4udjEuUmVxdWVzdENvbnRleHQSFAoM",
            "b3BlcmF0aW9uX2lkGAIgASgJIpABChVXYXRjaE9wZXJhdGlvblJlcXVlc3QS",
            "SQoHY29udGV4dBgBIAEoCzI4LmRldm9sdXRpb25zLnBvd2Vyc2hlbGx1bml2",
            "ZXJzYWwuYWRtaW4udjEuUmVxdWVzdENvbnRleHQSFAoMb3BlcmF0aW9uX2lk",
            "GAIgASgJEhYKDmFmdGVyX3NlcXVlbmNlGAMgASgEIokBChVEZWxldGVSZXNv",
            "dXJjZVJlcXVlc3QSSQoHY29udGV4dBgBIAEoCzI4LmRldm9sdXRpb25zLnBv",
            "d2Vyc2hlbGx1bml2ZXJzYWwuYWRtaW4udjEuUmVxdWVzdENvbnRleHQSCgoC",
            "aWQYAiABKAkSGQoRZXhwZWN0ZWRfcmV2aXNpb24YAyABKAkiKQoWRGVsZXRl",
            "UmVzb3VyY2VSZXNwb25zZRIPCgdkZWxldGVkGAEgASgIIlIKC0JhdGNoUmVz",
            "dWx0EkMKBWl0ZW1zGAEgAygLMjQuZGV2b2x1dGlvbnMucG93ZXJzaGVsbHVu",
            "aXZlcnNhbC5hZG1pbi52MS5JdGVtUmVzdWx0IqIBCgpJdGVtUmVzdWx0EgoK",
            "AmlkGAEgASgJEhEKCXN1Y2NlZWRlZBgCIAEoCBISCgplcnJvcl9jb2RlGAMg",
            "ASgJEhMKC21lc3NhZ2Vfa2V5GAQgASgJEkwKCnZpb2xhdGlvbnMYBSADKAsy",
            "OC5kZXZvbHV0aW9ucy5wb3dlcnNoZWxsdW5pdmVyc2FsLmFkbWluLnYxLkZp",
            "ZWxkVmlvbGF0aW9uKmwKDVNvcnREaXJlY3Rpb24SHgoaU09SVF9ESVJFQ1RJ",
            "T05fVU5TUEVDSUZJRUQQABIcChhTT1JUX0RJUkVDVElPTl9BU0NFTkRJTkcQ",
            "ARIdChlTT1JUX0RJUkVDVElPTl9ERVNDRU5ESU5HEAIq2AIKDkZpbHRlck9w",
            "ZXJhdG9yEh8KG0ZJTFRFUl9PUEVSQVRPUl9VTlNQRUNJRklFRBAAEhoKFkZJ",
            "TFRFUl9PUEVSQVRPUl9FUVVBTFMQARIeChpGSUxURVJfT1BFUkFUT1JfTk9U",
            "X0VRVUFMUxACEhwKGEZJTFRFUl9PUEVSQVRPUl9DT05UQUlOUxADEh8KG0ZJ",
            "TFRFUl9PUEVSQVRPUl9TVEFSVFNfV0lUSBAEEiAKHEZJTFRFUl9PUEVSQVRP",
            "Ul9HUkVBVEVSX1RIQU4QBRIpCiVGSUxURVJfT1BFUkFUT1JfR1JFQVRFUl9U",
            "SEFOX09SX0VRVUFMEAYSHQoZRklMVEVSX09QRVJBVE9SX0xFU1NfVEhBThAH",
            "EiYKIkZJTFRFUl9PUEVSQVRPUl9MRVNTX1RIQU5fT1JfRVFVQUwQCBIWChJG",
            "SUxURVJfT1BFUkFUT1JfSU4QCSrDAQoOT3BlcmF0aW9uU3RhdGUSHwobT1BF",
            "UkFUSU9OX1NUQVRFX1VOU1BFQ0lGSUVEEAASGgoWT1BFUkFUSU9OX1NUQVRF",
            "X1FVRVVFRBABEhsKF09QRVJBVElPTl9TVEFURV9SVU5OSU5HEAISHQoZT1BF",
            "UkFUSU9OX1NUQVRFX1NVQ0NFRURFRBADEhoKFk9QRVJBVElPTl9TVEFURV9G",
            "QUlMRUQQBBIcChhPUEVSQVRJT05fU1RBVEVfQ0FOQ0VMRUQQBSqPAQoPTWVz",
            "c2FnZVNldmVyaXR5EiAKHE1FU1NBR0VfU0VWRVJJVFlfVU5TUEVDSUZJRUQQ",
            "ABIgChxNRVNTQUdFX1NFVkVSSVRZX0lORk9STUFUSU9OEAESHAoYTUVTU0FH",
            "RV9TRVZFUklUWV9XQVJOSU5HEAISGgoWTUVTU0FHRV9TRVZFUklUWV9FUlJP",
            "UhADQiuqAihEZXZvbHV0aW9ucy5Qb3dlclNoZWxsVW5pdmVyc2FsLkFkbWlu",
            "LlYxYgZwcm90bzM="));
      // FromGeneratedCode parses the bytes and resolves outside types against the dependency
      // array. That array holds only Timestamp's descriptor, so it must match the file's declared
      // imports. Each GeneratedClrTypeInfo pairs a class with its parser and names its properties
      // in field order. ErrorDetail lists eight names, so field one maps to Code and field eight
      // to CurrentRevision. The first array lists enums, the final array lists messages, and both
      // are matched by position, so reordering either one misbinds types. StreamHeartbeat passes
      // null names because it has no fields. OperationEvent declares one oneof, exposed as
      // Payload. FieldViolation, ErrorDetail, OperationMessage and OperationResult each carry one
      // null nested entry, the form protobuf uses for a map field's entry type.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { global::Google.Protobuf.WellKnownTypes.TimestampReflection.Descriptor, },
          new pbr::GeneratedClrTypeInfo(new[] {typeof(global::Daldevel.PowerShellUniversal.Admin.V1.SortDirection), typeof(global::Daldevel.PowerShellUniversal.Admin.V1.FilterOperator), typeof(global::Daldevel.PowerShellUniversal.Admin.V1.OperationState), typeof(global::Daldevel.PowerShellUniversal.Admin.V1.MessageSeverity), }, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.RequestContext), global::Daldevel.PowerShellUniversal.Admin.V1.RequestContext.Parser, new[]{ "CorrelationId", "Locale", "ClientVersion", "ProtocolVersion", "IdempotencyKey" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.PageRequest), global::Daldevel.PowerShellUniversal.Admin.V1.PageRequest.Parser, new[]{ "PageSize", "ContinuationToken", "Sort", "Filters" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.PageInfo), global::Daldevel.PowerShellUniversal.Admin.V1.PageInfo.Parser, new[]{ "ContinuationToken", "TotalCount", "TotalCountIsExact" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.SortField), global::Daldevel.PowerShellUniversal.Admin.V1.SortField.Parser, new[]{ "Field", "Direction" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.QueryFilter), global::Daldevel.PowerShellUniversal.Admin.V1.QueryFilter.Parser, new[]{ "Field", "Operator", "Values" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.ResourceRef), global::Daldevel.PowerShellUniversal.Admin.V1.ResourceRef.Parser, new[]{ "Id", "Name", "Revision" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.ResourceVersion), global::Daldevel.PowerShellUniversal.Admin.V1.ResourceVersion.Parser, new[]{ "Revision", "ModifiedAt", "ModifiedBy" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.Permission), global::Daldevel.PowerShellUniversal.Admin.V1.Permission.Parser, new[]{ "ResourceType", "ResourceId", "Actions" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.FieldViolation), global::Daldevel.PowerShellUniversal.Admin.V1.FieldViolation.Parser, new[]{ "Field", "Code", "MessageKey", "Parameters" }, null, null, null, new pbr::GeneratedClrTypeInfo[] { null, }),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.ErrorDetail), global::Daldevel.PowerShellUniversal.Admin.V1.ErrorDetail.Parser, new[]{ "Code", "MessageKey", "Parameters", "Violations", "CorrelationId", "Retryable", "RetryAfterSeconds", "CurrentRevision" }, null, null, null, new pbr::GeneratedClrTypeInfo[] { null, }),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.ValidationResult), global::Daldevel.PowerShellUniversal.Admin.V1.ValidationResult.Parser, new[]{ "Valid", "Violations" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.StreamHeartbeat), global::Daldevel.PowerShellUniversal.Admin.V1.StreamHeartbeat.Parser, null, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.Operation), global::Daldevel.PowerShellUniversal.Admin.V1.Operation.Parser, new[]{ "Id", "State", "Kind", "Progress", "Phase", "Messages", "CreatedAt", "CompletedAt", "Result", "Error" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.OperationMessage), global::Daldevel.PowerShellUniversal.Admin.V1.OperationMessage.Parser, new[]{ "Sequence", "Severity", "Code", "MessageKey", "Parameters", "Timestamp" }, null, null, null, new pbr::GeneratedClrTypeInfo[] { null, }),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.OperationResult), global::Daldevel.PowerShellUniversal.Admin.V1.OperationResult.Parser, new[]{ "Resources", "FileHandle", "Properties" }, null, null, null, new pbr::GeneratedClrTypeInfo[] { null, }),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.OperationEvent), global::Daldevel.PowerShellUniversal.Admin.V1.OperationEvent.Parser, new[]{ "Sequence", "Message", "Snapshot", "Heartbeat" }, new[]{ "Payload" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.GetOperationRequest), global::Daldevel.PowerShellUniversal.Admin.V1.GetOperationRequest.Parser, new[]{ "Context", "OperationId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.CancelOperationRequest), global::Daldevel.PowerShellUniversal.Admin.V1.CancelOperationRequest.Parser, new[]{ "Context", "OperationId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.WatchOperationRequest), global::Daldevel.PowerShellUniversal.Admin.V1.WatchOperationRequest.Parser, new[]{ "Context", "OperationId", "AfterSequence" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.DeleteResourceRequest), global::Daldevel.PowerShellUniversal.Admin.V1.DeleteResourceRequest.Parser, new[]{ "Context", "Id", "ExpectedRevision" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.DeleteResourceResponse), global::Daldevel.PowerShellUniversal.Admin.V1.DeleteResourceResponse.Parser, new[]{ "Deleted" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.BatchResult), global::Daldevel.PowerShellUniversal.Admin.V1.BatchResult.Parser, new[]{ "Items" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.ItemResult), global::Daldevel.PowerShellUniversal.Admin.V1.ItemResult.Parser, new[]{ "Id", "Succeeded", "ErrorCode", "MessageKey", "Violations" }, null, null, null, null)
          }));
    }
    #endregion

  }
  #endregion
}

#endregion Designer generated code
