using System.Collections;
using System.Management.Automation;
using System.Security;

namespace Universal.Server.Services.Automation;

internal sealed record PipelineOutputResult(
	IReadOnlyList<PipelineOutputNode> Nodes,
	// Set when depth, node-count, or text-length bounds prevent complete formatting.
	bool Limited);

internal sealed record PipelineOutputNode(string Name, string? Value)
{
	public List<PipelineOutputNode> Children { get; } = [];
}

/// <summary>
/// Formats runspace-independent PowerShell objects for the structured console. The object graph is
/// untrusted data: enumeration, property enumeration, and explicit limits below are
/// all bounded, and every child adder checks depth/count/cancellation before allocating anything.
/// </summary>
internal sealed class PipelineOutputFormatter
{
	internal const int MaximumNodes = 5_000;
	internal const int MaximumCharacters = 1_000_000;
	internal const int MaximumDepth = 32;

	private readonly CancellationToken _cancellationToken;
	private readonly HashSet<object> _expanded = new(ReferenceEqualityComparer.Instance);
	private bool _limited;
	private int _remainingNodes = MaximumNodes;
	private int _remainingCharacters = MaximumCharacters;

	private PipelineOutputFormatter(CancellationToken cancellationToken)
		=> _cancellationToken = cancellationToken;

	internal static PipelineOutputResult Format(string data, CancellationToken cancellationToken = default)
	{
		cancellationToken.ThrowIfCancellationRequested();
		var formatter = new PipelineOutputFormatter(cancellationToken);
		var deserialized = PSSerializer.Deserialize(data);
		// A string is IEnumerable of chars, so it is kept as one item rather than split into
		// characters.
		var deserializedItems = deserialized is System.Collections.IEnumerable items && deserialized is not string
			? items.Cast<object?>()
			: new[] { deserialized };
		var nodes = new List<PipelineOutputNode>();
		foreach (var deserializedItem in deserializedItems)
		{
			if (!formatter.CanAddNode())
			{
				break;
			}
			if (deserializedItem is null)
			{
				// A null item still spends one node from the budget, so a long run of nulls still
				// reaches the node limit.
				formatter._remainingNodes--;
				continue;
			}
			var psObject = deserializedItem as PSObject ?? PSObject.AsPSObject(deserializedItem);
			// The root node is named after the first type name, or the empty string when there is
			// none.
			nodes.Add(formatter.FormatObject(psObject.TypeNames.FirstOrDefault() ?? string.Empty, psObject, 0));
		}
		return new PipelineOutputResult(nodes, formatter._limited);
	}

	private PipelineOutputNode FormatObject(string name, PSObject psObject, int depth)
	{
		var instance = psObject.BaseObject;
		// The SecureString/PSCredential check is by runtime type plus serialized type name only.
		// Credential material can arrive either as a real PSCredential/SecureString or under the
		// Deserialized.* type name, so both shapes must be recognized to mask it instead of
		// expanding into properties.
		bool secure = instance is SecureString or PSCredential
			|| psObject.TypeNames.Contains("Deserialized.System.Management.Automation.PSCredential", StringComparer.Ordinal)
			|| psObject.TypeNames.Contains("Deserialized.System.Security.SecureString", StringComparer.Ordinal);
		var node = CreateNode(name, secure ? "********" : instance?.ToString());
		if (secure)
		{
			return node;
		}
		// Collections are tracked by the underlying instance because FormatValue wraps them in a
		// fresh PSObject on every visit; other values are tracked by their PSObject.
		object identity = instance is IEnumerable && instance is not string ? instance : psObject;
		// Each object instance is expanded at most once, which also stops reference cycles.
		if (!_expanded.Add(identity))
		{
			_limited = true;
			return node;
		}
		if (instance is IDictionary dictionary)
		{
			foreach (DictionaryEntry entry in dictionary)
			{
				if (!CanAddChild(depth))
				{
					break;
				}
				node.Children.Add(FormatValue(entry.Key?.ToString() ?? string.Empty, entry.Value, depth + 1));
			}
		}
		else if (instance is IEnumerable enumerable and not string)
		{
			int index = 0;
			foreach (var child in enumerable)
			{
				if (!CanAddChild(depth))
				{
					break;
				}
				node.Children.Add(FormatValue($"[{index++}]", child, depth + 1));
			}
		}
		else
		{
			foreach (var property in psObject.Properties)
			{
				if (!CanAddChild(depth))
				{
					break;
				}
				if (!property.IsGettable)
				{
					// Unreadable properties still spend a node, so objects with many such
					// properties cannot loop past the node limit.
					_remainingNodes--;
					continue;
				}
				node.Children.Add(FormatValue(property.Name, property.Value, depth + 1));
			}
		}
		return node;
	}

	private PipelineOutputNode FormatValue(string name, object? value, int depth)
	{
		return value switch
		{
			SecureString or PSCredential => CreateNode(name, "********"),
			PSObject psObject => FormatObject(name, psObject, depth),
			IEnumerable and not string => FormatObject(name, PSObject.AsPSObject(value), depth),
			_ => CreateNode(name, value?.ToString())
		};
	}

	private PipelineOutputNode CreateNode(string name, string? value)
	{
		// Each node spends one unit, whether it is kept, masked or left unexpanded.
		_remainingNodes--;
		return new PipelineOutputNode(LimitText(name), LimitText(value));
	}

	private string LimitText(string? value)
	{
		if (string.IsNullOrEmpty(value))
		{
			return string.Empty;
		}
		// The character budget is shared by every name and value. With 10 characters left, a
		// 25-character value keeps 10, sets Limited, and every later text becomes empty.
		var count = Math.Min(value.Length, _remainingCharacters);
		// Never cut a surrogate pair in half when truncating.
		if (count > 0 && count < value.Length && char.IsHighSurrogate(value[count - 1]) && char.IsLowSurrogate(value[count]))
		{
			count--;
		}
		_remainingCharacters -= count;
		if (count == value.Length)
		{
			return value;
		}
		_limited = true;
		return value[..count];
	}

	// Checked before every pipeline item and every child, so cancellation is honored mid-graph
	// instead of only between pipeline items.
	private bool CanAddNode()
	{
		_cancellationToken.ThrowIfCancellationRequested();
		if (_remainingNodes > 0 && _remainingCharacters > 0)
		{
			return true;
		}
		_limited = true;
		return false;
	}

	private bool CanAddChild(int depth)
	{
		// The root sits at depth 0 and children at depth + 1, so the deepest node that can be
		// created is at depth MaximumDepth.
		if (depth < MaximumDepth)
		{
			return CanAddNode();
		}
		_limited = true;
		return false;
	}
}
