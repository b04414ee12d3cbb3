#pragma warning disable 0414, 1591
#region Designer generated code

using grpc = global::Grpc.Core;

namespace UniversalAutomationProtocol {
  public static partial class UniversalDashboardServer
  {
    static readonly string __ServiceName = "UniversalAutomationProtocol.UniversalDashboardServer";

    static void __Helper_SerializeMessage(global::Google.Protobuf.IMessage message, grpc::SerializationContext context)
    {
      #if !GOOGLE_PROTOBUF_REFSTRUCT_COMPATIBILITY_MODE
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

    static class __Helper_MessageCache<T>
    {
      public static readonly bool IsBufferMessage = global::System.Reflection.IntrospectionExtensions.GetTypeInfo(typeof(global::Google.Protobuf.IBufferMessage)).IsAssignableFrom(typeof(T));
    }

    static T __Helper_DeserializeMessage<T>(grpc::DeserializationContext context, global::Google.Protobuf.MessageParser<T> parser) where T : global::Google.Protobuf.IMessage<T>
    {
      #if !GOOGLE_PROTOBUF_REFSTRUCT_COMPATIBILITY_MODE
      if (__Helper_MessageCache<T>.IsBufferMessage)
      {
        return parser.ParseFrom(context.PayloadAsReadOnlySequence());
      }
      #endif
      return parser.ParseFrom(context.PayloadAsNewBuffer());
    }

    static readonly grpc::Marshaller<global::UniversalAutomationProtocol.executeScriptRequest> __Marshaller_UniversalAutomationProtocol_executeScriptRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::UniversalAutomationProtocol.executeScriptRequest.Parser));
    static readonly grpc::Marshaller<global::UniversalAutomationProtocol.executeScriptResponse> __Marshaller_UniversalAutomationProtocol_executeScriptResponse = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::UniversalAutomationProtocol.executeScriptResponse.Parser));
    static readonly grpc::Marshaller<global::UniversalAutomationProtocol.nullMessage> __Marshaller_nullMessage = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::UniversalAutomationProtocol.nullMessage.Parser));

    static readonly grpc::Method<global::UniversalAutomationProtocol.executeScriptRequest, global::UniversalAutomationProtocol.executeScriptResponse> __Method_ExecuteScript = new grpc::Method<global::UniversalAutomationProtocol.executeScriptRequest, global::UniversalAutomationProtocol.executeScriptResponse>(
        grpc::MethodType.Unary,
        __ServiceName,
        "ExecuteScript",
        __Marshaller_UniversalAutomationProtocol_executeScriptRequest,
        __Marshaller_UniversalAutomationProtocol_executeScriptResponse);

    static readonly grpc::Method<global::UniversalAutomationProtocol.nullMessage, global::UniversalAutomationProtocol.nullMessage> __Method_CancelJob = new grpc::Method<global::UniversalAutomationProtocol.nullMessage, global::UniversalAutomationProtocol.nullMessage>(
        grpc::MethodType.Unary,
        __ServiceName,
        "CancelJob",
        __Marshaller_nullMessage,
        __Marshaller_nullMessage);

    static readonly grpc::Method<global::UniversalAutomationProtocol.nullMessage, global::UniversalAutomationProtocol.nullMessage> __Method_ShutdownServer = new grpc::Method<global::UniversalAutomationProtocol.nullMessage, global::UniversalAutomationProtocol.nullMessage>(
        grpc::MethodType.Unary,
        __ServiceName,
        "ShutdownServer",
        __Marshaller_nullMessage,
        __Marshaller_nullMessage);

    /// <summary>Service descriptor</summary>
    public static global::Google.Protobuf.Reflection.ServiceDescriptor Descriptor
    {
      get { return global::UniversalAutomationProtocol.ProtocolReflection.Descriptor.Services[1]; }
    }

    /// <summary>Base class for server-side implementations of UniversalDashboardServer</summary>
    [grpc::BindServiceMethod(typeof(UniversalDashboardServer), "BindService")]
    public abstract partial class UniversalDashboardServerBase
    {
      /// <summary>
      /// Execute a script.
      /// </summary>
      /// <param name="request">The request received from the client.</param>
      /// <param name="context">The context of the server-side call handler being invoked.</param>
      /// <returns>The response to send back to the client (wrapped by a task).</returns>
      public virtual global::System.Threading.Tasks.Task<global::UniversalAutomationProtocol.executeScriptResponse> ExecuteScript(global::UniversalAutomationProtocol.executeScriptRequest request, grpc::ServerCallContext context)
      {
        throw new grpc::RpcException(new grpc::Status(grpc::StatusCode.Unimplemented, ""));
      }

      /// <summary>
      /// Cancel the job.
      /// </summary>
      /// <param name="request">The request received from the client.</param>
      /// <param name="context">The context of the server-side call handler being invoked.</param>
      /// <returns>The response to send back to the client (wrapped by a task).</returns>
      public virtual global::System.Threading.Tasks.Task<global::UniversalAutomationProtocol.nullMessage> CancelJob(global::UniversalAutomationProtocol.nullMessage request, grpc::ServerCallContext context)
      {
        throw new grpc::RpcException(new grpc::Status(grpc::StatusCode.Unimplemented, ""));
      }

      /// <summary>
      /// Shut down the dashboard server.
      /// </summary>
      /// <param name="request">The request received from the client.</param>
      /// <param name="context">The context of the server-side call handler being invoked.</param>
      /// <returns>The response to send back to the client (wrapped by a task).</returns>
      public virtual global::System.Threading.Tasks.Task<global::UniversalAutomationProtocol.nullMessage> ShutdownServer(global::UniversalAutomationProtocol.nullMessage request, grpc::ServerCallContext context)
      {
        throw new grpc::RpcException(new grpc::Status(grpc::StatusCode.Unimplemented, ""));
      }

    }

    /// <summary>Client for UniversalDashboardServer</summary>
    public partial class UniversalDashboardServerClient : grpc::ClientBase<UniversalDashboardServerClient>
    {
      /// <summary>Creates a new client for UniversalDashboardServer</summary>
      /// <param name="channel">The channel to use to make remote calls.</param>
      public UniversalDashboardServerClient(grpc::ChannelBase channel) : base(channel)
      {
      }
      /// <summary>Creates a new client for UniversalDashboardServer that uses a custom <c>CallInvoker</c>.</summary>
      /// <param name="callInvoker">The callInvoker to use to make remote calls.</param>
      public UniversalDashboardServerClient(grpc::CallInvoker callInvoker) : base(callInvoker)
      {
      }
      /// <summary>Protected parameterless constructor to allow creation of test doubles.</summary>
      protected UniversalDashboardServerClient() : base()
      {
      }
      /// <summary>Protected constructor to allow creation of configured clients.</summary>
      /// <param name="configuration">The client configuration.</param>
      protected UniversalDashboardServerClient(ClientBaseConfiguration configuration) : base(configuration)
      {
      }

      /// <summary>
      /// Execute a script.
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="headers">The initial metadata to send with the call. This parameter is optional.</param>
      /// <param name="deadline">An optional deadline for the call. The call will be cancelled if deadline is hit.</param>
      /// <param name="cancellationToken">An optional token for canceling the call.</param>
      /// <returns>The response received from the server.</returns>
      public virtual global::UniversalAutomationProtocol.executeScriptResponse ExecuteScript(global::UniversalAutomationProtocol.executeScriptRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return ExecuteScript(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// Execute a script.
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="options">The options for the call.</param>
      /// <returns>The response received from the server.</returns>
      public virtual global::UniversalAutomationProtocol.executeScriptResponse ExecuteScript(global::UniversalAutomationProtocol.executeScriptRequest request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_ExecuteScript, null, options, request);
      }
      /// <summary>
      /// Execute a script.
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="headers">The initial metadata to send with the call. This parameter is optional.</param>
      /// <param name="deadline">An optional deadline for the call. The call will be cancelled if deadline is hit.</param>
      /// <param name="cancellationToken">An optional token for canceling the call.</param>
      /// <returns>The call object.</returns>
      public virtual grpc::AsyncUnaryCall<global::UniversalAutomationProtocol.executeScriptResponse> ExecuteScriptAsync(global::UniversalAutomationProtocol.executeScriptRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return ExecuteScriptAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// Execute a script.
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="options">The options for the call.</param>
      /// <returns>The call object.</returns>
      public virtual grpc::AsyncUnaryCall<global::UniversalAutomationProtocol.executeScriptResponse> ExecuteScriptAsync(global::UniversalAutomationProtocol.executeScriptRequest request, grpc::CallOptions options)
      {
        return CallInvoker.AsyncUnaryCall(__Method_ExecuteScript, null, options, request);
      }
      /// <summary>
      /// Cancel the job.
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="headers">The initial metadata to send with the call. This parameter is optional.</param>
      /// <param name="deadline">An optional deadline for the call. The call will be cancelled if deadline is hit.</param>
      /// <param name="cancellationToken">An optional token for canceling the call.</param>
      /// <returns>The response received from the server.</returns>
      public virtual global::UniversalAutomationProtocol.nullMessage CancelJob(global::UniversalAutomationProtocol.nullMessage request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return CancelJob(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// Cancel the job.
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="options">The options for the call.</param>
      /// <returns>The response received from the server.</returns>
      public virtual global::UniversalAutomationProtocol.nullMessage CancelJob(global::UniversalAutomationProtocol.nullMessage request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_CancelJob, null, options, request);
      }
      /// <summary>
      /// Cancel the job.
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="headers">The initial metadata to send with the call. This parameter is optional.</param>
      /// <param name="deadline">An optional deadline for the call. The call will be cancelled if deadline is hit.</param>
      /// <param name="cancellationToken">An optional token for canceling the call.</param>
      /// <returns>The call object.</returns>
      public virtual grpc::AsyncUnaryCall<global::UniversalAutomationProtocol.nullMessage> CancelJobAsync(global::UniversalAutomationProtocol.nullMessage request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return CancelJobAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// Cancel the job.
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="options">The options for the call.</param>
      /// <returns>The call object.</returns>
      public virtual grpc::AsyncUnaryCall<global::UniversalAutomationProtocol.nullMessage> CancelJobAsync(global::UniversalAutomationProtocol.nullMessage request, grpc::CallOptions options)
      {
        return CallInvoker.AsyncUnaryCall(__Method_CancelJob, null, options, request);
      }
      /// <summary>
      /// Shut down the dashboard server.
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="headers">The initial metadata to send with the call. This parameter is optional.</param>
      /// <param name="deadline">An optional deadline for the call. The call will be cancelled if deadline is hit.</param>
      /// <param name="cancellationToken">An optional token for canceling the call.</param>
      /// <returns>The response received from the server.</returns>
      public virtual global::UniversalAutomationProtocol.nullMessage ShutdownServer(global::UniversalAutomationProtocol.nullMessage request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return ShutdownServer(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// Shut down the dashboard server.
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="options">The options for the call.</param>
      /// <returns>The response received from the server.</returns>
      public virtual global::UniversalAutomationProtocol.nullMessage ShutdownServer(global::UniversalAutomationProtocol.nullMessage request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_ShutdownServer, null, options, request);
      }
      /// <summary>
      /// Shut down the dashboard server.
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="headers">The initial metadata to send with the call. This parameter is optional.</param>
      /// <param name="deadline">An optional deadline for the call. The call will be cancelled if deadline is hit.</param>
      /// <param name="cancellationToken">An optional token for canceling the call.</param>
      /// <returns>The call object.</returns>
      public virtual grpc::AsyncUnaryCall<global::UniversalAutomationProtocol.nullMessage> ShutdownServerAsync(global::UniversalAutomationProtocol.nullMessage request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return ShutdownServerAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// Shut down the dashboard server.
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="options">The options for the call.</param>
      /// <returns>The call object.</returns>
      public virtual grpc::AsyncUnaryCall<global::UniversalAutomationProtocol.nullMessage> ShutdownServerAsync(global::UniversalAutomationProtocol.nullMessage request, grpc::CallOptions options)
      {
        return CallInvoker.AsyncUnaryCall(__Method_ShutdownServer, null, options, request);
      }
      /// <summary>Creates a new instance of client from given <c>ClientBaseConfiguration</c>.</summary>
      protected override UniversalDashboardServerClient NewInstance(ClientBaseConfiguration configuration)
      {
        return new UniversalDashboardServerClient(configuration);
      }
    }

    /// <summary>Creates service definition that can be registered with a server</summary>
    /// <param name="serviceImpl">An object implementing the server-side handling logic.</param>
    public static grpc::ServerServiceDefinition BindService(UniversalDashboardServerBase serviceImpl)
    {
      return grpc::ServerServiceDefinition.CreateBuilder()
          .AddMethod(__Method_ExecuteScript, serviceImpl.ExecuteScript)
          .AddMethod(__Method_CancelJob, serviceImpl.CancelJob)
          .AddMethod(__Method_ShutdownServer, serviceImpl.ShutdownServer).Build();
    }

    /// <summary>Register service method with a service binder with or without implementation. Useful when customizing the service binding logic.
    /// Note: this method is part of an experimental API that can change or be removed without any prior notice.</summary>
    /// <param name="serviceBinder">Service methods will be bound by calling <c>AddMethod</c> on this object.</param>
    /// <param name="serviceImpl">An object implementing the server-side handling logic.</param>
    public static void BindService(grpc::ServiceBinderBase serviceBinder, UniversalDashboardServerBase serviceImpl)
    {
      serviceBinder.AddMethod(__Method_ExecuteScript, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::UniversalAutomationProtocol.executeScriptRequest, global::UniversalAutomationProtocol.executeScriptResponse>(serviceImpl.ExecuteScript));
      serviceBinder.AddMethod(__Method_CancelJob, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::UniversalAutomationProtocol.nullMessage, global::UniversalAutomationProtocol.nullMessage>(serviceImpl.CancelJob));
      serviceBinder.AddMethod(__Method_ShutdownServer, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::UniversalAutomationProtocol.nullMessage, global::UniversalAutomationProtocol.nullMessage>(serviceImpl.ShutdownServer));
    }

  }
}
#endregion
