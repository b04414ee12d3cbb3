/*
 * Client-side gRPC stubs for saving and deleting automation triggers. Each convenience overload
 * packs its optional headers, deadline and cancellation token into a CallOptions and forwards to
 * the matching CallOptions overload. That overload hands the method descriptor and request to the
 * inherited CallInvoker. Delete comes in a blocking form and an awaitable form, which share one
 * descriptor. NewInstance lets the ClientBase machinery build reconfigured copies of this client.
 */
#pragma warning disable 0414, 1591, 8981
#region Designer generated code

using grpc = global::Grpc.Core;

namespace Daldevel.PowerShellUniversal.Admin.V1 {
  public static partial class AutomationService
  {
    /// <summary>Client for AutomationService</summary>
    public partial class AutomationServiceClient : grpc::ClientBase<AutomationServiceClient>
    {
      [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
      public virtual grpc::AsyncUnaryCall<global::Daldevel.PowerShellUniversal.Admin.V1.Trigger> SaveTriggerAsync(global::Daldevel.PowerShellUniversal.Admin.V1.SaveTriggerRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        // A null deadline means the call has no time limit, and the default token never cancels,
        // so omitting all three optional arguments sends a plain call.
        return SaveTriggerAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
      public virtual grpc::AsyncUnaryCall<global::Daldevel.PowerShellUniversal.Admin.V1.Trigger> SaveTriggerAsync(global::Daldevel.PowerShellUniversal.Admin.V1.SaveTriggerRequest request, grpc::CallOptions options)
      {
        // The null host argument leaves the call on the channel's own target. The returned
        // AsyncUnaryCall exposes the awaited Trigger together with response headers and status.
        return CallInvoker.AsyncUnaryCall(__Method_SaveTrigger, null, options, request);
      }
      [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
      public virtual global::Daldevel.PowerShellUniversal.Admin.V1.DeleteResourceResponse DeleteTrigger(global::Daldevel.PowerShellUniversal.Admin.V1.DeleteResourceRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return DeleteTrigger(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
      public virtual global::Daldevel.PowerShellUniversal.Admin.V1.DeleteResourceResponse DeleteTrigger(global::Daldevel.PowerShellUniversal.Admin.V1.DeleteResourceRequest request, grpc::CallOptions options)
      {
        // BlockingUnaryCall holds the calling thread until the server answers or the call fails. A
        // failure surfaces as an RpcException rather than as a response.
        return CallInvoker.BlockingUnaryCall(__Method_DeleteTrigger, null, options, request);
      }
      [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
      public virtual grpc::AsyncUnaryCall<global::Daldevel.PowerShellUniversal.Admin.V1.DeleteResourceResponse> DeleteTriggerAsync(global::Daldevel.PowerShellUniversal.Admin.V1.DeleteResourceRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return DeleteTriggerAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
      public virtual grpc::AsyncUnaryCall<global::Daldevel.PowerShellUniversal.Admin.V1.DeleteResourceResponse> DeleteTriggerAsync(global::Daldevel.PowerShellUniversal.Admin.V1.DeleteResourceRequest request, grpc::CallOptions options)
      {
        // This uses the same descriptor as the blocking delete, so both forms reach the same
        // server method and differ only in how the caller waits.
        return CallInvoker.AsyncUnaryCall(__Method_DeleteTrigger, null, options, request);
      }
      /// <summary>Creates a new instance of client from given <c>ClientBaseConfiguration</c>.</summary>
      [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
      protected override AutomationServiceClient NewInstance(grpc::ClientBase.ClientBaseConfiguration configuration)
      {
        // ClientBase calls this when deriving a client with a changed configuration, so the copy
        // keeps this concrete type and its methods.
        return new AutomationServiceClient(configuration);
      }
    }

  }
}
#endregion
