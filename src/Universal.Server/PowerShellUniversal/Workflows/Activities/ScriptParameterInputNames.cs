/*
 * Adds a psuParameter prefix to script parameters whose names collide with activity property
 * names, and strips it again. Prefixes nest: "name" becomes "psuParametername", and
 * "psuParametername" becomes "psuParameterpsuParametername". Step keys keep the prefix only for
 * the two control flags. RestoreLegacyInputs reloads stored script inputs under prefixed synthetic
 * names.
 */
using Elsa.Workflows;
using Elsa.Workflows.Models;

namespace PowerShellUniversal.Workflows.Activities;

/// <summary>
/// Maps PowerShell parameter names to Elsa input names while preserving existing workflow definitions.
/// Join Points:
/// - ScriptActivity.ScriptInputs
/// - ScriptActivity.SyntheticProperties tracking input names.
/// Failure Modes:
/// - Activity property collision: script parameters that share a name with an activity property use a psuParameter prefix.
/// - Legacy definition preservation: Existing collided stored keys remain available to the script.
/// </summary>
public static class ScriptParameterInputNames
{
    private const string CollisionPrefix = "psuParameter";

    /// <summary>
    /// Compared case-insensitively, so "Name" or "NAME" also collides.
    /// </summary>
    public static IReadOnlySet<string> ActivityPropertyNames { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "id",
        "nodeId",
        "name",
        "type",
        "version",
        "customProperties",
        "metadata",
        "canStartWorkflow",
        "runAsynchronously",
        "scriptFullPath",
        "scriptInputs",
        "deconstructHashtableOutput",
        "failOnScriptError"
    };

    /// <summary>
    /// Names that don't collide, such as "Path", pass through unchanged.
    /// </summary>
    public static string ToInputName(this string parameterName) => NeedsPrefix(parameterName) ? CollisionPrefix + parameterName : parameterName;

    public static string ToParameterName(this string inputName)
    {
        if (!inputName.StartsWith(CollisionPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return inputName;
        }

        var parameterName = inputName[CollisionPrefix.Length..];
        // Strips only when the remainder itself needs a prefix, so "psuParameterFoo" stays
        // unchanged because "Foo" does not.
        return NeedsPrefix(parameterName) ? parameterName : inputName;
    }

    /// <summary>
    /// Synthetic names are decoded, then re-prefixed only for control flags; non-synthetic names
    /// are kept.
    /// </summary>
    public static string ToStepInputName(InputDescriptor input) => input.IsSynthetic ? ToScriptParameterKey(ToParameterName(input.Name)) : input.Name;

    internal static string ToScriptParameterKey(string parameterName) => IsWorkflowControlParameter(parameterName) ? ToInputName(parameterName) : parameterName;

    /// <summary>
    /// Also matches prefixed forms of both flags by unwrapping one prefix per recursive call.
    /// </summary>
    private static bool IsWorkflowControlParameter(string parameterName) => parameterName.Equals(nameof(ScriptActivity.FailOnScriptError), StringComparison.OrdinalIgnoreCase)
        || parameterName.Equals(nameof(ScriptActivity.DeconstructHashtableOutput), StringComparison.OrdinalIgnoreCase)
        || ToParameterName(parameterName) != parameterName && IsWorkflowControlParameter(ToParameterName(parameterName));

    private static bool NeedsPrefix(string parameterName) => ActivityPropertyNames.Contains(parameterName)
        || (parameterName.StartsWith(CollisionPrefix, StringComparison.OrdinalIgnoreCase) && NeedsPrefix(parameterName[CollisionPrefix.Length..]));

    public static void RestoreLegacyInputs(ScriptActivity activity, IEnumerable<InputDescriptor> inputs)
    {
        if (activity.ScriptInputs.Count == 0)
        {
            return;
        }

        // Only prefixed synthetic inputs qualify, since only their decoded name differs.
        foreach (var input in inputs.Where(input => input.IsSynthetic && !string.Equals(input.Name, ToParameterName(input.Name), StringComparison.OrdinalIgnoreCase)))
        {
            var value = TryGetScriptInput(activity, ToParameterName(input.Name));
            if (value != null)
            {
                // Applies the descriptor's type to the stored input before exposing it under the
                // prefixed name.
                value.Type = input.Type;
                activity.SyntheticProperties[input.Name] = value;
            }
            else
            {
                // Drops a stale synthetic entry when nothing is stored.
                activity.SyntheticProperties.Remove(input.Name);
            }
        }
    }

    /// <summary>
    /// The key match is case-insensitive, and with no match the default entry's Value is null.
    /// </summary>
    private static Input<object>? TryGetScriptInput(ScriptActivity activity, string parameterName) => activity.ScriptInputs
        .FirstOrDefault(entry => string.Equals(entry.Key, parameterName, StringComparison.OrdinalIgnoreCase))
        .Value;
}
