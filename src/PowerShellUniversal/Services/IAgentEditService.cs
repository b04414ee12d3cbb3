/*
 * Agent editing. A request is sent either whole or streamed. The streaming call reports each
 * AgentEditUpdate through a Task-returning callback and also yields a final response.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace PowerShellUniversal.Services;

public enum AgentEditFileChangeKind
{
    Added,
    Changed,
    Deleted,
    Moved
}

public enum AgentEditUpdateKind
{
    Status,
    ToolCall,
    ToolResult,
    ResponseChunk
}

public interface IAgentEditService
{
    Task<AgentEditResponse> SendAsync(AgentEditRequest request, CancellationToken cancellationToken = default);

    Task<AgentEditResponse> SendStreamingAsync(AgentEditRequest request,
        Func<AgentEditUpdate, CancellationToken, Task> onUpdate,
        CancellationToken cancellationToken = default);
}
