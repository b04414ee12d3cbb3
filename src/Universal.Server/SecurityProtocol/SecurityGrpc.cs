#pragma warning disable 0414, 1591
#region Designer generated code

using grpc = global::Grpc.Core;

namespace SecurityProtocol {
  public static partial class HostService
  {
    static readonly string __ServiceName = "SecurityProtocol.HostService";

    static readonly grpc::Marshaller<global::SecurityProtocol.agentPort> __Marshaller_agentPort = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::SecurityProtocol.agentPort.Parser));
    static readonly grpc::Marshaller<global::SecurityProtocol.nullMessage> __Marshaller_nullMessage = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::SecurityProtocol.nullMessage.Parser));
    static readonly grpc::Marshaller<global::SecurityProtocol.logMessage> __Marshaller_logMessage = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::SecurityProtocol.logMessage.Parser));

    static readonly grpc::Method<global::SecurityProtocol.agentPort, global::SecurityProtocol.nullMessage> __Method_setAgentPort = new grpc::Method<global::SecurityProtocol.agentPort, global::SecurityProtocol.nullMessage>(
        grpc::MethodType.Unary,
        __ServiceName,
        "setAgentPort",
        __Marshaller_agentPort,
        __Marshaller_nullMessage);

    static readonly grpc::Method<global::SecurityProtocol.logMessage, global::SecurityProtocol.nullMessage> __Method_log = new grpc::Method<global::SecurityProtocol.logMessage, global::SecurityProtocol.nullMessage>(
        grpc::MethodType.Unary,
        __ServiceName,
        "log",
        __Marshaller_logMessage,
        __Marshaller_nullMessage);

    /// <summary>Service descriptor</summary>
    public static global::Google.Protobuf.Reflection.ServiceDescriptor Descriptor
    {
      get { return global::SecurityProtocol.SecurityReflection.Descriptor.Services[0]; }
    }

    /// <summary>Base class for server-side implementations of HostService</summary>
    [grpc::BindServiceMethod(typeof(HostService), "BindService")]
    public abstract partial class HostServiceBase
    {
      public virtual global::System.Threading.Tasks.Task<global::SecurityProtocol.nullMessage> setAgentPort(global::SecurityProtocol.agentPort request, grpc::ServerCallContext context)
      {
        throw new grpc::RpcException(new grpc::Status(grpc::StatusCode.Unimplemented, ""));
      }

      public virtual global::System.Threading.Tasks.Task<global::SecurityProtocol.nullMessage> log(global::SecurityProtocol.logMessage request, grpc::ServerCallContext context)
      {
        throw new grpc::RpcException(new grpc::Status(grpc::StatusCode.Unimplemented, ""));
      }
    }

    /// <summary>Client for HostService</summary>
    public partial class HostServiceClient : grpc::ClientBase<HostServiceClient>
    {
      /// <summary>Creates a new client for HostService</summary>
      /// <param name="channel">The channel to use to make remote calls.</param>
      public HostServiceClient(grpc::ChannelBase channel) : base(channel)
      {
      }
      /// <summary>Creates a new client for HostService that uses a custom <c>CallInvoker</c>.</summary>
      /// <param name="callInvoker">The callInvoker to use to make remote calls.</param>
      public HostServiceClient(grpc::CallInvoker callInvoker) : base(callInvoker)
      {
      }
      /// <summary>Protected parameterless constructor to allow creation of test doubles.</summary>
      protected HostServiceClient() : base()
      {
      }
      /// <summary>Protected constructor to allow creation of configured clients.</summary>
      /// <param name="configuration">The client configuration.</param>
      protected HostServiceClient(ClientBaseConfiguration configuration) : base(configuration)
      {
      }

      public virtual global::SecurityProtocol.nullMessage setAgentPort(global::SecurityProtocol.agentPort request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return setAgentPort(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      public virtual global::SecurityProtocol.nullMessage setAgentPort(global::SecurityProtocol.agentPort request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_setAgentPort, null, options, request);
      }
      public virtual grpc::AsyncUnaryCall<global::SecurityProtocol.nullMessage> setAgentPortAsync(global::SecurityProtocol.agentPort request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return setAgentPortAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      public virtual grpc::AsyncUnaryCall<global::SecurityProtocol.nullMessage> setAgentPortAsync(global::SecurityProtocol.agentPort request, grpc::CallOptions options)
      {
        return CallInvoker.AsyncUnaryCall(__Method_setAgentPort, null, options, request);
      }
      public virtual global::SecurityProtocol.nullMessage log(global::SecurityProtocol.logMessage request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return log(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      public virtual global::SecurityProtocol.nullMessage log(global::SecurityProtocol.logMessage request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_log, null, options, request);
      }
      public virtual grpc::AsyncUnaryCall<global::SecurityProtocol.nullMessage> logAsync(global::SecurityProtocol.logMessage request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return logAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      public virtual grpc::AsyncUnaryCall<global::SecurityProtocol.nullMessage> logAsync(global::SecurityProtocol.logMessage request, grpc::CallOptions options)
      {
        return CallInvoker.AsyncUnaryCall(__Method_log, null, options, request);
      }
      /// <summary>Creates a new instance of client from given <c>ClientBaseConfiguration</c>.</summary>
      protected override HostServiceClient NewInstance(ClientBaseConfiguration configuration)
      {
        return new HostServiceClient(configuration);
      }
    }

    /// <summary>Creates service definition that can be registered with a server</summary>
    /// <param name="serviceImpl">An object implementing the server-side handling logic.</param>
    public static grpc::ServerServiceDefinition BindService(HostServiceBase serviceImpl)
    {
      return grpc::ServerServiceDefinition.CreateBuilder()
          .AddMethod(__Method_setAgentPort, serviceImpl.setAgentPort)
          .AddMethod(__Method_log, serviceImpl.log).Build();
    }

    /// <summary>Register service method with existing server</summary>
    /// <param name="serviceBinder">Service methods will be bound by calling <c>AddMethod</c> on this object.</param>
    /// <param name="serviceImpl">An object implementing the server-side handling logic.</param>
    public static void BindService(grpc::ServiceBinderBase serviceBinder, HostServiceBase serviceImpl)
    {
      serviceBinder.AddMethod(__Method_setAgentPort, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::SecurityProtocol.agentPort, global::SecurityProtocol.nullMessage>(serviceImpl.setAgentPort));
      serviceBinder.AddMethod(__Method_log, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::SecurityProtocol.logMessage, global::SecurityProtocol.nullMessage>(serviceImpl.log));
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

    #if !GRPC_DISABLE_FAST_SERIALIZATION
    static class __Helper_MessageCache<T>
    {
      public static readonly bool IsBufferMessage = global::System.Reflection.IntrospectionExtensions.GetTypeInfo(typeof(global::Google.Protobuf.IBufferMessage)).IsAssignableFrom(typeof(T));
    }
    #endif
  }
  public static partial class AgentService
  {
    static readonly string __ServiceName = "SecurityProtocol.AgentService";

    static readonly grpc::Marshaller<global::SecurityProtocol.executionEnvironment> __Marshaller_executionEnvironment = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::SecurityProtocol.executionEnvironment.Parser));
    static readonly grpc::Marshaller<global::SecurityProtocol.nullMessage> __Marshaller_nullMessage = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::SecurityProtocol.nullMessage.Parser));
    static readonly grpc::Marshaller<global::SecurityProtocol.authenticateRequest> __Marshaller_SecurityProtocol_authenticateRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::SecurityProtocol.authenticateRequest.Parser));
    static readonly grpc::Marshaller<global::SecurityProtocol.authenticateResponse> __Marshaller_SecurityProtocol_authenticateResponse = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::SecurityProtocol.authenticateResponse.Parser));
    static readonly grpc::Marshaller<global::SecurityProtocol.authorizationRequest> __Marshaller_SecurityProtocol_authorizationRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::SecurityProtocol.authorizationRequest.Parser));
    static readonly grpc::Marshaller<global::SecurityProtocol.authorizationResponse> __Marshaller_SecurityProtocol_authorizationResponse = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::SecurityProtocol.authorizationResponse.Parser));
    static readonly grpc::Marshaller<global::SecurityProtocol.secretInfoResponse> __Marshaller_SecurityProtocol_secretInfoResponse = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::SecurityProtocol.secretInfoResponse.Parser));
    static readonly grpc::Marshaller<global::SecurityProtocol.vaultInfoResponse> __Marshaller_SecurityProtocol_vaultInfoResponse = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::SecurityProtocol.vaultInfoResponse.Parser));
    static readonly grpc::Marshaller<global::SecurityProtocol.setSecretRequest> __Marshaller_SecurityProtocol_setSecretRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::SecurityProtocol.setSecretRequest.Parser));

    static readonly grpc::Method<global::SecurityProtocol.executionEnvironment, global::SecurityProtocol.nullMessage> __Method_setEnvironment = new grpc::Method<global::SecurityProtocol.executionEnvironment, global::SecurityProtocol.nullMessage>(
        grpc::MethodType.Unary,
        __ServiceName,
        "setEnvironment",
        __Marshaller_executionEnvironment,
        __Marshaller_nullMessage);

    static readonly grpc::Method<global::SecurityProtocol.authenticateRequest, global::SecurityProtocol.authenticateResponse> __Method_authenticate = new grpc::Method<global::SecurityProtocol.authenticateRequest, global::SecurityProtocol.authenticateResponse>(
        grpc::MethodType.Unary,
        __ServiceName,
        "authenticate",
        __Marshaller_SecurityProtocol_authenticateRequest,
        __Marshaller_SecurityProtocol_authenticateResponse);

    static readonly grpc::Method<global::SecurityProtocol.authorizationRequest, global::SecurityProtocol.authorizationResponse> __Method_authorize = new grpc::Method<global::SecurityProtocol.authorizationRequest, global::SecurityProtocol.authorizationResponse>(
        grpc::MethodType.Unary,
        __ServiceName,
        "authorize",
        __Marshaller_SecurityProtocol_authorizationRequest,
        __Marshaller_SecurityProtocol_authorizationResponse);

    static readonly grpc::Method<global::SecurityProtocol.nullMessage, global::SecurityProtocol.secretInfoResponse> __Method_getSecretInfo = new grpc::Method<global::SecurityProtocol.nullMessage, global::SecurityProtocol.secretInfoResponse>(
        grpc::MethodType.Unary,
        __ServiceName,
        "getSecretInfo",
        __Marshaller_nullMessage,
        __Marshaller_SecurityProtocol_secretInfoResponse);

    static readonly grpc::Method<global::SecurityProtocol.nullMessage, global::SecurityProtocol.vaultInfoResponse> __Method_getVaultInfo = new grpc::Method<global::SecurityProtocol.nullMessage, global::SecurityProtocol.vaultInfoResponse>(
        grpc::MethodType.Unary,
        __ServiceName,
        "getVaultInfo",
        __Marshaller_nullMessage,
        __Marshaller_SecurityProtocol_vaultInfoResponse);

    static readonly grpc::Method<global::SecurityProtocol.setSecretRequest, global::SecurityProtocol.nullMessage> __Method_setSecret = new grpc::Method<global::SecurityProtocol.setSecretRequest, global::SecurityProtocol.nullMessage>(
        grpc::MethodType.Unary,
        __ServiceName,
        "setSecret",
        __Marshaller_SecurityProtocol_setSecretRequest,
        __Marshaller_nullMessage);

    /// <summary>Service descriptor</summary>
    public static global::Google.Protobuf.Reflection.ServiceDescriptor Descriptor
    {
      get { return global::SecurityProtocol.SecurityReflection.Descriptor.Services[1]; }
    }

    /// <summary>Base class for server-side implementations of AgentService</summary>
    [grpc::BindServiceMethod(typeof(AgentService), "BindService")]
    public abstract partial class AgentServiceBase
    {
      public virtual global::System.Threading.Tasks.Task<global::SecurityProtocol.nullMessage> setEnvironment(global::SecurityProtocol.executionEnvironment request, grpc::ServerCallContext context)
      {
        throw new grpc::RpcException(new grpc::Status(grpc::StatusCode.Unimplemented, ""));
      }

      public virtual global::System.Threading.Tasks.Task<global::SecurityProtocol.authenticateResponse> authenticate(global::SecurityProtocol.authenticateRequest request, grpc::ServerCallContext context)
      {
        throw new grpc::RpcException(new grpc::Status(grpc::StatusCode.Unimplemented, ""));
      }

      public virtual global::System.Threading.Tasks.Task<global::SecurityProtocol.authorizationResponse> authorize(global::SecurityProtocol.authorizationRequest request, grpc::ServerCallContext context)
      {
        throw new grpc::RpcException(new grpc::Status(grpc::StatusCode.Unimplemented, ""));
      }

      public virtual global::System.Threading.Tasks.Task<global::SecurityProtocol.secretInfoResponse> getSecretInfo(global::SecurityProtocol.nullMessage request, grpc::ServerCallContext context)
      {
        throw new grpc::RpcException(new grpc::Status(grpc::StatusCode.Unimplemented, ""));
      }

      public virtual global::System.Threading.Tasks.Task<global::SecurityProtocol.vaultInfoResponse> getVaultInfo(global::SecurityProtocol.nullMessage request, grpc::ServerCallContext context)
      {
        throw new grpc::RpcException(new grpc::Status(grpc::StatusCode.Unimplemented, ""));
      }

      public virtual global::System.Threading.Tasks.Task<global::SecurityProtocol.nullMessage> setSecret(global::SecurityProtocol.setSecretRequest request, grpc::ServerCallContext context)
      {
        throw new grpc::RpcException(new grpc::Status(grpc::StatusCode.Unimplemented, ""));
      }
    }

    /// <summary>Client for AgentService</summary>
    public partial class AgentServiceClient : grpc::ClientBase<AgentServiceClient>
    {
      /// <summary>Creates a new client for AgentService</summary>
      /// <param name="channel">The channel to use to make remote calls.</param>
      public AgentServiceClient(grpc::ChannelBase channel) : base(channel)
      {
      }
      /// <summary>Creates a new client for AgentService that uses a custom <c>CallInvoker</c>.</summary>
      /// <param name="callInvoker">The callInvoker to use to make remote calls.</param>
      public AgentServiceClient(grpc::CallInvoker callInvoker) : base(callInvoker)
      {
      }
      /// <summary>Protected parameterless constructor to allow creation of test doubles.</summary>
      protected AgentServiceClient() : base()
      {
      }
      /// <summary>Protected constructor to allow creation of configured clients.</summary>
      /// <param name="configuration">The client configuration.</param>
      protected AgentServiceClient(ClientBaseConfiguration configuration) : base(configuration)
      {
      }

      public virtual global::SecurityProtocol.nullMessage setEnvironment(global::SecurityProtocol.executionEnvironment request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return setEnvironment(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      public virtual global::SecurityProtocol.nullMessage setEnvironment(global::SecurityProtocol.executionEnvironment request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_setEnvironment, null, options, request);
      }
      public virtual grpc::AsyncUnaryCall<global::SecurityProtocol.nullMessage> setEnvironmentAsync(global::SecurityProtocol.executionEnvironment request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return setEnvironmentAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      public virtual grpc::AsyncUnaryCall<global::SecurityProtocol.nullMessage> setEnvironmentAsync(global::SecurityProtocol.executionEnvironment request, grpc::CallOptions options)
      {
        return CallInvoker.AsyncUnaryCall(__Method_setEnvironment, null, options, request);
      }
      public virtual global::SecurityProtocol.authenticateResponse authenticate(global::SecurityProtocol.authenticateRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return authenticate(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      public virtual global::SecurityProtocol.authenticateResponse authenticate(global::SecurityProtocol.authenticateRequest request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_authenticate, null, options, request);
      }
      public virtual grpc::AsyncUnaryCall<global::SecurityProtocol.authenticateResponse> authenticateAsync(global::SecurityProtocol.authenticateRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return authenticateAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      public virtual grpc::AsyncUnaryCall<global::SecurityProtocol.authenticateResponse> authenticateAsync(global::SecurityProtocol.authenticateRequest request, grpc::CallOptions options)
      {
        return CallInvoker.AsyncUnaryCall(__Method_authenticate, null, options, request);
      }
      public virtual global::SecurityProtocol.authorizationResponse authorize(global::SecurityProtocol.authorizationRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return authorize(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      public virtual global::SecurityProtocol.authorizationResponse authorize(global::SecurityProtocol.authorizationRequest request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_authorize, null, options, request);
      }
      public virtual grpc::AsyncUnaryCall<global::SecurityProtocol.authorizationResponse> authorizeAsync(global::SecurityProtocol.authorizationRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return authorizeAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      public virtual grpc::AsyncUnaryCall<global::SecurityProtocol.authorizationResponse> authorizeAsync(global::SecurityProtocol.authorizationRequest request, grpc::CallOptions options)
      {
        return CallInvoker.AsyncUnaryCall(__Method_authorize, null, options, request);
      }
      public virtual global::SecurityProtocol.secretInfoResponse getSecretInfo(global::SecurityProtocol.nullMessage request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return getSecretInfo(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      public virtual global::SecurityProtocol.secretInfoResponse getSecretInfo(global::SecurityProtocol.nullMessage request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_getSecretInfo, null, options, request);
      }
      public virtual grpc::AsyncUnaryCall<global::SecurityProtocol.secretInfoResponse> getSecretInfoAsync(global::SecurityProtocol.nullMessage request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return getSecretInfoAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      public virtual grpc::AsyncUnaryCall<global::SecurityProtocol.secretInfoResponse> getSecretInfoAsync(global::SecurityProtocol.nullMessage request, grpc::CallOptions options)
      {
        return CallInvoker.AsyncUnaryCall(__Method_getSecretInfo, null, options, request);
      }
      public virtual global::SecurityProtocol.vaultInfoResponse getVaultInfo(global::SecurityProtocol.nullMessage request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return getVaultInfo(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      public virtual global::SecurityProtocol.vaultInfoResponse getVaultInfo(global::SecurityProtocol.nullMessage request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_getVaultInfo, null, options, request);
      }
      public virtual grpc::AsyncUnaryCall<global::SecurityProtocol.vaultInfoResponse> getVaultInfoAsync(global::SecurityProtocol.nullMessage request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return getVaultInfoAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      public virtual grpc::AsyncUnaryCall<global::SecurityProtocol.vaultInfoResponse> getVaultInfoAsync(global::SecurityProtocol.nullMessage request, grpc::CallOptions options)
      {
        return CallInvoker.AsyncUnaryCall(__Method_getVaultInfo, null, options, request);
      }
      public virtual global::SecurityProtocol.nullMessage setSecret(global::SecurityProtocol.setSecretRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return setSecret(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      public virtual global::SecurityProtocol.nullMessage setSecret(global::SecurityProtocol.setSecretRequest request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_setSecret, null, options, request);
      }
      public virtual grpc::AsyncUnaryCall<global::SecurityProtocol.nullMessage> setSecretAsync(global::SecurityProtocol.setSecretRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return setSecretAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      public virtual grpc::AsyncUnaryCall<global::SecurityProtocol.nullMessage> setSecretAsync(global::SecurityProtocol.setSecretRequest request, grpc::CallOptions options)
      {
        return CallInvoker.AsyncUnaryCall(__Method_setSecret, null, options, request);
      }
      /// <summary>Creates a new instance of client from given <c>ClientBaseConfiguration</c>.</summary>
      protected override AgentServiceClient NewInstance(ClientBaseConfiguration configuration)
      {
        return new AgentServiceClient(configuration);
      }
    }

    /// <summary>Creates service definition that can be registered with a server</summary>
    /// <param name="serviceImpl">An object implementing the server-side handling logic.</param>
    public static grpc::ServerServiceDefinition BindService(AgentServiceBase serviceImpl)
    {
      return grpc::ServerServiceDefinition.CreateBuilder()
          .AddMethod(__Method_setEnvironment, serviceImpl.setEnvironment)
          .AddMethod(__Method_authenticate, serviceImpl.authenticate)
          .AddMethod(__Method_authorize, serviceImpl.authorize)
          .AddMethod(__Method_getSecretInfo, serviceImpl.getSecretInfo)
          .AddMethod(__Method_getVaultInfo, serviceImpl.getVaultInfo)
          .AddMethod(__Method_setSecret, serviceImpl.setSecret).Build();
    }

    /// <summary>Register service method with existing server</summary>
    /// <param name="serviceBinder">Service methods will be bound by calling <c>AddMethod</c> on this object.</param>
    /// <param name="serviceImpl">An object implementing the server-side handling logic.</param>
    public static void BindService(grpc::ServiceBinderBase serviceBinder, AgentServiceBase serviceImpl)
    {
      serviceBinder.AddMethod(__Method_setEnvironment, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::SecurityProtocol.executionEnvironment, global::SecurityProtocol.nullMessage>(serviceImpl.setEnvironment));
      serviceBinder.AddMethod(__Method_authenticate, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::SecurityProtocol.authenticateRequest, global::SecurityProtocol.authenticateResponse>(serviceImpl.authenticate));
      serviceBinder.AddMethod(__Method_authorize, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::SecurityProtocol.authorizationRequest, global::SecurityProtocol.authorizationResponse>(serviceImpl.authorize));
      serviceBinder.AddMethod(__Method_getSecretInfo, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::SecurityProtocol.nullMessage, global::SecurityProtocol.secretInfoResponse>(serviceImpl.getSecretInfo));
      serviceBinder.AddMethod(__Method_getVaultInfo, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::SecurityProtocol.nullMessage, global::SecurityProtocol.vaultInfoResponse>(serviceImpl.getVaultInfo));
      serviceBinder.AddMethod(__Method_setSecret, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::SecurityProtocol.setSecretRequest, global::SecurityProtocol.nullMessage>(serviceImpl.setSecret));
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

    #if !GRPC_DISABLE_FAST_SERIALIZATION
    static class __Helper_MessageCache<T>
    {
      public static readonly bool IsBufferMessage = global::System.Reflection.IntrospectionExtensions.GetTypeInfo(typeof(global::Google.Protobuf.IBufferMessage)).IsAssignableFrom(typeof(T));
    }
    #endif
  }
}
#endregion
