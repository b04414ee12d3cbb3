/*
 * A thin wrapper that passes serialization and generic deserialization straight to Elsa's activity
 * serializer and adds no behavior of its own.
 */
using Elsa.Workflows;

namespace PowerShellUniversal.Workflows;

public class WorkflowSerializer
{
    private IActivitySerializer _activitySerializer;

    public WorkflowSerializer(IActivitySerializer activitySerializer)
    {
        _activitySerializer = activitySerializer;
    }

    public string Serialize(object obj)
    {
        return _activitySerializer.Serialize(obj);
    }

    public T Deserialize<T>(string data)
    {
        return _activitySerializer.Deserialize<T>(data);
    }
}
