#pragma warning disable 0414, 1591, 8981
#region Designer generated code

using grpc = global::Grpc.Core;

namespace Daldevel.PowerShellUniversal.Admin.V1 {
  /// <summary>
  /// Defines server-side operations for the admin console.
  /// </summary>
  public static partial class ConsoleService
  {
    /// <summary>Descriptor for this service.</summary>
    public static global::Google.Protobuf.Reflection.ServiceDescriptor Descriptor
    {
      get { return global::Daldevel.PowerShellUniversal.Admin.V1.ConsoleReflection.Descriptor.Services[0]; }
    }

    /// <summary>Creates service definition that can be registered with a server</summary>
    /// <param name="serviceImpl">An object implementing the server-side handling logic.</param>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    public static grpc::ServerServiceDefinition BindService(ConsoleServiceBase serviceImpl)
    {
      return grpc::ServerServiceDefinition.CreateBuilder()
          .AddMethod(__Method_GetUserSettings, serviceImpl.GetUserSettings)
          .AddMethod(__Method_SaveUserSettings, serviceImpl.SaveUserSettings)
          .AddMethod(__Method_ResetUserSettings, serviceImpl.ResetUserSettings)
          .AddMethod(__Method_ResetUserPassword, serviceImpl.ResetUserPassword)
          .AddMethod(__Method_ValidateUserPassword, serviceImpl.ValidateUserPassword)
          .AddMethod(__Method_ResolveUserClaim, serviceImpl.ResolveUserClaim)
          .AddMethod(__Method_ListUserTokens, serviceImpl.ListUserTokens)
          .AddMethod(__Method_GetUserTokenValue, serviceImpl.GetUserTokenValue)
          .AddMethod(__Method_RevokeUserToken, serviceImpl.RevokeUserToken)
          .AddMethod(__Method_GetUserMenuIcons, serviceImpl.GetUserMenuIcons)
          .AddMethod(__Method_ListUserJobs, serviceImpl.ListUserJobs)
          .AddMethod(__Method_GetServerInfo, serviceImpl.GetServerInfo)
          .AddMethod(__Method_GetCapabilities, serviceImpl.GetCapabilities)
          .AddMethod(__Method_GetEffectivePermissions, serviceImpl.GetEffectivePermissions)
          .AddMethod(__Method_GetOverview, serviceImpl.GetOverview)
          .AddMethod(__Method_GetHome, serviceImpl.GetHome)
          .AddMethod(__Method_DismissHomeGallery, serviceImpl.DismissHomeGallery)
          .AddMethod(__Method_GetNavigation, serviceImpl.GetNavigation)
          .AddMethod(__Method_GetToolbar, serviceImpl.GetToolbar)
          .AddMethod(__Method_ListNotifications, serviceImpl.ListNotifications)
          .AddMethod(__Method_ClearNotifications, serviceImpl.ClearNotifications)
          .AddMethod(__Method_WatchNotificationCounts, serviceImpl.WatchNotificationCounts)
          .AddMethod(__Method_SearchConsole, serviceImpl.SearchConsole)
          .AddMethod(__Method_BeginGitEditing, serviceImpl.BeginGitEditing)
          .AddMethod(__Method_GetEditorState, serviceImpl.GetEditorState)
          .AddMethod(__Method_GetCodeEditorOptions, serviceImpl.GetCodeEditorOptions)
          .AddMethod(__Method_UpdateCodeEditorSettings, serviceImpl.UpdateCodeEditorSettings)
          .AddMethod(__Method_CompleteCode, serviceImpl.CompleteCode)
          .AddMethod(__Method_AnalyzeCode, serviceImpl.AnalyzeCode)
          .AddMethod(__Method_GetCodeHelp, serviceImpl.GetCodeHelp)
          .AddMethod(__Method_GetRepositoryState, serviceImpl.GetRepositoryState)
          .AddMethod(__Method_ListConfigurationItems, serviceImpl.ListConfigurationItems)
          .AddMethod(__Method_GetConfigurationFile, serviceImpl.GetConfigurationFile)
          .AddMethod(__Method_SaveConfigurationFile, serviceImpl.SaveConfigurationFile)
          .AddMethod(__Method_CreateConfigurationItem, serviceImpl.CreateConfigurationItem)
          .AddMethod(__Method_DeleteConfigurationItem, serviceImpl.DeleteConfigurationItem)
          .AddMethod(__Method_MoveConfigurationItem, serviceImpl.MoveConfigurationItem)
          .AddMethod(__Method_CopyConfigurationItem, serviceImpl.CopyConfigurationItem)
          .AddMethod(__Method_UploadConfigurationFile, serviceImpl.UploadConfigurationFile)
          .AddMethod(__Method_ListConfigurationReloadOptions, serviceImpl.ListConfigurationReloadOptions)
          .AddMethod(__Method_ReloadConfiguration, serviceImpl.ReloadConfiguration)
          .AddMethod(__Method_GetConfigurationChanges, serviceImpl.GetConfigurationChanges)
          .AddMethod(__Method_SetConfigurationAutoReload, serviceImpl.SetConfigurationAutoReload)
          .AddMethod(__Method_ReloadConfigurationChangeGroup, serviceImpl.ReloadConfigurationChangeGroup)
          .AddMethod(__Method_IgnoreConfigurationChangeGroup, serviceImpl.IgnoreConfigurationChangeGroup)
          .AddMethod(__Method_GetSupportInfo, serviceImpl.GetSupportInfo)
          .AddMethod(__Method_GetSupportConfiguration, serviceImpl.GetSupportConfiguration)
          .AddMethod(__Method_GetSupportEnvironment, serviceImpl.GetSupportEnvironment)
          .AddMethod(__Method_ExecuteSupportDatabase, serviceImpl.ExecuteSupportDatabase)
          .AddMethod(__Method_QuerySupportDatabase, serviceImpl.QuerySupportDatabase)
          .AddMethod(__Method_GetSupportGit, serviceImpl.GetSupportGit)
          .AddMethod(__Method_RunSupportGitCommand, serviceImpl.RunSupportGitCommand)
          .AddMethod(__Method_GetSupportCache, serviceImpl.GetSupportCache)
          .AddMethod(__Method_DownloadSupportPackage, serviceImpl.DownloadSupportPackage)
          .AddMethod(__Method_GetOpenSource, serviceImpl.GetOpenSource)
          .AddMethod(__Method_GetOnboarding, serviceImpl.GetOnboarding)
          .AddMethod(__Method_StartOnboardingTerminal, serviceImpl.StartOnboardingTerminal)
          .AddMethod(__Method_CreateOnboardingScript, serviceImpl.CreateOnboardingScript).Build();
    }

    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static void __Helper_SerializeMessage(global::Google.Protobuf.IMessage message, grpc::SerializationContext context)
    {
      #if !GRPC_DISABLE_FAST_SERIALIZATION
      if (message is global::Google.Protobuf.IBufferMessage)
      {
        context.SetPayloadLength(message.CalculateSize());
        global::Google.Protobuf.MessageExtensions.WriteTo(message, context.GetBufferWriter());
        context.Complete();
        return;
      }
      #endif
      context.Complete(global::Google.Protobuf.MessageExtensions.ToByteArray(message));
    }

    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static T __Helper_DeserializeMessage<T>(grpc::DeserializationContext context, global::Google.Protobuf.MessageParser<T> parser) where T : global::Google.Protobuf.IMessage<T>
    {
      #if !GRPC_DISABLE_FAST_SERIALIZATION
      if (__Helper_MessageCache<T>.IsBufferMessage)
      {
        return parser.ParseFrom(context.PayloadAsReadOnlySequence());
      }
      #endif
      return parser.ParseFrom(context.PayloadAsNewBuffer());
    }
  }
}
#endregion
