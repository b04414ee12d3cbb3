// Stand-in for the protobuf-net.Grpc.Native package, which the package feed does not serve. It holds
// only what the callers use: AddCodeFirst, binding a code-first service object (an interface marked
// [ServiceContract]) to a Grpc.Core server through protobuf-net.Grpc's ServerBinder.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Grpc.Core;
using Grpc.Core.Interceptors;
using ProtoBuf.Grpc.Configuration;

namespace ProtoBuf.Grpc.Server;

public static class ServiceDefinitionCollectionExtensions
{
    /// <summary>
    /// Adds the operations of <typeparamref name="TService"/>, served by <paramref name="service"/>,
    /// to the server and returns how many were bound.
    /// </summary>
    public static int AddCodeFirst<TService>(this global::Grpc.Core.Server.ServiceDefinitionCollection services, TService service,
        BinderConfiguration binderConfiguration = null, TextWriter log = null, IEnumerable<Interceptor> interceptors = null) where TService : class
    {
        var builder = ServerServiceDefinition.CreateBuilder();
        var count = new NativeServerBinder(log).Bind(builder, binderConfiguration, service);
        var definition = builder.Build();
        if (interceptors != null)
        {
            definition = definition.Intercept(interceptors.ToArray());
        }

        services.Add(definition);
        return count;
    }

    private sealed class NativeServerBinder : ServerBinder
    {
        private readonly TextWriter _log;

        public NativeServerBinder(TextWriter log) => _log = log;

        protected override bool TryBind<TService, TRequest, TResponse>(ServiceBindContext bindContext, Method<TRequest, TResponse> method, MethodStub<TService> stub)
        {
            var builder = (ServerServiceDefinition.Builder)bindContext.State;
            switch (method.Type)
            {
                case MethodType.Unary:
                    builder.AddMethod(method, stub.CreateDelegate<UnaryServerMethod<TRequest, TResponse>>());
                    return true;
                case MethodType.ClientStreaming:
                    builder.AddMethod(method, stub.CreateDelegate<ClientStreamingServerMethod<TRequest, TResponse>>());
                    return true;
                case MethodType.ServerStreaming:
                    builder.AddMethod(method, stub.CreateDelegate<ServerStreamingServerMethod<TRequest, TResponse>>());
                    return true;
                case MethodType.DuplexStreaming:
                    builder.AddMethod(method, stub.CreateDelegate<DuplexStreamingServerMethod<TRequest, TResponse>>());
                    return true;
                default:
                    return false;
            }
        }

        protected override void OnWarn(string message, object[] args = null) => _log?.WriteLine(message, args ?? System.Array.Empty<object>());

        protected override void OnError(string message, object[] args = null) => _log?.WriteLine(message, args ?? System.Array.Empty<object>());
    }
}
