#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Daldevel.PowerShellUniversal.Admin.V1 {

  /// <summary>
  /// Static and stateless apart from the cached descriptor, so it is never instantiated, and
  /// reading any of its members first triggers the type initializer below.
  /// </summary>
  public static class UserSettingsReflection {

    #region Descriptor
    /// <summary>
    /// Because the class declares an explicit static constructor, the runtime runs that constructor
    /// before this getter first executes, so the value read here is already built. If construction
    /// threw, every access instead rethrows a TypeInitializationException wrapping the original
    /// error.
    /// </summary>
    public static pbr::FileDescriptor Descriptor {
      get { return descriptor; }
    }
    /// <summary>
    /// Assigned once, in the static constructor, and read only through Descriptor; nothing else
    /// writes it afterwards.
    /// </summary>
    private static pbr::FileDescriptor descriptor;

    /// <summary>
    /// Runs once per application domain. Reading CommonReflection.Descriptor and the FieldMask and
    /// Timestamp reflection descriptors inside it runs their own initializers first, so every
    /// dependency descriptor already exists before this file's descriptor is linked against them.
    /// </summary>
    static UserSettingsReflection() {
      // The concatenated literals form one Base64 text holding the serialized descriptor bytes,
      // and splitting it across lines has no effect on the result. Changing any single character
      // yields different bytes, which FromGeneratedCode either rejects or reads as a different
      // schema, so the text is only ever replaced as a whole.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "ChxBZG1pbi9WMS91c2VyX3NldHRpbmdzLnByb3RvEihkZXZvbHV0aW9ucy5w",
            "b3dlcnNoZWxsdW5pdmVyc2FsLmFkbWluLnYxGhVBZG1pbi9WMS9jb21tb24u",
            "cHJvdG8aIGdvb2dsZS9wcm90b2J1Zi9maWVsZF9tYXNrLnByb3RvGh9nb29n",
            "bGUvcHJvdG9idWYvdGltZXN0YW1wLnByb3RvInMKE1VzZXJTZXR0aW5nc1Jl",
            "cXVlc3QSSQoHY29udGV4dBgBIAEoCzI4LmRldm9sdXRpb25zLnBvd2Vyc2hl",
            "bGx1bml2ZXJzYWwuYWRtaW4udjEuUmVxdWVzdENvbnRleHQSEQoJdGltZV96",
            "b25lGAIgASgJItkFChRVc2VyU2V0dGluZ3NTbmFwc2hvdBIRCgl1c2VyX25h",
            "bWUYASABKAkSHQoVYXV0aGVudGljYXRpb25fbWV0aG9kGAIgASgJEhUKDWxv",
            "Y2FsX2FjY291bnQYAyABKAgSDQoFcm9sZXMYBCADKAkSEwoLcGVybWlzc2lv",
            "bnMYBSADKAkSQwoGY2xhaW1zGAYgAygLMjMuZGV2b2x1dGlvbnMucG93ZXJz",
            "aGVsbHVuaXZlcnNhbC5hZG1pbi52MS5Vc2VyQ2xhaW0SGwoTYXBwX2NvZGVf",
            "YnlfZGVmYXVsdBgHIAEoCBIYChBzaG93X2dldF9zdGFydGVkGAggASgIEkYK",
            "BG1lbnUYCSABKAsyOC5kZXZvbHV0aW9ucy5wb3dlcnNoZWxsdW5pdmVyc2Fs",
            "LmFkbWluLnYxLlVzZXJNZW51TGF5b3V0Ek4KDGRlZmF1bHRfbWVudRgKIAEo",
            "CzI4LmRldm9sdXRpb25zLnBvd2Vyc2hlbGx1bml2ZXJzYWwuYWRtaW4udjEu",
            "VXNlck1lbnVMYXlvdXQSRQoFcGFnZXMYCyADKAsyNi5kZXZvbHV0aW9ucy5w",
            "b3dlcnNoZWxsdW5pdmVyc2FsLmFkbWluLnYxLlVzZXJNZW51UGFnZRJHCgR0",
            "YWJzGAwgAygLMjkuZGV2b2x1dGlvbnMucG93ZXJzaGVsbHVuaXZlcnNhbC5h",
            "ZG1pbi52MS5Vc2VyU2V0dGluZ3NUYWISEAoIcmV2aXNpb24YDSABKAkSDQoF",
            "dGhlbWUYDiABKAkSEQoJcGFnZV9zaXplGA8gASgFEhQKDHRpbWVfem9uZV9p",
            "ZBgQIAEoCRIeChZ0aW1lX3pvbmVfZGlzcGxheV9uYW1lGBEgASgJEh4KFnVz",
            "ZV93YXNtX2FkbWluX2NvbnNvbGUYEiABKAgSJgoeYWRtaW5fY29uc29sZV9j",
            "aG9pY2VfYXZhaWxhYmxlGBMgASgIIkAKD1VzZXJTZXR0aW5nc1RhYhILCgNr",
            "ZXkYASABKAkSDQoFbGFiZWwYAiABKAkSEQoJaWNvbl9wYXRoGAMgASgJIjwK",
            "CVVzZXJDbGFpbRIMCgR0eXBlGAEgASgJEhIKCnZhbHVlX3R5cGUYAiABKAkS",
            "DQoFdmFsdWUYAyABKAkidgoOVXNlck1lbnVMYXlvdXQSCwoDdG9wGAEgAygJ",
            "EkcKBmdyb3VwcxgCIAMoCzI3LmRldm9sdXRpb25zLnBvd2Vyc2hlbGx1bml2",
            "ZXJzYWwuYWRtaW4udjEuVXNlck1lbnVHcm91cBIOCgZoaWRkZW4YAyADKAki",
            "cgoNVXNlck1lbnVHcm91cBILCgNrZXkYASABKAkSDQoFbGFiZWwYAiABKAkS",
            "FQoNZGVmYXVsdF9sYWJlbBgDIAEoCRIMCgRpY29uGAQgASgJEhEKCWljb25f",
            "cGF0aBgFIAEoCRINCgVpdGVtcxgGIAMoCSJtCgxVc2VyTWVudVBhZ2USCwoD",
            "a2V5GAEgASgJEg0KBWxhYmVsGAIgASgJEhEKCWljb25fcGF0aBgDIAEoCRIM",
            "CgRwYXRoGAQgASgJEg0KBWdyb3VwGAUgASgJEhEKCWF2YWlsYWJsZRgGIAEo",
            "CCKCAgoXU2F2ZVVzZXJTZXR0aW5nc1JlcXVlc3QSSQoHY29udGV4dBgBIAEo",
            "CzI4LmRldm9sdXRpb25zLnBvd2Vyc2hlbGx1bml2ZXJzYWwuYWRtaW4udjEu",
            "UmVxdWVzdENvbnRleHQSUAoIc2V0dGluZ3MYAiABKAsyPi5kZXZvbHV0aW9u",
            "cy5wb3dlcnNoZWxsdW5pdmVyc2FsLmFkbWluLnYxLlVzZXJTZXR0aW5nc1Nu",
            "YXBzaG90Ei8KC3VwZGF0ZV9tYXNrGAMgASgLMhouZ29vZ2xlLnByb3RvYnVm",
            "LkZpZWxkTWFzaxIZChFleHBlY3RlZF9yZXZpc2lvbhgEIAEoCSKqAQoYUmVz",
            "ZXRVc2VyUGFzc3dvcmRSZXF1ZXN0EkkKB2NvbnRleHQYASABKAsyOC5kZXZv",
            "bHV0aW9ucy5wb3dlcnNoZWxsdW5pdmVyc2FsLmFkbWluLnYxLlJlcXVlc3RD",
            "b250ZXh0EhgKEGN1cnJlbnRfcGFzc3dvcmQYAiABKAkSEAoIcGFzc3dvcmQY",
            "AyABKAkSFwoPdmVyaWZ5X3Bhc3N3b3JkGAQgASgJIhQKElVzZXJTZXR0aW5n",
            "c1Jlc3VsdCJrChZVc2VyUGFzc3dvcmRWYWxpZGF0aW9uEh4KFmN1cnJlbnRf",
            "cGFzc3dvcmRfdmFsaWQYASABKAgSGAoQcGFzc3dvcmRfY29tcGxleBgCIAEo",
            "CBIXCg9wYXNzd29yZHNfbWF0Y2gYAyABKAgibgoSVXNlckNsYWltUmVmZXJl",
            "bmNlEkkKB2NvbnRleHQYASABKAsyOC5kZXZvbHV0aW9ucy5wb3dlcnNoZWxs",
            "dW5pdmVyc2FsLmFkbWluLnYxLlJlcXVlc3RDb250ZXh0Eg0KBXZhbHVlGAIg",
            "ASgJIiQKE1VzZXJDbGFpbVJlc29sdXRpb24SDQoFdmFsdWUYASABKAkixwEK",
            "EVVzZXJUb2tlbnNSZXF1ZXN0EkkKB2NvbnRleHQYASABKAsyOC5kZXZvbHV0",
            "aW9ucy5wb3dlcnNoZWxsdW5pdmVyc2FsLmFkbWluLnYxLlJlcXVlc3RDb250",
            "ZXh0EgwKBHBhZ2UYAiABKAUSEQoJcGFnZV9zaXplGAMgASgFEg4KBnNlYXJj",
            "aBgEIAEoCRIUCgxzaG93X3Jldm9rZWQYBSABKAgSDAoEc29ydBgGIAEoCRIS",
            "CgpkZXNjZW5kaW5nGAcgASgIIoABChJVc2VyVG9rZW5zUmVzcG9uc2USQwoG",
            "dG9rZW5zGAEgAygLMjMuZGV2b2x1dGlvbnMucG93ZXJzaGVsbHVuaXZlcnNh",
            "bC5hZG1pbi52MS5Vc2VyVG9rZW4SEwoLdG90YWxfY291bnQYAiABKAUSEAoI",
            "Y2FuX2NvcHkYAyABKAgimwIKCVVzZXJUb2tlbhIKCgJpZBgBIAEoCRIQCghp",
            "ZGVudGl0eRgCIAEoCRITCgtkZXNjcmlwdGlvbhgDIAEoCRIrCgdjcmVhdGVk",
            "GAQgASgLMhouZ29vZ2xlLnByb3RvYnVmLlRpbWVzdGFtcBIuCgpleHBpcmF0",
            "aW9uGAUgASgLMhouZ29vZ2xlLnByb3RvYnVmLlRpbWVzdGFtcBIPCgdyZXZv",
            "a2VkGAYgASgIEjAKDHJldm9rZWRfZGF0ZRgHIAEoCzIaLmdvb2dsZS5wcm90",
            "b2J1Zi5UaW1lc3RhbXASLQoJbGFzdF91c2VkGAggASgLMhouZ29vZ2xlLnBy",
            "b3RvYnVmLlRpbWVzdGFtcBIMCgRyb2xlGAkgASgJImkKEFVzZXJUb2tlblJl",
            "cXVlc3QSSQoHY29udGV4dBgBIAEoCzI4LmRldm9sdXRpb25zLnBvd2Vyc2hl",
            "bGx1bml2ZXJzYWwuYWRtaW4udjEuUmVxdWVzdENvbnRleHQSCgoCaWQYAiAB",
            "KAkiHwoOVXNlclRva2VuVmFsdWUSDQoFdmFsdWUYASABKAkiVgoNVXNlck1l",
            "bnVJY29ucxJFCgVpY29ucxgBIAMoCzI2LmRldm9sdXRpb25zLnBvd2Vyc2hl",
            "bGx1bml2ZXJzYWwuYWRtaW4udjEuVXNlck1lbnVJY29uIioKDFVzZXJNZW51",
            "SWNvbhIMCgRuYW1lGAEgASgJEgwKBHBhdGgYAiABKAlCK6oCKERldm9sdXRp",
            "b25zLlBvd2VyU2hlbGxVbml2ZXJzYWwuQWRtaW4uVjFiBnByb3RvMw=="));
      // FromGeneratedCode parses the bytes, resolves type references against the three dependency
      // descriptors, and pairs each GeneratedClrTypeInfo with a described message by position, so
      // the twenty entries must keep the message order of the bytes. The outer two nulls mean no
      // top-level enums or extensions. In each entry the name array gives C# property names in
      // field order, for example nineteen for UserSettingsSnapshot, and the trailing nulls mean no
      // oneofs, nested enums, extensions or nested messages. UserSettingsResult passes null names
      // because it has no fields.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { CommonReflection.Descriptor, global::Google.Protobuf.WellKnownTypes.FieldMaskReflection.Descriptor, global::Google.Protobuf.WellKnownTypes.TimestampReflection.Descriptor, },
          new pbr::GeneratedClrTypeInfo(null, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(UserSettingsRequest), UserSettingsRequest.Parser, new[]{ "Context", "TimeZone" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(UserSettingsSnapshot), UserSettingsSnapshot.Parser, new[]{ "UserName", "AuthenticationMethod", "LocalAccount", "Roles", "Permissions", "Claims", "AppCodeByDefault", "ShowGetStarted", "Menu", "DefaultMenu", "Pages", "Tabs", "Revision", "Theme", "PageSize", "TimeZoneId", "TimeZoneDisplayName", "UseWasmAdminConsole", "AdminConsoleChoiceAvailable" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(UserSettingsTab), UserSettingsTab.Parser, new[]{ "Key", "Label", "IconPath" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(UserClaim), UserClaim.Parser, new[]{ "Type", "ValueType", "Value" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(UserMenuLayout), UserMenuLayout.Parser, new[]{ "Top", "Groups", "Hidden" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(UserMenuGroup), UserMenuGroup.Parser, new[]{ "Key", "Label", "DefaultLabel", "Icon", "IconPath", "Items" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(UserMenuPage), UserMenuPage.Parser, new[]{ "Key", "Label", "IconPath", "Path", "Group", "Available" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(SaveUserSettingsRequest), SaveUserSettingsRequest.Parser, new[]{ "Context", "Settings", "UpdateMask", "ExpectedRevision" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(ResetUserPasswordRequest), ResetUserPasswordRequest.Parser, new[]{ "Context", "CurrentPassword", "Password", "VerifyPassword" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(UserSettingsResult), UserSettingsResult.Parser, null, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(UserPasswordValidation), UserPasswordValidation.Parser, new[]{ "CurrentPasswordValid", "PasswordComplex", "PasswordsMatch" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(UserClaimReference), UserClaimReference.Parser, new[]{ "Context", "Value" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(UserClaimResolution), UserClaimResolution.Parser, new[]{ "Value" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(UserTokensRequest), UserTokensRequest.Parser, new[]{ "Context", "Page", "PageSize", "Search", "ShowRevoked", "Sort", "Descending" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(UserTokensResponse), UserTokensResponse.Parser, new[]{ "Tokens", "TotalCount", "CanCopy" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(UserToken), UserToken.Parser, new[]{ "Id", "Identity", "Description", "Created", "Expiration", "Revoked", "RevokedDate", "LastUsed", "Role" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(UserTokenRequest), UserTokenRequest.Parser, new[]{ "Context", "Id" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(UserTokenValue), UserTokenValue.Parser, new[]{ "Value" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(UserMenuIcons), UserMenuIcons.Parser, new[]{ "Icons" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(UserMenuIcon), UserMenuIcon.Parser, new[]{ "Name", "Path" }, null, null, null, null)
          }));
    }
    #endregion

  }
}

#endregion Designer generated code
