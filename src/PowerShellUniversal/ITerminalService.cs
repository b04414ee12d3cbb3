/*
 * Three service operations: start an instance from a Terminal, stop an instance, and execute a
 * command whose reply is a StringRequest.
 */
using System.ServiceModel;
using System.Threading.Tasks;

namespace PowerShellUniversal
{
    [ServiceContract]
    public interface ITerminalService
    {
        [OperationContract]
        ValueTask<TerminalInstance> StartTerminalInstanceAsync(Terminal terminal);

        [OperationContract]
        ValueTask StopTerminalInstanceAsync(TerminalInstance instance);

        [OperationContract]
        ValueTask<StringRequest> ExecuteCommandAsync(TerminalCommand command);
    }
}
