#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using grpc = global::Grpc.Core;
using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;

namespace Daldevel.PowerShellUniversal.Admin.V1 {

  public static partial class ConsoleService
  {
    /// <summary>
    /// Protobuf package plus service name, passed as serviceName to every descriptor below. gRPC
    /// builds each full method path as "/" + this value + "/" + call name, for example
    /// /daldevel.powershelluniversal.admin.v1.ConsoleService/GetUserSettings, so client and server
    /// must carry the same string exactly. It is declared first because static field initialisers
    /// in this declaration run in textual order, and each descriptor reads it while it is being
    /// built.
    /// </summary>
    static readonly string __ServiceName = "daldevel.powershelluniversal.admin.v1.ConsoleService";

    /// <summary>
    /// Marshaller for UserSettingsRequest. It is the shared request side of GetUserSettings,
    /// ResetUserSettings and GetUserMenuIcons. The deserializer lambda reads
    /// UserSettingsRequest.Parser at each call and passes it, with the DeserializationContext, to
    /// __Helper_DeserializeMessage. Serialization goes through __Helper_SerializeMessage, the same
    /// helper every marshaller in this class uses.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.UserSettingsRequest> __Marshaller_daldevel_powershelluniversal_admin_v1_UserSettingsRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.UserSettingsRequest.Parser));
    /// <summary>
    /// Response marshaller for GetUserSettings, SaveUserSettings and ResetUserSettings, so all
    /// three calls reply with the same message shape. A field added to UserSettingsSnapshot appears
    /// in each of those replies, and a client reading any one of them must handle it.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.UserSettingsSnapshot> __Marshaller_daldevel_powershelluniversal_admin_v1_UserSettingsSnapshot = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.UserSettingsSnapshot.Parser));
    /// <summary>
    /// Request marshaller for SaveUserSettings only. The read and reset calls take
    /// UserSettingsRequest, but the save call carries its own message type, so changes to what gets
    /// saved stay out of the read path.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.SaveUserSettingsRequest> __Marshaller_daldevel_powershelluniversal_admin_v1_SaveUserSettingsRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.SaveUserSettingsRequest.Parser));
    /// <summary>
    /// Shared request marshaller for ResetUserPassword and ValidateUserPassword. The same message
    /// can therefore be checked first and then submitted unchanged, and any field added here is
    /// sent by both calls.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.ResetUserPasswordRequest> __Marshaller_daldevel_powershelluniversal_admin_v1_ResetUserPasswordRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.ResetUserPasswordRequest.Parser));
    /// <summary>
    /// Response marshaller for ResetUserPassword and RevokeUserToken. These two state-changing
    /// calls report back through this one result type instead of a settings snapshot.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.UserSettingsResult> __Marshaller_daldevel_powershelluniversal_admin_v1_UserSettingsResult = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.UserSettingsResult.Parser));
    /// <summary>
    /// Response marshaller used only by ValidateUserPassword. It is the one place
    /// UserPasswordValidation crosses the wire in this service.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.UserPasswordValidation> __Marshaller_daldevel_powershelluniversal_admin_v1_UserPasswordValidation = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.UserPasswordValidation.Parser));
    /// <summary>
    /// Request marshaller for ResolveUserClaim, the only descriptor that names UserClaimReference.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.UserClaimReference> __Marshaller_daldevel_powershelluniversal_admin_v1_UserClaimReference = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.UserClaimReference.Parser));
    /// <summary>
    /// Response marshaller for ResolveUserClaim. It is paired with the UserClaimReference
    /// marshaller above in __Method_ResolveUserClaim.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.UserClaimResolution> __Marshaller_daldevel_powershelluniversal_admin_v1_UserClaimResolution = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.UserClaimResolution.Parser));
    /// <summary>
    /// Request marshaller for ListUserTokens. UserTokensRequest (plural) is a different message
    /// from UserTokenRequest (singular), which the per-token calls use, so the two must not be
    /// swapped when editing descriptors.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.UserTokensRequest> __Marshaller_daldevel_powershelluniversal_admin_v1_UserTokensRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.UserTokensRequest.Parser));
    /// <summary>
    /// Response marshaller for ListUserTokens only. The token list travels whole in one unary
    /// reply.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.UserTokensResponse> __Marshaller_daldevel_powershelluniversal_admin_v1_UserTokensResponse = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.UserTokensResponse.Parser));
    /// <summary>
    /// Shared request marshaller for GetUserTokenValue and RevokeUserToken. The same message picks
    /// out a token whether its value is being read or it is being revoked.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.UserTokenRequest> __Marshaller_daldevel_powershelluniversal_admin_v1_UserTokenRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.UserTokenRequest.Parser));
    /// <summary>
    /// Response marshaller used only by GetUserTokenValue.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.UserTokenValue> __Marshaller_daldevel_powershelluniversal_admin_v1_UserTokenValue = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.UserTokenValue.Parser));
    /// <summary>
    /// Response marshaller for GetUserMenuIcons. That call takes UserSettingsRequest as input, so
    /// the menu-icon lookup is keyed the same way as the settings calls.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.UserMenuIcons> __Marshaller_daldevel_powershelluniversal_admin_v1_UserMenuIcons = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.UserMenuIcons.Parser));
    /// <summary>
    /// Request marshaller for ListUserJobs. The call name and the message name differ (ListUserJobs
    /// against ListJobsRequest), so a rename needs a search for both.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.ListJobsRequest> __Marshaller_daldevel_powershelluniversal_admin_v1_ListJobsRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.ListJobsRequest.Parser));
    /// <summary>
    /// Response marshaller for ListUserJobs. It is the counterpart of ListJobsRequest in
    /// __Method_ListUserJobs.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.ListJobsResponse> __Marshaller_daldevel_powershelluniversal_admin_v1_ListJobsResponse = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.ListJobsResponse.Parser));
    /// <summary>
    /// Request marshaller used only by GetServerInfo.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.GetServerInfoRequest> __Marshaller_daldevel_powershelluniversal_admin_v1_GetServerInfoRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.GetServerInfoRequest.Parser));
    /// <summary>
    /// Response marshaller for GetServerInfo. ServerInfo is not named by any other descriptor here.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.ServerInfo> __Marshaller_daldevel_powershelluniversal_admin_v1_ServerInfo = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.ServerInfo.Parser));
    /// <summary>
    /// Request marshaller used only by GetCapabilities.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.GetCapabilitiesRequest> __Marshaller_daldevel_powershelluniversal_admin_v1_GetCapabilitiesRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.GetCapabilitiesRequest.Parser));
    /// <summary>
    /// Response marshaller for GetCapabilities, the only call returning CapabilitySet.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.CapabilitySet> __Marshaller_daldevel_powershelluniversal_admin_v1_CapabilitySet = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.CapabilitySet.Parser));
    /// <summary>
    /// Request marshaller used only by GetEffectivePermissions.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.GetEffectivePermissionsRequest> __Marshaller_daldevel_powershelluniversal_admin_v1_GetEffectivePermissionsRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.GetEffectivePermissionsRequest.Parser));
    /// <summary>
    /// Response marshaller for GetEffectivePermissions, the only descriptor that names
    /// EffectivePermissions.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.EffectivePermissions> __Marshaller_daldevel_powershelluniversal_admin_v1_EffectivePermissions = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.EffectivePermissions.Parser));
    /// <summary>
    /// Request marshaller used only by GetOverview.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.GetOverviewRequest> __Marshaller_daldevel_powershelluniversal_admin_v1_GetOverviewRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.GetOverviewRequest.Parser));
    /// <summary>
    /// Response marshaller for GetOverview, which is the only descriptor returning ConsoleOverview.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.ConsoleOverview> __Marshaller_daldevel_powershelluniversal_admin_v1_ConsoleOverview = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.ConsoleOverview.Parser));
    /// <summary>
    /// Shared request marshaller for GetHome and DismissHomeGallery. Dismissing the gallery takes
    /// the same input as loading the home page, so a field added to GetHomeRequest reaches both.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.GetHomeRequest> __Marshaller_daldevel_powershelluniversal_admin_v1_GetHomeRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.GetHomeRequest.Parser));
    /// <summary>
    /// Response marshaller for GetHome only.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.HomeDashboard> __Marshaller_daldevel_powershelluniversal_admin_v1_HomeDashboard = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.HomeDashboard.Parser));
    /// <summary>
    /// Response marshaller for DismissHomeGallery. It returns a HomeGalleryPreference rather than
    /// the full HomeDashboard that GetHome sends.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.HomeGalleryPreference> __Marshaller_daldevel_powershelluniversal_admin_v1_HomeGalleryPreference = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.HomeGalleryPreference.Parser));
    /// <summary>
    /// Request marshaller used only by GetNavigation.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.GetNavigationRequest> __Marshaller_daldevel_powershelluniversal_admin_v1_GetNavigationRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.GetNavigationRequest.Parser));
    /// <summary>
    /// Response marshaller for GetNavigation, the only descriptor returning AdminNavigation.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.AdminNavigation> __Marshaller_daldevel_powershelluniversal_admin_v1_AdminNavigation = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.AdminNavigation.Parser));
    /// <summary>
    /// Shared request marshaller for GetToolbar and BeginGitEditing. Both calls take this message,
    /// so BeginGitEditing is addressed with the same input as a toolbar read.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.GetToolbarRequest> __Marshaller_daldevel_powershelluniversal_admin_v1_GetToolbarRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.GetToolbarRequest.Parser));
    /// <summary>
    /// Shared response marshaller for GetToolbar and BeginGitEditing. Both reply with an
    /// AdminToolbar, so BeginGitEditing hands back toolbar state rather than a separate result
    /// type.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.AdminToolbar> __Marshaller_daldevel_powershelluniversal_admin_v1_AdminToolbar = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.AdminToolbar.Parser));
    /// <summary>
    /// Request marshaller used only by ListNotifications.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.ConsoleNotificationsRequest> __Marshaller_daldevel_powershelluniversal_admin_v1_ConsoleNotificationsRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.ConsoleNotificationsRequest.Parser));
    /// <summary>
    /// Response marshaller for ListNotifications only.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.ConsoleNotificationsResponse> __Marshaller_daldevel_powershelluniversal_admin_v1_ConsoleNotificationsResponse = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.ConsoleNotificationsResponse.Parser));
    /// <summary>
    /// Request marshaller used only by ClearNotifications.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.ClearNotificationsRequest> __Marshaller_daldevel_powershelluniversal_admin_v1_ClearNotificationsRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.ClearNotificationsRequest.Parser));
    /// <summary>
    /// Response marshaller for ClearNotifications. ClearNotificationsResponse is not named by any
    /// other descriptor.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.ClearNotificationsResponse> __Marshaller_daldevel_powershelluniversal_admin_v1_ClearNotificationsResponse = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.ClearNotificationsResponse.Parser));
    /// <summary>
    /// Request marshaller for WatchNotificationCounts. Because that descriptor is declared Unary,
    /// each request yields exactly one NotificationCounts reply; repeated updates need repeated
    /// calls.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.WatchNotificationCountsRequest> __Marshaller_daldevel_powershelluniversal_admin_v1_WatchNotificationCountsRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.WatchNotificationCountsRequest.Parser));
    /// <summary>
    /// Response marshaller for WatchNotificationCounts. One NotificationCounts message is sent per
    /// call, matching the call's Unary type.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.NotificationCounts> __Marshaller_daldevel_powershelluniversal_admin_v1_NotificationCounts = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.NotificationCounts.Parser));
    /// <summary>
    /// Request marshaller used only by SearchConsole.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.SearchConsoleRequest> __Marshaller_daldevel_powershelluniversal_admin_v1_SearchConsoleRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.SearchConsoleRequest.Parser));
    /// <summary>
    /// Response marshaller for SearchConsole. All results come back in a single
    /// ConsoleSearchResults message.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.ConsoleSearchResults> __Marshaller_daldevel_powershelluniversal_admin_v1_ConsoleSearchResults = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.ConsoleSearchResults.Parser));
    /// <summary>
    /// Request marshaller used only by GetEditorState.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.GetEditorStateRequest> __Marshaller_daldevel_powershelluniversal_admin_v1_GetEditorStateRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.GetEditorStateRequest.Parser));
    /// <summary>
    /// Response marshaller for GetEditorState, the only descriptor that returns AdminEditorState.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.AdminEditorState> __Marshaller_daldevel_powershelluniversal_admin_v1_AdminEditorState = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.AdminEditorState.Parser));
    /// <summary>
    /// Request marshaller used only by GetCodeEditorOptions.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.GetCodeEditorOptionsRequest> __Marshaller_daldevel_powershelluniversal_admin_v1_GetCodeEditorOptionsRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.GetCodeEditorOptionsRequest.Parser));
    /// <summary>
    /// Shared response marshaller for GetCodeEditorOptions and UpdateCodeEditorSettings. An update
    /// replies with the same CodeEditorOptions shape that a read returns.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.CodeEditorOptions> __Marshaller_daldevel_powershelluniversal_admin_v1_CodeEditorOptions = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.CodeEditorOptions.Parser));
    /// <summary>
    /// Request marshaller for UpdateCodeEditorSettings only. Its reply goes through the
    /// CodeEditorOptions marshaller above.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.UpdateCodeEditorSettingsRequest> __Marshaller_daldevel_powershelluniversal_admin_v1_UpdateCodeEditorSettingsRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.UpdateCodeEditorSettingsRequest.Parser));
    /// <summary>
    /// Shared request marshaller for CompleteCode, AnalyzeCode and GetCodeHelp. All three
    /// code-assistance calls send the same CodeAssistanceRequest, so a change to it affects
    /// completion, diagnostics and help together.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.CodeAssistanceRequest> __Marshaller_daldevel_powershelluniversal_admin_v1_CodeAssistanceRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.CodeAssistanceRequest.Parser));
    /// <summary>
    /// Response marshaller for CompleteCode only.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.CodeCompletions> __Marshaller_daldevel_powershelluniversal_admin_v1_CodeCompletions = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.CodeCompletions.Parser));
    /// <summary>
    /// Response marshaller for AnalyzeCode only. It takes the same request as completion but
    /// returns CodeDiagnostics.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.CodeDiagnostics> __Marshaller_daldevel_powershelluniversal_admin_v1_CodeDiagnostics = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.CodeDiagnostics.Parser));
    /// <summary>
    /// Response marshaller for GetCodeHelp, the third call fed by CodeAssistanceRequest.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.CodeHelp> __Marshaller_daldevel_powershelluniversal_admin_v1_CodeHelp = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.CodeHelp.Parser));
    /// <summary>
    /// Request marshaller used only by GetRepositoryState.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.GetRepositoryStateRequest> __Marshaller_daldevel_powershelluniversal_admin_v1_GetRepositoryStateRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.GetRepositoryStateRequest.Parser));
    /// <summary>
    /// Response marshaller for GetRepositoryState, the only descriptor returning RepositoryState.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.RepositoryState> __Marshaller_daldevel_powershelluniversal_admin_v1_RepositoryState = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.RepositoryState.Parser));
    /// <summary>
    /// Request marshaller used only by ListConfigurationItems.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.ListConfigurationItemsRequest> __Marshaller_daldevel_powershelluniversal_admin_v1_ListConfigurationItemsRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.ListConfigurationItemsRequest.Parser));
    /// <summary>
    /// Response marshaller for ListConfigurationItems. The whole listing arrives in one unary
    /// reply.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.ListConfigurationItemsResponse> __Marshaller_daldevel_powershelluniversal_admin_v1_ListConfigurationItemsResponse = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.ListConfigurationItemsResponse.Parser));
    /// <summary>
    /// Request marshaller used only by GetConfigurationFile.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.GetConfigurationFileRequest> __Marshaller_daldevel_powershelluniversal_admin_v1_GetConfigurationFileRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.GetConfigurationFileRequest.Parser));
    /// <summary>
    /// Response marshaller for GetConfigurationFile. Since the call is unary, the file arrives in
    /// one ConfigurationFile message, bounded by the channel's message size limit.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.ConfigurationFile> __Marshaller_daldevel_powershelluniversal_admin_v1_ConfigurationFile = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.ConfigurationFile.Parser));
    /// <summary>
    /// Request marshaller for SaveConfigurationFile. As a unary request, the saved content travels
    /// in this single message.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.SaveConfigurationFileRequest> __Marshaller_daldevel_powershelluniversal_admin_v1_SaveConfigurationFileRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.SaveConfigurationFileRequest.Parser));
    /// <summary>
    /// Response marshaller for SaveConfigurationFile. Unlike create, delete, move, copy and upload,
    /// the save call has its own response type rather than ConfigurationItemResponse.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.SaveConfigurationFileResponse> __Marshaller_daldevel_powershelluniversal_admin_v1_SaveConfigurationFileResponse = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.SaveConfigurationFileResponse.Parser));
    /// <summary>
    /// Request marshaller used only by CreateConfigurationItem.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.CreateConfigurationItemRequest> __Marshaller_daldevel_powershelluniversal_admin_v1_CreateConfigurationItemRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.CreateConfigurationItemRequest.Parser));
    /// <summary>
    /// Shared response marshaller for CreateConfigurationItem, DeleteConfigurationItem,
    /// MoveConfigurationItem, CopyConfigurationItem and UploadConfigurationFile. All five
    /// item-changing calls report through ConfigurationItemResponse, so a field added here appears
    /// in each reply.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.ConfigurationItemResponse> __Marshaller_daldevel_powershelluniversal_admin_v1_ConfigurationItemResponse = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.ConfigurationItemResponse.Parser));
    /// <summary>
    /// Request marshaller used only by DeleteConfigurationItem.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.DeleteConfigurationItemRequest> __Marshaller_daldevel_powershelluniversal_admin_v1_DeleteConfigurationItemRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.DeleteConfigurationItemRequest.Parser));
    /// <summary>
    /// Shared request marshaller for MoveConfigurationItem and CopyConfigurationItem. Both calls
    /// send the same message, and only the descriptor's call name ("MoveConfigurationItem" or
    /// "CopyConfigurationItem") tells them apart on the wire.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.TransferConfigurationItemRequest> __Marshaller_daldevel_powershelluniversal_admin_v1_TransferConfigurationItemRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.TransferConfigurationItemRequest.Parser));
    /// <summary>
    /// Request marshaller for UploadConfigurationFile. The call is unary, so the uploaded content
    /// arrives in one message rather than as a stream and is bounded by the channel's message size
    /// limit.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.UploadConfigurationFileRequest> __Marshaller_daldevel_powershelluniversal_admin_v1_UploadConfigurationFileRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.UploadConfigurationFileRequest.Parser));
    /// <summary>
    /// Request marshaller used only by ListConfigurationReloadOptions.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.ListConfigurationReloadOptionsRequest> __Marshaller_daldevel_powershelluniversal_admin_v1_ListConfigurationReloadOptionsRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.ListConfigurationReloadOptionsRequest.Parser));
    /// <summary>
    /// Response marshaller for ListConfigurationReloadOptions only.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.ListConfigurationReloadOptionsResponse> __Marshaller_daldevel_powershelluniversal_admin_v1_ListConfigurationReloadOptionsResponse = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.ListConfigurationReloadOptionsResponse.Parser));
    /// <summary>
    /// Request marshaller used only by ReloadConfiguration.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.ReloadConfigurationRequest> __Marshaller_daldevel_powershelluniversal_admin_v1_ReloadConfigurationRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.ReloadConfigurationRequest.Parser));
    /// <summary>
    /// Response marshaller for ReloadConfiguration. Unlike the change-group reloads, which return
    /// ConfigurationChanges, this call has its own response type.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.ReloadConfigurationResponse> __Marshaller_daldevel_powershelluniversal_admin_v1_ReloadConfigurationResponse = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.ReloadConfigurationResponse.Parser));
    /// <summary>
    /// Request marshaller used only by GetConfigurationChanges.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.GetConfigurationChangesRequest> __Marshaller_daldevel_powershelluniversal_admin_v1_GetConfigurationChangesRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.GetConfigurationChangesRequest.Parser));
    /// <summary>
    /// Shared response marshaller for GetConfigurationChanges, SetConfigurationAutoReload,
    /// ReloadConfigurationChangeGroup and IgnoreConfigurationChangeGroup. Each of those four calls
    /// answers with the current ConfigurationChanges shape, so a client can use the same handling
    /// for all of them.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.ConfigurationChanges> __Marshaller_daldevel_powershelluniversal_admin_v1_ConfigurationChanges = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.ConfigurationChanges.Parser));
    /// <summary>
    /// Request marshaller used only by SetConfigurationAutoReload.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.SetConfigurationAutoReloadRequest> __Marshaller_daldevel_powershelluniversal_admin_v1_SetConfigurationAutoReloadRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.SetConfigurationAutoReloadRequest.Parser));
    /// <summary>
    /// Shared request marshaller for ReloadConfigurationChangeGroup and
    /// IgnoreConfigurationChangeGroup. One message identifies the group for both calls, and the
    /// call name decides whether it is reloaded or ignored.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.ConfigurationChangeGroupRequest> __Marshaller_daldevel_powershelluniversal_admin_v1_ConfigurationChangeGroupRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.ConfigurationChangeGroupRequest.Parser));
    /// <summary>
    /// Request marshaller shared by ten calls: GetSupportInfo, GetSupportConfiguration,
    /// GetSupportEnvironment, GetSupportGit, GetSupportCache, DownloadSupportPackage,
    /// GetOpenSource, GetOnboarding, StartOnboardingTerminal and CreateOnboardingScript. Changing
    /// SupportRequest changes the input of every one of them.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.SupportRequest> __Marshaller_daldevel_powershelluniversal_admin_v1_SupportRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.SupportRequest.Parser));
    /// <summary>
    /// Response marshaller for GetSupportInfo only.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.SupportInfo> __Marshaller_daldevel_powershelluniversal_admin_v1_SupportInfo = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.SupportInfo.Parser));
    /// <summary>
    /// Response marshaller for GetSupportConfiguration only.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.SupportConfiguration> __Marshaller_daldevel_powershelluniversal_admin_v1_SupportConfiguration = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.SupportConfiguration.Parser));
    /// <summary>
    /// Response marshaller for GetSupportEnvironment only.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.SupportEnvironment> __Marshaller_daldevel_powershelluniversal_admin_v1_SupportEnvironment = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.SupportEnvironment.Parser));
    /// <summary>
    /// Shared request marshaller for ExecuteSupportDatabase and QuerySupportDatabase. Both send the
    /// same message and differ only in call name and in which result type comes back.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.SupportDatabaseRequest> __Marshaller_daldevel_powershelluniversal_admin_v1_SupportDatabaseRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.SupportDatabaseRequest.Parser));
    /// <summary>
    /// Response marshaller for ExecuteSupportDatabase only.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.SupportDatabaseExecuteResult> __Marshaller_daldevel_powershelluniversal_admin_v1_SupportDatabaseExecuteResult = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.SupportDatabaseExecuteResult.Parser));
    /// <summary>
    /// Response marshaller for QuerySupportDatabase. It is the result counterpart of the execute
    /// call, with a different message type.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.SupportDatabaseQueryResult> __Marshaller_daldevel_powershelluniversal_admin_v1_SupportDatabaseQueryResult = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.SupportDatabaseQueryResult.Parser));
    /// <summary>
    /// Response marshaller for GetSupportGit only.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.SupportGit> __Marshaller_daldevel_powershelluniversal_admin_v1_SupportGit = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.SupportGit.Parser));
    /// <summary>
    /// Request marshaller used only by RunSupportGitCommand.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.SupportGitCommandRequest> __Marshaller_daldevel_powershelluniversal_admin_v1_SupportGitCommandRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.SupportGitCommandRequest.Parser));
    /// <summary>
    /// Response marshaller for RunSupportGitCommand only.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.SupportGitCommandResult> __Marshaller_daldevel_powershelluniversal_admin_v1_SupportGitCommandResult = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.SupportGitCommandResult.Parser));
    /// <summary>
    /// Response marshaller for GetSupportCache only.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.SupportCache> __Marshaller_daldevel_powershelluniversal_admin_v1_SupportCache = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.SupportCache.Parser));
    /// <summary>
    /// Response marshaller for DownloadSupportPackage, the one server-streaming call. It runs once
    /// for every SupportPackageChunk the server writes, not once per call, so each chunk is
    /// serialized and parsed on its own.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.SupportPackageChunk> __Marshaller_daldevel_powershelluniversal_admin_v1_SupportPackageChunk = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.SupportPackageChunk.Parser));
    /// <summary>
    /// Response marshaller for GetOpenSource only.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.OpenSourceNotices> __Marshaller_daldevel_powershelluniversal_admin_v1_OpenSourceNotices = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.OpenSourceNotices.Parser));
    /// <summary>
    /// Response marshaller for GetOnboarding only.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.Onboarding> __Marshaller_daldevel_powershelluniversal_admin_v1_Onboarding = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.Onboarding.Parser));
    /// <summary>
    /// Shared response marshaller for StartOnboardingTerminal and CreateOnboardingScript. Both
    /// onboarding actions return OnboardingResult and both take SupportRequest.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.OnboardingResult> __Marshaller_daldevel_powershelluniversal_admin_v1_OnboardingResult = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.OnboardingResult.Parser));

    /// <summary>
    /// Descriptor for GetUserSettings. The grpc::Method constructor takes call type, service name,
    /// call name, request marshaller and response marshaller in that order, and the generic
    /// arguments make a swapped pair fail to compile. This descriptor and all the others read
    /// marshaller fields declared above them; moving one above its marshallers would capture null
    /// at static initialisation. Full path:
    /// /daldevel.powershelluniversal.admin.v1.ConsoleService/GetUserSettings.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.UserSettingsRequest, global::Daldevel.PowerShellUniversal.Admin.V1.UserSettingsSnapshot> __Method_GetUserSettings = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.UserSettingsRequest, global::Daldevel.PowerShellUniversal.Admin.V1.UserSettingsSnapshot>(
        grpc::MethodType.Unary,
        __ServiceName,
        "GetUserSettings",
        __Marshaller_daldevel_powershelluniversal_admin_v1_UserSettingsRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_UserSettingsSnapshot);

    /// <summary>
    /// Descriptor for SaveUserSettings. Its request is SaveUserSettingsRequest, but it returns the
    /// same UserSettingsSnapshot as GetUserSettings, so a caller gets the stored state back from
    /// the save.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.SaveUserSettingsRequest, global::Daldevel.PowerShellUniversal.Admin.V1.UserSettingsSnapshot> __Method_SaveUserSettings = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.SaveUserSettingsRequest, global::Daldevel.PowerShellUniversal.Admin.V1.UserSettingsSnapshot>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SaveUserSettings",
        __Marshaller_daldevel_powershelluniversal_admin_v1_SaveUserSettingsRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_UserSettingsSnapshot);

    /// <summary>
    /// Descriptor for ResetUserSettings. It has exactly the same request and response types as
    /// GetUserSettings, so only the call name "ResetUserSettings" separates the two on the wire.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.UserSettingsRequest, global::Daldevel.PowerShellUniversal.Admin.V1.UserSettingsSnapshot> __Method_ResetUserSettings = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.UserSettingsRequest, global::Daldevel.PowerShellUniversal.Admin.V1.UserSettingsSnapshot>(
        grpc::MethodType.Unary,
        __ServiceName,
        "ResetUserSettings",
        __Marshaller_daldevel_powershelluniversal_admin_v1_UserSettingsRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_UserSettingsSnapshot);

    /// <summary>
    /// Descriptor for ResetUserPassword. It returns UserSettingsResult, not a snapshot, and its
    /// request type is shared with ValidateUserPassword.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.ResetUserPasswordRequest, global::Daldevel.PowerShellUniversal.Admin.V1.UserSettingsResult> __Method_ResetUserPassword = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.ResetUserPasswordRequest, global::Daldevel.PowerShellUniversal.Admin.V1.UserSettingsResult>(
        grpc::MethodType.Unary,
        __ServiceName,
        "ResetUserPassword",
        __Marshaller_daldevel_powershelluniversal_admin_v1_ResetUserPasswordRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_UserSettingsResult);

    /// <summary>
    /// Descriptor for ValidateUserPassword. It takes ResetUserPasswordRequest, the same input as
    /// the reset, but answers with UserPasswordValidation. Full path ends in /ValidateUserPassword.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.ResetUserPasswordRequest, global::Daldevel.PowerShellUniversal.Admin.V1.UserPasswordValidation> __Method_ValidateUserPassword = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.ResetUserPasswordRequest, global::Daldevel.PowerShellUniversal.Admin.V1.UserPasswordValidation>(
        grpc::MethodType.Unary,
        __ServiceName,
        "ValidateUserPassword",
        __Marshaller_daldevel_powershelluniversal_admin_v1_ResetUserPasswordRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_UserPasswordValidation);

    /// <summary>
    /// Descriptor for ResolveUserClaim. It is unary, with UserClaimReference in and
    /// UserClaimResolution out, and neither message is used by any other call.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.UserClaimReference, global::Daldevel.PowerShellUniversal.Admin.V1.UserClaimResolution> __Method_ResolveUserClaim = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.UserClaimReference, global::Daldevel.PowerShellUniversal.Admin.V1.UserClaimResolution>(
        grpc::MethodType.Unary,
        __ServiceName,
        "ResolveUserClaim",
        __Marshaller_daldevel_powershelluniversal_admin_v1_UserClaimReference,
        __Marshaller_daldevel_powershelluniversal_admin_v1_UserClaimResolution);

    /// <summary>
    /// Descriptor for ListUserTokens. It uses the plural UserTokensRequest and UserTokensResponse
    /// pair, which is distinct from the per-token messages used below.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.UserTokensRequest, global::Daldevel.PowerShellUniversal.Admin.V1.UserTokensResponse> __Method_ListUserTokens = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.UserTokensRequest, global::Daldevel.PowerShellUniversal.Admin.V1.UserTokensResponse>(
        grpc::MethodType.Unary,
        __ServiceName,
        "ListUserTokens",
        __Marshaller_daldevel_powershelluniversal_admin_v1_UserTokensRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_UserTokensResponse);

    /// <summary>
    /// Descriptor for GetUserTokenValue. It takes the singular UserTokenRequest, shared with
    /// RevokeUserToken, and returns a UserTokenValue.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.UserTokenRequest, global::Daldevel.PowerShellUniversal.Admin.V1.UserTokenValue> __Method_GetUserTokenValue = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.UserTokenRequest, global::Daldevel.PowerShellUniversal.Admin.V1.UserTokenValue>(
        grpc::MethodType.Unary,
        __ServiceName,
        "GetUserTokenValue",
        __Marshaller_daldevel_powershelluniversal_admin_v1_UserTokenRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_UserTokenValue);

    /// <summary>
    /// Descriptor for RevokeUserToken. It takes the same UserTokenRequest as GetUserTokenValue and
    /// replies with UserSettingsResult, like ResetUserPassword.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.UserTokenRequest, global::Daldevel.PowerShellUniversal.Admin.V1.UserSettingsResult> __Method_RevokeUserToken = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.UserTokenRequest, global::Daldevel.PowerShellUniversal.Admin.V1.UserSettingsResult>(
        grpc::MethodType.Unary,
        __ServiceName,
        "RevokeUserToken",
        __Marshaller_daldevel_powershelluniversal_admin_v1_UserTokenRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_UserSettingsResult);

    /// <summary>
    /// Descriptor for GetUserMenuIcons. It reuses UserSettingsRequest as input and returns
    /// UserMenuIcons. Full path:
    /// /daldevel.powershelluniversal.admin.v1.ConsoleService/GetUserMenuIcons.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.UserSettingsRequest, global::Daldevel.PowerShellUniversal.Admin.V1.UserMenuIcons> __Method_GetUserMenuIcons = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.UserSettingsRequest, global::Daldevel.PowerShellUniversal.Admin.V1.UserMenuIcons>(
        grpc::MethodType.Unary,
        __ServiceName,
        "GetUserMenuIcons",
        __Marshaller_daldevel_powershelluniversal_admin_v1_UserSettingsRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_UserMenuIcons);

    /// <summary>
    /// Descriptor for ListUserJobs. The wire name is "ListUserJobs" although the messages are
    /// ListJobsRequest and ListJobsResponse; callers reach it by the call name, not the message
    /// names.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.ListJobsRequest, global::Daldevel.PowerShellUniversal.Admin.V1.ListJobsResponse> __Method_ListUserJobs = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.ListJobsRequest, global::Daldevel.PowerShellUniversal.Admin.V1.ListJobsResponse>(
        grpc::MethodType.Unary,
        __ServiceName,
        "ListUserJobs",
        __Marshaller_daldevel_powershelluniversal_admin_v1_ListJobsRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_ListJobsResponse);

    /// <summary>
    /// Descriptor for GetServerInfo. It is a unary pair of GetServerInfoRequest and ServerInfo,
    /// used by no other call.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.GetServerInfoRequest, global::Daldevel.PowerShellUniversal.Admin.V1.ServerInfo> __Method_GetServerInfo = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.GetServerInfoRequest, global::Daldevel.PowerShellUniversal.Admin.V1.ServerInfo>(
        grpc::MethodType.Unary,
        __ServiceName,
        "GetServerInfo",
        __Marshaller_daldevel_powershelluniversal_admin_v1_GetServerInfoRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_ServerInfo);

    /// <summary>
    /// Descriptor for GetCapabilities. The CapabilitySet reply is sent in one message per call.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.GetCapabilitiesRequest, global::Daldevel.PowerShellUniversal.Admin.V1.CapabilitySet> __Method_GetCapabilities = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.GetCapabilitiesRequest, global::Daldevel.PowerShellUniversal.Admin.V1.CapabilitySet>(
        grpc::MethodType.Unary,
        __ServiceName,
        "GetCapabilities",
        __Marshaller_daldevel_powershelluniversal_admin_v1_GetCapabilitiesRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_CapabilitySet);

    /// <summary>
    /// Descriptor for GetEffectivePermissions. Its request and response types appear nowhere else
    /// in this service.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.GetEffectivePermissionsRequest, global::Daldevel.PowerShellUniversal.Admin.V1.EffectivePermissions> __Method_GetEffectivePermissions = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.GetEffectivePermissionsRequest, global::Daldevel.PowerShellUniversal.Admin.V1.EffectivePermissions>(
        grpc::MethodType.Unary,
        __ServiceName,
        "GetEffectivePermissions",
        __Marshaller_daldevel_powershelluniversal_admin_v1_GetEffectivePermissionsRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_EffectivePermissions);

    /// <summary>
    /// Descriptor for GetOverview. Full path:
    /// /daldevel.powershelluniversal.admin.v1.ConsoleService/GetOverview.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.GetOverviewRequest, global::Daldevel.PowerShellUniversal.Admin.V1.ConsoleOverview> __Method_GetOverview = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.GetOverviewRequest, global::Daldevel.PowerShellUniversal.Admin.V1.ConsoleOverview>(
        grpc::MethodType.Unary,
        __ServiceName,
        "GetOverview",
        __Marshaller_daldevel_powershelluniversal_admin_v1_GetOverviewRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_ConsoleOverview);

    /// <summary>
    /// Descriptor for GetHome. Its GetHomeRequest input is shared with DismissHomeGallery, and it
    /// returns the full HomeDashboard.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.GetHomeRequest, global::Daldevel.PowerShellUniversal.Admin.V1.HomeDashboard> __Method_GetHome = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.GetHomeRequest, global::Daldevel.PowerShellUniversal.Admin.V1.HomeDashboard>(
        grpc::MethodType.Unary,
        __ServiceName,
        "GetHome",
        __Marshaller_daldevel_powershelluniversal_admin_v1_GetHomeRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_HomeDashboard);

    /// <summary>
    /// Descriptor for DismissHomeGallery. It sends the same GetHomeRequest as GetHome but gets back
    /// only a HomeGalleryPreference.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.GetHomeRequest, global::Daldevel.PowerShellUniversal.Admin.V1.HomeGalleryPreference> __Method_DismissHomeGallery = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.GetHomeRequest, global::Daldevel.PowerShellUniversal.Admin.V1.HomeGalleryPreference>(
        grpc::MethodType.Unary,
        __ServiceName,
        "DismissHomeGallery",
        __Marshaller_daldevel_powershelluniversal_admin_v1_GetHomeRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_HomeGalleryPreference);

    /// <summary>
    /// Descriptor for GetNavigation, a unary pair of GetNavigationRequest and AdminNavigation.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.GetNavigationRequest, global::Daldevel.PowerShellUniversal.Admin.V1.AdminNavigation> __Method_GetNavigation = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.GetNavigationRequest, global::Daldevel.PowerShellUniversal.Admin.V1.AdminNavigation>(
        grpc::MethodType.Unary,
        __ServiceName,
        "GetNavigation",
        __Marshaller_daldevel_powershelluniversal_admin_v1_GetNavigationRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_AdminNavigation);

    /// <summary>
    /// Descriptor for GetToolbar. It has exactly the same request and response types as
    /// BeginGitEditing, so the call name is the only thing that tells them apart.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.GetToolbarRequest, global::Daldevel.PowerShellUniversal.Admin.V1.AdminToolbar> __Method_GetToolbar = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.GetToolbarRequest, global::Daldevel.PowerShellUniversal.Admin.V1.AdminToolbar>(
        grpc::MethodType.Unary,
        __ServiceName,
        "GetToolbar",
        __Marshaller_daldevel_powershelluniversal_admin_v1_GetToolbarRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_AdminToolbar);

    /// <summary>
    /// Descriptor for ListNotifications. It uses the ConsoleNotificationsRequest and
    /// ConsoleNotificationsResponse pair, and the whole list comes in one reply.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.ConsoleNotificationsRequest, global::Daldevel.PowerShellUniversal.Admin.V1.ConsoleNotificationsResponse> __Method_ListNotifications = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.ConsoleNotificationsRequest, global::Daldevel.PowerShellUniversal.Admin.V1.ConsoleNotificationsResponse>(
        grpc::MethodType.Unary,
        __ServiceName,
        "ListNotifications",
        __Marshaller_daldevel_powershelluniversal_admin_v1_ConsoleNotificationsRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_ConsoleNotificationsResponse);

    /// <summary>
    /// Descriptor for ClearNotifications, with ClearNotificationsRequest in and
    /// ClearNotificationsResponse out.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.ClearNotificationsRequest, global::Daldevel.PowerShellUniversal.Admin.V1.ClearNotificationsResponse> __Method_ClearNotifications = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.ClearNotificationsRequest, global::Daldevel.PowerShellUniversal.Admin.V1.ClearNotificationsResponse>(
        grpc::MethodType.Unary,
        __ServiceName,
        "ClearNotifications",
        __Marshaller_daldevel_powershelluniversal_admin_v1_ClearNotificationsRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_ClearNotificationsResponse);

    /// <summary>
    /// Descriptor for WatchNotificationCounts. MethodType.Unary means one request gets one
    /// NotificationCounts reply and the call then ends; it does not keep a stream open.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.WatchNotificationCountsRequest, global::Daldevel.PowerShellUniversal.Admin.V1.NotificationCounts> __Method_WatchNotificationCounts = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.WatchNotificationCountsRequest, global::Daldevel.PowerShellUniversal.Admin.V1.NotificationCounts>(
        grpc::MethodType.Unary,
        __ServiceName,
        "WatchNotificationCounts",
        __Marshaller_daldevel_powershelluniversal_admin_v1_WatchNotificationCountsRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_NotificationCounts);

    /// <summary>
    /// Descriptor for SearchConsole. Full path:
    /// /daldevel.powershelluniversal.admin.v1.ConsoleService/SearchConsole.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.SearchConsoleRequest, global::Daldevel.PowerShellUniversal.Admin.V1.ConsoleSearchResults> __Method_SearchConsole = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.SearchConsoleRequest, global::Daldevel.PowerShellUniversal.Admin.V1.ConsoleSearchResults>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SearchConsole",
        __Marshaller_daldevel_powershelluniversal_admin_v1_SearchConsoleRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_ConsoleSearchResults);

    /// <summary>
    /// Descriptor for BeginGitEditing. It takes GetToolbarRequest and returns AdminToolbar, the
    /// same pair as GetToolbar, so a change to either message affects both calls.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.GetToolbarRequest, global::Daldevel.PowerShellUniversal.Admin.V1.AdminToolbar> __Method_BeginGitEditing = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.GetToolbarRequest, global::Daldevel.PowerShellUniversal.Admin.V1.AdminToolbar>(
        grpc::MethodType.Unary,
        __ServiceName,
        "BeginGitEditing",
        __Marshaller_daldevel_powershelluniversal_admin_v1_GetToolbarRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_AdminToolbar);

    /// <summary>
    /// Descriptor for GetEditorState, a unary pair of GetEditorStateRequest and AdminEditorState.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.GetEditorStateRequest, global::Daldevel.PowerShellUniversal.Admin.V1.AdminEditorState> __Method_GetEditorState = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.GetEditorStateRequest, global::Daldevel.PowerShellUniversal.Admin.V1.AdminEditorState>(
        grpc::MethodType.Unary,
        __ServiceName,
        "GetEditorState",
        __Marshaller_daldevel_powershelluniversal_admin_v1_GetEditorStateRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_AdminEditorState);

    /// <summary>
    /// Descriptor for GetCodeEditorOptions. Its CodeEditorOptions reply is the same type that
    /// UpdateCodeEditorSettings returns.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.GetCodeEditorOptionsRequest, global::Daldevel.PowerShellUniversal.Admin.V1.CodeEditorOptions> __Method_GetCodeEditorOptions = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.GetCodeEditorOptionsRequest, global::Daldevel.PowerShellUniversal.Admin.V1.CodeEditorOptions>(
        grpc::MethodType.Unary,
        __ServiceName,
        "GetCodeEditorOptions",
        __Marshaller_daldevel_powershelluniversal_admin_v1_GetCodeEditorOptionsRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_CodeEditorOptions);

    /// <summary>
    /// Descriptor for UpdateCodeEditorSettings. It sends UpdateCodeEditorSettingsRequest and
    /// returns CodeEditorOptions, so the caller receives the options in the same form a read gives.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.UpdateCodeEditorSettingsRequest, global::Daldevel.PowerShellUniversal.Admin.V1.CodeEditorOptions> __Method_UpdateCodeEditorSettings = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.UpdateCodeEditorSettingsRequest, global::Daldevel.PowerShellUniversal.Admin.V1.CodeEditorOptions>(
        grpc::MethodType.Unary,
        __ServiceName,
        "UpdateCodeEditorSettings",
        __Marshaller_daldevel_powershelluniversal_admin_v1_UpdateCodeEditorSettingsRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_CodeEditorOptions);

    /// <summary>
    /// Descriptor for CompleteCode. It is the first of three calls taking CodeAssistanceRequest,
    /// and it returns CodeCompletions.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.CodeAssistanceRequest, global::Daldevel.PowerShellUniversal.Admin.V1.CodeCompletions> __Method_CompleteCode = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.CodeAssistanceRequest, global::Daldevel.PowerShellUniversal.Admin.V1.CodeCompletions>(
        grpc::MethodType.Unary,
        __ServiceName,
        "CompleteCode",
        __Marshaller_daldevel_powershelluniversal_admin_v1_CodeAssistanceRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_CodeCompletions);

    /// <summary>
    /// Descriptor for AnalyzeCode. It sends the same CodeAssistanceRequest as CompleteCode but
    /// returns CodeDiagnostics.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.CodeAssistanceRequest, global::Daldevel.PowerShellUniversal.Admin.V1.CodeDiagnostics> __Method_AnalyzeCode = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.CodeAssistanceRequest, global::Daldevel.PowerShellUniversal.Admin.V1.CodeDiagnostics>(
        grpc::MethodType.Unary,
        __ServiceName,
        "AnalyzeCode",
        __Marshaller_daldevel_powershelluniversal_admin_v1_CodeAssistanceRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_CodeDiagnostics);

    /// <summary>
    /// Descriptor for GetCodeHelp. It is the third CodeAssistanceRequest call and returns CodeHelp.
    /// Full path ends in /GetCodeHelp.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.CodeAssistanceRequest, global::Daldevel.PowerShellUniversal.Admin.V1.CodeHelp> __Method_GetCodeHelp = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.CodeAssistanceRequest, global::Daldevel.PowerShellUniversal.Admin.V1.CodeHelp>(
        grpc::MethodType.Unary,
        __ServiceName,
        "GetCodeHelp",
        __Marshaller_daldevel_powershelluniversal_admin_v1_CodeAssistanceRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_CodeHelp);

    /// <summary>
    /// Descriptor for GetRepositoryState, a unary pair of GetRepositoryStateRequest and
    /// RepositoryState.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.GetRepositoryStateRequest, global::Daldevel.PowerShellUniversal.Admin.V1.RepositoryState> __Method_GetRepositoryState = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.GetRepositoryStateRequest, global::Daldevel.PowerShellUniversal.Admin.V1.RepositoryState>(
        grpc::MethodType.Unary,
        __ServiceName,
        "GetRepositoryState",
        __Marshaller_daldevel_powershelluniversal_admin_v1_GetRepositoryStateRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_RepositoryState);

    /// <summary>
    /// Descriptor for ListConfigurationItems. The ListConfigurationItemsRequest and
    /// ListConfigurationItemsResponse pair is used by no other call.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.ListConfigurationItemsRequest, global::Daldevel.PowerShellUniversal.Admin.V1.ListConfigurationItemsResponse> __Method_ListConfigurationItems = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.ListConfigurationItemsRequest, global::Daldevel.PowerShellUniversal.Admin.V1.ListConfigurationItemsResponse>(
        grpc::MethodType.Unary,
        __ServiceName,
        "ListConfigurationItems",
        __Marshaller_daldevel_powershelluniversal_admin_v1_ListConfigurationItemsRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_ListConfigurationItemsResponse);

    /// <summary>
    /// Descriptor for GetConfigurationFile. The file is returned as one ConfigurationFile message.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.GetConfigurationFileRequest, global::Daldevel.PowerShellUniversal.Admin.V1.ConfigurationFile> __Method_GetConfigurationFile = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.GetConfigurationFileRequest, global::Daldevel.PowerShellUniversal.Admin.V1.ConfigurationFile>(
        grpc::MethodType.Unary,
        __ServiceName,
        "GetConfigurationFile",
        __Marshaller_daldevel_powershelluniversal_admin_v1_GetConfigurationFileRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_ConfigurationFile);

    /// <summary>
    /// Descriptor for SaveConfigurationFile. It returns SaveConfigurationFileResponse rather than
    /// the ConfigurationItemResponse shared by the other item-changing calls.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.SaveConfigurationFileRequest, global::Daldevel.PowerShellUniversal.Admin.V1.SaveConfigurationFileResponse> __Method_SaveConfigurationFile = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.SaveConfigurationFileRequest, global::Daldevel.PowerShellUniversal.Admin.V1.SaveConfigurationFileResponse>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SaveConfigurationFile",
        __Marshaller_daldevel_powershelluniversal_admin_v1_SaveConfigurationFileRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_SaveConfigurationFileResponse);

    /// <summary>
    /// Descriptor for CreateConfigurationItem. It is the first of five calls replying with
    /// ConfigurationItemResponse.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.CreateConfigurationItemRequest, global::Daldevel.PowerShellUniversal.Admin.V1.ConfigurationItemResponse> __Method_CreateConfigurationItem = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.CreateConfigurationItemRequest, global::Daldevel.PowerShellUniversal.Admin.V1.ConfigurationItemResponse>(
        grpc::MethodType.Unary,
        __ServiceName,
        "CreateConfigurationItem",
        __Marshaller_daldevel_powershelluniversal_admin_v1_CreateConfigurationItemRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_ConfigurationItemResponse);

    /// <summary>
    /// Descriptor for DeleteConfigurationItem. It sends DeleteConfigurationItemRequest and gets
    /// back the shared ConfigurationItemResponse.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.DeleteConfigurationItemRequest, global::Daldevel.PowerShellUniversal.Admin.V1.ConfigurationItemResponse> __Method_DeleteConfigurationItem = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.DeleteConfigurationItemRequest, global::Daldevel.PowerShellUniversal.Admin.V1.ConfigurationItemResponse>(
        grpc::MethodType.Unary,
        __ServiceName,
        "DeleteConfigurationItem",
        __Marshaller_daldevel_powershelluniversal_admin_v1_DeleteConfigurationItemRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_ConfigurationItemResponse);

    /// <summary>
    /// Descriptor for MoveConfigurationItem. Its request and response types match
    /// CopyConfigurationItem exactly, so the call name "MoveConfigurationItem" is the only thing
    /// that selects a move.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.TransferConfigurationItemRequest, global::Daldevel.PowerShellUniversal.Admin.V1.ConfigurationItemResponse> __Method_MoveConfigurationItem = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.TransferConfigurationItemRequest, global::Daldevel.PowerShellUniversal.Admin.V1.ConfigurationItemResponse>(
        grpc::MethodType.Unary,
        __ServiceName,
        "MoveConfigurationItem",
        __Marshaller_daldevel_powershelluniversal_admin_v1_TransferConfigurationItemRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_ConfigurationItemResponse);

    /// <summary>
    /// Descriptor for CopyConfigurationItem. It uses the same TransferConfigurationItemRequest and
    /// ConfigurationItemResponse as the move. Full path:
    /// /daldevel.powershelluniversal.admin.v1.ConsoleService/CopyConfigurationItem.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.TransferConfigurationItemRequest, global::Daldevel.PowerShellUniversal.Admin.V1.ConfigurationItemResponse> __Method_CopyConfigurationItem = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.TransferConfigurationItemRequest, global::Daldevel.PowerShellUniversal.Admin.V1.ConfigurationItemResponse>(
        grpc::MethodType.Unary,
        __ServiceName,
        "CopyConfigurationItem",
        __Marshaller_daldevel_powershelluniversal_admin_v1_TransferConfigurationItemRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_ConfigurationItemResponse);

    /// <summary>
    /// Descriptor for UploadConfigurationFile. It is unary, so the upload goes in one
    /// UploadConfigurationFileRequest, and it replies with the shared ConfigurationItemResponse.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.UploadConfigurationFileRequest, global::Daldevel.PowerShellUniversal.Admin.V1.ConfigurationItemResponse> __Method_UploadConfigurationFile = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.UploadConfigurationFileRequest, global::Daldevel.PowerShellUniversal.Admin.V1.ConfigurationItemResponse>(
        grpc::MethodType.Unary,
        __ServiceName,
        "UploadConfigurationFile",
        __Marshaller_daldevel_powershelluniversal_admin_v1_UploadConfigurationFileRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_ConfigurationItemResponse);

    /// <summary>
    /// Descriptor for ListConfigurationReloadOptions, a unary pair whose request and response types
    /// are used by no other call.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.ListConfigurationReloadOptionsRequest, global::Daldevel.PowerShellUniversal.Admin.V1.ListConfigurationReloadOptionsResponse> __Method_ListConfigurationReloadOptions = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.ListConfigurationReloadOptionsRequest, global::Daldevel.PowerShellUniversal.Admin.V1.ListConfigurationReloadOptionsResponse>(
        grpc::MethodType.Unary,
        __ServiceName,
        "ListConfigurationReloadOptions",
        __Marshaller_daldevel_powershelluniversal_admin_v1_ListConfigurationReloadOptionsRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_ListConfigurationReloadOptionsResponse);

    /// <summary>
    /// Descriptor for ReloadConfiguration. It replies with ReloadConfigurationResponse, unlike the
    /// group reload below, which returns ConfigurationChanges.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.ReloadConfigurationRequest, global::Daldevel.PowerShellUniversal.Admin.V1.ReloadConfigurationResponse> __Method_ReloadConfiguration = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.ReloadConfigurationRequest, global::Daldevel.PowerShellUniversal.Admin.V1.ReloadConfigurationResponse>(
        grpc::MethodType.Unary,
        __ServiceName,
        "ReloadConfiguration",
        __Marshaller_daldevel_powershelluniversal_admin_v1_ReloadConfigurationRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_ReloadConfigurationResponse);

    /// <summary>
    /// Descriptor for GetConfigurationChanges. It is the plain read among the four calls returning
    /// ConfigurationChanges.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.GetConfigurationChangesRequest, global::Daldevel.PowerShellUniversal.Admin.V1.ConfigurationChanges> __Method_GetConfigurationChanges = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.GetConfigurationChangesRequest, global::Daldevel.PowerShellUniversal.Admin.V1.ConfigurationChanges>(
        grpc::MethodType.Unary,
        __ServiceName,
        "GetConfigurationChanges",
        __Marshaller_daldevel_powershelluniversal_admin_v1_GetConfigurationChangesRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_ConfigurationChanges);

    /// <summary>
    /// Descriptor for SetConfigurationAutoReload. It returns ConfigurationChanges, so the caller
    /// gets the change list back after toggling the setting.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.SetConfigurationAutoReloadRequest, global::Daldevel.PowerShellUniversal.Admin.V1.ConfigurationChanges> __Method_SetConfigurationAutoReload = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.SetConfigurationAutoReloadRequest, global::Daldevel.PowerShellUniversal.Admin.V1.ConfigurationChanges>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SetConfigurationAutoReload",
        __Marshaller_daldevel_powershelluniversal_admin_v1_SetConfigurationAutoReloadRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_ConfigurationChanges);

    /// <summary>
    /// Descriptor for ReloadConfigurationChangeGroup. It shares ConfigurationChangeGroupRequest and
    /// ConfigurationChanges with IgnoreConfigurationChangeGroup, so only the call name decides
    /// whether the group is reloaded.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.ConfigurationChangeGroupRequest, global::Daldevel.PowerShellUniversal.Admin.V1.ConfigurationChanges> __Method_ReloadConfigurationChangeGroup = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.ConfigurationChangeGroupRequest, global::Daldevel.PowerShellUniversal.Admin.V1.ConfigurationChanges>(
        grpc::MethodType.Unary,
        __ServiceName,
        "ReloadConfigurationChangeGroup",
        __Marshaller_daldevel_powershelluniversal_admin_v1_ConfigurationChangeGroupRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_ConfigurationChanges);

    /// <summary>
    /// Descriptor for IgnoreConfigurationChangeGroup. It has the same types as the group reload
    /// above, and the full path ending in /IgnoreConfigurationChangeGroup is what routes it.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.ConfigurationChangeGroupRequest, global::Daldevel.PowerShellUniversal.Admin.V1.ConfigurationChanges> __Method_IgnoreConfigurationChangeGroup = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.ConfigurationChangeGroupRequest, global::Daldevel.PowerShellUniversal.Admin.V1.ConfigurationChanges>(
        grpc::MethodType.Unary,
        __ServiceName,
        "IgnoreConfigurationChangeGroup",
        __Marshaller_daldevel_powershelluniversal_admin_v1_ConfigurationChangeGroupRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_ConfigurationChanges);

    /// <summary>
    /// Descriptor for GetSupportInfo. It is the first of the calls taking SupportRequest and
    /// returns SupportInfo.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.SupportRequest, global::Daldevel.PowerShellUniversal.Admin.V1.SupportInfo> __Method_GetSupportInfo = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.SupportRequest, global::Daldevel.PowerShellUniversal.Admin.V1.SupportInfo>(
        grpc::MethodType.Unary,
        __ServiceName,
        "GetSupportInfo",
        __Marshaller_daldevel_powershelluniversal_admin_v1_SupportRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_SupportInfo);

    /// <summary>
    /// Descriptor for GetSupportConfiguration. It sends SupportRequest and returns
    /// SupportConfiguration.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.SupportRequest, global::Daldevel.PowerShellUniversal.Admin.V1.SupportConfiguration> __Method_GetSupportConfiguration = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.SupportRequest, global::Daldevel.PowerShellUniversal.Admin.V1.SupportConfiguration>(
        grpc::MethodType.Unary,
        __ServiceName,
        "GetSupportConfiguration",
        __Marshaller_daldevel_powershelluniversal_admin_v1_SupportRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_SupportConfiguration);

    /// <summary>
    /// Descriptor for GetSupportEnvironment. It sends SupportRequest and returns
    /// SupportEnvironment.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.SupportRequest, global::Daldevel.PowerShellUniversal.Admin.V1.SupportEnvironment> __Method_GetSupportEnvironment = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.SupportRequest, global::Daldevel.PowerShellUniversal.Admin.V1.SupportEnvironment>(
        grpc::MethodType.Unary,
        __ServiceName,
        "GetSupportEnvironment",
        __Marshaller_daldevel_powershelluniversal_admin_v1_SupportRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_SupportEnvironment);

    /// <summary>
    /// Descriptor for ExecuteSupportDatabase. It takes SupportDatabaseRequest, shared with
    /// QuerySupportDatabase, and returns SupportDatabaseExecuteResult.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.SupportDatabaseRequest, global::Daldevel.PowerShellUniversal.Admin.V1.SupportDatabaseExecuteResult> __Method_ExecuteSupportDatabase = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.SupportDatabaseRequest, global::Daldevel.PowerShellUniversal.Admin.V1.SupportDatabaseExecuteResult>(
        grpc::MethodType.Unary,
        __ServiceName,
        "ExecuteSupportDatabase",
        __Marshaller_daldevel_powershelluniversal_admin_v1_SupportDatabaseRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_SupportDatabaseExecuteResult);

    /// <summary>
    /// Descriptor for QuerySupportDatabase. It sends the same request type as the execute call but
    /// returns SupportDatabaseQueryResult, so the call name picks the result type.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.SupportDatabaseRequest, global::Daldevel.PowerShellUniversal.Admin.V1.SupportDatabaseQueryResult> __Method_QuerySupportDatabase = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.SupportDatabaseRequest, global::Daldevel.PowerShellUniversal.Admin.V1.SupportDatabaseQueryResult>(
        grpc::MethodType.Unary,
        __ServiceName,
        "QuerySupportDatabase",
        __Marshaller_daldevel_powershelluniversal_admin_v1_SupportDatabaseRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_SupportDatabaseQueryResult);

    /// <summary>
    /// Descriptor for GetSupportGit. It takes SupportRequest and returns SupportGit.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.SupportRequest, global::Daldevel.PowerShellUniversal.Admin.V1.SupportGit> __Method_GetSupportGit = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.SupportRequest, global::Daldevel.PowerShellUniversal.Admin.V1.SupportGit>(
        grpc::MethodType.Unary,
        __ServiceName,
        "GetSupportGit",
        __Marshaller_daldevel_powershelluniversal_admin_v1_SupportRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_SupportGit);

    /// <summary>
    /// Descriptor for RunSupportGitCommand. It is the only support call with its own request type,
    /// SupportGitCommandRequest, and it returns SupportGitCommandResult.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.SupportGitCommandRequest, global::Daldevel.PowerShellUniversal.Admin.V1.SupportGitCommandResult> __Method_RunSupportGitCommand = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.SupportGitCommandRequest, global::Daldevel.PowerShellUniversal.Admin.V1.SupportGitCommandResult>(
        grpc::MethodType.Unary,
        __ServiceName,
        "RunSupportGitCommand",
        __Marshaller_daldevel_powershelluniversal_admin_v1_SupportGitCommandRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_SupportGitCommandResult);

    /// <summary>
    /// Descriptor for GetSupportCache. It takes SupportRequest and returns SupportCache in one
    /// message.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.SupportRequest, global::Daldevel.PowerShellUniversal.Admin.V1.SupportCache> __Method_GetSupportCache = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.SupportRequest, global::Daldevel.PowerShellUniversal.Admin.V1.SupportCache>(
        grpc::MethodType.Unary,
        __ServiceName,
        "GetSupportCache",
        __Marshaller_daldevel_powershelluniversal_admin_v1_SupportRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_SupportCache);

    /// <summary>
    /// Descriptor for DownloadSupportPackage, the only ServerStreaming call in the service. One
    /// SupportRequest goes out, and the server may then write any number of SupportPackageChunk
    /// messages before ending the call; the client reads them in order. Changing the type to Unary
    /// would permit only one chunk.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.SupportRequest, global::Daldevel.PowerShellUniversal.Admin.V1.SupportPackageChunk> __Method_DownloadSupportPackage = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.SupportRequest, global::Daldevel.PowerShellUniversal.Admin.V1.SupportPackageChunk>(
        grpc::MethodType.ServerStreaming,
        __ServiceName,
        "DownloadSupportPackage",
        __Marshaller_daldevel_powershelluniversal_admin_v1_SupportRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_SupportPackageChunk);

    /// <summary>
    /// Descriptor for GetOpenSource. The wire name "GetOpenSource" differs from its response type
    /// OpenSourceNotices, and it takes the shared SupportRequest.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.SupportRequest, global::Daldevel.PowerShellUniversal.Admin.V1.OpenSourceNotices> __Method_GetOpenSource = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.SupportRequest, global::Daldevel.PowerShellUniversal.Admin.V1.OpenSourceNotices>(
        grpc::MethodType.Unary,
        __ServiceName,
        "GetOpenSource",
        __Marshaller_daldevel_powershelluniversal_admin_v1_SupportRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_OpenSourceNotices);

    /// <summary>
    /// Descriptor for GetOnboarding. It takes SupportRequest and returns an Onboarding message.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.SupportRequest, global::Daldevel.PowerShellUniversal.Admin.V1.Onboarding> __Method_GetOnboarding = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.SupportRequest, global::Daldevel.PowerShellUniversal.Admin.V1.Onboarding>(
        grpc::MethodType.Unary,
        __ServiceName,
        "GetOnboarding",
        __Marshaller_daldevel_powershelluniversal_admin_v1_SupportRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_Onboarding);

    /// <summary>
    /// Descriptor for StartOnboardingTerminal. Its SupportRequest and OnboardingResult types match
    /// CreateOnboardingScript exactly, so the call name is the only thing that separates them.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.SupportRequest, global::Daldevel.PowerShellUniversal.Admin.V1.OnboardingResult> __Method_StartOnboardingTerminal = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.SupportRequest, global::Daldevel.PowerShellUniversal.Admin.V1.OnboardingResult>(
        grpc::MethodType.Unary,
        __ServiceName,
        "StartOnboardingTerminal",
        __Marshaller_daldevel_powershelluniversal_admin_v1_SupportRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_OnboardingResult);

    /// <summary>
    /// Descriptor for CreateOnboardingScript, the last unary call. It shares both its types with
    /// StartOnboardingTerminal. Full path:
    /// /daldevel.powershelluniversal.admin.v1.ConsoleService/CreateOnboardingScript.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.SupportRequest, global::Daldevel.PowerShellUniversal.Admin.V1.OnboardingResult> __Method_CreateOnboardingScript = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.SupportRequest, global::Daldevel.PowerShellUniversal.Admin.V1.OnboardingResult>(
        grpc::MethodType.Unary,
        __ServiceName,
        "CreateOnboardingScript",
        __Marshaller_daldevel_powershelluniversal_admin_v1_SupportRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_OnboardingResult);
  }
}
#endregion
