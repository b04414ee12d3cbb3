// Stand-in for the Elsa workflow library, written from this code base's calls: inputs, expressions, descriptors and handles.
using System.Text.Json;
using System.Text.Json.Serialization;
using Elsa.Expressions.Contracts;
using Elsa.Expressions.Models;
using Elsa.Workflows;
using Elsa.Workflows.Activities;
using Elsa.Workflows.Serialization;

namespace Elsa.Expressions.Models
{
    /// <summary>An expression of a given language ("Literal" holds the value itself).</summary>
    public class Expression
    {
        public const string LiteralType = "Literal";

        public string Type { get; set; } = LiteralType;
        public object? Value { get; set; }
    }

    public class ExpressionDescriptor
    {
        public string Type { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public bool IsSerializable { get; set; } = true;
        public bool IsBrowsable { get; set; } = true;
        public Func<IServiceProvider, IExpressionHandler> HandlerFactory { get; set; }
    }

    public class ExpressionEvaluatorOptions
    {
    }

    public class ExpressionExecutionContext
    {
        private readonly WorkflowExecutionContext _workflowExecutionContext;

        internal ExpressionExecutionContext(IServiceProvider serviceProvider, WorkflowExecutionContext workflowExecutionContext)
        {
            ServiceProvider = serviceProvider;
            _workflowExecutionContext = workflowExecutionContext;
        }

        public IServiceProvider ServiceProvider { get; }

        public WorkflowExecutionContext GetWorkflowExecutionContext() => _workflowExecutionContext;
    }
}

namespace Elsa.Expressions.Contracts
{
    public interface IExpressionHandler
    {
        ValueTask<object?> EvaluateAsync(Expression expression, Type returnType, ExpressionExecutionContext context, ExpressionEvaluatorOptions options);
    }

    public interface IExpressionDescriptorProvider
    {
        IEnumerable<ExpressionDescriptor> GetDescriptors();
    }
}

namespace Elsa.Common.Models
{
    /// <summary>Which version of a definition to pick.</summary>
    public sealed class VersionOptions
    {
        private VersionOptions(bool isLatest, bool isPublished)
        {
            IsLatest = isLatest;
            IsPublished = isPublished;
        }

        public static VersionOptions Latest { get; } = new(true, false);
        public static VersionOptions Published { get; } = new(false, true);

        public bool IsLatest { get; }
        public bool IsPublished { get; }
    }
}

namespace Elsa.Workflows.UIHints
{
    public static class InputUIHints
    {
        public const string Checkbox = "checkbox";
        public const string SingleLine = "singleline";
    }
}

namespace Elsa.Workflows.Models
{
    /// <summary>An activity input: a literal value or an expression evaluated when the activity runs.</summary>
    public abstract class Input
    {
        protected Input(Expression expression, Type type)
        {
            Expression = expression;
            Type = type;
        }

        public Expression? Expression { get; set; }

        /// <summary>The type the evaluated value is converted to.</summary>
        public Type Type { get; set; }
    }

    [JsonConverter(typeof(InputJsonConverterFactory))]
    public class Input<T> : Input
    {
        public Input(T literal, string? id = null) : base(new Expression { Type = Expression.LiteralType, Value = literal }, typeof(T))
        {
            Id = id;
        }

        public Input(Expression expression) : base(expression, typeof(T))
        {
        }

        internal string? Id { get; }
    }

    public class InputDescriptor
    {
        public string Name { get; set; } = string.Empty;
        public string? DisplayName { get; set; }
        public string? Description { get; set; }
        public Type Type { get; set; } = typeof(object);
        public string? UIHint { get; set; }
        public bool IsWrapped { get; set; }
        public object? DefaultValue { get; set; }
        public bool IsSynthetic { get; set; }
        public bool? IsBrowsable { get; set; } = true;
        public bool? IsSerializable { get; set; }
        public bool AutoEvaluate { get; set; } = true;
        public float Order { get; set; }
        public Func<IActivity, object?> ValueGetter { get; set; } = _ => null;
        public Action<IActivity, object?> ValueSetter { get; set; } = (_, _) => { };
    }

    public class ActivityDescriptor
    {
        public string TypeName { get; set; } = string.Empty;
        public string? Namespace { get; set; }
        public int Version { get; set; } = 1;
        public string Name { get; set; } = string.Empty;
        public string? DisplayName { get; set; }
        public string? Description { get; set; }
        public string Category { get; set; } = "Miscellaneous";
        public ActivityKind Kind { get; set; }
        public bool IsContainer { get; set; }
        public bool IsBrowsable { get; set; } = true;
        public ICollection<InputDescriptor> Inputs { get; set; } = new List<InputDescriptor>();
        public IDictionary<string, object> CustomProperties { get; set; } = new Dictionary<string, object>();
        public Func<ActivityConstructorContext, ActivityConstructionResult> Constructor { get; set; }
    }

    /// <summary>What a descriptor's constructor builds an activity from: its stored JSON.</summary>
    public class ActivityConstructorContext
    {
        internal ActivityConstructorContext(ActivityDescriptor descriptor, JsonElement element, JsonSerializerOptions serializerOptions)
        {
            Descriptor = descriptor;
            Element = element;
            SerializerOptions = serializerOptions;
        }

        public ActivityDescriptor Descriptor { get; }
        public JsonElement Element { get; }
        public JsonSerializerOptions SerializerOptions { get; }
    }

    public class ActivityConstructionResult
    {
        public ActivityConstructionResult(IActivity activity) => Activity = activity;

        public IActivity Activity { get; }
    }

    public class InputDefinition
    {
        public string Name { get; set; } = string.Empty;
        public string? DisplayName { get; set; }
        public string? Description { get; set; }
    }

    public class OutputDefinition
    {
        public string Name { get; set; } = string.Empty;
        public string? DisplayName { get; set; }
        public string? Description { get; set; }
    }

    public class ActivityNode
    {
        public ActivityNode(IActivity activity, string nodeId)
        {
            Activity = activity;
            NodeId = nodeId;
        }

        public string NodeId { get; }
        public IActivity Activity { get; }
        public ICollection<ActivityNode> Children { get; } = new List<ActivityNode>();
    }

    public class WorkflowGraph
    {
        internal WorkflowGraph(Workflow workflow, ActivityNode root)
        {
            Workflow = workflow;
            Root = root;
        }

        public Workflow Workflow { get; }
        public ActivityNode Root { get; }
    }

    public class WorkflowDefinitionHandle
    {
        public string DefinitionId { get; private init; } = string.Empty;
        public Common.Models.VersionOptions VersionOptions { get; private init; } = Common.Models.VersionOptions.Published;

        public static WorkflowDefinitionHandle ByDefinitionId(string definitionId, Common.Models.VersionOptions versionOptions) =>
            new() { DefinitionId = definitionId, VersionOptions = versionOptions };
    }
}
