#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Daldevel.PowerShellUniversal.Admin.V1 {

  /// <summary>Holder for reflection information generated from Admin/V1/terminal_administration.proto</summary>
  public static class TerminalAdministrationReflection {

    #region Descriptor
    /// <summary>File descriptor for Admin/V1/terminal_administration.proto</summary>
    public static pbr::FileDescriptor Descriptor {
      // Returns the field without a null check because the CLR runs the static constructor before
      // any static member is accessed, so the field is already assigned. If the constructor threw,
      // for example on bad Base64, every access raises TypeInitializationException instead of
      // returning null.
      get { return descriptor; }
    }
    /// <summary>
    /// Assigned only inside the static constructor and exposed only through the getter, so after
    /// type initialization it holds one shared descriptor instance for the whole process.
    /// </summary>
    private static pbr::FileDescriptor descriptor;

    /// <summary>
    /// The CLR runs this exactly once, thread-safely, before the first use of the class. Reading
    /// the three dependency Descriptor properties inside it starts their own static constructors
    /// first. Those descriptors must exist before this file's descriptor can resolve references to
    /// their types.
    /// </summary>
    static TerminalAdministrationReflection() {
      // The chunks are concatenated into one Base64 string and decoded in a single call. Splitting
      // the text only shortens the source lines and does not change the bytes. A malformed
      // character or wrong padding in any chunk makes the decode throw FormatException, which
      // escapes the static constructor as TypeInitializationException.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "CiZBZG1pbi9WMS90ZXJtaW5hbF9hZG1pbmlzdHJhdGlvbi5wcm90bxIoZGV2",
            "b2x1dGlvbnMucG93ZXJzaGVsbHVuaXZlcnNhbC5hZG1pbi52MRoVQWRtaW4v",
            "VjEvY29tbW9uLnByb3RvGiBnb29nbGUvcHJvdG9idWYvZmllbGRfbWFzay5w",
            "cm90bxofZ29vZ2xlL3Byb3RvYnVmL3RpbWVzdGFtcC5wcm90byL+AQoUQWRt",
            "aW5UZXJtaW5hbFJlcXVlc3QSSQoHY29udGV4dBgBIAEoCzI4LmRldm9sdXRp",
            "b25zLnBvd2Vyc2hlbGx1bml2ZXJzYWwuYWRtaW4udjEuUmVxdWVzdENvbnRl",
            "eHQSCgoCaWQYAiABKAkSQwoEcGFnZRgDIAEoCzI1LmRldm9sdXRpb25zLnBv",
            "d2Vyc2hlbGx1bml2ZXJzYWwuYWRtaW4udjEuUGFnZVJlcXVlc3QSDwoHY29t",
            "bWFuZBgEIAEoCRIXCg9jdXJzb3JfcG9zaXRpb24YBSABKAUSDgoGYWN0aW9u",
            "GAYgASgJEhAKCHJldmlzaW9uGAcgASgJIrMBChRBZG1pblRlcm1pbmFsT3B0",
            "aW9ucxISCgpjYW5fY3JlYXRlGAEgASgIEhIKCmNhbl91cGRhdGUYAiABKAgS",
            "EgoKY2FuX2RlbGV0ZRgDIAEoCBITCgtjYW5fZXhlY3V0ZRgEIAEoCBIQCghj",
            "YW5fZWRpdBgFIAEoCBIUCgxlbnZpcm9ubWVudHMYBiADKAkSEwoLY3JlZGVu",
            "dGlhbHMYByADKAkSDQoFcm9sZXMYCCADKAki6AEKF0FkbWluVGVybWluYWxE",
            "ZWZpbml0aW9uEgoKAmlkGAEgASgJEgwKBG5hbWUYAiABKAkSEwoLZGVzY3Jp",
            "cHRpb24YAyABKAkSEwoLZW52aXJvbm1lbnQYBCABKAkSEgoKY3JlZGVudGlh",
            "bBgFIAEoCRINCgVyb2xlcxgGIAMoCRIUCgxrZWVwX2hpc3RvcnkYByABKAgS",
            "FAoMaWRsZV90aW1lb3V0GAggASgFEhEKCXJlYWRfb25seRgJIAEoCBIVCg1z",
            "b3VyY2VfbW9kdWxlGAogASgJEhAKCHJldmlzaW9uGAsgASgJIq4BChhBZG1p",
            "blRlcm1pbmFsRGVmaW5pdGlvbnMSUAoFaXRlbXMYASADKAsyQS5kZXZvbHV0",
            "aW9ucy5wb3dlcnNoZWxsdW5pdmVyc2FsLmFkbWluLnYxLkFkbWluVGVybWlu",
            "YWxEZWZpbml0aW9uEkAKBHBhZ2UYAiABKAsyMi5kZXZvbHV0aW9ucy5wb3dl",
            "cnNoZWxsdW5pdmVyc2FsLmFkbWluLnYxLlBhZ2VJbmZvIo0CCh1TYXZlVGVy",
            "bWluYWxEZWZpbml0aW9uUmVxdWVzdBJJCgdjb250ZXh0GAEgASgLMjguZGV2",
            "b2x1dGlvbnMucG93ZXJzaGVsbHVuaXZlcnNhbC5hZG1pbi52MS5SZXF1ZXN0",
            "Q29udGV4dBJVCgpkZWZpbml0aW9uGAIgASgLMkEuZGV2b2x1dGlvbnMucG93",
            "ZXJzaGVsbHVuaXZlcnNhbC5hZG1pbi52MS5BZG1pblRlcm1pbmFsRGVmaW5p",
            "dGlvbhIvCgt1cGRhdGVfbWFzaxgDIAEoCzIaLmdvb2dsZS5wcm90b2J1Zi5G",
            "aWVsZE1hc2sSGQoRZXhwZWN0ZWRfcmV2aXNpb24YBCABKAkihgIKFUFkbWlu",
            "VGVybWluYWxJbnN0YW5jZRIKCgJpZBgBIAEoCRIQCgh0ZXJtaW5hbBgCIAEo",
            "CRIQCghpZGVudGl0eRgDIAEoCRIOCgZzdGF0dXMYBCABKAkSLgoKc3RhcnRl",
            "ZF9hdBgFIAEoCzIaLmdvb2dsZS5wcm90b2J1Zi5UaW1lc3RhbXASKwoHaWRs",
            "ZV9hdBgGIAEoCzIaLmdvb2dsZS5wcm90b2J1Zi5UaW1lc3RhbXASEgoKcHJv",
            "Y2Vzc19pZBgHIAEoBRIMCgRwb3J0GAggASgFEhAKCGlzX293bmVyGAkgASgI",
            "EgwKBG5vZGUYCiABKAkSDgoGaXNfcHR5GAsgASgIIqoBChZBZG1pblRlcm1p",
            "bmFsSW5zdGFuY2VzEk4KBWl0ZW1zGAEgAygLMj8uZGV2b2x1dGlvbnMucG93",
            "ZXJzaGVsbHVuaXZlcnNhbC5hZG1pbi52MS5BZG1pblRlcm1pbmFsSW5zdGFu",
            "Y2USQAoEcGFnZRgCIAEoCzIyLmRldm9sdXRpb25zLnBvd2Vyc2hlbGx1bml2",
            "ZXJzYWwuYWRtaW4udjEuUGFnZUluZm8iqQEKFEFkbWluVGVybWluYWxTZXNz",
            "aW9uElEKCGluc3RhbmNlGAEgASgLMj8uZGV2b2x1dGlvbnMucG93ZXJzaGVs",
            "bHVuaXZlcnNhbC5hZG1pbi52MS5BZG1pblRlcm1pbmFsSW5zdGFuY2USDgoG",
            "cHJvbXB0GAIgASgJEhcKD2NvbW1hbmRfaGlzdG9yeRgDIAMoCRIVCg1pbnB1",
            "dF9lbmFibGVkGAQgASgIIjoKGUFkbWluVGVybWluYWxIaXN0b3J5RW50cnkS",
            "DQoFaW5wdXQYASABKAkSDgoGb3V0cHV0GAIgASgJIrABChhBZG1pblRlcm1p",
            "bmFsSGlzdG9yeVBhZ2USUgoFaXRlbXMYASADKAsyQy5kZXZvbHV0aW9ucy5w",
            "b3dlcnNoZWxsdW5pdmVyc2FsLmFkbWluLnYxLkFkbWluVGVybWluYWxIaXN0",
            "b3J5RW50cnkSQAoEcGFnZRgCIAEoCzIyLmRldm9sdXRpb25zLnBvd2Vyc2hl",
            "bGx1bml2ZXJzYWwuYWRtaW4udjEuUGFnZUluZm8iPAoaQWRtaW5UZXJtaW5h",
            "bENvbW1hbmRSZXN1bHQSDgoGb3V0cHV0GAEgASgJEg4KBnByb21wdBgCIAEo",
            "CSJkChdBZG1pblRlcm1pbmFsQ29tcGxldGlvbhIZChFyZXBsYWNlbWVudF9p",
            "bmRleBgBIAEoBRIaChJyZXBsYWNlbWVudF9sZW5ndGgYAiABKAUSEgoKY2Fu",
            "ZGlkYXRlcxgDIAMoCSIeChxBZG1pblRlcm1pbmFsQWNrbm93bGVkZ2VtZW50",
            "MroPCh1UZXJtaW5hbEFkbWluaXN0cmF0aW9uU2VydmljZRKMAQoKR2V0T3B0",
            "aW9ucxI+LmRldm9sdXRpb25zLnBvd2Vyc2hlbGx1bml2ZXJzYWwuYWRtaW4u",
            "djEuQWRtaW5UZXJtaW5hbFJlcXVlc3QaPi5kZXZvbHV0aW9ucy5wb3dlcnNo",
            "ZWxsdW5pdmVyc2FsLmFkbWluLnYxLkFkbWluVGVybWluYWxPcHRpb25zEpUB",
            "Cg9MaXN0RGVmaW5pdGlvbnMSPi5kZXZvbHV0aW9ucy5wb3dlcnNoZWxsdW5p",
            "dmVyc2FsLmFkbWluLnYxLkFkbWluVGVybWluYWxSZXF1ZXN0GkIuZGV2b2x1",
            "dGlvbnMucG93ZXJzaGVsbHVuaXZlcnNhbC5hZG1pbi52MS5BZG1pblRlcm1p",
            "bmFsRGVmaW5pdGlvbnMSnAEKDlNhdmVEZWZpbml0aW9uEkcuZGV2b2x1dGlv",
            "bnMucG93ZXJzaGVsbHVuaXZlcnNhbC5hZG1pbi52MS5TYXZlVGVybWluYWxE",
            "ZWZpbml0aW9uUmVxdWVzdBpBLmRldm9sdXRpb25zLnBvd2Vyc2hlbGx1bml2",
            "ZXJzYWwuYWRtaW4udjEuQWRtaW5UZXJtaW5hbERlZmluaXRpb24SmgEKEERl",
            "bGV0ZURlZmluaXRpb24SPi5kZXZvbHV0aW9ucy5wb3dlcnNoZWxsdW5pdmVy",
            "c2FsLmFkbWluLnYxLkFkbWluVGVybWluYWxSZXF1ZXN0GkYuZGV2b2x1dGlv",
            "bnMucG93ZXJzaGVsbHVuaXZlcnNhbC5hZG1pbi52MS5BZG1pblRlcm1pbmFs",
            "QWNrbm93bGVkZ2VtZW50EpEBCg1MaXN0SW5zdGFuY2VzEj4uZGV2b2x1dGlv",
            "bnMucG93ZXJzaGVsbHVuaXZlcnNhbC5hZG1pbi52MS5BZG1pblRlcm1pbmFs",
            "UmVxdWVzdBpALmRldm9sdXRpb25zLnBvd2Vyc2hlbGx1bml2ZXJzYWwuYWRt",
            "aW4udjEuQWRtaW5UZXJtaW5hbEluc3RhbmNlcxKOAQoLR2V0SW5zdGFuY2US",
            "Pi5kZXZvbHV0aW9ucy5wb3dlcnNoZWxsdW5pdmVyc2FsLmFkbWluLnYxLkFk",
            "bWluVGVybWluYWxSZXF1ZXN0Gj8uZGV2b2x1dGlvbnMucG93ZXJzaGVsbHVu",
            "aXZlcnNhbC5hZG1pbi52MS5BZG1pblRlcm1pbmFsSW5zdGFuY2USkAEKDVN0",
            "YXJ0SW5zdGFuY2USPi5kZXZvbHV0aW9ucy5wb3dlcnNoZWxsdW5pdmVyc2Fs",
            "LmFkbWluLnYxLkFkbWluVGVybWluYWxSZXF1ZXN0Gj8uZGV2b2x1dGlvbnMu",
            "cG93ZXJzaGVsbHVuaXZlcnNhbC5hZG1pbi52MS5BZG1pblRlcm1pbmFsSW5z",
            "dGFuY2USmgEKEFNldEluc3RhbmNlU3RhdGUSPi5kZXZvbHV0aW9ucy5wb3dl",
            "cnNoZWxsdW5pdmVyc2FsLmFkbWluLnYxLkFkbWluVGVybWluYWxSZXF1ZXN0",
            "GkYuZGV2b2x1dGlvbnMucG93ZXJzaGVsbHVuaXZlcnNhbC5hZG1pbi52MS5B",
            "ZG1pblRlcm1pbmFsQWNrbm93bGVkZ2VtZW50Eo0BCgtPcGVuU2Vzc2lvbhI+",
            "LmRldm9sdXRpb25zLnBvd2Vyc2hlbGx1bml2ZXJzYWwuYWRtaW4udjEuQWRt",
            "aW5UZXJtaW5hbFJlcXVlc3QaPi5kZXZvbHV0aW9ucy5wb3dlcnNoZWxsdW5p",
            "dmVyc2FsLmFkbWluLnYxLkFkbWluVGVybWluYWxTZXNzaW9uEpEBCgtSZWFk",
            "SGlzdG9yeRI+LmRldm9sdXRpb25zLnBvd2Vyc2hlbGx1bml2ZXJzYWwuYWRt",
            "aW4udjEuQWRtaW5UZXJtaW5hbFJlcXVlc3QaQi5kZXZvbHV0aW9ucy5wb3dl",
            "cnNoZWxsdW5pdmVyc2FsLmFkbWluLnYxLkFkbWluVGVybWluYWxIaXN0b3J5",
            "UGFnZRKMAQoKUmVzZXRBZG1pbhI+LmRldm9sdXRpb25zLnBvd2Vyc2hlbGx1",
            "bml2ZXJzYWwuYWRtaW4udjEuQWRtaW5UZXJtaW5hbFJlcXVlc3QaPi5kZXZv",
            "bHV0aW9ucy5wb3dlcnNoZWxsdW5pdmVyc2FsLmFkbWluLnYxLkFkbWluVGVy",
            "bWluYWxTZXNzaW9uEpYBCg5FeGVjdXRlQ29tbWFuZBI+LmRldm9sdXRpb25z",
            "LnBvd2Vyc2hlbGx1bml2ZXJzYWwuYWRtaW4udjEuQWRtaW5UZXJtaW5hbFJl",
            "cXVlc3QaRC5kZXZvbHV0aW9ucy5wb3dlcnNoZWxsdW5pdmVyc2FsLmFkbWlu",
            "LnYxLkFkbWluVGVybWluYWxDb21tYW5kUmVzdWx0EpQBCg9Db21wbGV0ZUNv",
            "bW1hbmQSPi5kZXZvbHV0aW9ucy5wb3dlcnNoZWxsdW5pdmVyc2FsLmFkbWlu",
            "LnYxLkFkbWluVGVybWluYWxSZXF1ZXN0GkEuZGV2b2x1dGlvbnMucG93ZXJz",
            "aGVsbHVuaXZlcnNhbC5hZG1pbi52MS5BZG1pblRlcm1pbmFsQ29tcGxldGlv",
            "bkIrqgIoRGV2b2x1dGlvbnMuUG93ZXJTaGVsbFVuaXZlcnNhbC5BZG1pbi5W",
            "MWIGcHJvdG8z"));
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { global::Daldevel.PowerShellUniversal.Admin.V1.CommonReflection.Descriptor, global::Google.Protobuf.WellKnownTypes.FieldMaskReflection.Descriptor, global::Google.Protobuf.WellKnownTypes.TimestampReflection.Descriptor, },
          new pbr::GeneratedClrTypeInfo(null, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.AdminTerminalRequest), global::Daldevel.PowerShellUniversal.Admin.V1.AdminTerminalRequest.Parser, new[]{ "Context", "Id", "Page", "Command", "CursorPosition", "Action", "Revision" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.AdminTerminalOptions), global::Daldevel.PowerShellUniversal.Admin.V1.AdminTerminalOptions.Parser, new[]{ "CanCreate", "CanUpdate", "CanDelete", "CanExecute", "CanEdit", "Environments", "Credentials", "Roles" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.AdminTerminalDefinition), global::Daldevel.PowerShellUniversal.Admin.V1.AdminTerminalDefinition.Parser, new[]{ "Id", "Name", "Description", "Environment", "Credential", "Roles", "KeepHistory", "IdleTimeout", "ReadOnly", "SourceModule", "Revision" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.AdminTerminalDefinitions), global::Daldevel.PowerShellUniversal.Admin.V1.AdminTerminalDefinitions.Parser, new[]{ "Items", "Page" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.SaveTerminalDefinitionRequest), global::Daldevel.PowerShellUniversal.Admin.V1.SaveTerminalDefinitionRequest.Parser, new[]{ "Context", "Definition", "UpdateMask", "ExpectedRevision" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.AdminTerminalInstance), global::Daldevel.PowerShellUniversal.Admin.V1.AdminTerminalInstance.Parser, new[]{ "Id", "Terminal", "Identity", "Status", "StartedAt", "IdleAt", "ProcessId", "Port", "IsOwner", "Node", "IsPty" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.AdminTerminalInstances), global::Daldevel.PowerShellUniversal.Admin.V1.AdminTerminalInstances.Parser, new[]{ "Items", "Page" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.AdminTerminalSession), global::Daldevel.PowerShellUniversal.Admin.V1.AdminTerminalSession.Parser, new[]{ "Instance", "Prompt", "CommandHistory", "InputEnabled" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.AdminTerminalHistoryEntry), global::Daldevel.PowerShellUniversal.Admin.V1.AdminTerminalHistoryEntry.Parser, new[]{ "Input", "Output" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.AdminTerminalHistoryPage), global::Daldevel.PowerShellUniversal.Admin.V1.AdminTerminalHistoryPage.Parser, new[]{ "Items", "Page" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.AdminTerminalCommandResult), global::Daldevel.PowerShellUniversal.Admin.V1.AdminTerminalCommandResult.Parser, new[]{ "Output", "Prompt" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.AdminTerminalCompletion), global::Daldevel.PowerShellUniversal.Admin.V1.AdminTerminalCompletion.Parser, new[]{ "ReplacementIndex", "ReplacementLength", "Candidates" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.AdminTerminalAcknowledgement), global::Daldevel.PowerShellUniversal.Admin.V1.AdminTerminalAcknowledgement.Parser, null, null, null, null, null)
          }));
    }
    #endregion

  }
}

#endregion Designer generated code
