#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Daldevel.PowerShellUniversal.Admin.V1 {

  /// <summary>Holder for reflection information generated from Admin/V1/repository.proto</summary>
  public static class RepositoryReflection {

    #region Descriptor
    /// <summary>File descriptor for Admin/V1/repository.proto</summary>
    public static pbr::FileDescriptor Descriptor {
      // Returns the descriptor built by the static constructor. That constructor runs before the
      // first access, so callers never read the field before it is set. If construction throws,
      // the runtime reports a TypeInitializationException on this access and on every later use of
      // the class.
      get { return descriptor; }
    }
    /// <summary>
    /// Written only in the static constructor and read only by Descriptor. After type
    /// initialization it holds one FileDescriptor that the whole process shares.
    /// </summary>
    private static pbr::FileDescriptor descriptor;

    /// <summary>
    /// Runs once, on first use of the class, and the runtime makes concurrent first callers wait
    /// for it rather than race. The order matters: the bytes must be fully decoded before
    /// FromGeneratedCode can parse them. Building the descriptor also reads the Descriptor
    /// properties of the imported files, which runs those classes' own static constructors before
    /// this one can finish.
    /// </summary>
    static RepositoryReflection() {
      // The pieces are joined with string.Concat into one base64 text, and only then decoded. The
      // resulting array is a serialized FileDescriptorProto that the library parses. Altering any
      // piece corrupts it and makes type initialization fail, or makes the descriptor describe
      // other messages than the CLR types bound below.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "ChlBZG1pbi9WMS9yZXBvc2l0b3J5LnByb3RvEihkZXZvbHV0aW9ucy5wb3dl",
            "cnNoZWxsdW5pdmVyc2FsLmFkbWluLnYxGhVBZG1pbi9WMS9jb21tb24ucHJv",
            "dG8aH2dvb2dsZS9wcm90b2J1Zi90aW1lc3RhbXAucHJvdG8iZgoZR2V0UmVw",
            "b3NpdG9yeVN0YXRlUmVxdWVzdBJJCgdjb250ZXh0GAEgASgLMjguZGV2b2x1",
            "dGlvbnMucG93ZXJzaGVsbHVuaXZlcnNhbC5hZG1pbi52MS5SZXF1ZXN0Q29u",
            "dGV4dCKPAQoPUmVwb3NpdG9yeVN0YXRlEhIKCmNhbl9jcmVhdGUYASABKAgS",
            "EgoKY2FuX3VwZGF0ZRgCIAEoCBISCgpjYW5fZGVsZXRlGAMgASgIEhAKCGNh",
            "bl9lZGl0GAQgASgIEhAKCGxpY2Vuc2VkGAUgASgIEhwKFG1heGltdW1fdXBs",
            "b2FkX2J5dGVzGAYgASgDIngKHUxpc3RDb25maWd1cmF0aW9uSXRlbXNSZXF1",
            "ZXN0EkkKB2NvbnRleHQYASABKAsyOC5kZXZvbHV0aW9ucy5wb3dlcnNoZWxs",
            "dW5pdmVyc2FsLmFkbWluLnYxLlJlcXVlc3RDb250ZXh0EgwKBHBhdGgYAiAB",
            "KAkiPwoRQ29uZmlndXJhdGlvbkl0ZW0SDAoEbmFtZRgBIAEoCRIMCgRwYXRo",
            "GAIgASgJEg4KBmZvbGRlchgDIAEoCCJsCh5MaXN0Q29uZmlndXJhdGlvbkl0",
            "ZW1zUmVzcG9uc2USSgoFaXRlbXMYASADKAsyOy5kZXZvbHV0aW9ucy5wb3dl",
            "cnNoZWxsdW5pdmVyc2FsLmFkbWluLnYxLkNvbmZpZ3VyYXRpb25JdGVtInYK",
            "G0dldENvbmZpZ3VyYXRpb25GaWxlUmVxdWVzdBJJCgdjb250ZXh0GAEgASgL",
            "MjguZGV2b2x1dGlvbnMucG93ZXJzaGVsbHVuaXZlcnNhbC5hZG1pbi52MS5S",
            "ZXF1ZXN0Q29udGV4dBIMCgRwYXRoGAIgASgJIk4KEUNvbmZpZ3VyYXRpb25G",
            "aWxlEgwKBG5hbWUYASABKAkSDAoEcGF0aBgCIAEoCRIPCgdjb250ZW50GAMg",
            "ASgJEgwKBGV0YWcYBCABKAkinwEKHFNhdmVDb25maWd1cmF0aW9uRmlsZVJl",
            "cXVlc3QSSQoHY29udGV4dBgBIAEoCzI4LmRldm9sdXRpb25zLnBvd2Vyc2hl",
            "bGx1bml2ZXJzYWwuYWRtaW4udjEuUmVxdWVzdENvbnRleHQSDAoEcGF0aBgC",
            "IAEoCRIPCgdjb250ZW50GAMgASgJEhUKDWV4cGVjdGVkX2V0YWcYBCABKAki",
            "LQodU2F2ZUNvbmZpZ3VyYXRpb25GaWxlUmVzcG9uc2USDAoEZXRhZxgBIAEo",
            "CSKJAQoeQ3JlYXRlQ29uZmlndXJhdGlvbkl0ZW1SZXF1ZXN0EkkKB2NvbnRl",
            "eHQYASABKAsyOC5kZXZvbHV0aW9ucy5wb3dlcnNoZWxsdW5pdmVyc2FsLmFk",
            "bWluLnYxLlJlcXVlc3RDb250ZXh0EgwKBHBhdGgYAiABKAkSDgoGZm9sZGVy",
            "GAMgASgIInkKHkRlbGV0ZUNvbmZpZ3VyYXRpb25JdGVtUmVxdWVzdBJJCgdj",
            "b250ZXh0GAEgASgLMjguZGV2b2x1dGlvbnMucG93ZXJzaGVsbHVuaXZlcnNh",
            "bC5hZG1pbi52MS5SZXF1ZXN0Q29udGV4dBIMCgRwYXRoGAIgASgJIpwBCiBU",
            "cmFuc2ZlckNvbmZpZ3VyYXRpb25JdGVtUmVxdWVzdBJJCgdjb250ZXh0GAEg",
            "ASgLMjguZGV2b2x1dGlvbnMucG93ZXJzaGVsbHVuaXZlcnNhbC5hZG1pbi52",
            "MS5SZXF1ZXN0Q29udGV4dBITCgtzb3VyY2VfcGF0aBgCIAEoCRIYChBkZXN0",
            "aW5hdGlvbl9wYXRoGAMgASgJIpoBCh5VcGxvYWRDb25maWd1cmF0aW9uRmls",
            "ZVJlcXVlc3QSSQoHY29udGV4dBgBIAEoCzI4LmRldm9sdXRpb25zLnBvd2Vy",
            "c2hlbGx1bml2ZXJzYWwuYWRtaW4udjEuUmVxdWVzdENvbnRleHQSDgoGZm9s",
            "ZGVyGAIgASgJEgwKBG5hbWUYAyABKAkSDwoHY29udGVudBgEIAEoDCIbChlD",
            "b25maWd1cmF0aW9uSXRlbVJlc3BvbnNlInIKJUxpc3RDb25maWd1cmF0aW9u",
            "UmVsb2FkT3B0aW9uc1JlcXVlc3QSSQoHY29udGV4dBgBIAEoCzI4LmRldm9s",
            "dXRpb25zLnBvd2Vyc2hlbGx1bml2ZXJzYWwuYWRtaW4udjEuUmVxdWVzdENv",
            "bnRleHQiNQoZQ29uZmlndXJhdGlvblJlbG9hZE9wdGlvbhIKCgJpZBgBIAEo",
            "BRIMCgRuYW1lGAIgASgJIn4KJkxpc3RDb25maWd1cmF0aW9uUmVsb2FkT3B0",
            "aW9uc1Jlc3BvbnNlElQKB29wdGlvbnMYASADKAsyQy5kZXZvbHV0aW9ucy5w",
            "b3dlcnNoZWxsdW5pdmVyc2FsLmFkbWluLnYxLkNvbmZpZ3VyYXRpb25SZWxv",
            "YWRPcHRpb24icwoaUmVsb2FkQ29uZmlndXJhdGlvblJlcXVlc3QSSQoHY29u",
            "dGV4dBgBIAEoCzI4LmRldm9sdXRpb25zLnBvd2Vyc2hlbGx1bml2ZXJzYWwu",
            "YWRtaW4udjEuUmVxdWVzdENvbnRleHQSCgoCaWQYAiABKAUiLgobUmVsb2Fk",
            "Q29uZmlndXJhdGlvblJlc3BvbnNlEg8KB21lc3NhZ2UYASABKAkiawoeR2V0",
            "Q29uZmlndXJhdGlvbkNoYW5nZXNSZXF1ZXN0EkkKB2NvbnRleHQYASABKAsy",
            "OC5kZXZvbHV0aW9ucy5wb3dlcnNoZWxsdW5pdmVyc2FsLmFkbWluLnYxLlJl",
            "cXVlc3RDb250ZXh0Is0BChhDb25maWd1cmF0aW9uQ2hhbmdlR3JvdXASCwoD",
            "a2V5GAEgASgJEgwKBG5hbWUYAiABKAkSGgoSYWZmZWN0ZWRfcmVzb3VyY2Vz",
            "GAMgASgJEhIKCmZpbGVfY291bnQYBCABKAUSFAoMY2hhbmdlX2NvdW50GAUg",
            "ASgFEg0KBXBhdGhzGAYgAygJEjEKDWxhc3RfZGV0ZWN0ZWQYByABKAsyGi5n",
            "b29nbGUucHJvdG9idWYuVGltZXN0YW1wEg4KBnNvdXJjZRgIIAEoCSK0AQoZ",
            "Q29uZmlndXJhdGlvbkNoYW5nZVJlY29yZBItCgl0aW1lc3RhbXAYASABKAsy",
            "Gi5nb29nbGUucHJvdG9idWYuVGltZXN0YW1wEgwKBHBhdGgYAiABKAkSEgoK",
            "Z3JvdXBfbmFtZRgDIAEoCRIaChJhZmZlY3RlZF9yZXNvdXJjZXMYBCABKAkS",
            "CwoDc2hhGAUgASgJEg4KBnNvdXJjZRgGIAEoCRINCgVzdGF0ZRgHIAEoCSKO",
            "AgoUQ29uZmlndXJhdGlvbkNoYW5nZXMSGAoQdHJhY2tpbmdfZW5hYmxlZBgB",
            "IAEoCBITCgthdXRvX3JlbG9hZBgCIAEoCBIcChRhdXRvX3JlbG9hZF9kaXNh",
            "YmxlZBgDIAEoCBJTCgdwZW5kaW5nGAQgAygLMkIuZGV2b2x1dGlvbnMucG93",
            "ZXJzaGVsbHVuaXZlcnNhbC5hZG1pbi52MS5Db25maWd1cmF0aW9uQ2hhbmdl",
            "R3JvdXASVAoHaGlzdG9yeRgFIAMoCzJDLmRldm9sdXRpb25zLnBvd2Vyc2hl",
            "bGx1bml2ZXJzYWwuYWRtaW4udjEuQ29uZmlndXJhdGlvbkNoYW5nZVJlY29y",
            "ZCJ/CiFTZXRDb25maWd1cmF0aW9uQXV0b1JlbG9hZFJlcXVlc3QSSQoHY29u",
            "dGV4dBgBIAEoCzI4LmRldm9sdXRpb25zLnBvd2Vyc2hlbGx1bml2ZXJzYWwu",
            "YWRtaW4udjEuUmVxdWVzdENvbnRleHQSDwoHZW5hYmxlZBgCIAEoCCJ5Ch9D",
            "b25maWd1cmF0aW9uQ2hhbmdlR3JvdXBSZXF1ZXN0EkkKB2NvbnRleHQYASAB",
            "KAsyOC5kZXZvbHV0aW9ucy5wb3dlcnNoZWxsdW5pdmVyc2FsLmFkbWluLnYx",
            "LlJlcXVlc3RDb250ZXh0EgsKA2tleRgCIAEoCUIrqgIoRGV2b2x1dGlvbnMu",
            "UG93ZXJTaGVsbFVuaXZlcnNhbC5BZG1pbi5WMWIGcHJvdG8z"));
      // FromGeneratedCode parses the bytes and resolves the imports against the dependency array,
      // whose entries must match the imports recorded in the bytes, in the same order. It then
      // walks the type table. The two leading nulls mean the file declares no top-level enums and
      // no extensions. Each entry pairs a message, by position, with its CLR type, its static
      // Parser and the property names of its fields in field order. The four trailing nulls mean
      // no oneofs, nested enums, extensions or nested messages. For example, RepositoryState's six
      // names, CanCreate through MaximumUploadBytes, bind to its six fields in order.
      // ConfigurationItemResponse passes null names because it has no fields.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { global::Daldevel.PowerShellUniversal.Admin.V1.CommonReflection.Descriptor, global::Google.Protobuf.WellKnownTypes.TimestampReflection.Descriptor, },
          new pbr::GeneratedClrTypeInfo(null, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.GetRepositoryStateRequest), global::Daldevel.PowerShellUniversal.Admin.V1.GetRepositoryStateRequest.Parser, new[]{ "Context" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.RepositoryState), global::Daldevel.PowerShellUniversal.Admin.V1.RepositoryState.Parser, new[]{ "CanCreate", "CanUpdate", "CanDelete", "CanEdit", "Licensed", "MaximumUploadBytes" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.ListConfigurationItemsRequest), global::Daldevel.PowerShellUniversal.Admin.V1.ListConfigurationItemsRequest.Parser, new[]{ "Context", "Path" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.ConfigurationItem), global::Daldevel.PowerShellUniversal.Admin.V1.ConfigurationItem.Parser, new[]{ "Name", "Path", "Folder" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.ListConfigurationItemsResponse), global::Daldevel.PowerShellUniversal.Admin.V1.ListConfigurationItemsResponse.Parser, new[]{ "Items" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.GetConfigurationFileRequest), global::Daldevel.PowerShellUniversal.Admin.V1.GetConfigurationFileRequest.Parser, new[]{ "Context", "Path" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.ConfigurationFile), global::Daldevel.PowerShellUniversal.Admin.V1.ConfigurationFile.Parser, new[]{ "Name", "Path", "Content", "Etag" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.SaveConfigurationFileRequest), global::Daldevel.PowerShellUniversal.Admin.V1.SaveConfigurationFileRequest.Parser, new[]{ "Context", "Path", "Content", "ExpectedEtag" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.SaveConfigurationFileResponse), global::Daldevel.PowerShellUniversal.Admin.V1.SaveConfigurationFileResponse.Parser, new[]{ "Etag" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.CreateConfigurationItemRequest), global::Daldevel.PowerShellUniversal.Admin.V1.CreateConfigurationItemRequest.Parser, new[]{ "Context", "Path", "Folder" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.DeleteConfigurationItemRequest), global::Daldevel.PowerShellUniversal.Admin.V1.DeleteConfigurationItemRequest.Parser, new[]{ "Context", "Path" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.TransferConfigurationItemRequest), global::Daldevel.PowerShellUniversal.Admin.V1.TransferConfigurationItemRequest.Parser, new[]{ "Context", "SourcePath", "DestinationPath" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.UploadConfigurationFileRequest), global::Daldevel.PowerShellUniversal.Admin.V1.UploadConfigurationFileRequest.Parser, new[]{ "Context", "Folder", "Name", "Content" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.ConfigurationItemResponse), global::Daldevel.PowerShellUniversal.Admin.V1.ConfigurationItemResponse.Parser, null, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.ListConfigurationReloadOptionsRequest), global::Daldevel.PowerShellUniversal.Admin.V1.ListConfigurationReloadOptionsRequest.Parser, new[]{ "Context" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.ConfigurationReloadOption), global::Daldevel.PowerShellUniversal.Admin.V1.ConfigurationReloadOption.Parser, new[]{ "Id", "Name" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.ListConfigurationReloadOptionsResponse), global::Daldevel.PowerShellUniversal.Admin.V1.ListConfigurationReloadOptionsResponse.Parser, new[]{ "Options" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.ReloadConfigurationRequest), global::Daldevel.PowerShellUniversal.Admin.V1.ReloadConfigurationRequest.Parser, new[]{ "Context", "Id" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.ReloadConfigurationResponse), global::Daldevel.PowerShellUniversal.Admin.V1.ReloadConfigurationResponse.Parser, new[]{ "Message" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.GetConfigurationChangesRequest), global::Daldevel.PowerShellUniversal.Admin.V1.GetConfigurationChangesRequest.Parser, new[]{ "Context" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.ConfigurationChangeGroup), global::Daldevel.PowerShellUniversal.Admin.V1.ConfigurationChangeGroup.Parser, new[]{ "Key", "Name", "AffectedResources", "FileCount", "ChangeCount", "Paths", "LastDetected", "Source" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.ConfigurationChangeRecord), global::Daldevel.PowerShellUniversal.Admin.V1.ConfigurationChangeRecord.Parser, new[]{ "Timestamp", "Path", "GroupName", "AffectedResources", "Sha", "Source", "State" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.ConfigurationChanges), global::Daldevel.PowerShellUniversal.Admin.V1.ConfigurationChanges.Parser, new[]{ "TrackingEnabled", "AutoReload", "AutoReloadDisabled", "Pending", "History" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.SetConfigurationAutoReloadRequest), global::Daldevel.PowerShellUniversal.Admin.V1.SetConfigurationAutoReloadRequest.Parser, new[]{ "Context", "Enabled" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.ConfigurationChangeGroupRequest), global::Daldevel.PowerShellUniversal.Admin.V1.ConfigurationChangeGroupRequest.Parser, new[]{ "Context", "Key" }, null, null, null, null)
          }));
    }
    #endregion
  }
}

#endregion Designer generated code
