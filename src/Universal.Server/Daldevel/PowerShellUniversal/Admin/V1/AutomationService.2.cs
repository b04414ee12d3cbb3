#pragma warning disable 0414, 1591, 8981
#region Designer generated code

using grpc = global::Grpc.Core;

namespace Daldevel.PowerShellUniversal.Admin.V1 {
  public static partial class AutomationService
  {
    /// <summary>
    /// Every descriptor below joins this protobuf service name with its RPC name, so
    /// GetTestingOptions is addressed on the wire as "/" + __ServiceName + "/GetTestingOptions".
    /// Client and server must use the identical, case-sensitive string, or the server will not
    /// match the call and gRPC answers Unimplemented. C# runs static field initializers in textual
    /// order within a file, so this field and the marshallers must stay above the descriptors that
    /// read them; a descriptor placed earlier would capture null.
    /// </summary>
    static readonly string __ServiceName = "daldevel.powershelluniversal.admin.v1.AutomationService";

    /// <summary>
    /// Request marshaller shared by six descriptors: GetTestingOptions, SetTestingView,
    /// ListTestingFiles, DiscoverTestingFiles, ListTestingRuns and GetTestingRun. The lambda binds
    /// TestingRequest.Parser, and that parser alone decides which message type deserialization
    /// builds. A field added to TestingRequest therefore reaches all six calls at once.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.TestingRequest> __Marshaller_daldevel_powershelluniversal_admin_v1_TestingRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.TestingRequest.Parser));
    /// <summary>
    /// Response marshaller used by both GetTestingOptions and SetTestingView, so those two calls
    /// return the same message shape and any change to TestingOptions alters both results.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.TestingOptions> __Marshaller_daldevel_powershelluniversal_admin_v1_TestingOptions = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.TestingOptions.Parser));
    /// <summary>
    /// Response marshaller shared by ListTestingFiles and DiscoverTestingFiles; both hand back a
    /// TestingFiles message built through TestingFiles.Parser.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.TestingFiles> __Marshaller_daldevel_powershelluniversal_admin_v1_TestingFiles = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.TestingFiles.Parser));
    /// <summary>
    /// Response marshaller for TestingRuns, the plural message; only ListTestingRuns uses it.
    /// Because Method&lt;TRequest, TResponse&gt; takes typed Marshaller arguments, swapping it with
    /// the singular TestingRun marshaller would fail to compile instead of failing at run time.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.TestingRuns> __Marshaller_daldevel_powershelluniversal_admin_v1_TestingRuns = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.TestingRuns.Parser));
    /// <summary>
    /// Response marshaller for the singular TestingRun, used by GetTestingRun and StartTestingRun,
    /// so starting a run and reading one yield the same message type.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.TestingRun> __Marshaller_daldevel_powershelluniversal_admin_v1_TestingRun = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.TestingRun.Parser));
    /// <summary>
    /// The only testing request type other than TestingRequest; only StartTestingRun sends it, and
    /// it gets its own parser binding for that reason.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.StartTestingRequest> __Marshaller_daldevel_powershelluniversal_admin_v1_StartTestingRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.StartTestingRequest.Parser));
    /// <summary>
    /// Request marshaller used only by the ListScripts descriptor.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.ListScriptsRequest> __Marshaller_daldevel_powershelluniversal_admin_v1_ListScriptsRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.ListScriptsRequest.Parser));
    /// <summary>
    /// Response marshaller paired with ListScriptsRequest; ListScripts is its only user.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.ListScriptsResponse> __Marshaller_daldevel_powershelluniversal_admin_v1_ListScriptsResponse = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.ListScriptsResponse.Parser));
    /// <summary>
    /// Request marshaller for the SearchScriptContent call; a client serializes with it, and the
    /// server deserializes through SearchScriptContentRequest.Parser.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.SearchScriptContentRequest> __Marshaller_daldevel_powershelluniversal_admin_v1_SearchScriptContentRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.SearchScriptContentRequest.Parser));
    /// <summary>
    /// Response marshaller for SearchScriptContent; here the roles reverse, with the server writing
    /// and the client reading through this type's parser.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.SearchScriptContentResponse> __Marshaller_daldevel_powershelluniversal_admin_v1_SearchScriptContentResponse = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.SearchScriptContentResponse.Parser));
    /// <summary>
    /// Request marshaller reused by three descriptors: GetScript, GetScriptDetails and
    /// GetScriptRunOptions. One request shape feeds three different response types, so a change to
    /// GetScriptRequest touches all three calls.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.GetScriptRequest> __Marshaller_daldevel_powershelluniversal_admin_v1_GetScriptRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.GetScriptRequest.Parser));
    /// <summary>
    /// Response marshaller for Script, returned by both GetScript and SaveScript, so a save hands
    /// back the same message a read does.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.Script> __Marshaller_daldevel_powershelluniversal_admin_v1_Script = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.Script.Parser));
    /// <summary>
    /// Response marshaller used only by GetScriptDetails; it shares its request type with GetScript
    /// but parses a different result.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.ScriptDetails> __Marshaller_daldevel_powershelluniversal_admin_v1_ScriptDetails = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.ScriptDetails.Parser));
    /// <summary>
    /// Request marshaller used only by GetScriptFormOptions.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.GetScriptFormOptionsRequest> __Marshaller_daldevel_powershelluniversal_admin_v1_GetScriptFormOptionsRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.GetScriptFormOptionsRequest.Parser));
    /// <summary>
    /// Response marshaller for ScriptFormOptions; GetScriptFormOptions is its only user.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.ScriptFormOptions> __Marshaller_daldevel_powershelluniversal_admin_v1_ScriptFormOptions = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.ScriptFormOptions.Parser));
    /// <summary>
    /// Request marshaller for SaveScript. Its response goes through the Script marshaller above,
    /// not through a dedicated save-response type.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.SaveScriptRequest> __Marshaller_daldevel_powershelluniversal_admin_v1_SaveScriptRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.SaveScriptRequest.Parser));
    /// <summary>
    /// Request marshaller shared by all six delete descriptors: DeleteScript, DeleteScriptFolder,
    /// DeleteSchedule, DeleteWorkflow, DeleteTestSuite and DeleteTrigger. The same message serves
    /// every kind of resource, so only the RPC name tells the server which kind to delete.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.DeleteResourceRequest> __Marshaller_daldevel_powershelluniversal_admin_v1_DeleteResourceRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.DeleteResourceRequest.Parser));
    /// <summary>
    /// Response marshaller shared by the same six delete descriptors; each delete call returns this
    /// one message type whatever it removed.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.DeleteResourceResponse> __Marshaller_daldevel_powershelluniversal_admin_v1_DeleteResourceResponse = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.DeleteResourceResponse.Parser));
    /// <summary>
    /// Request marshaller used only by MoveScripts.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.MoveScriptsRequest> __Marshaller_daldevel_powershelluniversal_admin_v1_MoveScriptsRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.MoveScriptsRequest.Parser));
    /// <summary>
    /// Response marshaller shared by MoveScripts, SetSchedulesEnabled and RemoveQueuedExecutions.
    /// All three operate on several items per call and report through this one result type.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.BatchResult> __Marshaller_daldevel_powershelluniversal_admin_v1_BatchResult = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.BatchResult.Parser));
    /// <summary>
    /// Request marshaller for ValidateScript, the only descriptor that sends this type.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.ValidateScriptRequest> __Marshaller_daldevel_powershelluniversal_admin_v1_ValidateScriptRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.ValidateScriptRequest.Parser));
    /// <summary>
    /// Response marshaller shared by ValidateScript and ValidateWorkflow, so script and workflow
    /// validation return the same result shape.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.ValidationResult> __Marshaller_daldevel_powershelluniversal_admin_v1_ValidationResult = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.ValidationResult.Parser));
    /// <summary>
    /// Request marshaller used only by the InvokeScript descriptor.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.InvokeScriptRequest> __Marshaller_daldevel_powershelluniversal_admin_v1_InvokeScriptRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.InvokeScriptRequest.Parser));
    /// <summary>
    /// Response marshaller shared by four descriptors: InvokeScript, RunSchedule, InvokeWorkflow
    /// and RunTestSuite. All four return a ScriptInvocation, so a change to this message reaches
    /// every one of them.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.ScriptInvocation> __Marshaller_daldevel_powershelluniversal_admin_v1_ScriptInvocation = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.ScriptInvocation.Parser));
    /// <summary>
    /// Response marshaller shared by GetScriptRunOptions, ResolveScriptRunParameters and
    /// ResolveScheduleParameters; script and schedule parameter resolution both end in this one
    /// type.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.JobRunOptions> __Marshaller_daldevel_powershelluniversal_admin_v1_JobRunOptions = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.JobRunOptions.Parser));
    /// <summary>
    /// Request marshaller used only by ResolveScriptRunParameters; its schedule counterpart sends
    /// ScheduleParametersRequest.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.ScriptRunParametersRequest> __Marshaller_daldevel_powershelluniversal_admin_v1_ScriptRunParametersRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.ScriptRunParametersRequest.Parser));
    /// <summary>
    /// Request marshaller for UploadScriptParameter. Every descriptor here is unary, so this
    /// message arrives whole in one call and not as a stream of parts.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.UploadScriptParameterRequest> __Marshaller_daldevel_powershelluniversal_admin_v1_UploadScriptParameterRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.UploadScriptParameterRequest.Parser));
    /// <summary>
    /// Response marshaller shared by UploadScriptParameter and UploadScheduleParameter; both upload
    /// calls answer with the same type even though their requests differ.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.UploadJobParameterResponse> __Marshaller_daldevel_powershelluniversal_admin_v1_UploadJobParameterResponse = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.UploadJobParameterResponse.Parser));
    /// <summary>
    /// Request marshaller used only by RunScript.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.RunScriptRequest> __Marshaller_daldevel_powershelluniversal_admin_v1_RunScriptRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.RunScriptRequest.Parser));
    /// <summary>
    /// Response marshaller for RerunJobResponse. RunScript is its only user, so its type name
    /// differs from the RPC name; the pairing is fixed by the descriptor, not by the names.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.RerunJobResponse> __Marshaller_daldevel_powershelluniversal_admin_v1_RerunJobResponse = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.RerunJobResponse.Parser));
    /// <summary>
    /// Request marshaller used only by ListScriptFolders.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.ListScriptFoldersRequest> __Marshaller_daldevel_powershelluniversal_admin_v1_ListScriptFoldersRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.ListScriptFoldersRequest.Parser));
    /// <summary>
    /// Response marshaller paired with ListScriptFoldersRequest for the ListScriptFolders call.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.ListScriptFoldersResponse> __Marshaller_daldevel_powershelluniversal_admin_v1_ListScriptFoldersResponse = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.ListScriptFoldersResponse.Parser));
    /// <summary>
    /// Request marshaller used only by SaveScriptFolder.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.SaveScriptFolderRequest> __Marshaller_daldevel_powershelluniversal_admin_v1_SaveScriptFolderRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.SaveScriptFolderRequest.Parser));
    /// <summary>
    /// Response marshaller for ScriptFolder, returned by SaveScriptFolder; deleting a folder goes
    /// through the shared delete types instead.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.ScriptFolder> __Marshaller_daldevel_powershelluniversal_admin_v1_ScriptFolder = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.ScriptFolder.Parser));
    /// <summary>
    /// Request marshaller used only by ListSchedules.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.ListSchedulesRequest> __Marshaller_daldevel_powershelluniversal_admin_v1_ListSchedulesRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.ListSchedulesRequest.Parser));
    /// <summary>
    /// Response marshaller paired with ListSchedulesRequest for the ListSchedules call.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.ListSchedulesResponse> __Marshaller_daldevel_powershelluniversal_admin_v1_ListSchedulesResponse = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.ListSchedulesResponse.Parser));
    /// <summary>
    /// Request marshaller used only by GetScheduleFormOptions.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.GetScheduleFormOptionsRequest> __Marshaller_daldevel_powershelluniversal_admin_v1_GetScheduleFormOptionsRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.GetScheduleFormOptionsRequest.Parser));
    /// <summary>
    /// Response marshaller for ScheduleFormOptions, distinct from ScriptFormOptions even though the
    /// two calls are parallel in form.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.ScheduleFormOptions> __Marshaller_daldevel_powershelluniversal_admin_v1_ScheduleFormOptions = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.ScheduleFormOptions.Parser));
    /// <summary>
    /// Request marshaller for SetScheduleView. Unlike SetTestingView, which reuses TestingRequest,
    /// this view call has a request type of its own.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.SetScheduleViewRequest> __Marshaller_daldevel_powershelluniversal_admin_v1_SetScheduleViewRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.SetScheduleViewRequest.Parser));
    /// <summary>
    /// Response marshaller used only by SetScheduleView; the testing view call returns
    /// TestingOptions instead of a preference message.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.ScheduleViewPreference> __Marshaller_daldevel_powershelluniversal_admin_v1_ScheduleViewPreference = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.ScheduleViewPreference.Parser));
    /// <summary>
    /// Request marshaller used only by ResolveScheduleParameters, whose response shares the
    /// JobRunOptions marshaller with the script variants.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.ScheduleParametersRequest> __Marshaller_daldevel_powershelluniversal_admin_v1_ScheduleParametersRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.ScheduleParametersRequest.Parser));
    /// <summary>
    /// Request marshaller used only by UploadScheduleParameter; its response reuses
    /// UploadJobParameterResponse.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.UploadScheduleParameterRequest> __Marshaller_daldevel_powershelluniversal_admin_v1_UploadScheduleParameterRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.UploadScheduleParameterRequest.Parser));
    /// <summary>
    /// Request marshaller used only by GetSchedule.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.GetScheduleRequest> __Marshaller_daldevel_powershelluniversal_admin_v1_GetScheduleRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.GetScheduleRequest.Parser));
    /// <summary>
    /// Response marshaller for Schedule, returned by both GetSchedule and SaveSchedule.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.Schedule> __Marshaller_daldevel_powershelluniversal_admin_v1_Schedule = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.Schedule.Parser));
    /// <summary>
    /// Request marshaller used only by SaveSchedule.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.SaveScheduleRequest> __Marshaller_daldevel_powershelluniversal_admin_v1_SaveScheduleRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.SaveScheduleRequest.Parser));
    /// <summary>
    /// Request marshaller used only by SetSchedulesEnabled, whose result goes through the shared
    /// BatchResult marshaller.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.SetSchedulesEnabledRequest> __Marshaller_daldevel_powershelluniversal_admin_v1_SetSchedulesEnabledRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.SetSchedulesEnabledRequest.Parser));
    /// <summary>
    /// Request marshaller used only by RunSchedule, which answers with a ScriptInvocation and not
    /// with the RerunJobResponse that RunScript returns.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.RunScheduleRequest> __Marshaller_daldevel_powershelluniversal_admin_v1_RunScheduleRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.RunScheduleRequest.Parser));
    /// <summary>
    /// Request marshaller used only by ListScheduleQueue.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.ListScheduleQueueRequest> __Marshaller_daldevel_powershelluniversal_admin_v1_ListScheduleQueueRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.ListScheduleQueueRequest.Parser));
    /// <summary>
    /// Response marshaller paired with ListScheduleQueueRequest for the ListScheduleQueue call.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.ListScheduleQueueResponse> __Marshaller_daldevel_powershelluniversal_admin_v1_ListScheduleQueueResponse = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.ListScheduleQueueResponse.Parser));
    /// <summary>
    /// Request marshaller used only by RemoveQueuedExecutions, which reports through BatchResult.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.RemoveQueuedExecutionsRequest> __Marshaller_daldevel_powershelluniversal_admin_v1_RemoveQueuedExecutionsRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.RemoveQueuedExecutionsRequest.Parser));
    /// <summary>
    /// Request marshaller used only by ListWorkflows.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.ListWorkflowsRequest> __Marshaller_daldevel_powershelluniversal_admin_v1_ListWorkflowsRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.ListWorkflowsRequest.Parser));
    /// <summary>
    /// Response marshaller paired with ListWorkflowsRequest for the ListWorkflows call.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.ListWorkflowsResponse> __Marshaller_daldevel_powershelluniversal_admin_v1_ListWorkflowsResponse = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.ListWorkflowsResponse.Parser));
    /// <summary>
    /// Request marshaller used only by GetWorkflow.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.GetWorkflowRequest> __Marshaller_daldevel_powershelluniversal_admin_v1_GetWorkflowRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.GetWorkflowRequest.Parser));
    /// <summary>
    /// Response marshaller for Workflow, returned by both GetWorkflow and SaveWorkflow.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.Workflow> __Marshaller_daldevel_powershelluniversal_admin_v1_Workflow = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.Workflow.Parser));
    /// <summary>
    /// Request marshaller used only by GetWorkflowDesignerOptions.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.GetWorkflowDesignerOptionsRequest> __Marshaller_daldevel_powershelluniversal_admin_v1_GetWorkflowDesignerOptionsRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.GetWorkflowDesignerOptionsRequest.Parser));
    /// <summary>
    /// Response marshaller for WorkflowDesignerOptions; GetWorkflowDesignerOptions is its only
    /// user.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.WorkflowDesignerOptions> __Marshaller_daldevel_powershelluniversal_admin_v1_WorkflowDesignerOptions = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.WorkflowDesignerOptions.Parser));
    /// <summary>
    /// Request marshaller used only by SaveWorkflow.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.SaveWorkflowRequest> __Marshaller_daldevel_powershelluniversal_admin_v1_SaveWorkflowRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.SaveWorkflowRequest.Parser));
    /// <summary>
    /// Request marshaller used only by ValidateWorkflow; its result shares ValidationResult with
    /// ValidateScript.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.ValidateWorkflowRequest> __Marshaller_daldevel_powershelluniversal_admin_v1_ValidateWorkflowRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.ValidateWorkflowRequest.Parser));
    /// <summary>
    /// Request marshaller used only by InvokeWorkflow, which answers with the shared
    /// ScriptInvocation type.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.InvokeWorkflowRequest> __Marshaller_daldevel_powershelluniversal_admin_v1_InvokeWorkflowRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.InvokeWorkflowRequest.Parser));
    /// <summary>
    /// Request marshaller used only by ListTestSuites.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.ListTestSuitesRequest> __Marshaller_daldevel_powershelluniversal_admin_v1_ListTestSuitesRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.ListTestSuitesRequest.Parser));
    /// <summary>
    /// Response marshaller paired with ListTestSuitesRequest for the ListTestSuites call.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.ListTestSuitesResponse> __Marshaller_daldevel_powershelluniversal_admin_v1_ListTestSuitesResponse = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.ListTestSuitesResponse.Parser));
    /// <summary>
    /// Request marshaller used only by GetTestSuite.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.GetTestSuiteRequest> __Marshaller_daldevel_powershelluniversal_admin_v1_GetTestSuiteRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.GetTestSuiteRequest.Parser));
    /// <summary>
    /// Response marshaller for TestSuite, returned by both GetTestSuite and SaveTestSuite.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.TestSuite> __Marshaller_daldevel_powershelluniversal_admin_v1_TestSuite = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.TestSuite.Parser));
    /// <summary>
    /// Request marshaller used only by SaveTestSuite.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.SaveTestSuiteRequest> __Marshaller_daldevel_powershelluniversal_admin_v1_SaveTestSuiteRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.SaveTestSuiteRequest.Parser));
    /// <summary>
    /// Request marshaller used only by RunTestSuite, whose result goes through the ScriptInvocation
    /// marshaller.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.RunTestSuiteRequest> __Marshaller_daldevel_powershelluniversal_admin_v1_RunTestSuiteRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.RunTestSuiteRequest.Parser));
    /// <summary>
    /// Request marshaller used only by ListTriggers.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.ListTriggersRequest> __Marshaller_daldevel_powershelluniversal_admin_v1_ListTriggersRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.ListTriggersRequest.Parser));
    /// <summary>
    /// Response marshaller paired with ListTriggersRequest for the ListTriggers call.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.ListTriggersResponse> __Marshaller_daldevel_powershelluniversal_admin_v1_ListTriggersResponse = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.ListTriggersResponse.Parser));
    /// <summary>
    /// Request marshaller used only by GetTrigger.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.GetTriggerRequest> __Marshaller_daldevel_powershelluniversal_admin_v1_GetTriggerRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.GetTriggerRequest.Parser));
    /// <summary>
    /// Response marshaller for Trigger, returned by both GetTrigger and SaveTrigger.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.Trigger> __Marshaller_daldevel_powershelluniversal_admin_v1_Trigger = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.Trigger.Parser));
    /// <summary>
    /// Last marshaller, used only by SaveTrigger. Any marshaller added later must also sit above
    /// the descriptors, or the descriptor that reads it is initialized with null.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.SaveTriggerRequest> __Marshaller_daldevel_powershelluniversal_admin_v1_SaveTriggerRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Daldevel.PowerShellUniversal.Admin.V1.SaveTriggerRequest.Parser));

    /// <summary>
    /// Unary call from TestingRequest to TestingOptions. Its full name works out to "/" +
    /// __ServiceName + "/GetTestingOptions"; only that string and the two marshallers matter on the
    /// wire, not the C# field name. The constructor takes the service name, method name, request
    /// marshaller and response marshaller in that order, and their generic types must match
    /// Method&lt;TRequest, TResponse&gt;.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.TestingRequest, global::Daldevel.PowerShellUniversal.Admin.V1.TestingOptions> __Method_GetTestingOptions = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.TestingRequest, global::Daldevel.PowerShellUniversal.Admin.V1.TestingOptions>(
        grpc::MethodType.Unary,
        __ServiceName,
        "GetTestingOptions",
        __Marshaller_daldevel_powershelluniversal_admin_v1_TestingRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_TestingOptions);

    /// <summary>
    /// Identical in request type, response type and marshallers to GetTestingOptions; only the name
    /// string "SetTestingView" tells the two calls apart, so that string must stay unique within
    /// the service.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.TestingRequest, global::Daldevel.PowerShellUniversal.Admin.V1.TestingOptions> __Method_SetTestingView = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.TestingRequest, global::Daldevel.PowerShellUniversal.Admin.V1.TestingOptions>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SetTestingView",
        __Marshaller_daldevel_powershelluniversal_admin_v1_TestingRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_TestingOptions);

    /// <summary>
    /// TestingRequest in, TestingFiles out. It shares both marshallers with DiscoverTestingFiles,
    /// so again only the name string separates the two calls.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.TestingRequest, global::Daldevel.PowerShellUniversal.Admin.V1.TestingFiles> __Method_ListTestingFiles = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.TestingRequest, global::Daldevel.PowerShellUniversal.Admin.V1.TestingFiles>(
        grpc::MethodType.Unary,
        __ServiceName,
        "ListTestingFiles",
        __Marshaller_daldevel_powershelluniversal_admin_v1_TestingRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_TestingFiles);

    /// <summary>
    /// Same type pair as ListTestingFiles; a client gets a TestingFiles message from either call
    /// and can read both results with the same code.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.TestingRequest, global::Daldevel.PowerShellUniversal.Admin.V1.TestingFiles> __Method_DiscoverTestingFiles = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.TestingRequest, global::Daldevel.PowerShellUniversal.Admin.V1.TestingFiles>(
        grpc::MethodType.Unary,
        __ServiceName,
        "DiscoverTestingFiles",
        __Marshaller_daldevel_powershelluniversal_admin_v1_TestingRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_TestingFiles);

    /// <summary>
    /// TestingRequest in, TestingRuns out; the only descriptor that reads the plural TestingRuns
    /// marshaller.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.TestingRequest, global::Daldevel.PowerShellUniversal.Admin.V1.TestingRuns> __Method_ListTestingRuns = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.TestingRequest, global::Daldevel.PowerShellUniversal.Admin.V1.TestingRuns>(
        grpc::MethodType.Unary,
        __ServiceName,
        "ListTestingRuns",
        __Marshaller_daldevel_powershelluniversal_admin_v1_TestingRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_TestingRuns);

    /// <summary>
    /// The last of six descriptors that send TestingRequest; it answers with a single TestingRun.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.TestingRequest, global::Daldevel.PowerShellUniversal.Admin.V1.TestingRun> __Method_GetTestingRun = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.TestingRequest, global::Daldevel.PowerShellUniversal.Admin.V1.TestingRun>(
        grpc::MethodType.Unary,
        __ServiceName,
        "GetTestingRun",
        __Marshaller_daldevel_powershelluniversal_admin_v1_TestingRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_TestingRun);

    /// <summary>
    /// Starts from its own StartTestingRequest but returns the same TestingRun type as
    /// GetTestingRun, so a started run and a fetched run come back in one shape.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.StartTestingRequest, global::Daldevel.PowerShellUniversal.Admin.V1.TestingRun> __Method_StartTestingRun = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.StartTestingRequest, global::Daldevel.PowerShellUniversal.Admin.V1.TestingRun>(
        grpc::MethodType.Unary,
        __ServiceName,
        "StartTestingRun",
        __Marshaller_daldevel_powershelluniversal_admin_v1_StartTestingRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_TestingRun);

    /// <summary>
    /// Unary list call: one ListScriptsRequest, one ListScriptsResponse, with no streaming, so the
    /// whole list comes back in a single response message.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.ListScriptsRequest, global::Daldevel.PowerShellUniversal.Admin.V1.ListScriptsResponse> __Method_ListScripts = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.ListScriptsRequest, global::Daldevel.PowerShellUniversal.Admin.V1.ListScriptsResponse>(
        grpc::MethodType.Unary,
        __ServiceName,
        "ListScripts",
        __Marshaller_daldevel_powershelluniversal_admin_v1_ListScriptsRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_ListScriptsResponse);

    /// <summary>
    /// One SearchScriptContentRequest in, one SearchScriptContentResponse out; as a unary call, all
    /// of the result arrives in that one response.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.SearchScriptContentRequest, global::Daldevel.PowerShellUniversal.Admin.V1.SearchScriptContentResponse> __Method_SearchScriptContent = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.SearchScriptContentRequest, global::Daldevel.PowerShellUniversal.Admin.V1.SearchScriptContentResponse>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SearchScriptContent",
        __Marshaller_daldevel_powershelluniversal_admin_v1_SearchScriptContentRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_SearchScriptContentResponse);

    /// <summary>
    /// GetScriptRequest in, Script out. The request marshaller is shared with GetScriptDetails and
    /// GetScriptRunOptions, so changing how GetScriptRequest is parsed affects all three.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.GetScriptRequest, global::Daldevel.PowerShellUniversal.Admin.V1.Script> __Method_GetScript = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.GetScriptRequest, global::Daldevel.PowerShellUniversal.Admin.V1.Script>(
        grpc::MethodType.Unary,
        __ServiceName,
        "GetScript",
        __Marshaller_daldevel_powershelluniversal_admin_v1_GetScriptRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_Script);

    /// <summary>
    /// Sends the same GetScriptRequest as GetScript but expects ScriptDetails back; the response
    /// marshaller alone decides how the reply is parsed.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.GetScriptRequest, global::Daldevel.PowerShellUniversal.Admin.V1.ScriptDetails> __Method_GetScriptDetails = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.GetScriptRequest, global::Daldevel.PowerShellUniversal.Admin.V1.ScriptDetails>(
        grpc::MethodType.Unary,
        __ServiceName,
        "GetScriptDetails",
        __Marshaller_daldevel_powershelluniversal_admin_v1_GetScriptRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_ScriptDetails);

    /// <summary>
    /// GetScriptFormOptionsRequest in, ScriptFormOptions out; both marshallers are used by this
    /// descriptor alone.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.GetScriptFormOptionsRequest, global::Daldevel.PowerShellUniversal.Admin.V1.ScriptFormOptions> __Method_GetScriptFormOptions = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.GetScriptFormOptionsRequest, global::Daldevel.PowerShellUniversal.Admin.V1.ScriptFormOptions>(
        grpc::MethodType.Unary,
        __ServiceName,
        "GetScriptFormOptions",
        __Marshaller_daldevel_powershelluniversal_admin_v1_GetScriptFormOptionsRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_ScriptFormOptions);

    /// <summary>
    /// SaveScriptRequest in, Script out, the same response type GetScript returns, so the caller
    /// receives the saved script in read form.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.SaveScriptRequest, global::Daldevel.PowerShellUniversal.Admin.V1.Script> __Method_SaveScript = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.SaveScriptRequest, global::Daldevel.PowerShellUniversal.Admin.V1.Script>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SaveScript",
        __Marshaller_daldevel_powershelluniversal_admin_v1_SaveScriptRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_Script);

    /// <summary>
    /// First of six delete descriptors built on the shared DeleteResourceRequest and
    /// DeleteResourceResponse marshallers. They differ only in the name string, here
    /// "DeleteScript", which is what routes the call.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.DeleteResourceRequest, global::Daldevel.PowerShellUniversal.Admin.V1.DeleteResourceResponse> __Method_DeleteScript = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.DeleteResourceRequest, global::Daldevel.PowerShellUniversal.Admin.V1.DeleteResourceResponse>(
        grpc::MethodType.Unary,
        __ServiceName,
        "DeleteScript",
        __Marshaller_daldevel_powershelluniversal_admin_v1_DeleteResourceRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_DeleteResourceResponse);

    /// <summary>
    /// MoveScriptsRequest in, BatchResult out; one of three calls that report through the shared
    /// BatchResult type.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.MoveScriptsRequest, global::Daldevel.PowerShellUniversal.Admin.V1.BatchResult> __Method_MoveScripts = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.MoveScriptsRequest, global::Daldevel.PowerShellUniversal.Admin.V1.BatchResult>(
        grpc::MethodType.Unary,
        __ServiceName,
        "MoveScripts",
        __Marshaller_daldevel_powershelluniversal_admin_v1_MoveScriptsRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_BatchResult);

    /// <summary>
    /// ValidateScriptRequest in, ValidationResult out; the response type is shared with
    /// ValidateWorkflow.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.ValidateScriptRequest, global::Daldevel.PowerShellUniversal.Admin.V1.ValidationResult> __Method_ValidateScript = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.ValidateScriptRequest, global::Daldevel.PowerShellUniversal.Admin.V1.ValidationResult>(
        grpc::MethodType.Unary,
        __ServiceName,
        "ValidateScript",
        __Marshaller_daldevel_powershelluniversal_admin_v1_ValidateScriptRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_ValidationResult);

    /// <summary>
    /// InvokeScriptRequest in, ScriptInvocation out; ScriptInvocation is also the reply of
    /// RunSchedule, InvokeWorkflow and RunTestSuite.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.InvokeScriptRequest, global::Daldevel.PowerShellUniversal.Admin.V1.ScriptInvocation> __Method_InvokeScript = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.InvokeScriptRequest, global::Daldevel.PowerShellUniversal.Admin.V1.ScriptInvocation>(
        grpc::MethodType.Unary,
        __ServiceName,
        "InvokeScript",
        __Marshaller_daldevel_powershelluniversal_admin_v1_InvokeScriptRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_ScriptInvocation);

    /// <summary>
    /// The third user of the GetScriptRequest marshaller, this time answering with JobRunOptions
    /// instead of a script message.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.GetScriptRequest, global::Daldevel.PowerShellUniversal.Admin.V1.JobRunOptions> __Method_GetScriptRunOptions = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.GetScriptRequest, global::Daldevel.PowerShellUniversal.Admin.V1.JobRunOptions>(
        grpc::MethodType.Unary,
        __ServiceName,
        "GetScriptRunOptions",
        __Marshaller_daldevel_powershelluniversal_admin_v1_GetScriptRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_JobRunOptions);

    /// <summary>
    /// ScriptRunParametersRequest in, JobRunOptions out, the same response type as
    /// GetScriptRunOptions, so both calls return run options in one shape.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.ScriptRunParametersRequest, global::Daldevel.PowerShellUniversal.Admin.V1.JobRunOptions> __Method_ResolveScriptRunParameters = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.ScriptRunParametersRequest, global::Daldevel.PowerShellUniversal.Admin.V1.JobRunOptions>(
        grpc::MethodType.Unary,
        __ServiceName,
        "ResolveScriptRunParameters",
        __Marshaller_daldevel_powershelluniversal_admin_v1_ScriptRunParametersRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_JobRunOptions);

    /// <summary>
    /// UploadScriptParameterRequest in, UploadJobParameterResponse out. Being unary, the entire
    /// request is one message and is bound by the channel's maximum message size.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.UploadScriptParameterRequest, global::Daldevel.PowerShellUniversal.Admin.V1.UploadJobParameterResponse> __Method_UploadScriptParameter = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.UploadScriptParameterRequest, global::Daldevel.PowerShellUniversal.Admin.V1.UploadJobParameterResponse>(
        grpc::MethodType.Unary,
        __ServiceName,
        "UploadScriptParameter",
        __Marshaller_daldevel_powershelluniversal_admin_v1_UploadScriptParameterRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_UploadJobParameterResponse);

    /// <summary>
    /// RunScriptRequest in, RerunJobResponse out; the only descriptor that uses RerunJobResponse,
    /// and unlike InvokeScript it does not return a ScriptInvocation.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.RunScriptRequest, global::Daldevel.PowerShellUniversal.Admin.V1.RerunJobResponse> __Method_RunScript = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.RunScriptRequest, global::Daldevel.PowerShellUniversal.Admin.V1.RerunJobResponse>(
        grpc::MethodType.Unary,
        __ServiceName,
        "RunScript",
        __Marshaller_daldevel_powershelluniversal_admin_v1_RunScriptRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_RerunJobResponse);

    /// <summary>
    /// ListScriptFoldersRequest in, ListScriptFoldersResponse out, returned whole in one message.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.ListScriptFoldersRequest, global::Daldevel.PowerShellUniversal.Admin.V1.ListScriptFoldersResponse> __Method_ListScriptFolders = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.ListScriptFoldersRequest, global::Daldevel.PowerShellUniversal.Admin.V1.ListScriptFoldersResponse>(
        grpc::MethodType.Unary,
        __ServiceName,
        "ListScriptFolders",
        __Marshaller_daldevel_powershelluniversal_admin_v1_ListScriptFoldersRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_ListScriptFoldersResponse);

    /// <summary>
    /// SaveScriptFolderRequest in, ScriptFolder out.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.SaveScriptFolderRequest, global::Daldevel.PowerShellUniversal.Admin.V1.ScriptFolder> __Method_SaveScriptFolder = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.SaveScriptFolderRequest, global::Daldevel.PowerShellUniversal.Admin.V1.ScriptFolder>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SaveScriptFolder",
        __Marshaller_daldevel_powershelluniversal_admin_v1_SaveScriptFolderRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_ScriptFolder);

    /// <summary>
    /// Second user of the shared delete marshallers; the name "DeleteScriptFolder" is the only
    /// thing that sets it apart from DeleteScript on the wire.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.DeleteResourceRequest, global::Daldevel.PowerShellUniversal.Admin.V1.DeleteResourceResponse> __Method_DeleteScriptFolder = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.DeleteResourceRequest, global::Daldevel.PowerShellUniversal.Admin.V1.DeleteResourceResponse>(
        grpc::MethodType.Unary,
        __ServiceName,
        "DeleteScriptFolder",
        __Marshaller_daldevel_powershelluniversal_admin_v1_DeleteResourceRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_DeleteResourceResponse);

    /// <summary>
    /// ListSchedulesRequest in, ListSchedulesResponse out, both parsed by marshallers used nowhere
    /// else.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.ListSchedulesRequest, global::Daldevel.PowerShellUniversal.Admin.V1.ListSchedulesResponse> __Method_ListSchedules = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.ListSchedulesRequest, global::Daldevel.PowerShellUniversal.Admin.V1.ListSchedulesResponse>(
        grpc::MethodType.Unary,
        __ServiceName,
        "ListSchedules",
        __Marshaller_daldevel_powershelluniversal_admin_v1_ListSchedulesRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_ListSchedulesResponse);

    /// <summary>
    /// GetScheduleFormOptionsRequest in, ScheduleFormOptions out.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.GetScheduleFormOptionsRequest, global::Daldevel.PowerShellUniversal.Admin.V1.ScheduleFormOptions> __Method_GetScheduleFormOptions = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.GetScheduleFormOptionsRequest, global::Daldevel.PowerShellUniversal.Admin.V1.ScheduleFormOptions>(
        grpc::MethodType.Unary,
        __ServiceName,
        "GetScheduleFormOptions",
        __Marshaller_daldevel_powershelluniversal_admin_v1_GetScheduleFormOptionsRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_ScheduleFormOptions);

    /// <summary>
    /// SetScheduleViewRequest in, ScheduleViewPreference out. Despite the parallel name it shares
    /// no types with SetTestingView.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.SetScheduleViewRequest, global::Daldevel.PowerShellUniversal.Admin.V1.ScheduleViewPreference> __Method_SetScheduleView = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.SetScheduleViewRequest, global::Daldevel.PowerShellUniversal.Admin.V1.ScheduleViewPreference>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SetScheduleView",
        __Marshaller_daldevel_powershelluniversal_admin_v1_SetScheduleViewRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_ScheduleViewPreference);

    /// <summary>
    /// ScheduleParametersRequest in, JobRunOptions out; the response marshaller is the same one the
    /// two script run-option calls use.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.ScheduleParametersRequest, global::Daldevel.PowerShellUniversal.Admin.V1.JobRunOptions> __Method_ResolveScheduleParameters = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.ScheduleParametersRequest, global::Daldevel.PowerShellUniversal.Admin.V1.JobRunOptions>(
        grpc::MethodType.Unary,
        __ServiceName,
        "ResolveScheduleParameters",
        __Marshaller_daldevel_powershelluniversal_admin_v1_ScheduleParametersRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_JobRunOptions);

    /// <summary>
    /// UploadScheduleParameterRequest in, the shared UploadJobParameterResponse out; like the
    /// script upload, it is a single unary message and not a stream.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.UploadScheduleParameterRequest, global::Daldevel.PowerShellUniversal.Admin.V1.UploadJobParameterResponse> __Method_UploadScheduleParameter = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.UploadScheduleParameterRequest, global::Daldevel.PowerShellUniversal.Admin.V1.UploadJobParameterResponse>(
        grpc::MethodType.Unary,
        __ServiceName,
        "UploadScheduleParameter",
        __Marshaller_daldevel_powershelluniversal_admin_v1_UploadScheduleParameterRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_UploadJobParameterResponse);

    /// <summary>
    /// GetScheduleRequest in, Schedule out.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.GetScheduleRequest, global::Daldevel.PowerShellUniversal.Admin.V1.Schedule> __Method_GetSchedule = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.GetScheduleRequest, global::Daldevel.PowerShellUniversal.Admin.V1.Schedule>(
        grpc::MethodType.Unary,
        __ServiceName,
        "GetSchedule",
        __Marshaller_daldevel_powershelluniversal_admin_v1_GetScheduleRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_Schedule);

    /// <summary>
    /// SaveScheduleRequest in, Schedule out, the same type as GetSchedule.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.SaveScheduleRequest, global::Daldevel.PowerShellUniversal.Admin.V1.Schedule> __Method_SaveSchedule = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.SaveScheduleRequest, global::Daldevel.PowerShellUniversal.Admin.V1.Schedule>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SaveSchedule",
        __Marshaller_daldevel_powershelluniversal_admin_v1_SaveScheduleRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_Schedule);

    /// <summary>
    /// Third user of the shared delete marshallers, routed by the name "DeleteSchedule".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.DeleteResourceRequest, global::Daldevel.PowerShellUniversal.Admin.V1.DeleteResourceResponse> __Method_DeleteSchedule = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.DeleteResourceRequest, global::Daldevel.PowerShellUniversal.Admin.V1.DeleteResourceResponse>(
        grpc::MethodType.Unary,
        __ServiceName,
        "DeleteSchedule",
        __Marshaller_daldevel_powershelluniversal_admin_v1_DeleteResourceRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_DeleteResourceResponse);

    /// <summary>
    /// SetSchedulesEnabledRequest in, the shared BatchResult out.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.SetSchedulesEnabledRequest, global::Daldevel.PowerShellUniversal.Admin.V1.BatchResult> __Method_SetSchedulesEnabled = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.SetSchedulesEnabledRequest, global::Daldevel.PowerShellUniversal.Admin.V1.BatchResult>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SetSchedulesEnabled",
        __Marshaller_daldevel_powershelluniversal_admin_v1_SetSchedulesEnabledRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_BatchResult);

    /// <summary>
    /// RunScheduleRequest in, ScriptInvocation out, the same reply type as InvokeScript and not the
    /// RerunJobResponse that RunScript returns.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.RunScheduleRequest, global::Daldevel.PowerShellUniversal.Admin.V1.ScriptInvocation> __Method_RunSchedule = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.RunScheduleRequest, global::Daldevel.PowerShellUniversal.Admin.V1.ScriptInvocation>(
        grpc::MethodType.Unary,
        __ServiceName,
        "RunSchedule",
        __Marshaller_daldevel_powershelluniversal_admin_v1_RunScheduleRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_ScriptInvocation);

    /// <summary>
    /// ListScheduleQueueRequest in, ListScheduleQueueResponse out.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.ListScheduleQueueRequest, global::Daldevel.PowerShellUniversal.Admin.V1.ListScheduleQueueResponse> __Method_ListScheduleQueue = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.ListScheduleQueueRequest, global::Daldevel.PowerShellUniversal.Admin.V1.ListScheduleQueueResponse>(
        grpc::MethodType.Unary,
        __ServiceName,
        "ListScheduleQueue",
        __Marshaller_daldevel_powershelluniversal_admin_v1_ListScheduleQueueRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_ListScheduleQueueResponse);

    /// <summary>
    /// RemoveQueuedExecutionsRequest in, BatchResult out; the third and last descriptor that uses
    /// BatchResult.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.RemoveQueuedExecutionsRequest, global::Daldevel.PowerShellUniversal.Admin.V1.BatchResult> __Method_RemoveQueuedExecutions = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.RemoveQueuedExecutionsRequest, global::Daldevel.PowerShellUniversal.Admin.V1.BatchResult>(
        grpc::MethodType.Unary,
        __ServiceName,
        "RemoveQueuedExecutions",
        __Marshaller_daldevel_powershelluniversal_admin_v1_RemoveQueuedExecutionsRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_BatchResult);

    /// <summary>
    /// ListWorkflowsRequest in, ListWorkflowsResponse out.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.ListWorkflowsRequest, global::Daldevel.PowerShellUniversal.Admin.V1.ListWorkflowsResponse> __Method_ListWorkflows = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.ListWorkflowsRequest, global::Daldevel.PowerShellUniversal.Admin.V1.ListWorkflowsResponse>(
        grpc::MethodType.Unary,
        __ServiceName,
        "ListWorkflows",
        __Marshaller_daldevel_powershelluniversal_admin_v1_ListWorkflowsRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_ListWorkflowsResponse);

    /// <summary>
    /// GetWorkflowRequest in, Workflow out.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.GetWorkflowRequest, global::Daldevel.PowerShellUniversal.Admin.V1.Workflow> __Method_GetWorkflow = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.GetWorkflowRequest, global::Daldevel.PowerShellUniversal.Admin.V1.Workflow>(
        grpc::MethodType.Unary,
        __ServiceName,
        "GetWorkflow",
        __Marshaller_daldevel_powershelluniversal_admin_v1_GetWorkflowRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_Workflow);

    /// <summary>
    /// GetWorkflowDesignerOptionsRequest in, WorkflowDesignerOptions out.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.GetWorkflowDesignerOptionsRequest, global::Daldevel.PowerShellUniversal.Admin.V1.WorkflowDesignerOptions> __Method_GetWorkflowDesignerOptions = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.GetWorkflowDesignerOptionsRequest, global::Daldevel.PowerShellUniversal.Admin.V1.WorkflowDesignerOptions>(
        grpc::MethodType.Unary,
        __ServiceName,
        "GetWorkflowDesignerOptions",
        __Marshaller_daldevel_powershelluniversal_admin_v1_GetWorkflowDesignerOptionsRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_WorkflowDesignerOptions);

    /// <summary>
    /// SaveWorkflowRequest in, Workflow out, matching the GetWorkflow reply type.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.SaveWorkflowRequest, global::Daldevel.PowerShellUniversal.Admin.V1.Workflow> __Method_SaveWorkflow = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.SaveWorkflowRequest, global::Daldevel.PowerShellUniversal.Admin.V1.Workflow>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SaveWorkflow",
        __Marshaller_daldevel_powershelluniversal_admin_v1_SaveWorkflowRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_Workflow);

    /// <summary>
    /// Fourth user of the shared delete marshallers, routed by the name "DeleteWorkflow".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.DeleteResourceRequest, global::Daldevel.PowerShellUniversal.Admin.V1.DeleteResourceResponse> __Method_DeleteWorkflow = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.DeleteResourceRequest, global::Daldevel.PowerShellUniversal.Admin.V1.DeleteResourceResponse>(
        grpc::MethodType.Unary,
        __ServiceName,
        "DeleteWorkflow",
        __Marshaller_daldevel_powershelluniversal_admin_v1_DeleteResourceRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_DeleteResourceResponse);

    /// <summary>
    /// ValidateWorkflowRequest in, the same ValidationResult that ValidateScript returns.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.ValidateWorkflowRequest, global::Daldevel.PowerShellUniversal.Admin.V1.ValidationResult> __Method_ValidateWorkflow = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.ValidateWorkflowRequest, global::Daldevel.PowerShellUniversal.Admin.V1.ValidationResult>(
        grpc::MethodType.Unary,
        __ServiceName,
        "ValidateWorkflow",
        __Marshaller_daldevel_powershelluniversal_admin_v1_ValidateWorkflowRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_ValidationResult);

    /// <summary>
    /// InvokeWorkflowRequest in, ScriptInvocation out, so invoking a workflow yields the same
    /// result type as invoking a script.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.InvokeWorkflowRequest, global::Daldevel.PowerShellUniversal.Admin.V1.ScriptInvocation> __Method_InvokeWorkflow = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.InvokeWorkflowRequest, global::Daldevel.PowerShellUniversal.Admin.V1.ScriptInvocation>(
        grpc::MethodType.Unary,
        __ServiceName,
        "InvokeWorkflow",
        __Marshaller_daldevel_powershelluniversal_admin_v1_InvokeWorkflowRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_ScriptInvocation);

    /// <summary>
    /// ListTestSuitesRequest in, ListTestSuitesResponse out.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.ListTestSuitesRequest, global::Daldevel.PowerShellUniversal.Admin.V1.ListTestSuitesResponse> __Method_ListTestSuites = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.ListTestSuitesRequest, global::Daldevel.PowerShellUniversal.Admin.V1.ListTestSuitesResponse>(
        grpc::MethodType.Unary,
        __ServiceName,
        "ListTestSuites",
        __Marshaller_daldevel_powershelluniversal_admin_v1_ListTestSuitesRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_ListTestSuitesResponse);

    /// <summary>
    /// GetTestSuiteRequest in, TestSuite out.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.GetTestSuiteRequest, global::Daldevel.PowerShellUniversal.Admin.V1.TestSuite> __Method_GetTestSuite = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.GetTestSuiteRequest, global::Daldevel.PowerShellUniversal.Admin.V1.TestSuite>(
        grpc::MethodType.Unary,
        __ServiceName,
        "GetTestSuite",
        __Marshaller_daldevel_powershelluniversal_admin_v1_GetTestSuiteRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_TestSuite);

    /// <summary>
    /// SaveTestSuiteRequest in, TestSuite out, matching GetTestSuite.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.SaveTestSuiteRequest, global::Daldevel.PowerShellUniversal.Admin.V1.TestSuite> __Method_SaveTestSuite = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.SaveTestSuiteRequest, global::Daldevel.PowerShellUniversal.Admin.V1.TestSuite>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SaveTestSuite",
        __Marshaller_daldevel_powershelluniversal_admin_v1_SaveTestSuiteRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_TestSuite);

    /// <summary>
    /// Fifth user of the shared delete marshallers, routed by the name "DeleteTestSuite".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.DeleteResourceRequest, global::Daldevel.PowerShellUniversal.Admin.V1.DeleteResourceResponse> __Method_DeleteTestSuite = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.DeleteResourceRequest, global::Daldevel.PowerShellUniversal.Admin.V1.DeleteResourceResponse>(
        grpc::MethodType.Unary,
        __ServiceName,
        "DeleteTestSuite",
        __Marshaller_daldevel_powershelluniversal_admin_v1_DeleteResourceRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_DeleteResourceResponse);

    /// <summary>
    /// RunTestSuiteRequest in, ScriptInvocation out, the fourth descriptor that answers with that
    /// type.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.RunTestSuiteRequest, global::Daldevel.PowerShellUniversal.Admin.V1.ScriptInvocation> __Method_RunTestSuite = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.RunTestSuiteRequest, global::Daldevel.PowerShellUniversal.Admin.V1.ScriptInvocation>(
        grpc::MethodType.Unary,
        __ServiceName,
        "RunTestSuite",
        __Marshaller_daldevel_powershelluniversal_admin_v1_RunTestSuiteRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_ScriptInvocation);

    /// <summary>
    /// ListTriggersRequest in, ListTriggersResponse out.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.ListTriggersRequest, global::Daldevel.PowerShellUniversal.Admin.V1.ListTriggersResponse> __Method_ListTriggers = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.ListTriggersRequest, global::Daldevel.PowerShellUniversal.Admin.V1.ListTriggersResponse>(
        grpc::MethodType.Unary,
        __ServiceName,
        "ListTriggers",
        __Marshaller_daldevel_powershelluniversal_admin_v1_ListTriggersRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_ListTriggersResponse);

    /// <summary>
    /// GetTriggerRequest in, Trigger out.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.GetTriggerRequest, global::Daldevel.PowerShellUniversal.Admin.V1.Trigger> __Method_GetTrigger = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.GetTriggerRequest, global::Daldevel.PowerShellUniversal.Admin.V1.Trigger>(
        grpc::MethodType.Unary,
        __ServiceName,
        "GetTrigger",
        __Marshaller_daldevel_powershelluniversal_admin_v1_GetTriggerRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_Trigger);

    /// <summary>
    /// SaveTriggerRequest in, Trigger out, matching GetTrigger.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.SaveTriggerRequest, global::Daldevel.PowerShellUniversal.Admin.V1.Trigger> __Method_SaveTrigger = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.SaveTriggerRequest, global::Daldevel.PowerShellUniversal.Admin.V1.Trigger>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SaveTrigger",
        __Marshaller_daldevel_powershelluniversal_admin_v1_SaveTriggerRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_Trigger);

    /// <summary>
    /// Sixth and last user of the shared delete marshallers, routed by the name "DeleteTrigger";
    /// with it, every delete call in this service shares one request type and one response type.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.DeleteResourceRequest, global::Daldevel.PowerShellUniversal.Admin.V1.DeleteResourceResponse> __Method_DeleteTrigger = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.DeleteResourceRequest, global::Daldevel.PowerShellUniversal.Admin.V1.DeleteResourceResponse>(
        grpc::MethodType.Unary,
        __ServiceName,
        "DeleteTrigger",
        __Marshaller_daldevel_powershelluniversal_admin_v1_DeleteResourceRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_DeleteResourceResponse);
  }

}
#endregion
