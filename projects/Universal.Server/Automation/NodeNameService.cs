using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace PowerShellUniversal.Automation;

/// <summary>
/// The node's name is the NodeName setting, or the machine name when it is empty. Its job queue
/// is that name in lower case with letters and digits only (as MachineQueueAttribute puts jobs on
/// it), and a schedule's recurring job id carries the node's name.
/// </summary>
[Service(typeof(INodeNameService), ServiceLifetime.Singleton)]
public class NodeNameService : INodeNameService
{
    private readonly IConfiguration _configuration;

    public NodeNameService(IConfiguration configuration)
    {
        _configuration = configuration;
    }

    public string GetNodeName()
    {
        var name = _configuration["NodeName"];
        return string.IsNullOrEmpty(name) ? Environment.MachineName : name;
    }

    public string GetScheduleId(Schedule schedule) => $"{GetNodeName()}_{schedule.Id}";

    public string GetQueueName() => new string(GetNodeName().ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
}
