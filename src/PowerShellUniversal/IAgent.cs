/*
 * Service contract with two calls that return no value: one sets agent information and one sends
 * an agent log message.
 */
using ProtoBuf;
using System.ServiceModel;
using System.Threading.Tasks;

namespace PowerShellUniversal
{
    [ServiceContract]
    public interface IAgent
    {
        ValueTask SetAgentInformation(AgentInformation agentInformation);
        ValueTask Log(AgentLogMessage logMessage);
    }
}
