#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Daldevel.PowerShellUniversal.Admin.V1 {

  /// <summary>Holder for reflection information generated from Admin/V1/files.proto</summary>
  public static class FilesReflection {
    #region Descriptor
    /// <summary>File descriptor for Admin/V1/files.proto</summary>
    public static pbr::FileDescriptor Descriptor {
      // Returns the value built by the static constructor, which the runtime has already run
      // before this getter executes. If that constructor threw, for example on a malformed
      // descriptor, this getter never returns a value. Instead, every access to the class throws
      // TypeInitializationException for the rest of the process, so a bad descriptor shows up at
      // first use rather than as a null here.
      get { return descriptor; }
    }
    /// <summary>
    /// Assigned in exactly one place, the static constructor. It therefore holds the single
    /// FileDescriptor instance shared by every message class listed below for the life of the
    /// process. Message classes reach their own MessageDescriptor through this object, so replacing
    /// it after startup would leave already-created parsers and reflection data pointing at the old
    /// instance.
    /// </summary>
    private static pbr::FileDescriptor descriptor;

    /// <summary>
    /// The runtime runs this constructor at most once and blocks other threads until it finishes,
    /// so concurrent first reads of Descriptor are serialized without explicit locking. Reading
    /// CommonReflection.Descriptor and the field-mask and timestamp descriptors below first
    /// triggers their own static constructors. That is why those dependencies are fully built
    /// before this file's descriptor refers to them.
    /// </summary>
    static FilesReflection() {
      // The fragments are joined with string.Concat and decoded into the serialized descriptor
      // bytes in one step. Convert.FromBase64String throws FormatException if the combined text
      // has an invalid length or character. The decoded bytes must also agree exactly with the
      // type table passed to FromGeneratedCode below. Editing any single fragment by hand
      // therefore breaks type initialization rather than changing one message.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "ChRBZG1pbi9WMS9maWxlcy5wcm90bxIoZGV2b2x1dGlvbnMucG93ZXJzaGVs",
            "bHVuaXZlcnNhbC5hZG1pbi52MRoVQWRtaW4vVjEvY29tbW9uLnByb3RvGiBn",
            "b29nbGUvcHJvdG9idWYvZmllbGRfbWFzay5wcm90bxofZ29vZ2xlL3Byb3Rv",
            "YnVmL3RpbWVzdGFtcC5wcm90byKxAgoPUHVibGlzaGVkRm9sZGVyEkcKCHJl",
            "c291cmNlGAEgASgLMjUuZGV2b2x1dGlvbnMucG93ZXJzaGVsbHVuaXZlcnNh",
            "bC5hZG1pbi52MS5SZXNvdXJjZVJlZhIUCgxyZXF1ZXN0X3BhdGgYAiABKAkS",
            "FQoNcGh5c2ljYWxfcGF0aBgDIAEoCRINCgVyb2xlcxgEIAMoCRIWCg5hdXRo",
            "ZW50aWNhdGlvbhgFIAEoCBIZChFkZWZhdWx0X2RvY3VtZW50cxgGIAMoCRIa",
            "ChJkaXJlY3RvcnlfYnJvd3NpbmcYByABKAgSSgoHdmVyc2lvbhgIIAEoCzI5",
            "LmRldm9sdXRpb25zLnBvd2Vyc2hlbGx1bml2ZXJzYWwuYWRtaW4udjEuUmVz",
            "b3VyY2VWZXJzaW9uIq0BChtMaXN0UHVibGlzaGVkRm9sZGVyc1JlcXVlc3QS",
            "SQoHY29udGV4dBgBIAEoCzI4LmRldm9sdXRpb25zLnBvd2Vyc2hlbGx1bml2",
            "ZXJzYWwuYWRtaW4udjEuUmVxdWVzdENvbnRleHQSQwoEcGFnZRgCIAEoCzI1",
            "LmRldm9sdXRpb25zLnBvd2Vyc2hlbGx1bml2ZXJzYWwuYWRtaW4udjEuUGFn",
            "ZVJlcXVlc3QirAEKHExpc3RQdWJsaXNoZWRGb2xkZXJzUmVzcG9uc2USSgoH",
            "Zm9sZGVycxgBIAMoCzI5LmRldm9sdXRpb25zLnBvd2Vyc2hlbGx1bml2ZXJz",
            "YWwuYWRtaW4udjEuUHVibGlzaGVkRm9sZGVyEkAKBHBhZ2UYAiABKAsyMi5k",
            "ZXZvbHV0aW9ucy5wb3dlcnNoZWxsdW5pdmVyc2FsLmFkbWluLnYxLlBhZ2VJ",
            "bmZvIv4BChpTYXZlUHVibGlzaGVkRm9sZGVyUmVxdWVzdBJJCgdjb250ZXh0",
            "GAEgASgLMjguZGV2b2x1dGlvbnMucG93ZXJzaGVsbHVuaXZlcnNhbC5hZG1p",
            "bi52MS5SZXF1ZXN0Q29udGV4dBJJCgZmb2xkZXIYAiABKAsyOS5kZXZvbHV0",
            "aW9ucy5wb3dlcnNoZWxsdW5pdmVyc2FsLmFkbWluLnYxLlB1Ymxpc2hlZEZv",
            "bGRlchIZChFleHBlY3RlZF9yZXZpc2lvbhgDIAEoCRIvCgt1cGRhdGVfbWFz",
            "axgEIAEoCzIaLmdvb2dsZS5wcm90b2J1Zi5GaWVsZE1hc2siugEKCUZpbGVF",
            "bnRyeRIOCgZoYW5kbGUYASABKAkSDAoEbmFtZRgCIAEoCRIVCg1yZWxhdGl2",
            "ZV9wYXRoGAMgASgJEhEKCWRpcmVjdG9yeRgEIAEoCBIMCgRzaXplGAUgASgD",
            "EhQKDGNvbnRlbnRfdHlwZRgGIAEoCRIvCgttb2RpZmllZF9hdBgHIAEoCzIa",
            "Lmdvb2dsZS5wcm90b2J1Zi5UaW1lc3RhbXASEAoIY2hlY2tzdW0YCCABKAki",
            "1gEKEExpc3RGaWxlc1JlcXVlc3QSSQoHY29udGV4dBgBIAEoCzI4LmRldm9s",
            "dXRpb25zLnBvd2Vyc2hlbGx1bml2ZXJzYWwuYWRtaW4udjEuUmVxdWVzdENv",
            "bnRleHQSGwoTcHVibGlzaGVkX2ZvbGRlcl9pZBgCIAEoCRIVCg1yZWxhdGl2",
            "ZV9wYXRoGAMgASgJEkMKBHBhZ2UYBCABKAsyNS5kZXZvbHV0aW9ucy5wb3dl",
            "cnNoZWxsdW5pdmVyc2FsLmFkbWluLnYxLlBhZ2VSZXF1ZXN0IpkBChFMaXN0",
            "RmlsZXNSZXNwb25zZRJCCgVmaWxlcxgBIAMoCzIzLmRldm9sdXRpb25zLnBv",
            "d2Vyc2hlbGx1bml2ZXJzYWwuYWRtaW4udjEuRmlsZUVudHJ5EkAKBHBhZ2UY",
            "AiABKAsyMi5kZXZvbHV0aW9ucy5wb3dlcnNoZWxsdW5pdmVyc2FsLmFkbWlu",
            "LnYxLlBhZ2VJbmZvIpUCChJCZWdpblVwbG9hZFJlcXVlc3QSSQoHY29udGV4",
            "dBgBIAEoCzI4LmRldm9sdXRpb25zLnBvd2Vyc2hlbGx1bml2ZXJzYWwuYWRt",
            "aW4udjEuUmVxdWVzdENvbnRleHQSGwoTcHVibGlzaGVkX2ZvbGRlcl9pZBgC",
            "IAEoCRIYChBkaXJlY3RvcnlfaGFuZGxlGAMgASgJEhEKCWZpbGVfbmFtZRgE",
            "IAEoCRITCgt0b3RhbF9ieXRlcxgFIAEoAxIUCgxjb250ZW50X3R5cGUYBiAB",
            "KAkSEAoIY2hlY2tzdW0YByABKAkSGgoSY2hlY2tzdW1fYWxnb3JpdGhtGAgg",
            "ASgJEhEKCW92ZXJ3cml0ZRgJIAEoCCJUCg1VcGxvYWRTZXNzaW9uEhEKCXVw",
            "bG9hZF9pZBgBIAEoCRIbChNtYXhpbXVtX2NodW5rX2J5dGVzGAIgASgFEhMK",
            "C25leHRfb2Zmc2V0GAMgASgDIrYBChJVcGxvYWRDaHVua1JlcXVlc3QSSQoH",
            "Y29udGV4dBgBIAEoCzI4LmRldm9sdXRpb25zLnBvd2Vyc2hlbGx1bml2ZXJz",
            "YWwuYWRtaW4udjEuUmVxdWVzdENvbnRleHQSEQoJdXBsb2FkX2lkGAIgASgJ",
            "EkIKBWNodW5rGAMgASgLMjMuZGV2b2x1dGlvbnMucG93ZXJzaGVsbHVuaXZl",
            "cnNhbC5hZG1pbi52MS5GaWxlQ2h1bmsiKgoTVXBsb2FkQ2h1bmtSZXNwb25z",
            "ZRITCgtuZXh0X29mZnNldBgBIAEoAyJ1ChVDb21wbGV0ZVVwbG9hZFJlcXVl",
            "c3QSSQoHY29udGV4dBgBIAEoCzI4LmRldm9sdXRpb25zLnBvd2Vyc2hlbGx1",
            "bml2ZXJzYWwuYWRtaW4udjEuUmVxdWVzdENvbnRleHQSEQoJdXBsb2FkX2lk",
            "GAIgASgJInMKE0NhbmNlbFVwbG9hZFJlcXVlc3QSSQoHY29udGV4dBgBIAEo",
            "CzI4LmRldm9sdXRpb25zLnBvd2Vyc2hlbGx1bml2ZXJzYWwuYWRtaW4udjEu",
            "UmVxdWVzdENvbnRleHQSEQoJdXBsb2FkX2lkGAIgASgJImkKCUZpbGVDaHVu",
            "axIQCghzZXF1ZW5jZRgBIAEoBBIMCgRkYXRhGAIgASgMEhAKCGNoZWNrc3Vt",
            "GAMgASgJEg4KBm9mZnNldBgEIAEoAxIaChJjaGVja3N1bV9hbGdvcml0aG0Y",
            "BSABKAkiVwoSVXBsb2FkRmlsZVJlc3BvbnNlEkEKBGZpbGUYASABKAsyMy5k",
            "ZXZvbHV0aW9ucy5wb3dlcnNoZWxsdW5pdmVyc2FsLmFkbWluLnYxLkZpbGVF",
            "bnRyeSKAAQoTRG93bmxvYWRGaWxlUmVxdWVzdBJJCgdjb250ZXh0GAEgASgL",
            "MjguZGV2b2x1dGlvbnMucG93ZXJzaGVsbHVuaXZlcnNhbC5hZG1pbi52MS5S",
            "ZXF1ZXN0Q29udGV4dBIOCgZoYW5kbGUYAiABKAkSDgoGb2Zmc2V0GAMgASgD",
            "IoICChREb3dubG9hZEZpbGVSZXNwb25zZRJHCghtZXRhZGF0YRgBIAEoCzIz",
            "LmRldm9sdXRpb25zLnBvd2Vyc2hlbGx1bml2ZXJzYWwuYWRtaW4udjEuRmls",
            "ZUVudHJ5SAASRAoFY2h1bmsYAiABKAsyMy5kZXZvbHV0aW9ucy5wb3dlcnNo",
            "ZWxsdW5pdmVyc2FsLmFkbWluLnYxLkZpbGVDaHVua0gAElAKCWNvbXBsZXRl",
            "ZBgDIAEoCzI7LmRldm9sdXRpb25zLnBvd2Vyc2hlbGx1bml2ZXJzYWwuYWRt",
            "aW4udjEuRG93bmxvYWRDb21wbGV0ZWRIAEIJCgdwYXlsb2FkIlYKEURvd25s",
            "b2FkQ29tcGxldGVkEhMKC3RvdGFsX2J5dGVzGAEgASgDEhAKCGNoZWNrc3Vt",
            "GAIgASgJEhoKEmNoZWNrc3VtX2FsZ29yaXRobRgDIAEoCSJuChFEZWxldGVG",
            "aWxlUmVxdWVzdBJJCgdjb250ZXh0GAEgASgLMjguZGV2b2x1dGlvbnMucG93",
            "ZXJzaGVsbHVuaXZlcnNhbC5hZG1pbi52MS5SZXF1ZXN0Q29udGV4dBIOCgZo",
            "YW5kbGUYAiABKAky1AsKGUZpbGVBZG1pbmlzdHJhdGlvblNlcnZpY2USpQEK",
            "FExpc3RQdWJsaXNoZWRGb2xkZXJzEkUuZGV2b2x1dGlvbnMucG93ZXJzaGVs",
            "bHVuaXZlcnNhbC5hZG1pbi52MS5MaXN0UHVibGlzaGVkRm9sZGVyc1JlcXVl",
            "c3QaRi5kZXZvbHV0aW9ucy5wb3dlcnNoZWxsdW5pdmVyc2FsLmFkbWluLnYx",
            "Lkxpc3RQdWJsaXNoZWRGb2xkZXJzUmVzcG9uc2USlgEKE1NhdmVQdWJsaXNo",
            "ZWRGb2xkZXISRC5kZXZvbHV0aW9ucy5wb3dlcnNoZWxsdW5pdmVyc2FsLmFk",
            "bWluLnYxLlNhdmVQdWJsaXNoZWRGb2xkZXJSZXF1ZXN0GjkuZGV2b2x1dGlv",
            "bnMucG93ZXJzaGVsbHVuaXZlcnNhbC5hZG1pbi52MS5QdWJsaXNoZWRGb2xk",
            "ZXISmgEKFURlbGV0ZVB1Ymxpc2hlZEZvbGRlchI/LmRldm9sdXRpb25zLnBv",
            "d2Vyc2hlbGx1bml2ZXJzYWwuYWRtaW4udjEuRGVsZXRlUmVzb3VyY2VSZXF1",
            "ZXN0GkAuZGV2b2x1dGlvbnMucG93ZXJzaGVsbHVuaXZlcnNhbC5hZG1pbi52",
            "MS5EZWxldGVSZXNvdXJjZVJlc3BvbnNlEoQBCglMaXN0RmlsZXMSOi5kZXZv",
            "bHV0aW9ucy5wb3dlcnNoZWxsdW5pdmVyc2FsLmFkbWluLnYxLkxpc3RGaWxl",
            "c1JlcXVlc3QaOy5kZXZvbHV0aW9ucy5wb3dlcnNoZWxsdW5pdmVyc2FsLmFk",
            "bWluLnYxLkxpc3RGaWxlc1Jlc3BvbnNlEoQBCgtCZWdpblVwbG9hZBI8LmRl",
            "dm9sdXRpb25zLnBvd2Vyc2hlbGx1bml2ZXJzYWwuYWRtaW4udjEuQmVnaW5V",
            "cGxvYWRSZXF1ZXN0GjcuZGV2b2x1dGlvbnMucG93ZXJzaGVsbHVuaXZlcnNh",
            "bC5hZG1pbi52MS5VcGxvYWRTZXNzaW9uEooBCgtVcGxvYWRDaHVuaxI8LmRl",
            "dm9sdXRpb25zLnBvd2Vyc2hlbGx1bml2ZXJzYWwuYWRtaW4udjEuVXBsb2Fk",
            "Q2h1bmtSZXF1ZXN0Gj0uZGV2b2x1dGlvbnMucG93ZXJzaGVsbHVuaXZlcnNh",
            "bC5hZG1pbi52MS5VcGxvYWRDaHVua1Jlc3BvbnNlEo8BCg5Db21wbGV0ZVVw",
            "bG9hZBI/LmRldm9sdXRpb25zLnBvd2Vyc2hlbGx1bml2ZXJzYWwuYWRtaW4u",
            "djEuQ29tcGxldGVVcGxvYWRSZXF1ZXN0GjwuZGV2b2x1dGlvbnMucG93ZXJz",
            "aGVsbHVuaXZlcnNhbC5hZG1pbi52MS5VcGxvYWRGaWxlUmVzcG9uc2USjwEK",
            "DENhbmNlbFVwbG9hZBI9LmRldm9sdXRpb25zLnBvd2Vyc2hlbGx1bml2ZXJz",
            "YWwuYWRtaW4udjEuQ2FuY2VsVXBsb2FkUmVxdWVzdBpALmRldm9sdXRpb25z",
            "LnBvd2Vyc2hlbGx1bml2ZXJzYWwuYWRtaW4udjEuRGVsZXRlUmVzb3VyY2VS",
            "ZXNwb25zZRKLAQoIRG93bmxvYWQSPS5kZXZvbHV0aW9ucy5wb3dlcnNoZWxs",
            "dW5pdmVyc2FsLmFkbWluLnYxLkRvd25sb2FkRmlsZVJlcXVlc3QaPi5kZXZv",
            "bHV0aW9ucy5wb3dlcnNoZWxsdW5pdmVyc2FsLmFkbWluLnYxLkRvd25sb2Fk",
            "RmlsZVJlc3BvbnNlMAESiwEKCkRlbGV0ZUZpbGUSOy5kZXZvbHV0aW9ucy5w",
            "b3dlcnNoZWxsdW5pdmVyc2FsLmFkbWluLnYxLkRlbGV0ZUZpbGVSZXF1ZXN0",
            "GkAuZGV2b2x1dGlvbnMucG93ZXJzaGVsbHVuaXZlcnNhbC5hZG1pbi52MS5E",
            "ZWxldGVSZXNvdXJjZVJlc3BvbnNlQiuqAihEZXZvbHV0aW9ucy5Qb3dlclNo",
            "ZWxsVW5pdmVyc2FsLkFkbWluLlYxYgZwcm90bzM="));
      // The dependency array lists the imported files' descriptors, and their names must resolve
      // the type references inside the decoded bytes. The outer GeneratedClrTypeInfo passes null
      // for file-level enums and extensions, then one entry per message class. These entries are
      // matched by position with the messages in the bytes, and each name array is matched with
      // that message's fields in order, so reordering either side misbinds properties.
      // DownloadFileResponse is the only entry with a oneof name, Payload, whose generated case
      // property reports which member is set.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { global::Daldevel.PowerShellUniversal.Admin.V1.CommonReflection.Descriptor, global::Google.Protobuf.WellKnownTypes.FieldMaskReflection.Descriptor, global::Google.Protobuf.WellKnownTypes.TimestampReflection.Descriptor, },
          new pbr::GeneratedClrTypeInfo(null, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.PublishedFolder), global::Daldevel.PowerShellUniversal.Admin.V1.PublishedFolder.Parser, new[]{ "Resource", "RequestPath", "PhysicalPath", "Roles", "Authentication", "DefaultDocuments", "DirectoryBrowsing", "Version" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.ListPublishedFoldersRequest), global::Daldevel.PowerShellUniversal.Admin.V1.ListPublishedFoldersRequest.Parser, new[]{ "Context", "Page" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.ListPublishedFoldersResponse), global::Daldevel.PowerShellUniversal.Admin.V1.ListPublishedFoldersResponse.Parser, new[]{ "Folders", "Page" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.SavePublishedFolderRequest), global::Daldevel.PowerShellUniversal.Admin.V1.SavePublishedFolderRequest.Parser, new[]{ "Context", "Folder", "ExpectedRevision", "UpdateMask" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.FileEntry), global::Daldevel.PowerShellUniversal.Admin.V1.FileEntry.Parser, new[]{ "Handle", "Name", "RelativePath", "Directory", "Size", "ContentType", "ModifiedAt", "Checksum" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.ListFilesRequest), global::Daldevel.PowerShellUniversal.Admin.V1.ListFilesRequest.Parser, new[]{ "Context", "PublishedFolderId", "RelativePath", "Page" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.ListFilesResponse), global::Daldevel.PowerShellUniversal.Admin.V1.ListFilesResponse.Parser, new[]{ "Files", "Page" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.BeginUploadRequest), global::Daldevel.PowerShellUniversal.Admin.V1.BeginUploadRequest.Parser, new[]{ "Context", "PublishedFolderId", "DirectoryHandle", "FileName", "TotalBytes", "ContentType", "Checksum", "ChecksumAlgorithm", "Overwrite" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.UploadSession), global::Daldevel.PowerShellUniversal.Admin.V1.UploadSession.Parser, new[]{ "UploadId", "MaximumChunkBytes", "NextOffset" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.UploadChunkRequest), global::Daldevel.PowerShellUniversal.Admin.V1.UploadChunkRequest.Parser, new[]{ "Context", "UploadId", "Chunk" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.UploadChunkResponse), global::Daldevel.PowerShellUniversal.Admin.V1.UploadChunkResponse.Parser, new[]{ "NextOffset" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.CompleteUploadRequest), global::Daldevel.PowerShellUniversal.Admin.V1.CompleteUploadRequest.Parser, new[]{ "Context", "UploadId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.CancelUploadRequest), global::Daldevel.PowerShellUniversal.Admin.V1.CancelUploadRequest.Parser, new[]{ "Context", "UploadId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.FileChunk), global::Daldevel.PowerShellUniversal.Admin.V1.FileChunk.Parser, new[]{ "Sequence", "Data", "Checksum", "Offset", "ChecksumAlgorithm" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.UploadFileResponse), global::Daldevel.PowerShellUniversal.Admin.V1.UploadFileResponse.Parser, new[]{ "File" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.DownloadFileRequest), global::Daldevel.PowerShellUniversal.Admin.V1.DownloadFileRequest.Parser, new[]{ "Context", "Handle", "Offset" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.DownloadFileResponse), global::Daldevel.PowerShellUniversal.Admin.V1.DownloadFileResponse.Parser, new[]{ "Metadata", "Chunk", "Completed" }, new[]{ "Payload" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.DownloadCompleted), global::Daldevel.PowerShellUniversal.Admin.V1.DownloadCompleted.Parser, new[]{ "TotalBytes", "Checksum", "ChecksumAlgorithm" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.DeleteFileRequest), global::Daldevel.PowerShellUniversal.Admin.V1.DeleteFileRequest.Parser, new[]{ "Context", "Handle" }, null, null, null, null)
          }));
    }
    #endregion
  }
}

#endregion Designer generated code
