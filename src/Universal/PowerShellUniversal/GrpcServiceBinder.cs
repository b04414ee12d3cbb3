/*
 * Hides methods marked [Browsable(false)] from gRPC operation binding and leaves every other
 * method to the default protobuf-net check.
 */
using ProtoBuf.Grpc;
using ProtoBuf.Grpc.Configuration;
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Principal;

namespace PowerShellUniversal
{
    class GrpcServiceBinder : ServiceBinder
    {
        public override bool IsOperationContract(System.Reflection.MethodInfo method, out string name)
        {
            if (method.GetCustomAttribute<System.ComponentModel.BrowsableAttribute>()?.Browsable == false)
            {
                // An out parameter must be assigned even when the method is rejected.
                name = null;
                return false;
            }
            return base.IsOperationContract(method, out name);
        }
    }
}
