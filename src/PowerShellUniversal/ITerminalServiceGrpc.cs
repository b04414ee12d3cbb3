/*
 * Terminal service contract that takes an environment configuration and runs or completes commands
 * through one request/response pair. It also offers two history reads, each returned as a list of
 * StringRequest.
 */
using System.Collections.Generic;
using System.ServiceModel;
using System.Threading.Tasks;

namespace PowerShellUniversal;

[ServiceContract]
public interface ITerminalServiceGrpc
{
    ValueTask SetEnvironment(EnvironmentConfig config);
    ValueTask<TerminalCommandResponse> CompleteCommandAsync(TerminalCommandRequest request);
    ValueTask<TerminalCommandResponse> ExecuteCommandAsync(TerminalCommandRequest request);
    ValueTask<IEnumerable<StringRequest>> GetHistoryAsync();
    ValueTask<IEnumerable<StringRequest>> GetCommandHistoryAsync();
}
