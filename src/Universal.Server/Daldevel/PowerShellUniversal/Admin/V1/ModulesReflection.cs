#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbr = global::Google.Protobuf.Reflection;
namespace Daldevel.PowerShellUniversal.Admin.V1 {

  /// <summary>Holder for reflection information of the module administration protocol.</summary>
  public static class ModulesReflection {

    #region Descriptor
    /// <summary>File descriptor of the module administration protocol.</summary>
    public static pbr::FileDescriptor Descriptor {
      // The runtime runs the static constructor before this getter can execute, so callers never
      // see a half-built descriptor. If that constructor throws, for example on a bad payload or
      // an unresolvable import, the class is left unusable. Every later access, including this
      // one, then raises TypeInitializationException instead of returning null.
      get { return descriptor; }
    }
    /// <summary>
    /// Only the static constructor writes this field, exactly once. After type initialization it
    /// behaves as a read-only value that every thread shares without extra locking, because the
    /// runtime publishes static constructor results before any other code of the type runs.
    /// </summary>
    private static pbr::FileDescriptor descriptor;

    /// <summary>
    /// The runtime runs this at most once and synchronizes it, so concurrent first accesses wait
    /// for a single build rather than racing. The steps must stay in this order: the bytes must be
    /// decoded before FromGeneratedCode can parse them. The dependency descriptors are read while
    /// the argument array is built, which runs their own static constructors first, so they are
    /// complete before this file's descriptor links to them.
    /// </summary>
    static ModulesReflection() {
      // The payload is spread over many string literals. string.Concat rejoins them in the order
      // written, and Convert.FromBase64String turns the joined text back into the serialized
      // descriptor bytes. Reordering, dropping or editing any literal changes the decoded bytes.
      // That either throws FormatException here or yields a descriptor that fails to parse or no
      // longer lines up with the type table passed below, so the literals should be treated as one
      // opaque unit.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "ChZBZG1pbi9WMS9tb2R1bGVzLnByb3RvEihkZXZvbHV0aW9ucy5wb3dlcnNo",
            "ZWxsdW5pdmVyc2FsLmFkbWluLnYxGhVBZG1pbi9WMS9jb21tb24ucHJvdG8a",
            "IGdvb2dsZS9wcm90b2J1Zi9maWVsZF9tYXNrLnByb3RvIpICCg1Nb2R1bGVS",
            "ZXF1ZXN0EkkKB2NvbnRleHQYASABKAsyOC5kZXZvbHV0aW9ucy5wb3dlcnNo",
            "ZWxsdW5pdmVyc2FsLmFkbWluLnYxLlJlcXVlc3RDb250ZXh0EgoKAmlkGAIg",
            "ASgJEgwKBG5hbWUYAyABKAkSEAoIcmV2aXNpb24YBCABKAkSDgoGc2VhcmNo",
            "GAUgASgJEkMKBHBhZ2UYBiABKAsyNS5kZXZvbHV0aW9ucy5wb3dlcnNoZWxs",
            "dW5pdmVyc2FsLmFkbWluLnYxLlBhZ2VSZXF1ZXN0EgwKBHNvcnQYByABKAkS",
            "EgoKZGVzY2VuZGluZxgIIAEoCBITCgtlbnZpcm9ubWVudBgJIAEoCSKzAgoQ",
            "TW9kdWxlRGVmaW5pdGlvbhIKCgJpZBgBIAEoCRIMCgRuYW1lGAIgASgJEhMK",
            "C2Rlc2NyaXB0aW9uGAMgASgJEg8KB3ZlcnNpb24YBCABKAkSDAoEcGF0aBgF",
            "IAEoCRITCgtlbnZpcm9ubWVudBgGIAEoCRIRCglyZWFkX29ubHkYByABKAgS",
            "EQoJZXh0ZW5zaW9uGAggASgIEhQKDGRlcGVuZGVuY2llcxgJIAMoCRIPCgdj",
            "b250ZW50GAogASgJEhgKEG1hbmlmZXN0X2NvbnRlbnQYCyABKAkSFwoPdXBk",
            "YXRlZF92ZXJzaW9uGAwgASgJEhIKCmZpbGVzX3Jvb3QYDSABKAkSEAoIcmV2",
            "aXNpb24YDiABKAkSFgoObmFtZV9yZWFkX29ubHkYDyABKAgimwIKDU1vZHVs",
            "ZU9wdGlvbnMSEgoKY2FuX2NyZWF0ZRgBIAEoCBISCgpjYW5fdXBkYXRlGAIg",
            "ASgIEhIKCmNhbl9kZWxldGUYAyABKAgSEAoIY2FuX2VkaXQYBCABKAgSEwoL",
            "Y2FuX2luc3RhbGwYBSABKAgSGAoQY2FuX3ZpZXdfc291cmNlcxgGIAEoCBIa",
            "ChJjYW5fY3JlYXRlX3NvdXJjZXMYByABKAgSGgoSY2FuX2RlbGV0ZV9zb3Vy",
            "Y2VzGAggASgIEhYKDmNhbl92aWV3X2ZpbGVzGAkgASgIEhkKEWNoZWNrX2Zv",
            "cl91cGRhdGVzGAogASgIEhQKDGVudmlyb25tZW50cxgLIAMoCRIMCgR0YWdz",
            "GAwgAygJIpkBCgpNb2R1bGVMaXN0EkkKBWl0ZW1zGAEgAygLMjouZGV2b2x1",
            "dGlvbnMucG93ZXJzaGVsbHVuaXZlcnNhbC5hZG1pbi52MS5Nb2R1bGVEZWZp",
            "bml0aW9uEkAKBHBhZ2UYAiABKAsyMi5kZXZvbHV0aW9ucy5wb3dlcnNoZWxs",
            "dW5pdmVyc2FsLmFkbWluLnYxLlBhZ2VJbmZvIs8BChFNb2R1bGVDYXRhbG9n",
            "SXRlbRIMCgRuYW1lGAEgASgJEhMKC2Rlc2NyaXB0aW9uGAIgASgJEg8KB3Zl",
            "cnNpb24YAyABKAkSFwoPcGFja2FnZV92ZXJzaW9uGAQgASgJEhIKCnJlcG9z",
            "aXRvcnkYBSABKAkSEgoKcHJlcmVsZWFzZRgGIAEoCBIQCghpc19sb2NhbBgH",
            "IAEoCBITCgtwcm9qZWN0X3VyaRgIIAEoCRIQCghpY29uX3VyaRgJIAEoCRIM",
            "CgR0YWdzGAogAygJIrICChZEaXNjb3Zlck1vZHVsZXNSZXF1ZXN0EkkKB2Nv",
            "bnRleHQYASABKAsyOC5kZXZvbHV0aW9ucy5wb3dlcnNoZWxsdW5pdmVyc2Fs",
            "LmFkbWluLnYxLlJlcXVlc3RDb250ZXh0Eg8KB2N1cmF0ZWQYAiABKAgSEgoK",
            "cmVwb3NpdG9yeRgDIAEoCRIOCgZzZWFyY2gYBCABKAkSDAoEdGFncxgFIAMo",
            "CRIPCgd2ZXJzaW9uGAYgASgJEhIKCnByZXJlbGVhc2UYByABKAgSQwoEcGFn",
            "ZRgIIAEoCzI1LmRldm9sdXRpb25zLnBvd2Vyc2hlbGx1bml2ZXJzYWwuYWRt",
            "aW4udjEuUGFnZVJlcXVlc3QSDAoEc29ydBgJIAEoCRISCgpkZXNjZW5kaW5n",
            "GAogASgIIrYBChdEaXNjb3Zlck1vZHVsZXNSZXNwb25zZRJKCgVpdGVtcxgB",
            "IAMoCzI7LmRldm9sdXRpb25zLnBvd2Vyc2hlbGx1bml2ZXJzYWwuYWRtaW4u",
            "djEuTW9kdWxlQ2F0YWxvZ0l0ZW0SQAoEcGFnZRgCIAEoCzIyLmRldm9sdXRp",
            "b25zLnBvd2Vyc2hlbGx1bml2ZXJzYWwuYWRtaW4udjEuUGFnZUluZm8SDQoF",
            "ZXJyb3IYAyABKAki0wEKG0luc3RhbGxHYWxsZXJ5TW9kdWxlUmVxdWVzdBJJ",
            "Cgdjb250ZXh0GAEgASgLMjguZGV2b2x1dGlvbnMucG93ZXJzaGVsbHVuaXZl",
            "cnNhbC5hZG1pbi52MS5SZXF1ZXN0Q29udGV4dBIPCgdjdXJhdGVkGAIgASgI",
            "EhIKCnJlcG9zaXRvcnkYAyABKAkSDAoEbmFtZRgEIAEoCRIPCgd2ZXJzaW9u",
            "GAUgASgJEhIKCnByZXJlbGVhc2UYBiABKAgSEQoJYWxsX3VzZXJzGAcgASgI",
            "IkQKFk1vZHVsZVNvdXJjZURlZmluaXRpb24SDAoEbmFtZRgBIAEoCRILCgN1",
            "cmwYAiABKAkSDwoHdHJ1c3RlZBgDIAEoCCKlAQoQTW9kdWxlU291cmNlTGlz",
            "dBJPCgVpdGVtcxgBIAMoCzJALmRldm9sdXRpb25zLnBvd2Vyc2hlbGx1bml2",
            "ZXJzYWwuYWRtaW4udjEuTW9kdWxlU291cmNlRGVmaW5pdGlvbhJACgRwYWdl",
            "GAIgASgLMjIuZGV2b2x1dGlvbnMucG93ZXJzaGVsbHVuaXZlcnNhbC5hZG1p",
            "bi52MS5QYWdlSW5mbyK6AQobUmVnaXN0ZXJNb2R1bGVTb3VyY2VSZXF1ZXN0",
            "EkkKB2NvbnRleHQYASABKAsyOC5kZXZvbHV0aW9ucy5wb3dlcnNoZWxsdW5p",
            "dmVyc2FsLmFkbWluLnYxLlJlcXVlc3RDb250ZXh0ElAKBnNvdXJjZRgCIAEo",
            "CzJALmRldm9sdXRpb25zLnBvd2Vyc2hlbGx1bml2ZXJzYWwuYWRtaW4udjEu",
            "TW9kdWxlU291cmNlRGVmaW5pdGlvbiL6AQoRU2F2ZU1vZHVsZVJlcXVlc3QS",
            "TgoKZGVmaW5pdGlvbhgBIAEoCzI6LmRldm9sdXRpb25zLnBvd2Vyc2hlbGx1",
            "bml2ZXJzYWwuYWRtaW4udjEuTW9kdWxlRGVmaW5pdGlvbhIvCgt1cGRhdGVf",
            "bWFzaxgCIAEoCzIaLmdvb2dsZS5wcm90b2J1Zi5GaWVsZE1hc2sSGQoRZXhw",
            "ZWN0ZWRfcmV2aXNpb24YAyABKAkSSQoHY29udGV4dBgEIAEoCzI4LmRldm9s",
            "dXRpb25zLnBvd2Vyc2hlbGx1bml2ZXJzYWwuYWRtaW4udjEuUmVxdWVzdENv",
            "bnRleHQiFwoVTW9kdWxlQWNrbm93bGVkZ2VtZW50MscNChtNb2R1bGVBZG1p",
            "bmlzdHJhdGlvblNlcnZpY2USfgoKR2V0T3B0aW9ucxI3LmRldm9sdXRpb25z",
            "LnBvd2Vyc2hlbGx1bml2ZXJzYWwuYWRtaW4udjEuTW9kdWxlUmVxdWVzdBo3",
            "LmRldm9sdXRpb25zLnBvd2Vyc2hlbGx1bml2ZXJzYWwuYWRtaW4udjEuTW9k",
            "dWxlT3B0aW9ucxKFAQoUTGlzdEluc3RhbGxlZE1vZHVsZXMSNy5kZXZvbHV0",
            "aW9ucy5wb3dlcnNoZWxsdW5pdmVyc2FsLmFkbWluLnYxLk1vZHVsZVJlcXVl",
            "c3QaNC5kZXZvbHV0aW9ucy5wb3dlcnNoZWxsdW5pdmVyc2FsLmFkbWluLnYx",
            "Lk1vZHVsZUxpc3QSggEKEUxpc3RDdXN0b21Nb2R1bGVzEjcuZGV2b2x1dGlv",
            "bnMucG93ZXJzaGVsbHVuaXZlcnNhbC5hZG1pbi52MS5Nb2R1bGVSZXF1ZXN0",
            "GjQuZGV2b2x1dGlvbnMucG93ZXJzaGVsbHVuaXZlcnNhbC5hZG1pbi52MS5N",
            "b2R1bGVMaXN0EpYBCg9EaXNjb3Zlck1vZHVsZXMSQC5kZXZvbHV0aW9ucy5w",
            "b3dlcnNoZWxsdW5pdmVyc2FsLmFkbWluLnYxLkRpc2NvdmVyTW9kdWxlc1Jl",
            "cXVlc3QaQS5kZXZvbHV0aW9ucy5wb3dlcnNoZWxsdW5pdmVyc2FsLmFkbWlu",
            "LnYxLkRpc2NvdmVyTW9kdWxlc1Jlc3BvbnNlEp4BChRJbnN0YWxsR2FsbGVy",
            "eU1vZHVsZRJFLmRldm9sdXRpb25zLnBvd2Vyc2hlbGx1bml2ZXJzYWwuYWRt",
            "aW4udjEuSW5zdGFsbEdhbGxlcnlNb2R1bGVSZXF1ZXN0Gj8uZGV2b2x1dGlv",
            "bnMucG93ZXJzaGVsbHVuaXZlcnNhbC5hZG1pbi52MS5Nb2R1bGVBY2tub3ds",
            "ZWRnZW1lbnQSiAEKEUxpc3RNb2R1bGVTb3VyY2VzEjcuZGV2b2x1dGlvbnMu",
            "cG93ZXJzaGVsbHVuaXZlcnNhbC5hZG1pbi52MS5Nb2R1bGVSZXF1ZXN0Gjou",
            "ZGV2b2x1dGlvbnMucG93ZXJzaGVsbHVuaXZlcnNhbC5hZG1pbi52MS5Nb2R1",
            "bGVTb3VyY2VMaXN0Ep8BChRSZWdpc3Rlck1vZHVsZVNvdXJjZRJFLmRldm9s",
            "dXRpb25zLnBvd2Vyc2hlbGx1bml2ZXJzYWwuYWRtaW4udjEuUmVnaXN0ZXJN",
            "b2R1bGVTb3VyY2VSZXF1ZXN0GkAuZGV2b2x1dGlvbnMucG93ZXJzaGVsbHVu",
            "aXZlcnNhbC5hZG1pbi52MS5Nb2R1bGVTb3VyY2VEZWZpbml0aW9uEpIBChZV",
            "bnJlZ2lzdGVyTW9kdWxlU291cmNlEjcuZGV2b2x1dGlvbnMucG93ZXJzaGVs",
            "bHVuaXZlcnNhbC5hZG1pbi52MS5Nb2R1bGVSZXF1ZXN0Gj8uZGV2b2x1dGlv",
            "bnMucG93ZXJzaGVsbHVuaXZlcnNhbC5hZG1pbi52MS5Nb2R1bGVBY2tub3ds",
            "ZWRnZW1lbnQSgAEKCUdldE1vZHVsZRI3LmRldm9sdXRpb25zLnBvd2Vyc2hl",
            "bGx1bml2ZXJzYWwuYWRtaW4udjEuTW9kdWxlUmVxdWVzdBo6LmRldm9sdXRp",
            "b25zLnBvd2Vyc2hlbGx1bml2ZXJzYWwuYWRtaW4udjEuTW9kdWxlRGVmaW5p",
            "dGlvbhKFAQoKU2F2ZU1vZHVsZRI7LmRldm9sdXRpb25zLnBvd2Vyc2hlbGx1",
            "bml2ZXJzYWwuYWRtaW4udjEuU2F2ZU1vZHVsZVJlcXVlc3QaOi5kZXZvbHV0",
            "aW9ucy5wb3dlcnNoZWxsdW5pdmVyc2FsLmFkbWluLnYxLk1vZHVsZURlZmlu",
            "aXRpb24SiAEKDERlbGV0ZU1vZHVsZRI3LmRldm9sdXRpb25zLnBvd2Vyc2hl",
            "bGx1bml2ZXJzYWwuYWRtaW4udjEuTW9kdWxlUmVxdWVzdBo/LmRldm9sdXRp",
            "b25zLnBvd2Vyc2hlbGx1bml2ZXJzYWwuYWRtaW4udjEuTW9kdWxlQWNrbm93",
            "bGVkZ2VtZW50EogBCgxSZWxvYWRNb2R1bGUSNy5kZXZvbHV0aW9ucy5wb3dl",
            "cnNoZWxsdW5pdmVyc2FsLmFkbWluLnYxLk1vZHVsZVJlcXVlc3QaPy5kZXZv",
            "bHV0aW9ucy5wb3dlcnNoZWxsdW5pdmVyc2FsLmFkbWluLnYxLk1vZHVsZUFj",
            "a25vd2xlZGdlbWVudEIrqgIoRGV2b2x1dGlvbnMuUG93ZXJTaGVsbFVuaXZl",
            "cnNhbC5BZG1pbi5WMWIGcHJvdG8z"));
      // FromGeneratedCode parses the bytes and resolves the descriptor's imports against the two
      // descriptors passed next, so that array must cover every file the payload refers to. The
      // outer GeneratedClrTypeInfo takes null for top-level enums and extensions. Its array pairs
      // each message, in declaration order, with its CLR type, its parser and property names
      // matched positionally to its fields. ModuleSourceDefinition, for example, binds Name, Url
      // and Trusted, while ModuleAcknowledgement passes null because it has no properties to bind.
      // Each entry's four trailing nulls mean no oneofs, nested enums, extensions or nested
      // messages.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { global::Daldevel.PowerShellUniversal.Admin.V1.CommonReflection.Descriptor, global::Google.Protobuf.WellKnownTypes.FieldMaskReflection.Descriptor, },
          new pbr::GeneratedClrTypeInfo(null, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.ModuleRequest), global::Daldevel.PowerShellUniversal.Admin.V1.ModuleRequest.Parser, new[]{ "Context", "Id", "Name", "Revision", "Search", "Page", "Sort", "Descending", "Environment" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.ModuleDefinition), global::Daldevel.PowerShellUniversal.Admin.V1.ModuleDefinition.Parser, new[]{ "Id", "Name", "Description", "Version", "Path", "Environment", "ReadOnly", "Extension", "Dependencies", "Content", "ManifestContent", "UpdatedVersion", "FilesRoot", "Revision", "NameReadOnly" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.ModuleOptions), global::Daldevel.PowerShellUniversal.Admin.V1.ModuleOptions.Parser, new[]{ "CanCreate", "CanUpdate", "CanDelete", "CanEdit", "CanInstall", "CanViewSources", "CanCreateSources", "CanDeleteSources", "CanViewFiles", "CheckForUpdates", "Environments", "Tags" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.ModuleList), global::Daldevel.PowerShellUniversal.Admin.V1.ModuleList.Parser, new[]{ "Items", "Page" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.ModuleCatalogItem), global::Daldevel.PowerShellUniversal.Admin.V1.ModuleCatalogItem.Parser, new[]{ "Name", "Description", "Version", "PackageVersion", "Repository", "Prerelease", "IsLocal", "ProjectUri", "IconUri", "Tags" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.DiscoverModulesRequest), global::Daldevel.PowerShellUniversal.Admin.V1.DiscoverModulesRequest.Parser, new[]{ "Context", "Curated", "Repository", "Search", "Tags", "Version", "Prerelease", "Page", "Sort", "Descending" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.DiscoverModulesResponse), global::Daldevel.PowerShellUniversal.Admin.V1.DiscoverModulesResponse.Parser, new[]{ "Items", "Page", "Error" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.InstallGalleryModuleRequest), global::Daldevel.PowerShellUniversal.Admin.V1.InstallGalleryModuleRequest.Parser, new[]{ "Context", "Curated", "Repository", "Name", "Version", "Prerelease", "AllUsers" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.ModuleSourceDefinition), global::Daldevel.PowerShellUniversal.Admin.V1.ModuleSourceDefinition.Parser, new[]{ "Name", "Url", "Trusted" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.ModuleSourceList), global::Daldevel.PowerShellUniversal.Admin.V1.ModuleSourceList.Parser, new[]{ "Items", "Page" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.RegisterModuleSourceRequest), global::Daldevel.PowerShellUniversal.Admin.V1.RegisterModuleSourceRequest.Parser, new[]{ "Context", "Source" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.SaveModuleRequest), global::Daldevel.PowerShellUniversal.Admin.V1.SaveModuleRequest.Parser, new[]{ "Definition", "UpdateMask", "ExpectedRevision", "Context" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Daldevel.PowerShellUniversal.Admin.V1.ModuleAcknowledgement), global::Daldevel.PowerShellUniversal.Admin.V1.ModuleAcknowledgement.Parser, null, null, null, null, null)
          }));
    }
    #endregion

  }
}

#endregion Designer generated code
