// Stand-in for the Elsa workflow library, written from this code base's calls: running activities and evaluating their inputs.
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using Elsa.Expressions.Contracts;
using Elsa.Expressions.Models;
using Elsa.Workflows.Activities;
using Elsa.Workflows.Management;
using Elsa.Workflows.Management.Entities;
using Elsa.Workflows.Models;
using Elsa.Workflows.Runtime;
using Elsa.Workflows.Runtime.Entities;
using Elsa.Workflows.State;
using Microsoft.Extensions.DependencyInjection;

namespace Elsa.Workflows
{
    /// <summary>One run of a workflow: its input, shared properties and the activities being executed.</summary>
    public class WorkflowExecutionContext
    {
        private readonly WorkflowInstance _instance;
        private readonly WorkflowInstanceManager _instances;
        private readonly ActivityExecutionStore _records;
        private readonly IActivityRegistry _registry;
        private readonly SemaphoreSlim _stateGate = new(1, 1);
        private readonly List<ActivityExecutionContext> _active = new();

        internal WorkflowExecutionContext(IServiceProvider serviceProvider, Workflow workflow, WorkflowInstance instance,
            IDictionary<string, object> input, WorkflowInstanceManager instances, ActivityExecutionStore records, IActivityRegistry registry)
        {
            ServiceProvider = serviceProvider;
            Workflow = workflow;
            Input = input;
            _instance = instance;
            _instances = instances;
            _records = records;
            _registry = registry;
        }

        public string Id => _instance.Id;
        public string? CorrelationId => _instance.CorrelationId;
        public Workflow Workflow { get; }
        public IServiceProvider ServiceProvider { get; }
        public IDictionary<string, object> Input { get; }
        public IDictionary<string, object> Properties { get; } = new ConcurrentDictionary<string, object>();

        /// <summary>
        /// Runs one activity to its end, recording it as an activity execution record and, while it
        /// runs, as a scheduled context in the instance's state. A fault is recorded and, unless
        /// asked otherwise, thrown on to the parent so that it faults too.
        /// </summary>
        internal async Task<ActivityExecutionContext> ExecuteActivityAsync(IActivity activity, ActivityExecutionContext? parent, bool rethrowFault = true)
        {
            var context = new ActivityExecutionContext(this, activity, parent, _registry.Find(activity.Type)) { Status = ActivityStatus.Running };
            var record = new ActivityExecutionRecord
            {
                Id = context.Id,
                WorkflowInstanceId = Id,
                ActivityId = activity.Id,
                ActivityNodeId = context.NodeId,
                ActivityType = activity.Type,
                ActivityName = activity.Name,
                StartedAt = DateTimeOffset.UtcNow,
                Status = ActivityStatus.Running
            };
            await TrackAsync(context, add: true);
            await _records.SaveAsync(record);

            try
            {
                if (activity is not Activity runnable)
                    throw new NotSupportedException($"Activity '{activity.Type}' cannot be executed.");
                await runnable.RunAsync(context);
            }
            catch (Exception exception)
            {
                context.Status = ActivityStatus.Faulted;
                context.Exception = exception;
                record.Exception = ExceptionState.From(exception);
            }

            record.Status = context.Status;
            record.CompletedAt = context.Status == ActivityStatus.Running ? null : DateTimeOffset.UtcNow;
            record.ActivityState = context.GetInputs().ToDictionary(kv => kv.Key, kv => ToStorable(kv.Value));
            record.Properties = context.Properties.ToDictionary(kv => kv.Key, kv => ToStorable(kv.Value));
            await _records.SaveAsync(record);
            if (context.Status != ActivityStatus.Running)
                await TrackAsync(context, add: false);

            if (rethrowFault && context.Status == ActivityStatus.Faulted)
                ExceptionDispatchInfo.Throw(context.Exception!);
            return context;
        }

        internal async Task FinishAsync(ActivityExecutionContext root)
        {
            (_instance.Status, _instance.SubStatus) = root.Status switch
            {
                ActivityStatus.Completed => (WorkflowStatus.Finished, WorkflowSubStatus.Finished),
                ActivityStatus.Faulted => (WorkflowStatus.Finished, WorkflowSubStatus.Faulted),
                _ => (WorkflowStatus.Running, WorkflowSubStatus.Suspended)
            };
            _instance.FinishedAt = _instance.Status == WorkflowStatus.Finished ? DateTimeOffset.UtcNow : null;
            await SaveInstanceAsync();
        }

        private async Task TrackAsync(ActivityExecutionContext context, bool add)
        {
            await _stateGate.WaitAsync();
            try
            {
                if (add) _active.Add(context);
                else _active.Remove(context);
                _instance.WorkflowState.ActivityExecutionContexts = _active.Select(c => new ActivityExecutionContextState
                {
                    Id = c.Id,
                    ParentContextId = c.Parent?.Id,
                    ScheduledActivityNodeId = c.NodeId,
                    Status = c.Status
                }).ToList();
            }
            finally
            {
                _stateGate.Release();
            }

            await SaveInstanceAsync();
        }

        private async Task SaveInstanceAsync()
        {
            await _stateGate.WaitAsync();
            try
            {
                var state = _instance.WorkflowState;
                _instance.UpdatedAt = DateTimeOffset.UtcNow;
                (state.Status, state.SubStatus, state.UpdatedAt, state.FinishedAt) = (_instance.Status, _instance.SubStatus, _instance.UpdatedAt, _instance.FinishedAt);
                await _instances.SaveAsync(_instance);
            }
            finally
            {
                _stateGate.Release();
            }
        }

        private static object ToStorable(object? value) => value switch
        {
            null => null!,
            string or bool or int or long or double or decimal or DateTime or DateTimeOffset or Guid => value,
            _ => value.ToString()!
        };
    }

    /// <summary>The execution of one activity: its evaluated inputs, properties, status and outcomes.</summary>
    public class ActivityExecutionContext
    {
        private readonly Dictionary<string, object?> _inputs = new();
        private readonly Dictionary<Input, object?> _evaluated = new(ReferenceEqualityComparer.Instance);
        private string[] _outcomes = [];

        internal ActivityExecutionContext(WorkflowExecutionContext workflowExecutionContext, IActivity activity,
            ActivityExecutionContext? parent, ActivityDescriptor? descriptor)
        {
            WorkflowExecutionContext = workflowExecutionContext;
            Activity = activity;
            Parent = parent;
            ActivityDescriptor = descriptor;
            NodeId = NodeIds.Child(parent?.NodeId, activity);
        }

        public string Id { get; } = Guid.NewGuid().ToString("N");
        public WorkflowExecutionContext WorkflowExecutionContext { get; }
        public IActivity Activity { get; }
        public ActivityDescriptor? ActivityDescriptor { get; }

        internal ActivityExecutionContext? Parent { get; }
        internal string NodeId { get; }
        internal ActivityStatus Status { get; set; }
        internal Exception? Exception { get; set; }
        internal IReadOnlyCollection<string> Outcomes => _outcomes;
        internal IDictionary<string, object> Properties { get; } = new ConcurrentDictionary<string, object>();

        public T GetRequiredService<T>() where T : notnull => WorkflowExecutionContext.ServiceProvider.GetRequiredService<T>();

        /// <summary>The input's value: as evaluated before, else evaluated now.</summary>
        public T Get<T>(Input<T> input)
        {
            if (input == null)
                return default!;

            object? value;
            bool found;
            lock (_evaluated) found = _evaluated.TryGetValue(input, out value);
            if (!found)
                value = EvaluateAsync(input, typeof(T)).AsTask().GetAwaiter().GetResult();
            return (T)ValueConverter.Convert(value, typeof(T))!;
        }

        public T GetWorkflowInput<T>(string name) =>
            WorkflowExecutionContext.Input.TryGetValue(name, out var value) ? (T)ValueConverter.Convert(value, typeof(T))! : default!;

        /// <summary>Evaluates every input the activity's descriptor lists, synthetic ones included.</summary>
        public async ValueTask EvaluateInputPropertiesAsync()
        {
            var inputs = ActivityDescriptor?.Inputs ?? ActivityDescriber.DescribeInputs(Activity.GetType());
            foreach (var input in inputs.Where(i => i.AutoEvaluate))
            {
                var raw = input.ValueGetter(Activity);
                var value = raw is Input wrapped ? await EvaluateAsync(wrapped, input.Type) : raw;
                lock (_evaluated) _inputs[input.Name] = value;
            }
        }

        public IDictionary<string, object?> GetInputs()
        {
            lock (_evaluated) return new Dictionary<string, object?>(_inputs);
        }

        public void SetProperty(string key, object value) => Properties[key] = value;

        public ValueTask CompleteActivityAsync() => CompleteActivityWithOutcomesAsync("Done");

        internal ValueTask CompleteActivityWithOutcomesAsync(params string[] outcomes)
        {
            _outcomes = outcomes;
            Status = ActivityStatus.Completed;
            return ValueTask.CompletedTask;
        }

        internal Task<ActivityExecutionContext> ExecuteChildAsync(IActivity child, bool rethrowFault = true) =>
            WorkflowExecutionContext.ExecuteActivityAsync(child, this, rethrowFault);

        /// <summary>
        /// A literal gives its value; any other expression goes to the handler of the expression
        /// descriptor of its type. The result is converted to the target type.
        /// </summary>
        private async ValueTask<object?> EvaluateAsync(Input input, Type targetType)
        {
            var expression = input.Expression;
            object? value;
            if (expression == null || string.IsNullOrEmpty(expression.Type) || expression.Type == Expression.LiteralType)
            {
                value = expression?.Value;
            }
            else
            {
                var services = WorkflowExecutionContext.ServiceProvider;
                var descriptor = services.GetServices<IExpressionDescriptorProvider>()
                    .SelectMany(provider => provider.GetDescriptors())
                    .FirstOrDefault(d => string.Equals(d.Type, expression.Type, StringComparison.OrdinalIgnoreCase))
                    ?? throw new InvalidOperationException($"No expression handler is registered for '{expression.Type}' expressions.");
                value = await descriptor.HandlerFactory(services).EvaluateAsync(expression, targetType,
                    new ExpressionExecutionContext(services, WorkflowExecutionContext), new ExpressionEvaluatorOptions());
            }

            value = ValueConverter.Convert(value, targetType);
            lock (_evaluated) _evaluated[input] = value;
            return value;
        }
    }

    /// <summary>Node ids name the path from the workflow root: "parent:child".</summary>
    internal static class NodeIds
    {
        public static string Child(string? parentNodeId, IActivity activity) =>
            parentNodeId == null ? activity.Id : parentNodeId + ":" + activity.Id;
    }

    internal static class ValueConverter
    {
        /// <summary>Converts a value to the given type; null gives the type's default.</summary>
        public static object? Convert(object? value, Type type)
        {
            var target = Nullable.GetUnderlyingType(type) ?? type;
            if (value == null)
                return type.IsValueType && Nullable.GetUnderlyingType(type) == null ? Activator.CreateInstance(type) : null;
            if (target.IsInstanceOfType(value))
                return value;
            if (value is JsonElement element)
                return element.ValueKind == JsonValueKind.String && target != typeof(string) ? Convert(element.GetString(), type) : element.Deserialize(type);
            if (target == typeof(string))
                return System.Convert.ToString(value, CultureInfo.InvariantCulture);
            if (target.IsEnum)
                return value is string name ? Enum.Parse(target, name, true) : Enum.ToObject(target, value);
            if (value is string text)
            {
                var converter = TypeDescriptor.GetConverter(target);
                if (converter.CanConvertFrom(typeof(string)))
                    return converter.ConvertFromInvariantString(text);
            }

            if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(target))
                return System.Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
            return JsonSerializer.SerializeToElement(value).Deserialize(type);
        }
    }
}
