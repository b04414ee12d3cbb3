// Stand-in for the Elsa workflow library, written from this code base's calls: the activity model and the built-in activities.
using System.Runtime.ExceptionServices;
using System.Text.Json.Serialization;
using Elsa.Workflows.Activities.Flowchart.Models;
using Elsa.Workflows.Models;

namespace Elsa.Workflows
{
    public enum ActivityKind { Action }

    public enum ActivityStatus { Pending, Running, Completed, Canceled, Faulted }

    public enum WorkflowStatus { Running, Finished }

    public enum WorkflowSubStatus { Executing, Suspended, Finished, Faulted }

    public interface IActivity
    {
        string Id { get; set; }
        string Type { get; set; }
        string? Name { get; set; }
        IDictionary<string, object> CustomProperties { get; set; }
        IDictionary<string, object> SyntheticProperties { get; set; }
    }

    /// <summary>An activity that starts workflows (see AddFilterBasedTriggersFromAssembly).</summary>
    public interface ITrigger : IActivity
    {
    }

    /// <summary>Base of every activity. The runner calls <see cref="ExecuteAsync"/>; an activity that
    /// returns without completing stays Running (there are no bookmarks to resume it).</summary>
    public abstract class Activity : IActivity
    {
        protected Activity() => Type = ActivityTypeNames.For(GetType());

        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Type { get; set; }
        public string? Name { get; set; }
        public bool RunAsynchronously { get; set; }
        public IDictionary<string, object> CustomProperties { get; set; } = new Dictionary<string, object>();

        // Synthetic inputs are written as top-level JSON properties of the activity, and any
        // property the activity type does not declare is read back into this dictionary.
        [JsonExtensionData]
        public IDictionary<string, object> SyntheticProperties { get; set; } = new Dictionary<string, object>();

        protected virtual ValueTask ExecuteAsync(ActivityExecutionContext context) => context.CompleteActivityAsync();

        internal ValueTask RunAsync(ActivityExecutionContext context) => ExecuteAsync(context);
    }

    /// <summary>Type names: "Elsa.X" for the activities of this library, the full CLR name otherwise.</summary>
    internal static class ActivityTypeNames
    {
        public static string For(Type type) =>
            type.Assembly == typeof(Activity).Assembly ? "Elsa." + type.Name : type.FullName ?? type.Name;
    }
}

namespace Elsa.Workflows.Activities
{
    /// <summary>The root of a materialized workflow definition.</summary>
    public class Workflow : Activity
    {
        public IActivity Root { get; set; }

        protected override async ValueTask ExecuteAsync(ActivityExecutionContext context)
        {
            if (Root != null && (await context.ExecuteChildAsync(Root)).Status != ActivityStatus.Completed)
                return;
            await context.CompleteActivityAsync();
        }
    }

    /// <summary>Runs its activities one after the other; stops at a child that does not complete.</summary>
    public class Sequence : Activity
    {
        public ICollection<IActivity> Activities { get; set; } = new List<IActivity>();

        protected override async ValueTask ExecuteAsync(ActivityExecutionContext context)
        {
            foreach (var activity in Activities.ToList())
            {
                if ((await context.ExecuteChildAsync(activity)).Status != ActivityStatus.Completed)
                    return;
            }

            await context.CompleteActivityAsync();
        }
    }

    /// <summary>Runs its activities side by side and completes when all of them have completed.</summary>
    public class Parallel : Activity
    {
        public ICollection<IActivity> Activities { get; set; } = new List<IActivity>();

        protected override ValueTask ExecuteAsync(ActivityExecutionContext context) => ScheduleChildrenAsync(context);

        protected virtual async ValueTask ScheduleChildrenAsync(ActivityExecutionContext context)
        {
            var children = await Task.WhenAll(Activities.ToList().Select(activity =>
                Task.Run(async () => await context.ExecuteChildAsync(activity, rethrowFault: false))));

            // Every branch has ended by now; the first fault in child order faults the parallel.
            var faulted = children.FirstOrDefault(child => child.Status == ActivityStatus.Faulted);
            if (faulted != null)
                ExceptionDispatchInfo.Throw(faulted.Exception!);

            if (children.All(child => child.Status == ActivityStatus.Completed))
                await context.CompleteActivityAsync();
        }
    }
}

namespace Elsa.Workflows.Activities.Flowchart.Models
{
    public class Endpoint
    {
        public IActivity Activity { get; set; }
        public string Port { get; set; } = "Done";
    }

    public class Connection
    {
        public Connection(Endpoint source, Endpoint target)
        {
            Source = source;
            Target = target;
        }

        public Endpoint Source { get; set; }
        public Endpoint Target { get; set; }
    }

    /// <summary>How a connection is stored: activities by id.</summary>
    internal sealed record ConnectionModel(string Source, string SourcePort, string Target, string TargetPort);
}

namespace Elsa.Workflows.Activities.Flowchart.Activities
{
    /// <summary>
    /// Runs its start activity, then follows each connection whose source port is one of the
    /// outcomes the finished activity completed with ("Done" unless it named others).
    /// </summary>
    public class Flowchart : Activity, IJsonOnDeserialized, IJsonOnSerializing
    {
        public ICollection<IActivity> Activities { get; set; } = new List<IActivity>();

        [JsonIgnore]
        public IActivity? Start { get; set; }

        [JsonIgnore]
        public ICollection<Connection> Connections { get; set; } = new List<Connection>();

        [JsonInclude, JsonPropertyName("start")]
        internal string? StartId { get; set; }

        [JsonInclude, JsonPropertyName("connections")]
        internal List<ConnectionModel> ConnectionModels { get; set; } = new();

        void IJsonOnSerializing.OnSerializing()
        {
            StartId = Start?.Id;
            ConnectionModels = Connections
                .Where(c => c.Source.Activity != null && c.Target.Activity != null)
                .Select(c => new ConnectionModel(c.Source.Activity.Id, c.Source.Port, c.Target.Activity.Id, c.Target.Port))
                .ToList();
        }

        void IJsonOnDeserialized.OnDeserialized()
        {
            var byId = Activities.Where(a => a.Id != null).GroupBy(a => a.Id).ToDictionary(g => g.Key, g => g.First());
            Start = StartId != null && byId.TryGetValue(StartId, out var start) ? start : null;
            Connections = ConnectionModels
                .Where(c => byId.ContainsKey(c.Source) && byId.ContainsKey(c.Target))
                .Select(c => new Connection(
                    new Endpoint { Activity = byId[c.Source], Port = c.SourcePort },
                    new Endpoint { Activity = byId[c.Target], Port = c.TargetPort }))
                .ToList();
        }

        protected override async ValueTask ExecuteAsync(ActivityExecutionContext context)
        {
            var start = Start ?? Activities.FirstOrDefault(a => Connections.All(c => c.Target.Activity?.Id != a.Id));
            var pending = new Queue<IActivity>();
            if (start != null)
                pending.Enqueue(start);

            var blocked = false;
            while (pending.Count > 0)
            {
                var activity = pending.Dequeue();
                var child = await context.ExecuteChildAsync(activity);
                if (child.Status != ActivityStatus.Completed)
                {
                    blocked = true;
                    continue;
                }

                foreach (var connection in Connections.Where(c => c.Source.Activity?.Id == activity.Id && c.Target.Activity != null))
                {
                    var port = string.IsNullOrWhiteSpace(connection.Source.Port) ? "Done" : connection.Source.Port;
                    if (child.Outcomes.Contains(port, StringComparer.OrdinalIgnoreCase))
                        pending.Enqueue(connection.Target.Activity);
                }
            }

            if (!blocked)
                await context.CompleteActivityAsync();
        }
    }

    /// <summary>Evaluates its condition and completes with the outcome "True" or "False".</summary>
    public class FlowDecision : Activity
    {
        public Input<bool> Condition { get; set; } = new(false);

        protected override async ValueTask ExecuteAsync(ActivityExecutionContext context)
        {
            await context.EvaluateInputPropertiesAsync();
            await context.CompleteActivityWithOutcomesAsync(context.Get(Condition) ? "True" : "False");
        }
    }
}

namespace Elsa.Workflows.Memory
{
    public class Variable
    {
        public Variable(string name) => Name = name;

        public string Name { get; set; }
        public object? Value { get; set; }
    }
}
