// Stand-in for the Elsa workflow library, written from this code base's calls: activity descriptors, registry, factory and graph.
using System.Reflection;
using System.Text.Json;
using Elsa.Workflows.Activities;
using Elsa.Workflows.Activities.Flowchart.Activities;
using Elsa.Workflows.Models;
using Elsa.Workflows.UIHints;
using Parallel = Elsa.Workflows.Activities.Parallel;
using Microsoft.Extensions.DependencyInjection;

namespace Elsa.Workflows
{
    public interface IActivityProvider
    {
        ValueTask<IEnumerable<ActivityDescriptor>> GetDescriptorsAsync(CancellationToken cancellationToken = default);
    }

    public interface IActivityRegistry
    {
        void Register(ActivityDescriptor descriptor);
        ActivityDescriptor? Find(string type);
        IEnumerable<ActivityDescriptor> ListAll();
        Task RefreshDescriptorsAsync(IEnumerable<IActivityProvider> activityProviders, CancellationToken cancellationToken = default);
        Task RefreshDescriptorsAsync(IActivityProvider activityProvider, CancellationToken cancellationToken = default);
    }

    public interface IActivityFactory
    {
        IActivity Create(Type type, ActivityConstructorContext context);
    }

    public interface IWorkflowGraphBuilder
    {
        Task<WorkflowGraph> BuildAsync(Workflow workflow, CancellationToken cancellationToken = default);
    }

    /// <summary>
    /// Descriptors by type name. A later registration of a type name replaces an earlier one; a
    /// provider's refresh first drops what that provider gave before. On first use the registry
    /// loads the descriptors of every registered provider, in registration order.
    /// </summary>
    internal sealed class ActivityRegistry(IServiceScopeFactory scopeFactory) : IActivityRegistry
    {
        private readonly object _gate = new();
        private readonly object _loadGate = new();
        private readonly Dictionary<string, ActivityDescriptor> _byType = new();
        private readonly Dictionary<Type, List<ActivityDescriptor>> _byProvider = new();
        private volatile bool _loaded;

        public void Register(ActivityDescriptor descriptor)
        {
            EnsureLoaded();
            lock (_gate) _byType[descriptor.TypeName] = descriptor;
        }

        public ActivityDescriptor? Find(string type)
        {
            EnsureLoaded();
            lock (_gate) return type != null && _byType.TryGetValue(type, out var descriptor) ? descriptor : null;
        }

        public IEnumerable<ActivityDescriptor> ListAll()
        {
            EnsureLoaded();
            lock (_gate) return _byType.Values.ToList();
        }

        public async Task RefreshDescriptorsAsync(IEnumerable<IActivityProvider> activityProviders, CancellationToken cancellationToken = default)
        {
            foreach (var provider in activityProviders)
                await RefreshDescriptorsAsync(provider, cancellationToken);
        }

        public async Task RefreshDescriptorsAsync(IActivityProvider activityProvider, CancellationToken cancellationToken = default)
        {
            var descriptors = (await activityProvider.GetDescriptorsAsync(cancellationToken)).ToList();
            lock (_gate)
            {
                if (_byProvider.TryGetValue(activityProvider.GetType(), out var previous))
                {
                    foreach (var old in previous.Where(old => _byType.TryGetValue(old.TypeName, out var current) && ReferenceEquals(current, old)))
                        _byType.Remove(old.TypeName);
                }

                _byProvider[activityProvider.GetType()] = descriptors;
                foreach (var descriptor in descriptors)
                    _byType[descriptor.TypeName] = descriptor;
            }
        }

        private void EnsureLoaded()
        {
            if (_loaded)
                return;
            lock (_loadGate)
            {
                if (_loaded)
                    return;
                _loaded = true;
                using var scope = scopeFactory.CreateScope();
                RefreshDescriptorsAsync(scope.ServiceProvider.GetServices<IActivityProvider>()).GetAwaiter().GetResult();
            }
        }
    }

    /// <summary>Builds an activity of the given type from its stored JSON.</summary>
    internal sealed class ActivityFactory : IActivityFactory
    {
        public IActivity Create(Type type, ActivityConstructorContext context)
        {
            var activity = (IActivity)context.Element.Deserialize(type, context.SerializerOptions)!;
            activity.Type = context.Descriptor.TypeName;

            // Synthetic inputs come back as plain JSON; they become inputs of the descriptor's type.
            foreach (var input in context.Descriptor.Inputs.Where(i => i.IsSynthetic))
            {
                if (activity.SyntheticProperties.TryGetValue(input.Name, out var raw) && raw is JsonElement { ValueKind: JsonValueKind.Object } element
                    && element.TryGetProperty("expression", out _))
                {
                    var value = element.Deserialize<Input<object>>(context.SerializerOptions)!;
                    value.Type = input.Type;
                    activity.SyntheticProperties[input.Name] = value;
                }
            }

            return activity;
        }
    }

    /// <summary>An activity type that <c>AddActivity&lt;T&gt;</c> added to the registry.</summary>
    internal sealed record ActivityTypeRegistration(Type Type);

    /// <summary>Describes the built-in activities and those added with <c>AddActivity&lt;T&gt;</c>.</summary>
    internal sealed class TypedActivityProvider(IActivityFactory activityFactory, IEnumerable<ActivityTypeRegistration> registrations) : IActivityProvider
    {
        public ValueTask<IEnumerable<ActivityDescriptor>> GetDescriptorsAsync(CancellationToken cancellationToken = default)
        {
            var descriptors = new List<ActivityDescriptor>
            {
                ActivityDescriber.Describe(typeof(Workflow), activityFactory, "Workflows", isContainer: true, isBrowsable: false),
                ActivityDescriber.Describe(typeof(Sequence), activityFactory, "Workflows", isContainer: true),
                ActivityDescriber.Describe(typeof(Parallel), activityFactory, "Workflows", isContainer: true),
                ActivityDescriber.Describe(typeof(Flowchart), activityFactory, "Flow", isContainer: true),
                ActivityDescriber.Describe(typeof(FlowDecision), activityFactory, "Branching"),
            };
            descriptors.AddRange(registrations.Select(r => ActivityDescriber.Describe(r.Type, activityFactory, "Miscellaneous")));
            return new(descriptors);
        }
    }

    internal static class ActivityDescriber
    {
        public static ActivityDescriptor Describe(Type type, IActivityFactory factory, string category, bool isContainer = false, bool isBrowsable = true)
        {
            var typeName = ActivityTypeNames.For(type);
            return new ActivityDescriptor
            {
                TypeName = typeName,
                Namespace = typeName[..Math.Max(0, typeName.LastIndexOf('.'))],
                Name = type.Name,
                DisplayName = type.Name,
                Category = category,
                Kind = ActivityKind.Action,
                IsContainer = isContainer,
                IsBrowsable = isBrowsable,
                Inputs = DescribeInputs(type),
                CustomProperties = { ["Type"] = type },
                Constructor = context => new ActivityConstructionResult(factory.Create(type, context))
            };
        }

        /// <summary>One wrapped input per public <c>Input&lt;T&gt;</c> property.</summary>
        public static List<InputDescriptor> DescribeInputs(Type type) => type
            .GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.CanWrite && p.PropertyType.IsGenericType && p.PropertyType.GetGenericTypeDefinition() == typeof(Input<>))
            .Select((property, index) =>
            {
                var valueType = property.PropertyType.GetGenericArguments()[0];
                return new InputDescriptor
                {
                    Name = property.Name,
                    DisplayName = property.Name,
                    Type = valueType,
                    UIHint = valueType == typeof(bool) ? InputUIHints.Checkbox : InputUIHints.SingleLine,
                    IsWrapped = true,
                    IsSerializable = true,
                    Order = index,
                    ValueGetter = activity => property.DeclaringType!.IsInstanceOfType(activity) ? property.GetValue(activity) : null,
                    ValueSetter = (activity, value) => property.SetValue(activity, value)
                };
            })
            .ToList();
    }

    /// <summary>The tree of activities under a workflow, with node ids as the runner gives them.</summary>
    internal sealed class WorkflowGraphBuilder : IWorkflowGraphBuilder
    {
        public Task<WorkflowGraph> BuildAsync(Workflow workflow, CancellationToken cancellationToken = default) =>
            Task.FromResult(new WorkflowGraph(workflow, BuildNode(workflow, null)));

        private static ActivityNode BuildNode(IActivity activity, string? parentNodeId)
        {
            var node = new ActivityNode(activity, NodeIds.Child(parentNodeId, activity));
            foreach (var child in ChildrenOf(activity))
                node.Children.Add(BuildNode(child, node.NodeId));
            return node;
        }

        private static IEnumerable<IActivity> ChildrenOf(IActivity activity) => activity switch
        {
            Workflow { Root: not null } workflow => [workflow.Root],
            Sequence sequence => sequence.Activities,
            Parallel parallel => parallel.Activities,
            Flowchart flowchart => flowchart.Activities,
            _ => []
        };
    }
}
