/*
 * Declares a gRPC service with five unary calls (setAgentPort, write, reportProgress,
 * reportRunspace and requestFeedback) and gives both a client and a server the pieces to use it.
 * Static marshallers turn each protobuf message type into bytes and back through the two helper
 * methods at the end of the class. Static Method descriptors pair each call name with its request
 * and response marshallers under one service name. The nested client sends calls through these
 * descriptors, and BindService attaches an implementation of the abstract base to the same
 * descriptors, so both ends agree on names and encodings.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using Google.Protobuf;
using Grpc.Core;
using grpc = global::Grpc.Core;

namespace UniversalAutomationProtocol
{
    #region Client
    /// <summary>
    /// Static field initializers run in textual order, so the service name and the marshallers are
    /// declared before the Method descriptors that read them; moving a Method field above a
    /// marshaller it uses would leave that descriptor holding a null marshaller.
    /// </summary>
    public static class UniversalDashboardClientService
    {
        /// <summary>
        /// gRPC joins this name with each method name to form the call path, for example
        /// "/UniversalAutomationProtocol.UniversalDashboardClientService/write", and client and
        /// server must use the same string for calls to match.
        /// </summary>
        static readonly string __ServiceName = "UniversalAutomationProtocol.UniversalDashboardClientService";

        /// <summary>
        /// Each marshaller pairs the shared serializer helper with a lambda that passes the message
        /// type's static Parser to the generic deserializer helper, so one pair of helpers serves
        /// every message type.
        /// </summary>
        static readonly Marshaller<global::UniversalAutomationProtocol.agentPort> __Marshaller_agentPort = Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::UniversalAutomationProtocol.agentPort.Parser));
        /// <summary>
        /// nullMessage is the response type of four of the five calls, so this one marshaller is
        /// shared by all of their descriptors.
        /// </summary>
        static readonly Marshaller<global::UniversalAutomationProtocol.nullMessage> __Marshaller_nullMessage = Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::UniversalAutomationProtocol.nullMessage.Parser));
        static readonly Marshaller<global::UniversalAutomationProtocol.writeHostRequest> __Marshaller_UniversalAutomationProtocol_writeHostRequest = Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::UniversalAutomationProtocol.writeHostRequest.Parser));
        static readonly Marshaller<global::UniversalAutomationProtocol.reportProgressRequest> __Marshaller_UniversalAutomationProtocol_reportProgressRequest = Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::UniversalAutomationProtocol.reportProgressRequest.Parser));
        static readonly Marshaller<global::UniversalAutomationProtocol.reportRunspaceRequest> __Marshaller_UniversalAutomationProtocol_reportRunspaceRequest = Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::UniversalAutomationProtocol.reportRunspaceRequest.Parser));
        static readonly Marshaller<global::UniversalAutomationProtocol.requestFeedbackRequest> __Marshaller_UniversalAutomationProtocol_requestFeedbackRequest = Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::UniversalAutomationProtocol.requestFeedbackRequest.Parser));
        /// <summary>
        /// requestFeedbackResponse is the only response type here other than nullMessage, and only
        /// the requestFeedback descriptor uses it.
        /// </summary>
        static readonly Marshaller<global::UniversalAutomationProtocol.requestFeedbackResponse> __Marshaller_UniversalAutomationProtocol_requestFeedbackResponse = Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::UniversalAutomationProtocol.requestFeedbackResponse.Parser));

        /// <summary>
        /// A Unary descriptor means exactly one request message and one response message per call;
        /// the client and BindService both use this same instance.
        /// </summary>
        static readonly Method<global::UniversalAutomationProtocol.agentPort, global::UniversalAutomationProtocol.nullMessage> __Method_setAgentPort = new Method<global::UniversalAutomationProtocol.agentPort, global::UniversalAutomationProtocol.nullMessage>(
            MethodType.Unary,
            __ServiceName,
            "setAgentPort",
            __Marshaller_agentPort,
            __Marshaller_nullMessage);

        /// <summary>
        /// Uses the same service name as every other descriptor, with the writeHostRequest
        /// marshaller on the request side and the shared nullMessage marshaller for the response.
        /// </summary>
        static readonly Method<global::UniversalAutomationProtocol.writeHostRequest, global::UniversalAutomationProtocol.nullMessage> __Method_write = new Method<global::UniversalAutomationProtocol.writeHostRequest, global::UniversalAutomationProtocol.nullMessage>(
            MethodType.Unary,
            __ServiceName,
            "write",
            __Marshaller_UniversalAutomationProtocol_writeHostRequest,
            __Marshaller_nullMessage);

        /// <summary>
        /// Like write, this reports one request and receives only a nullMessage back.
        /// </summary>
        static readonly Method<global::UniversalAutomationProtocol.reportProgressRequest, global::UniversalAutomationProtocol.nullMessage> __Method_reportProgress = new Method<global::UniversalAutomationProtocol.reportProgressRequest, global::UniversalAutomationProtocol.nullMessage>(
            MethodType.Unary,
            __ServiceName,
            "reportProgress",
            __Marshaller_UniversalAutomationProtocol_reportProgressRequest,
            __Marshaller_nullMessage);

        /// <summary>
        /// Follows the same pattern, with reportRunspaceRequest as the request type.
        /// </summary>
        static readonly Method<global::UniversalAutomationProtocol.reportRunspaceRequest, global::UniversalAutomationProtocol.nullMessage> __Method_reportRunspace = new Method<global::UniversalAutomationProtocol.reportRunspaceRequest, global::UniversalAutomationProtocol.nullMessage>(
            MethodType.Unary,
            __ServiceName,
            "reportRunspace",
            __Marshaller_UniversalAutomationProtocol_reportRunspaceRequest,
            __Marshaller_nullMessage);

        /// <summary>
        /// This is the only call whose reply carries a message type other than nullMessage, so
        /// callers of requestFeedback receive data back.
        /// </summary>
        static readonly Method<global::UniversalAutomationProtocol.requestFeedbackRequest, global::UniversalAutomationProtocol.requestFeedbackResponse> __Method_requestFeedback = new Method<global::UniversalAutomationProtocol.requestFeedbackRequest, global::UniversalAutomationProtocol.requestFeedbackResponse>(
            MethodType.Unary,
            __ServiceName,
            "requestFeedback",
            __Marshaller_UniversalAutomationProtocol_requestFeedbackRequest,
            __Marshaller_UniversalAutomationProtocol_requestFeedbackResponse);

        // Service descriptor
        public static global::Google.Protobuf.Reflection.ServiceDescriptor Descriptor
        {
            // Index 0 takes the first service listed in the generated file descriptor; the value
            // matches this service only while it keeps that position in the protocol definition.
            get { return global::UniversalAutomationProtocol.ProtocolReflection.Descriptor.Services[0]; }
        }

        // Base class for server-side implementation of UniversalDashboardClientService
        [global::Grpc.Core.BindServiceMethod(typeof(UniversalDashboardClientService), "BindService")]
        public abstract class UniversalDashboardClientServiceBase
        {
            /// <summary>
            /// Each default handler throws an RpcException with status Unimplemented, which gRPC
            /// sends to the caller as that status; a subclass overrides only the calls it supports,
            /// and any it leaves out fail this way.
            /// </summary>
            public virtual global::System.Threading.Tasks.Task<global::UniversalAutomationProtocol.nullMessage> setAgentPort(global::UniversalAutomationProtocol.agentPort request, grpc::ServerCallContext context)
            {
                throw new grpc::RpcException(new grpc::Status(grpc::StatusCode.Unimplemented, ""));
            }

            /// <summary>
            /// Override to handle write calls; the returned task's nullMessage becomes the reply.
            /// </summary>
            public virtual global::System.Threading.Tasks.Task<global::UniversalAutomationProtocol.nullMessage> write(global::UniversalAutomationProtocol.writeHostRequest request, grpc::ServerCallContext context)
            {
                throw new grpc::RpcException(new grpc::Status(grpc::StatusCode.Unimplemented, ""));
            }

            public virtual global::System.Threading.Tasks.Task<global::UniversalAutomationProtocol.nullMessage> reportProgress(global::UniversalAutomationProtocol.reportProgressRequest request, grpc::ServerCallContext context)
            {
                throw new grpc::RpcException(new grpc::Status(grpc::StatusCode.Unimplemented, ""));
            }

            public virtual global::System.Threading.Tasks.Task<global::UniversalAutomationProtocol.nullMessage> reportRunspace(global::UniversalAutomationProtocol.reportRunspaceRequest request, grpc::ServerCallContext context)
            {
                throw new grpc::RpcException(new grpc::Status(grpc::StatusCode.Unimplemented, ""));
            }

            /// <summary>
            /// Unlike the other handlers, an override of requestFeedback must produce a
            /// requestFeedbackResponse, which is sent back to the client.
            /// </summary>
            public virtual global::System.Threading.Tasks.Task<global::UniversalAutomationProtocol.requestFeedbackResponse> requestFeedback(global::UniversalAutomationProtocol.requestFeedbackRequest request, grpc::ServerCallContext context)
            {
                throw new grpc::RpcException(new grpc::Status(grpc::StatusCode.Unimplemented, ""));
            }

        }

        // Client for UniversalDashboardClientService
        public class UniversalDashboardClientServiceClient : grpc::ClientBase<UniversalDashboardClientServiceClient>
        {
            /// <summary>Creates a new client for UniversalDashboardClientService</summary>
            /// <param name="channel">The channel to use to make remote calls.</param>
            public UniversalDashboardClientServiceClient(grpc::ChannelBase channel) : base(channel)
            {
            }
            /// <summary>Creates a new client for UniversalDashboardClientService that uses a custom <c>CallInvoker</c>.</summary>
            /// <param name="callInvoker">The callInvoker to use to make remote calls.</param>
            public UniversalDashboardClientServiceClient(grpc::CallInvoker callInvoker) : base(callInvoker)
            {
            }
            /// <summary>Protected parameterless constructor to allow creation of test doubles.</summary>
            protected UniversalDashboardClientServiceClient() : base()
            {
            }
            /// <summary>Protected constructor to allow creation of configured clients.</summary>
            /// <param name="configuration">The client configuration.</param>
            protected UniversalDashboardClientServiceClient(ClientBaseConfiguration configuration) : base(configuration)
            {
            }

            /// <summary>
            /// Packs the optional headers, deadline and cancellation token into one CallOptions and
            /// forwards to the overload below; a null deadline means the call has no deadline.
            /// </summary>
            public virtual global::UniversalAutomationProtocol.nullMessage setAgentPort(global::UniversalAutomationProtocol.agentPort request, grpc::Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default(CancellationToken))
            {
                return setAgentPort(request, new grpc::CallOptions(headers, deadline, cancellationToken));
            }
            public virtual global::UniversalAutomationProtocol.nullMessage setAgentPort(global::UniversalAutomationProtocol.agentPort request, grpc::CallOptions options)
            {
                // BlockingUnaryCall holds the calling thread until the reply arrives and throws
                // RpcException if the call ends with a non-OK status; the null host argument
                // leaves the target to the channel.
                return CallInvoker.BlockingUnaryCall(__Method_setAgentPort, null, options, request);
            }
            /// <summary>
            /// The async form takes the same optional arguments and likewise folds them into
            /// CallOptions before forwarding.
            /// </summary>
            public virtual grpc::AsyncUnaryCall<global::UniversalAutomationProtocol.nullMessage> setAgentPortAsync(global::UniversalAutomationProtocol.agentPort request, grpc::Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default(CancellationToken))
            {
                return setAgentPortAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
            }
            public virtual grpc::AsyncUnaryCall<global::UniversalAutomationProtocol.nullMessage> setAgentPortAsync(global::UniversalAutomationProtocol.agentPort request, grpc::CallOptions options)
            {
                // AsyncUnaryCall returns at once; the reply is obtained by awaiting the returned
                // call or its ResponseAsync, and a failing status surfaces there as RpcException.
                return CallInvoker.AsyncUnaryCall(__Method_setAgentPort, null, options, request);
            }
            /// <summary>
            /// write, reportProgress and reportRunspace repeat the same four-overload pattern as
            /// setAgentPort, each bound to its own descriptor.
            /// </summary>
            public virtual global::UniversalAutomationProtocol.nullMessage write(global::UniversalAutomationProtocol.writeHostRequest request, grpc::Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default(CancellationToken))
            {
                return write(request, new grpc::CallOptions(headers, deadline, cancellationToken));
            }
            public virtual global::UniversalAutomationProtocol.nullMessage write(global::UniversalAutomationProtocol.writeHostRequest request, grpc::CallOptions options)
            {
                // Blocks until the server's nullMessage arrives or the call fails.
                return CallInvoker.BlockingUnaryCall(__Method_write, null, options, request);
            }
            public virtual grpc::AsyncUnaryCall<global::UniversalAutomationProtocol.nullMessage> writeAsync(global::UniversalAutomationProtocol.writeHostRequest request, grpc::Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default(CancellationToken))
            {
                return writeAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
            }
            public virtual grpc::AsyncUnaryCall<global::UniversalAutomationProtocol.nullMessage> writeAsync(global::UniversalAutomationProtocol.writeHostRequest request, grpc::CallOptions options)
            {
                // Same non-blocking path as setAgentPortAsync, bound to the write descriptor.
                return CallInvoker.AsyncUnaryCall(__Method_write, null, options, request);
            }
            public virtual global::UniversalAutomationProtocol.nullMessage reportProgress(global::UniversalAutomationProtocol.reportProgressRequest request, grpc::Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default(CancellationToken))
            {
                return reportProgress(request, new grpc::CallOptions(headers, deadline, cancellationToken));
            }
            public virtual global::UniversalAutomationProtocol.nullMessage reportProgress(global::UniversalAutomationProtocol.reportProgressRequest request, grpc::CallOptions options)
            {
                // Sends one progress report and waits for the empty acknowledgement.
                return CallInvoker.BlockingUnaryCall(__Method_reportProgress, null, options, request);
            }
            public virtual grpc::AsyncUnaryCall<global::UniversalAutomationProtocol.nullMessage> reportProgressAsync(global::UniversalAutomationProtocol.reportProgressRequest request, grpc::Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default(CancellationToken))
            {
                return reportProgressAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
            }
            public virtual grpc::AsyncUnaryCall<global::UniversalAutomationProtocol.nullMessage> reportProgressAsync(global::UniversalAutomationProtocol.reportProgressRequest request, grpc::CallOptions options)
            {
                return CallInvoker.AsyncUnaryCall(__Method_reportProgress, null, options, request);
            }
            public virtual global::UniversalAutomationProtocol.nullMessage reportRunspace(global::UniversalAutomationProtocol.reportRunspaceRequest request, grpc::Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default(CancellationToken))
            {
                return reportRunspace(request, new grpc::CallOptions(headers, deadline, cancellationToken));
            }
            public virtual global::UniversalAutomationProtocol.nullMessage reportRunspace(global::UniversalAutomationProtocol.reportRunspaceRequest request, grpc::CallOptions options)
            {
                // Blocks the caller like the other synchronous calls; use reportRunspaceAsync to
                // avoid holding the thread.
                return CallInvoker.BlockingUnaryCall(__Method_reportRunspace, null, options, request);
            }
            public virtual grpc::AsyncUnaryCall<global::UniversalAutomationProtocol.nullMessage> reportRunspaceAsync(global::UniversalAutomationProtocol.reportRunspaceRequest request, grpc::Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default(CancellationToken))
            {
                return reportRunspaceAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
            }
            public virtual grpc::AsyncUnaryCall<global::UniversalAutomationProtocol.nullMessage> reportRunspaceAsync(global::UniversalAutomationProtocol.reportRunspaceRequest request, grpc::CallOptions options)
            {
                return CallInvoker.AsyncUnaryCall(__Method_reportRunspace, null, options, request);
            }
            /// <summary>
            /// The only client call that returns data; its reply is a requestFeedbackResponse
            /// rather than a nullMessage.
            /// </summary>
            public virtual global::UniversalAutomationProtocol.requestFeedbackResponse requestFeedback(global::UniversalAutomationProtocol.requestFeedbackRequest request, grpc::Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default(CancellationToken))
            {
                return requestFeedback(request, new grpc::CallOptions(headers, deadline, cancellationToken));
            }
            public virtual global::UniversalAutomationProtocol.requestFeedbackResponse requestFeedback(global::UniversalAutomationProtocol.requestFeedbackRequest request, grpc::CallOptions options)
            {
                // Blocks until the server handler produces a requestFeedbackResponse, so the
                // thread waits as long as that handler takes, bounded only by any deadline in
                // options.
                return CallInvoker.BlockingUnaryCall(__Method_requestFeedback, null, options, request);
            }
            public virtual grpc::AsyncUnaryCall<global::UniversalAutomationProtocol.requestFeedbackResponse> requestFeedbackAsync(global::UniversalAutomationProtocol.requestFeedbackRequest request, grpc::Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default(CancellationToken))
            {
                return requestFeedbackAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
            }
            public virtual grpc::AsyncUnaryCall<global::UniversalAutomationProtocol.requestFeedbackResponse> requestFeedbackAsync(global::UniversalAutomationProtocol.requestFeedbackRequest request, grpc::CallOptions options)
            {
                // Awaiting the returned call yields the requestFeedbackResponse, or throws
                // RpcException on a failing status.
                return CallInvoker.AsyncUnaryCall(__Method_requestFeedback, null, options, request);
            }
            /// <summary>
            /// ClientBase calls this to build a new client of this concrete type from a
            /// configuration, so derived copies keep the call methods defined here.
            /// </summary>
            protected override UniversalDashboardClientServiceClient NewInstance(ClientBaseConfiguration configuration)
            {
                return new UniversalDashboardClientServiceClient(configuration);
            }
        }

        /// <summary>Creates service definition that can be registered with a server</summary>
        /// <param name="serviceImpl">An object implementing the server-side handling logic.</param>
        public static grpc::ServerServiceDefinition BindService(UniversalDashboardClientServiceBase serviceImpl)
        {
            // Registers each of the five calls with its handler and builds a definition to add to
            // a server; the method-group conversions need a non-null serviceImpl and fail with an
            // exception when it is null.
            return grpc::ServerServiceDefinition.CreateBuilder()
                .AddMethod(__Method_setAgentPort, serviceImpl.setAgentPort)
                .AddMethod(__Method_write, serviceImpl.write)
                .AddMethod(__Method_reportProgress, serviceImpl.reportProgress)
                .AddMethod(__Method_reportRunspace, serviceImpl.reportRunspace)
                .AddMethod(__Method_requestFeedback, serviceImpl.requestFeedback).Build();
        }

        /// <summary>Register service method with a service binder with or without implementation.</summary>
        /// <param name="serviceBinder">Service methods will be bound by calling <c>AddMethod</c> on this object.</param>
        /// <param name="serviceImpl">An object implementing the server-side handling logic.</param>
        public static void BindService(grpc::ServiceBinderBase serviceBinder, UniversalDashboardClientServiceBase serviceImpl)
        {
            // Unlike the builder overload, this one accepts a null serviceImpl and then registers
            // each descriptor with a null handler, so the binder still learns all five methods and
            // their marshallers without any implementation.
            serviceBinder.AddMethod(__Method_setAgentPort, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::UniversalAutomationProtocol.agentPort, global::UniversalAutomationProtocol.nullMessage>(serviceImpl.setAgentPort));
            serviceBinder.AddMethod(__Method_write, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::UniversalAutomationProtocol.writeHostRequest, global::UniversalAutomationProtocol.nullMessage>(serviceImpl.write));
            serviceBinder.AddMethod(__Method_reportProgress, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::UniversalAutomationProtocol.reportProgressRequest, global::UniversalAutomationProtocol.nullMessage>(serviceImpl.reportProgress));
            serviceBinder.AddMethod(__Method_reportRunspace, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::UniversalAutomationProtocol.reportRunspaceRequest, global::UniversalAutomationProtocol.nullMessage>(serviceImpl.reportRunspace));
            serviceBinder.AddMethod(__Method_requestFeedback, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::UniversalAutomationProtocol.requestFeedbackRequest, global::UniversalAutomationProtocol.requestFeedbackResponse>(serviceImpl.requestFeedback));
        }

        /// <summary>
        /// Message types that implement IBufferMessage are written straight into the transport's
        /// buffer writer after declaring their exact size, which avoids an extra array.
        /// SetPayloadLength has to come before GetBufferWriter, and Complete signals that the
        /// payload is finished. Other messages are serialized into a new byte array and handed over
        /// in one call.
        /// </summary>
        static void __Helper_SerializeMessage(IMessage message, SerializationContext context)
        {
            if (message is IBufferMessage) {
                context.SetPayloadLength(message.CalculateSize());
                message.WriteTo(context.GetBufferWriter());
                context.Complete();
                return;
            }
            context.Complete(message.ToByteArray());
        }

        static class __Helper_MessageCache<T>
        {
            /// <summary>
            /// A static field of a generic class is computed once per closed type T, so this
            /// reflection check runs once per message type instead of once per message.
            /// </summary>
            public static readonly bool IsBufferMessage = global::System.Reflection.IntrospectionExtensions.GetTypeInfo(typeof(IBufferMessage)).IsAssignableFrom(typeof(T));
        }

        /// <summary>
        /// Buffer-capable message types parse directly from the payload as a ReadOnlySequence
        /// without copying it. Others receive the payload copied into a new byte array first. The
        /// choice depends only on the type T, which is checked through the cached flag.
        /// </summary>
        static T __Helper_DeserializeMessage<T>(DeserializationContext context, MessageParser<T> parser) where T : IMessage<T>
        {
            if (__Helper_MessageCache<T>.IsBufferMessage) {
                return parser.ParseFrom(context.PayloadAsReadOnlySequence());
            }
            return parser.ParseFrom(context.PayloadAsNewBuffer());
        }

    }
}
#endregion
