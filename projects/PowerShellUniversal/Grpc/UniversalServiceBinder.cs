using System.ComponentModel;
using System.Reflection;
using ProtoBuf.Grpc.Configuration;

namespace PowerShellUniversal.Services
{
    /// <summary>
    /// The binder of the code-first gRPC services (servers and clients alike): the default rules,
    /// except that methods marked [Browsable(false)] are not exposed as operations, as the
    /// registrar's binder and the module's client binder treat them.
    /// </summary>
    public class UniversalServiceBinder : ServiceBinder
    {
        public override bool IsOperationContract(MethodInfo method, out string name)
        {
            if (method.GetCustomAttribute<BrowsableAttribute>()?.Browsable == false)
            {
                name = null;
                return false;
            }

            return base.IsOperationContract(method, out name);
        }
    }
}
