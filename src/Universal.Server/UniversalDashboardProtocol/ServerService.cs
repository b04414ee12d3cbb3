#pragma warning disable 1591, 0612, 3021
#region Designer generated code

using grpc = global::Grpc.Core;
using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace UniversalDashboardProtocol {

  /// <summary>
  /// Request/Response methods
  /// </summary>
  public static partial class ServerService
  {
    static readonly string __ServiceName = "UniversalDashboardProtocol.ServerService";

    static readonly grpc::Marshaller<global::UniversalDashboardProtocol.startupInfoMessage> __Marshaller_UniversalDashboardProtocol_startupInfoMessage = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::UniversalDashboardProtocol.startupInfoMessage.Parser));
    static readonly grpc::Marshaller<global::UniversalDashboardProtocol.nullMessage> __Marshaller_nullMessage = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::UniversalDashboardProtocol.nullMessage.Parser));
    static readonly grpc::Marshaller<global::UniversalDashboardProtocol.setSessionIdRequest> __Marshaller_UniversalDashboardProtocol_setSessionIdRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::UniversalDashboardProtocol.setSessionIdRequest.Parser));
    static readonly grpc::Marshaller<global::UniversalDashboardProtocol.requestStateResponseMessage> __Marshaller_UniversalDashboardProtocol_requestStateResponseMessage = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::UniversalDashboardProtocol.requestStateResponseMessage.Parser));
    static readonly grpc::Marshaller<global::UniversalDashboardProtocol.unregisterEventMessage> __Marshaller_UniversalDashboardProtocol_unregisterEventMessage = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::UniversalDashboardProtocol.unregisterEventMessage.Parser));
    static readonly grpc::Marshaller<global::UniversalDashboardProtocol.executeEndpointRequest> __Marshaller_UniversalDashboardProtocol_executeEndpointRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::UniversalDashboardProtocol.executeEndpointRequest.Parser));
    static readonly grpc::Marshaller<global::UniversalDashboardProtocol.executeEndpointResponse> __Marshaller_UniversalDashboardProtocol_executeEndpointResponse = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::UniversalDashboardProtocol.executeEndpointResponse.Parser));
    static readonly grpc::Marshaller<global::UniversalDashboardProtocol.getDashboardMessage> __Marshaller_UniversalDashboardProtocol_getDashboardMessage = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::UniversalDashboardProtocol.getDashboardMessage.Parser));
    static readonly grpc::Marshaller<global::UniversalDashboardProtocol.stringMessage> __Marshaller_stringMessage = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::UniversalDashboardProtocol.stringMessage.Parser));
    static readonly grpc::Marshaller<global::UniversalDashboardProtocol.onDisconnectMessage> __Marshaller_UniversalDashboardProtocol_onDisconnectMessage = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::UniversalDashboardProtocol.onDisconnectMessage.Parser));
    static readonly grpc::Marshaller<global::UniversalDashboardProtocol.boolMessage> __Marshaller_boolMessage = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::UniversalDashboardProtocol.boolMessage.Parser));
    static readonly grpc::Marshaller<global::UniversalDashboardProtocol.diagnosticsMessage> __Marshaller_UniversalDashboardProtocol_diagnosticsMessage = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::UniversalDashboardProtocol.diagnosticsMessage.Parser));

    static readonly grpc::Method<global::UniversalDashboardProtocol.startupInfoMessage, global::UniversalDashboardProtocol.nullMessage> __Method_startupInfo = new grpc::Method<global::UniversalDashboardProtocol.startupInfoMessage, global::UniversalDashboardProtocol.nullMessage>(
        grpc::MethodType.Unary,
        __ServiceName,
        "startupInfo",
        __Marshaller_UniversalDashboardProtocol_startupInfoMessage,
        __Marshaller_nullMessage);

    static readonly grpc::Method<global::UniversalDashboardProtocol.setSessionIdRequest, global::UniversalDashboardProtocol.nullMessage> __Method_setSessionId = new grpc::Method<global::UniversalDashboardProtocol.setSessionIdRequest, global::UniversalDashboardProtocol.nullMessage>(
        grpc::MethodType.Unary,
        __ServiceName,
        "setSessionId",
        __Marshaller_UniversalDashboardProtocol_setSessionIdRequest,
        __Marshaller_nullMessage);

    static readonly grpc::Method<global::UniversalDashboardProtocol.requestStateResponseMessage, global::UniversalDashboardProtocol.nullMessage> __Method_requestStateResponse = new grpc::Method<global::UniversalDashboardProtocol.requestStateResponseMessage, global::UniversalDashboardProtocol.nullMessage>(
        grpc::MethodType.Unary,
        __ServiceName,
        "requestStateResponse",
        __Marshaller_UniversalDashboardProtocol_requestStateResponseMessage,
        __Marshaller_nullMessage);

    static readonly grpc::Method<global::UniversalDashboardProtocol.unregisterEventMessage, global::UniversalDashboardProtocol.nullMessage> __Method_unregisterEvent = new grpc::Method<global::UniversalDashboardProtocol.unregisterEventMessage, global::UniversalDashboardProtocol.nullMessage>(
        grpc::MethodType.Unary,
        __ServiceName,
        "unregisterEvent",
        __Marshaller_UniversalDashboardProtocol_unregisterEventMessage,
        __Marshaller_nullMessage);

    static readonly grpc::Method<global::UniversalDashboardProtocol.executeEndpointRequest, global::UniversalDashboardProtocol.executeEndpointResponse> __Method_executeEndpoint = new grpc::Method<global::UniversalDashboardProtocol.executeEndpointRequest, global::UniversalDashboardProtocol.executeEndpointResponse>(
        grpc::MethodType.Unary,
        __ServiceName,
        "executeEndpoint",
        __Marshaller_UniversalDashboardProtocol_executeEndpointRequest,
        __Marshaller_UniversalDashboardProtocol_executeEndpointResponse);

    static readonly grpc::Method<global::UniversalDashboardProtocol.getDashboardMessage, global::UniversalDashboardProtocol.stringMessage> __Method_getDashboard = new grpc::Method<global::UniversalDashboardProtocol.getDashboardMessage, global::UniversalDashboardProtocol.stringMessage>(
        grpc::MethodType.Unary,
        __ServiceName,
        "getDashboard",
        __Marshaller_UniversalDashboardProtocol_getDashboardMessage,
        __Marshaller_stringMessage);

    static readonly grpc::Method<global::UniversalDashboardProtocol.onDisconnectMessage, global::UniversalDashboardProtocol.nullMessage> __Method_onDisconnect = new grpc::Method<global::UniversalDashboardProtocol.onDisconnectMessage, global::UniversalDashboardProtocol.nullMessage>(
        grpc::MethodType.Unary,
        __ServiceName,
        "onDisconnect",
        __Marshaller_UniversalDashboardProtocol_onDisconnectMessage,
        __Marshaller_nullMessage);

    static readonly grpc::Method<global::UniversalDashboardProtocol.stringMessage, global::UniversalDashboardProtocol.stringMessage> __Method_findAsset = new grpc::Method<global::UniversalDashboardProtocol.stringMessage, global::UniversalDashboardProtocol.stringMessage>(
        grpc::MethodType.Unary,
        __ServiceName,
        "findAsset",
        __Marshaller_stringMessage,
        __Marshaller_stringMessage);

    static readonly grpc::Method<global::UniversalDashboardProtocol.stringMessage, global::UniversalDashboardProtocol.boolMessage> __Method_sessionExists = new grpc::Method<global::UniversalDashboardProtocol.stringMessage, global::UniversalDashboardProtocol.boolMessage>(
        grpc::MethodType.Unary,
        __ServiceName,
        "sessionExists",
        __Marshaller_stringMessage,
        __Marshaller_boolMessage);

    static readonly grpc::Method<global::UniversalDashboardProtocol.nullMessage, global::UniversalDashboardProtocol.diagnosticsMessage> __Method_getDiagnostics = new grpc::Method<global::UniversalDashboardProtocol.nullMessage, global::UniversalDashboardProtocol.diagnosticsMessage>(
        grpc::MethodType.Unary,
        __ServiceName,
        "getDiagnostics",
        __Marshaller_nullMessage,
        __Marshaller_UniversalDashboardProtocol_diagnosticsMessage);

    /// <summary>Service descriptor</summary>
    public static global::Google.Protobuf.Reflection.ServiceDescriptor Descriptor
    {
      get { return global::UniversalDashboardProtocol.DashboardReflection.Descriptor.Services[1]; }
    }

    /// <summary>Base class for server-side implementations of ServerService</summary>
    [grpc::BindServiceMethod(typeof(ServerService), "BindService")]
    public abstract partial class ServerServiceBase
    {
      public virtual global::System.Threading.Tasks.Task<global::UniversalDashboardProtocol.nullMessage> startupInfo(global::UniversalDashboardProtocol.startupInfoMessage request, grpc::ServerCallContext context)
      {
        throw new grpc::RpcException(new grpc::Status(grpc::StatusCode.Unimplemented, ""));
      }

      public virtual global::System.Threading.Tasks.Task<global::UniversalDashboardProtocol.nullMessage> setSessionId(global::UniversalDashboardProtocol.setSessionIdRequest request, grpc::ServerCallContext context)
      {
        throw new grpc::RpcException(new grpc::Status(grpc::StatusCode.Unimplemented, ""));
      }

      public virtual global::System.Threading.Tasks.Task<global::UniversalDashboardProtocol.nullMessage> requestStateResponse(global::UniversalDashboardProtocol.requestStateResponseMessage request, grpc::ServerCallContext context)
      {
        throw new grpc::RpcException(new grpc::Status(grpc::StatusCode.Unimplemented, ""));
      }

      public virtual global::System.Threading.Tasks.Task<global::UniversalDashboardProtocol.nullMessage> unregisterEvent(global::UniversalDashboardProtocol.unregisterEventMessage request, grpc::ServerCallContext context)
      {
        throw new grpc::RpcException(new grpc::Status(grpc::StatusCode.Unimplemented, ""));
      }

      public virtual global::System.Threading.Tasks.Task<global::UniversalDashboardProtocol.executeEndpointResponse> executeEndpoint(global::UniversalDashboardProtocol.executeEndpointRequest request, grpc::ServerCallContext context)
      {
        throw new grpc::RpcException(new grpc::Status(grpc::StatusCode.Unimplemented, ""));
      }

      public virtual global::System.Threading.Tasks.Task<global::UniversalDashboardProtocol.stringMessage> getDashboard(global::UniversalDashboardProtocol.getDashboardMessage request, grpc::ServerCallContext context)
      {
        throw new grpc::RpcException(new grpc::Status(grpc::StatusCode.Unimplemented, ""));
      }

      public virtual global::System.Threading.Tasks.Task<global::UniversalDashboardProtocol.nullMessage> onDisconnect(global::UniversalDashboardProtocol.onDisconnectMessage request, grpc::ServerCallContext context)
      {
        throw new grpc::RpcException(new grpc::Status(grpc::StatusCode.Unimplemented, ""));
      }

      public virtual global::System.Threading.Tasks.Task<global::UniversalDashboardProtocol.stringMessage> findAsset(global::UniversalDashboardProtocol.stringMessage request, grpc::ServerCallContext context)
      {
        throw new grpc::RpcException(new grpc::Status(grpc::StatusCode.Unimplemented, ""));
      }

      public virtual global::System.Threading.Tasks.Task<global::UniversalDashboardProtocol.boolMessage> sessionExists(global::UniversalDashboardProtocol.stringMessage request, grpc::ServerCallContext context)
      {
        throw new grpc::RpcException(new grpc::Status(grpc::StatusCode.Unimplemented, ""));
      }

      public virtual global::System.Threading.Tasks.Task<global::UniversalDashboardProtocol.diagnosticsMessage> getDiagnostics(global::UniversalDashboardProtocol.nullMessage request, grpc::ServerCallContext context)
      {
        throw new grpc::RpcException(new grpc::Status(grpc::StatusCode.Unimplemented, ""));
      }

    }

    /// <summary>Client for ServerService</summary>
    public partial class ServerServiceClient : grpc::ClientBase<ServerServiceClient>
    {
      /// <summary>Creates a new client for ServerService</summary>
      /// <param name="channel">The channel to use to make remote calls.</param>
      public ServerServiceClient(grpc::ChannelBase channel) : base(channel)
      {
      }
      /// <summary>Creates a new client for ServerService that uses a custom <c>CallInvoker</c>.</summary>
      /// <param name="callInvoker">The callInvoker to use to make remote calls.</param>
      public ServerServiceClient(grpc::CallInvoker callInvoker) : base(callInvoker)
      {
      }
      /// <summary>Protected parameterless constructor to allow creation of test doubles.</summary>
      protected ServerServiceClient() : base()
      {
      }
      /// <summary>Protected constructor to allow creation of configured clients.</summary>
      /// <param name="configuration">The client configuration.</param>
      protected ServerServiceClient(ClientBaseConfiguration configuration) : base(configuration)
      {
      }

      public virtual global::UniversalDashboardProtocol.nullMessage startupInfo(global::UniversalDashboardProtocol.startupInfoMessage request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return startupInfo(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      public virtual global::UniversalDashboardProtocol.nullMessage startupInfo(global::UniversalDashboardProtocol.startupInfoMessage request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_startupInfo, null, options, request);
      }
      public virtual grpc::AsyncUnaryCall<global::UniversalDashboardProtocol.nullMessage> startupInfoAsync(global::UniversalDashboardProtocol.startupInfoMessage request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return startupInfoAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      public virtual grpc::AsyncUnaryCall<global::UniversalDashboardProtocol.nullMessage> startupInfoAsync(global::UniversalDashboardProtocol.startupInfoMessage request, grpc::CallOptions options)
      {
        return CallInvoker.AsyncUnaryCall(__Method_startupInfo, null, options, request);
      }
      public virtual global::UniversalDashboardProtocol.nullMessage setSessionId(global::UniversalDashboardProtocol.setSessionIdRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return setSessionId(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      public virtual global::UniversalDashboardProtocol.nullMessage setSessionId(global::UniversalDashboardProtocol.setSessionIdRequest request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_setSessionId, null, options, request);
      }
      public virtual grpc::AsyncUnaryCall<global::UniversalDashboardProtocol.nullMessage> setSessionIdAsync(global::UniversalDashboardProtocol.setSessionIdRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return setSessionIdAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      public virtual grpc::AsyncUnaryCall<global::UniversalDashboardProtocol.nullMessage> setSessionIdAsync(global::UniversalDashboardProtocol.setSessionIdRequest request, grpc::CallOptions options)
      {
        return CallInvoker.AsyncUnaryCall(__Method_setSessionId, null, options, request);
      }
      public virtual global::UniversalDashboardProtocol.nullMessage requestStateResponse(global::UniversalDashboardProtocol.requestStateResponseMessage request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return requestStateResponse(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      public virtual global::UniversalDashboardProtocol.nullMessage requestStateResponse(global::UniversalDashboardProtocol.requestStateResponseMessage request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_requestStateResponse, null, options, request);
      }
      public virtual grpc::AsyncUnaryCall<global::UniversalDashboardProtocol.nullMessage> requestStateResponseAsync(global::UniversalDashboardProtocol.requestStateResponseMessage request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return requestStateResponseAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      public virtual grpc::AsyncUnaryCall<global::UniversalDashboardProtocol.nullMessage> requestStateResponseAsync(global::UniversalDashboardProtocol.requestStateResponseMessage request, grpc::CallOptions options)
      {
        return CallInvoker.AsyncUnaryCall(__Method_requestStateResponse, null, options, request);
      }
      public virtual global::UniversalDashboardProtocol.nullMessage unregisterEvent(global::UniversalDashboardProtocol.unregisterEventMessage request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return unregisterEvent(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      public virtual global::UniversalDashboardProtocol.nullMessage unregisterEvent(global::UniversalDashboardProtocol.unregisterEventMessage request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_unregisterEvent, null, options, request);
      }
      public virtual grpc::AsyncUnaryCall<global::UniversalDashboardProtocol.nullMessage> unregisterEventAsync(global::UniversalDashboardProtocol.unregisterEventMessage request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return unregisterEventAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      public virtual grpc::AsyncUnaryCall<global::UniversalDashboardProtocol.nullMessage> unregisterEventAsync(global::UniversalDashboardProtocol.unregisterEventMessage request, grpc::CallOptions options)
      {
        return CallInvoker.AsyncUnaryCall(__Method_unregisterEvent, null, options, request);
      }
      public virtual global::UniversalDashboardProtocol.executeEndpointResponse executeEndpoint(global::UniversalDashboardProtocol.executeEndpointRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return executeEndpoint(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      public virtual global::UniversalDashboardProtocol.executeEndpointResponse executeEndpoint(global::UniversalDashboardProtocol.executeEndpointRequest request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_executeEndpoint, null, options, request);
      }
      public virtual grpc::AsyncUnaryCall<global::UniversalDashboardProtocol.executeEndpointResponse> executeEndpointAsync(global::UniversalDashboardProtocol.executeEndpointRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return executeEndpointAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      public virtual grpc::AsyncUnaryCall<global::UniversalDashboardProtocol.executeEndpointResponse> executeEndpointAsync(global::UniversalDashboardProtocol.executeEndpointRequest request, grpc::CallOptions options)
      {
        return CallInvoker.AsyncUnaryCall(__Method_executeEndpoint, null, options, request);
      }
      public virtual global::UniversalDashboardProtocol.stringMessage getDashboard(global::UniversalDashboardProtocol.getDashboardMessage request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return getDashboard(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      public virtual global::UniversalDashboardProtocol.stringMessage getDashboard(global::UniversalDashboardProtocol.getDashboardMessage request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_getDashboard, null, options, request);
      }
      public virtual grpc::AsyncUnaryCall<global::UniversalDashboardProtocol.stringMessage> getDashboardAsync(global::UniversalDashboardProtocol.getDashboardMessage request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return getDashboardAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      public virtual grpc::AsyncUnaryCall<global::UniversalDashboardProtocol.stringMessage> getDashboardAsync(global::UniversalDashboardProtocol.getDashboardMessage request, grpc::CallOptions options)
      {
        return CallInvoker.AsyncUnaryCall(__Method_getDashboard, null, options, request);
      }
      public virtual global::UniversalDashboardProtocol.nullMessage onDisconnect(global::UniversalDashboardProtocol.onDisconnectMessage request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return onDisconnect(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      public virtual global::UniversalDashboardProtocol.nullMessage onDisconnect(global::UniversalDashboardProtocol.onDisconnectMessage request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_onDisconnect, null, options, request);
      }
      public virtual grpc::AsyncUnaryCall<global::UniversalDashboardProtocol.nullMessage> onDisconnectAsync(global::UniversalDashboardProtocol.onDisconnectMessage request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return onDisconnectAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      public virtual grpc::AsyncUnaryCall<global::UniversalDashboardProtocol.nullMessage> onDisconnectAsync(global::UniversalDashboardProtocol.onDisconnectMessage request, grpc::CallOptions options)
      {
        return CallInvoker.AsyncUnaryCall(__Method_onDisconnect, null, options, request);
      }
      public virtual global::UniversalDashboardProtocol.stringMessage findAsset(global::UniversalDashboardProtocol.stringMessage request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return findAsset(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      public virtual global::UniversalDashboardProtocol.stringMessage findAsset(global::UniversalDashboardProtocol.stringMessage request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_findAsset, null, options, request);
      }
      public virtual grpc::AsyncUnaryCall<global::UniversalDashboardProtocol.stringMessage> findAssetAsync(global::UniversalDashboardProtocol.stringMessage request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return findAssetAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      public virtual grpc::AsyncUnaryCall<global::UniversalDashboardProtocol.stringMessage> findAssetAsync(global::UniversalDashboardProtocol.stringMessage request, grpc::CallOptions options)
      {
        return CallInvoker.AsyncUnaryCall(__Method_findAsset, null, options, request);
      }
      public virtual global::UniversalDashboardProtocol.boolMessage sessionExists(global::UniversalDashboardProtocol.stringMessage request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return sessionExists(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      public virtual global::UniversalDashboardProtocol.boolMessage sessionExists(global::UniversalDashboardProtocol.stringMessage request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_sessionExists, null, options, request);
      }
      public virtual grpc::AsyncUnaryCall<global::UniversalDashboardProtocol.boolMessage> sessionExistsAsync(global::UniversalDashboardProtocol.stringMessage request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return sessionExistsAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      public virtual grpc::AsyncUnaryCall<global::UniversalDashboardProtocol.boolMessage> sessionExistsAsync(global::UniversalDashboardProtocol.stringMessage request, grpc::CallOptions options)
      {
        return CallInvoker.AsyncUnaryCall(__Method_sessionExists, null, options, request);
      }
      public virtual global::UniversalDashboardProtocol.diagnosticsMessage getDiagnostics(global::UniversalDashboardProtocol.nullMessage request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return getDiagnostics(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      public virtual global::UniversalDashboardProtocol.diagnosticsMessage getDiagnostics(global::UniversalDashboardProtocol.nullMessage request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_getDiagnostics, null, options, request);
      }
      public virtual grpc::AsyncUnaryCall<global::UniversalDashboardProtocol.diagnosticsMessage> getDiagnosticsAsync(global::UniversalDashboardProtocol.nullMessage request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return getDiagnosticsAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      public virtual grpc::AsyncUnaryCall<global::UniversalDashboardProtocol.diagnosticsMessage> getDiagnosticsAsync(global::UniversalDashboardProtocol.nullMessage request, grpc::CallOptions options)
      {
        return CallInvoker.AsyncUnaryCall(__Method_getDiagnostics, null, options, request);
      }
      /// <summary>Creates a new instance of client from given <c>ClientBaseConfiguration</c>.</summary>
      protected override ServerServiceClient NewInstance(ClientBaseConfiguration configuration)
      {
        return new ServerServiceClient(configuration);
      }
    }

    /// <summary>Creates service definition that can be registered with a server</summary>
    /// <param name="serviceImpl">An object implementing the server-side handling logic.</param>
    public static grpc::ServerServiceDefinition BindService(ServerServiceBase serviceImpl)
    {
      return grpc::ServerServiceDefinition.CreateBuilder()
          .AddMethod(__Method_startupInfo, serviceImpl.startupInfo)
          .AddMethod(__Method_setSessionId, serviceImpl.setSessionId)
          .AddMethod(__Method_requestStateResponse, serviceImpl.requestStateResponse)
          .AddMethod(__Method_unregisterEvent, serviceImpl.unregisterEvent)
          .AddMethod(__Method_executeEndpoint, serviceImpl.executeEndpoint)
          .AddMethod(__Method_getDashboard, serviceImpl.getDashboard)
          .AddMethod(__Method_onDisconnect, serviceImpl.onDisconnect)
          .AddMethod(__Method_findAsset, serviceImpl.findAsset)
          .AddMethod(__Method_sessionExists, serviceImpl.sessionExists)
          .AddMethod(__Method_getDiagnostics, serviceImpl.getDiagnostics).Build();
    }

    /// <summary>Register an implementation of ServerService with the given service binder</summary>
    /// <param name="serviceBinder">Service methods will be bound by calling <c>AddMethod</c> on this object.</param>
    /// <param name="serviceImpl">An object implementing the server-side handling logic.</param>
    public static void BindService(grpc::ServiceBinderBase serviceBinder, ServerServiceBase serviceImpl)
    {
      serviceBinder.AddMethod(__Method_startupInfo, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::UniversalDashboardProtocol.startupInfoMessage, global::UniversalDashboardProtocol.nullMessage>(serviceImpl.startupInfo));
      serviceBinder.AddMethod(__Method_setSessionId, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::UniversalDashboardProtocol.setSessionIdRequest, global::UniversalDashboardProtocol.nullMessage>(serviceImpl.setSessionId));
      serviceBinder.AddMethod(__Method_requestStateResponse, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::UniversalDashboardProtocol.requestStateResponseMessage, global::UniversalDashboardProtocol.nullMessage>(serviceImpl.requestStateResponse));
      serviceBinder.AddMethod(__Method_unregisterEvent, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::UniversalDashboardProtocol.unregisterEventMessage, global::UniversalDashboardProtocol.nullMessage>(serviceImpl.unregisterEvent));
      serviceBinder.AddMethod(__Method_executeEndpoint, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::UniversalDashboardProtocol.executeEndpointRequest, global::UniversalDashboardProtocol.executeEndpointResponse>(serviceImpl.executeEndpoint));
      serviceBinder.AddMethod(__Method_getDashboard, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::UniversalDashboardProtocol.getDashboardMessage, global::UniversalDashboardProtocol.stringMessage>(serviceImpl.getDashboard));
      serviceBinder.AddMethod(__Method_onDisconnect, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::UniversalDashboardProtocol.onDisconnectMessage, global::UniversalDashboardProtocol.nullMessage>(serviceImpl.onDisconnect));
      serviceBinder.AddMethod(__Method_findAsset, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::UniversalDashboardProtocol.stringMessage, global::UniversalDashboardProtocol.stringMessage>(serviceImpl.findAsset));
      serviceBinder.AddMethod(__Method_sessionExists, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::UniversalDashboardProtocol.stringMessage, global::UniversalDashboardProtocol.boolMessage>(serviceImpl.sessionExists));
      serviceBinder.AddMethod(__Method_getDiagnostics, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::UniversalDashboardProtocol.nullMessage, global::UniversalDashboardProtocol.diagnosticsMessage>(serviceImpl.getDiagnostics));
    }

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

    static class __Helper_MessageCache<T>
    {
      public static readonly bool IsBufferMessage = global::System.Reflection.IntrospectionExtensions.GetTypeInfo(typeof(global::Google.Protobuf.IBufferMessage)).IsAssignableFrom(typeof(T));
    }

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
