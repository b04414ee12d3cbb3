#pragma warning disable 0414, 1591, 8981
#region Designer generated code

using grpc = global::Grpc.Core;

namespace Daldevel.PowerShellUniversal.Admin.V1 {
  /// <summary>
  /// Script, scheduling, workflow, testing, and resource trigger management.
  /// </summary>
  public static partial class AutomationService
  {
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

    /// <summary>Service descriptor</summary>
    public static global::Google.Protobuf.Reflection.ServiceDescriptor Descriptor
    {
      get { return global::Daldevel.PowerShellUniversal.Admin.V1.AutomationReflection.Descriptor.Services[0]; }
    }

    /// <summary>Creates service definition that can be registered with a server</summary>
    /// <param name="serviceImpl">An object implementing the server-side handling logic.</param>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    public static grpc::ServerServiceDefinition BindService(AutomationServiceBase serviceImpl)
    {
      return grpc::ServerServiceDefinition.CreateBuilder()
          .AddMethod(__Method_GetTestingOptions, serviceImpl.GetTestingOptions)
          .AddMethod(__Method_SetTestingView, serviceImpl.SetTestingView)
          .AddMethod(__Method_ListTestingFiles, serviceImpl.ListTestingFiles)
          .AddMethod(__Method_DiscoverTestingFiles, serviceImpl.DiscoverTestingFiles)
          .AddMethod(__Method_ListTestingRuns, serviceImpl.ListTestingRuns)
          .AddMethod(__Method_GetTestingRun, serviceImpl.GetTestingRun)
          .AddMethod(__Method_StartTestingRun, serviceImpl.StartTestingRun)
          .AddMethod(__Method_ListScripts, serviceImpl.ListScripts)
          .AddMethod(__Method_SearchScriptContent, serviceImpl.SearchScriptContent)
          .AddMethod(__Method_GetScript, serviceImpl.GetScript)
          .AddMethod(__Method_GetScriptDetails, serviceImpl.GetScriptDetails)
          .AddMethod(__Method_GetScriptFormOptions, serviceImpl.GetScriptFormOptions)
          .AddMethod(__Method_SaveScript, serviceImpl.SaveScript)
          .AddMethod(__Method_DeleteScript, serviceImpl.DeleteScript)
          .AddMethod(__Method_MoveScripts, serviceImpl.MoveScripts)
          .AddMethod(__Method_ValidateScript, serviceImpl.ValidateScript)
          .AddMethod(__Method_InvokeScript, serviceImpl.InvokeScript)
          .AddMethod(__Method_GetScriptRunOptions, serviceImpl.GetScriptRunOptions)
          .AddMethod(__Method_ResolveScriptRunParameters, serviceImpl.ResolveScriptRunParameters)
          .AddMethod(__Method_UploadScriptParameter, serviceImpl.UploadScriptParameter)
          .AddMethod(__Method_RunScript, serviceImpl.RunScript)
          .AddMethod(__Method_ListScriptFolders, serviceImpl.ListScriptFolders)
          .AddMethod(__Method_SaveScriptFolder, serviceImpl.SaveScriptFolder)
          .AddMethod(__Method_DeleteScriptFolder, serviceImpl.DeleteScriptFolder)
          .AddMethod(__Method_ListSchedules, serviceImpl.ListSchedules)
          .AddMethod(__Method_GetScheduleFormOptions, serviceImpl.GetScheduleFormOptions)
          .AddMethod(__Method_SetScheduleView, serviceImpl.SetScheduleView)
          .AddMethod(__Method_ResolveScheduleParameters, serviceImpl.ResolveScheduleParameters)
          .AddMethod(__Method_UploadScheduleParameter, serviceImpl.UploadScheduleParameter)
          .AddMethod(__Method_GetSchedule, serviceImpl.GetSchedule)
          .AddMethod(__Method_SaveSchedule, serviceImpl.SaveSchedule)
          .AddMethod(__Method_DeleteSchedule, serviceImpl.DeleteSchedule)
          .AddMethod(__Method_SetSchedulesEnabled, serviceImpl.SetSchedulesEnabled)
          .AddMethod(__Method_RunSchedule, serviceImpl.RunSchedule)
          .AddMethod(__Method_ListScheduleQueue, serviceImpl.ListScheduleQueue)
          .AddMethod(__Method_RemoveQueuedExecutions, serviceImpl.RemoveQueuedExecutions)
          .AddMethod(__Method_ListWorkflows, serviceImpl.ListWorkflows)
          .AddMethod(__Method_GetWorkflow, serviceImpl.GetWorkflow)
          .AddMethod(__Method_GetWorkflowDesignerOptions, serviceImpl.GetWorkflowDesignerOptions)
          .AddMethod(__Method_SaveWorkflow, serviceImpl.SaveWorkflow)
          .AddMethod(__Method_DeleteWorkflow, serviceImpl.DeleteWorkflow)
          .AddMethod(__Method_ValidateWorkflow, serviceImpl.ValidateWorkflow)
          .AddMethod(__Method_InvokeWorkflow, serviceImpl.InvokeWorkflow)
          .AddMethod(__Method_ListTestSuites, serviceImpl.ListTestSuites)
          .AddMethod(__Method_GetTestSuite, serviceImpl.GetTestSuite)
          .AddMethod(__Method_SaveTestSuite, serviceImpl.SaveTestSuite)
          .AddMethod(__Method_DeleteTestSuite, serviceImpl.DeleteTestSuite)
          .AddMethod(__Method_RunTestSuite, serviceImpl.RunTestSuite)
          .AddMethod(__Method_ListTriggers, serviceImpl.ListTriggers)
          .AddMethod(__Method_GetTrigger, serviceImpl.GetTrigger)
          .AddMethod(__Method_SaveTrigger, serviceImpl.SaveTrigger)
          .AddMethod(__Method_DeleteTrigger, serviceImpl.DeleteTrigger).Build();
    }

    /// <summary>Register an implementation of service method with the `serviceBinder`.
    /// Use `AllowNull = true` to bind only a subset of the methods.
    /// Enables code-first servers and unspecified implementation as empty
    /// methods; the base class defines those as returning `UNIMPLEMENTED`.</summary>
    /// <param name="serviceBinder">Service methods will be bound by calling `AddMethod` on this object.</param>
    /// <param name="serviceImpl">An object implementing the server-side handling logic.</param>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    public static void BindService(grpc::ServiceBinderBase serviceBinder, AutomationServiceBase? serviceImpl)
    {
      serviceBinder.AddMethod(__Method_GetTestingOptions, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Daldevel.PowerShellUniversal.Admin.V1.TestingRequest, global::Daldevel.PowerShellUniversal.Admin.V1.TestingOptions>(serviceImpl.GetTestingOptions));
      serviceBinder.AddMethod(__Method_SetTestingView, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Daldevel.PowerShellUniversal.Admin.V1.TestingRequest, global::Daldevel.PowerShellUniversal.Admin.V1.TestingOptions>(serviceImpl.SetTestingView));
      serviceBinder.AddMethod(__Method_ListTestingFiles, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Daldevel.PowerShellUniversal.Admin.V1.TestingRequest, global::Daldevel.PowerShellUniversal.Admin.V1.TestingFiles>(serviceImpl.ListTestingFiles));
      serviceBinder.AddMethod(__Method_DiscoverTestingFiles, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Daldevel.PowerShellUniversal.Admin.V1.TestingRequest, global::Daldevel.PowerShellUniversal.Admin.V1.TestingFiles>(serviceImpl.DiscoverTestingFiles));
      serviceBinder.AddMethod(__Method_ListTestingRuns, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Daldevel.PowerShellUniversal.Admin.V1.TestingRequest, global::Daldevel.PowerShellUniversal.Admin.V1.TestingRuns>(serviceImpl.ListTestingRuns));
      serviceBinder.AddMethod(__Method_GetTestingRun, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Daldevel.PowerShellUniversal.Admin.V1.TestingRequest, global::Daldevel.PowerShellUniversal.Admin.V1.TestingRun>(serviceImpl.GetTestingRun));
      serviceBinder.AddMethod(__Method_StartTestingRun, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Daldevel.PowerShellUniversal.Admin.V1.StartTestingRequest, global::Daldevel.PowerShellUniversal.Admin.V1.TestingRun>(serviceImpl.StartTestingRun));
      serviceBinder.AddMethod(__Method_ListScripts, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Daldevel.PowerShellUniversal.Admin.V1.ListScriptsRequest, global::Daldevel.PowerShellUniversal.Admin.V1.ListScriptsResponse>(serviceImpl.ListScripts));
      serviceBinder.AddMethod(__Method_SearchScriptContent, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Daldevel.PowerShellUniversal.Admin.V1.SearchScriptContentRequest, global::Daldevel.PowerShellUniversal.Admin.V1.SearchScriptContentResponse>(serviceImpl.SearchScriptContent));
      serviceBinder.AddMethod(__Method_GetScript, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Daldevel.PowerShellUniversal.Admin.V1.GetScriptRequest, global::Daldevel.PowerShellUniversal.Admin.V1.Script>(serviceImpl.GetScript));
      serviceBinder.AddMethod(__Method_GetScriptDetails, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Daldevel.PowerShellUniversal.Admin.V1.GetScriptRequest, global::Daldevel.PowerShellUniversal.Admin.V1.ScriptDetails>(serviceImpl.GetScriptDetails));
      serviceBinder.AddMethod(__Method_GetScriptFormOptions, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Daldevel.PowerShellUniversal.Admin.V1.GetScriptFormOptionsRequest, global::Daldevel.PowerShellUniversal.Admin.V1.ScriptFormOptions>(serviceImpl.GetScriptFormOptions));
      serviceBinder.AddMethod(__Method_SaveScript, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Daldevel.PowerShellUniversal.Admin.V1.SaveScriptRequest, global::Daldevel.PowerShellUniversal.Admin.V1.Script>(serviceImpl.SaveScript));
      serviceBinder.AddMethod(__Method_DeleteScript, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Daldevel.PowerShellUniversal.Admin.V1.DeleteResourceRequest, global::Daldevel.PowerShellUniversal.Admin.V1.DeleteResourceResponse>(serviceImpl.DeleteScript));
      serviceBinder.AddMethod(__Method_MoveScripts, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Daldevel.PowerShellUniversal.Admin.V1.MoveScriptsRequest, global::Daldevel.PowerShellUniversal.Admin.V1.BatchResult>(serviceImpl.MoveScripts));
      serviceBinder.AddMethod(__Method_ValidateScript, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Daldevel.PowerShellUniversal.Admin.V1.ValidateScriptRequest, global::Daldevel.PowerShellUniversal.Admin.V1.ValidationResult>(serviceImpl.ValidateScript));
      serviceBinder.AddMethod(__Method_InvokeScript, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Daldevel.PowerShellUniversal.Admin.V1.InvokeScriptRequest, global::Daldevel.PowerShellUniversal.Admin.V1.ScriptInvocation>(serviceImpl.InvokeScript));
      serviceBinder.AddMethod(__Method_GetScriptRunOptions, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Daldevel.PowerShellUniversal.Admin.V1.GetScriptRequest, global::Daldevel.PowerShellUniversal.Admin.V1.JobRunOptions>(serviceImpl.GetScriptRunOptions));
      serviceBinder.AddMethod(__Method_ResolveScriptRunParameters, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Daldevel.PowerShellUniversal.Admin.V1.ScriptRunParametersRequest, global::Daldevel.PowerShellUniversal.Admin.V1.JobRunOptions>(serviceImpl.ResolveScriptRunParameters));
      serviceBinder.AddMethod(__Method_UploadScriptParameter, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Daldevel.PowerShellUniversal.Admin.V1.UploadScriptParameterRequest, global::Daldevel.PowerShellUniversal.Admin.V1.UploadJobParameterResponse>(serviceImpl.UploadScriptParameter));
      serviceBinder.AddMethod(__Method_RunScript, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Daldevel.PowerShellUniversal.Admin.V1.RunScriptRequest, global::Daldevel.PowerShellUniversal.Admin.V1.RerunJobResponse>(serviceImpl.RunScript));
      serviceBinder.AddMethod(__Method_ListScriptFolders, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Daldevel.PowerShellUniversal.Admin.V1.ListScriptFoldersRequest, global::Daldevel.PowerShellUniversal.Admin.V1.ListScriptFoldersResponse>(serviceImpl.ListScriptFolders));
      serviceBinder.AddMethod(__Method_SaveScriptFolder, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Daldevel.PowerShellUniversal.Admin.V1.SaveScriptFolderRequest, global::Daldevel.PowerShellUniversal.Admin.V1.ScriptFolder>(serviceImpl.SaveScriptFolder));
      serviceBinder.AddMethod(__Method_DeleteScriptFolder, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Daldevel.PowerShellUniversal.Admin.V1.DeleteResourceRequest, global::Daldevel.PowerShellUniversal.Admin.V1.DeleteResourceResponse>(serviceImpl.DeleteScriptFolder));
      serviceBinder.AddMethod(__Method_ListSchedules, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Daldevel.PowerShellUniversal.Admin.V1.ListSchedulesRequest, global::Daldevel.PowerShellUniversal.Admin.V1.ListSchedulesResponse>(serviceImpl.ListSchedules));
      serviceBinder.AddMethod(__Method_GetScheduleFormOptions, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Daldevel.PowerShellUniversal.Admin.V1.GetScheduleFormOptionsRequest, global::Daldevel.PowerShellUniversal.Admin.V1.ScheduleFormOptions>(serviceImpl.GetScheduleFormOptions));
      serviceBinder.AddMethod(__Method_SetScheduleView, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Daldevel.PowerShellUniversal.Admin.V1.SetScheduleViewRequest, global::Daldevel.PowerShellUniversal.Admin.V1.ScheduleViewPreference>(serviceImpl.SetScheduleView));
      serviceBinder.AddMethod(__Method_ResolveScheduleParameters, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Daldevel.PowerShellUniversal.Admin.V1.ScheduleParametersRequest, global::Daldevel.PowerShellUniversal.Admin.V1.JobRunOptions>(serviceImpl.ResolveScheduleParameters));
      serviceBinder.AddMethod(__Method_UploadScheduleParameter, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Daldevel.PowerShellUniversal.Admin.V1.UploadScheduleParameterRequest, global::Daldevel.PowerShellUniversal.Admin.V1.UploadJobParameterResponse>(serviceImpl.UploadScheduleParameter));
      serviceBinder.AddMethod(__Method_GetSchedule, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Daldevel.PowerShellUniversal.Admin.V1.GetScheduleRequest, global::Daldevel.PowerShellUniversal.Admin.V1.Schedule>(serviceImpl.GetSchedule));
      serviceBinder.AddMethod(__Method_SaveSchedule, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Daldevel.PowerShellUniversal.Admin.V1.SaveScheduleRequest, global::Daldevel.PowerShellUniversal.Admin.V1.Schedule>(serviceImpl.SaveSchedule));
      serviceBinder.AddMethod(__Method_DeleteSchedule, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Daldevel.PowerShellUniversal.Admin.V1.DeleteResourceRequest, global::Daldevel.PowerShellUniversal.Admin.V1.DeleteResourceResponse>(serviceImpl.DeleteSchedule));
      serviceBinder.AddMethod(__Method_SetSchedulesEnabled, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Daldevel.PowerShellUniversal.Admin.V1.SetSchedulesEnabledRequest, global::Daldevel.PowerShellUniversal.Admin.V1.BatchResult>(serviceImpl.SetSchedulesEnabled));
      serviceBinder.AddMethod(__Method_RunSchedule, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Daldevel.PowerShellUniversal.Admin.V1.RunScheduleRequest, global::Daldevel.PowerShellUniversal.Admin.V1.ScriptInvocation>(serviceImpl.RunSchedule));
      serviceBinder.AddMethod(__Method_ListScheduleQueue, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Daldevel.PowerShellUniversal.Admin.V1.ListScheduleQueueRequest, global::Daldevel.PowerShellUniversal.Admin.V1.ListScheduleQueueResponse>(serviceImpl.ListScheduleQueue));
      serviceBinder.AddMethod(__Method_RemoveQueuedExecutions, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Daldevel.PowerShellUniversal.Admin.V1.RemoveQueuedExecutionsRequest, global::Daldevel.PowerShellUniversal.Admin.V1.BatchResult>(serviceImpl.RemoveQueuedExecutions));
      serviceBinder.AddMethod(__Method_ListWorkflows, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Daldevel.PowerShellUniversal.Admin.V1.ListWorkflowsRequest, global::Daldevel.PowerShellUniversal.Admin.V1.ListWorkflowsResponse>(serviceImpl.ListWorkflows));
      serviceBinder.AddMethod(__Method_GetWorkflow, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Daldevel.PowerShellUniversal.Admin.V1.GetWorkflowRequest, global::Daldevel.PowerShellUniversal.Admin.V1.Workflow>(serviceImpl.GetWorkflow));
      serviceBinder.AddMethod(__Method_GetWorkflowDesignerOptions, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Daldevel.PowerShellUniversal.Admin.V1.GetWorkflowDesignerOptionsRequest, global::Daldevel.PowerShellUniversal.Admin.V1.WorkflowDesignerOptions>(serviceImpl.GetWorkflowDesignerOptions));
      serviceBinder.AddMethod(__Method_SaveWorkflow, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Daldevel.PowerShellUniversal.Admin.V1.SaveWorkflowRequest, global::Daldevel.PowerShellUniversal.Admin.V1.Workflow>(serviceImpl.SaveWorkflow));
      serviceBinder.AddMethod(__Method_DeleteWorkflow, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Daldevel.PowerShellUniversal.Admin.V1.DeleteResourceRequest, global::Daldevel.PowerShellUniversal.Admin.V1.DeleteResourceResponse>(serviceImpl.DeleteWorkflow));
      serviceBinder.AddMethod(__Method_ValidateWorkflow, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Daldevel.PowerShellUniversal.Admin.V1.ValidateWorkflowRequest, global::Daldevel.PowerShellUniversal.Admin.V1.ValidationResult>(serviceImpl.ValidateWorkflow));
      serviceBinder.AddMethod(__Method_InvokeWorkflow, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Daldevel.PowerShellUniversal.Admin.V1.InvokeWorkflowRequest, global::Daldevel.PowerShellUniversal.Admin.V1.ScriptInvocation>(serviceImpl.InvokeWorkflow));
      serviceBinder.AddMethod(__Method_ListTestSuites, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Daldevel.PowerShellUniversal.Admin.V1.ListTestSuitesRequest, global::Daldevel.PowerShellUniversal.Admin.V1.ListTestSuitesResponse>(serviceImpl.ListTestSuites));
      serviceBinder.AddMethod(__Method_GetTestSuite, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Daldevel.PowerShellUniversal.Admin.V1.GetTestSuiteRequest, global::Daldevel.PowerShellUniversal.Admin.V1.TestSuite>(serviceImpl.GetTestSuite));
      serviceBinder.AddMethod(__Method_SaveTestSuite, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Daldevel.PowerShellUniversal.Admin.V1.SaveTestSuiteRequest, global::Daldevel.PowerShellUniversal.Admin.V1.TestSuite>(serviceImpl.SaveTestSuite));
      serviceBinder.AddMethod(__Method_DeleteTestSuite, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Daldevel.PowerShellUniversal.Admin.V1.DeleteResourceRequest, global::Daldevel.PowerShellUniversal.Admin.V1.DeleteResourceResponse>(serviceImpl.DeleteTestSuite));
      serviceBinder.AddMethod(__Method_RunTestSuite, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Daldevel.PowerShellUniversal.Admin.V1.RunTestSuiteRequest, global::Daldevel.PowerShellUniversal.Admin.V1.ScriptInvocation>(serviceImpl.RunTestSuite));
      serviceBinder.AddMethod(__Method_ListTriggers, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Daldevel.PowerShellUniversal.Admin.V1.ListTriggersRequest, global::Daldevel.PowerShellUniversal.Admin.V1.ListTriggersResponse>(serviceImpl.ListTriggers));
      serviceBinder.AddMethod(__Method_GetTrigger, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Daldevel.PowerShellUniversal.Admin.V1.GetTriggerRequest, global::Daldevel.PowerShellUniversal.Admin.V1.Trigger>(serviceImpl.GetTrigger));
      serviceBinder.AddMethod(__Method_SaveTrigger, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Daldevel.PowerShellUniversal.Admin.V1.SaveTriggerRequest, global::Daldevel.PowerShellUniversal.Admin.V1.Trigger>(serviceImpl.SaveTrigger));
      serviceBinder.AddMethod(__Method_DeleteTrigger, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Daldevel.PowerShellUniversal.Admin.V1.DeleteResourceRequest, global::Daldevel.PowerShellUniversal.Admin.V1.DeleteResourceResponse>(serviceImpl.DeleteTrigger));
    }
  }
}
#endregion
