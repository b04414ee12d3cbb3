/*
 * Turns a CommandHelp model into the plain-text answer of the command_help tool, plus fixed
 * messages for a missing command, a missing module and unreadable help. Format picks one of four
 * modes: a parameter and/or example selection, a full dump, an examples-only listing, or a default
 * index that ends with NEXT call hints. Each Build method returns one section string, or null to
 * leave that section out, and Format joins the non-blank sections with blank lines. Flatten,
 * Summarize and IndentBlock do the text shaping. Parameter markers come from comparing each
 * parameter's set membership with the command's set count. The class holds no state beyond its
 * constants and static regexes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace PowerShellUniversal.Intelligence.Mcp;

/// <summary>
/// Formats a command's help as the plain text returned by the <c>command_help</c> tool.
/// </summary>
/// <remarks>
/// The default format is deliberately an index rather than a transcript of the help text: PowerShell
/// writes examples as pasteable code, so a command with a handful of examples is often several
/// thousand characters even when only one of them is wanted. The index lists what exists and names
/// the selector that returns each part, so the next call can ask for exactly what is needed. Where a
/// body is already specific, it is returned whole and the <c>NEXT</c> section appears only when the
/// command genuinely has more behind the answer.
/// </remarks>
internal static class CommandHelpFormatter
{
    /// <summary>
    /// Nesting depth is always a multiple of Indent.Length, so changing this string changes every
    /// indentation level.
    /// </summary>
    private const string Indent = "    ";
    /// <summary>
    /// Name given to the single set built by GetSyntaxSets; DescribeSet checks for it so that this
    /// set never gets a label.
    /// </summary>
    private const string AllParameterSets = "__AllParameterSets";

    private const string NoHelpWithParameters =
        "No help has been written for this command; the syntax and parameters below come from its metadata.";

    private const string NoHelp = "No help has been written for this command.";

    /// <summary>
    /// Default limit for Summarize, which the parameter index uses for each one-line description.
    /// </summary>
    private const int SummaryLength = 120;
    /// <summary>
    /// A sentence end is only used for a summary if the sentence is at least this long; a
    /// 13-character "Gets a table." is skipped and the next sentence end is tried.
    /// </summary>
    private const int MinSentenceLength = 15;
    /// <summary>
    /// Labels built from code are kept to this total: 77 characters plus "..." make 80.
    /// </summary>
    private const int MaxLabelLength = 80;
    /// <summary>
    /// RenderExampleSet prints at most this many examples in full and lists the rest by number and
    /// label.
    /// </summary>
    private const int MaxExamplesInFull = 3;

    private static readonly Regex Whitespace = new(@"\s+", RegexOptions.CultureInvariant);
    /// <summary>
    /// Counts '.', '!' or '?' as a sentence end only when whitespace or the end of the text
    /// follows, so the dot in "1.5" is not a break.
    /// </summary>
    private static readonly Regex SentenceEnd = new(@"[.!?](?=\s|$)", RegexOptions.CultureInvariant);
    /// <summary>
    /// Accepts "3", "#3", "Example 3" or "example#3", ignoring case; group 1 holds the digits.
    /// </summary>
    private static readonly Regex ExampleNumber = new(@"^(?:example\s*)?#?\s*(\d+)$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Renders the help for a command.
    /// </summary>
    public static string Format(CommandHelp help, string requestedCommand, CommandHelpOptions options)
    {
        ArgumentNullException.ThrowIfNull(help);
        ArgumentNullException.ThrowIfNull(options);

        // Falls back to the name the caller asked for when the help record has no name.
        var name = string.IsNullOrWhiteSpace(help.Name) ? requestedCommand : help.Name;
        // NormalizeSelector turns blank or "*" into null, and null means no selection.
        var parameter = NormalizeSelector(options.Parameter);
        var example = NormalizeSelector(options.Example);

        // NAME is always the first section, whatever the mode.
        var sections = new List<string> { BuildName(help, name) };

        // In selection mode the Full and Examples options are ignored.
        if (parameter != null || example != null)
        {
            if (parameter != null)
            {
                // When an example selector is also given, it replaces the "examples using these
                // parameters" section, so examples are not shown twice.
                sections.AddRange(BuildParameterSelection(help, name, parameter, includeExamples: example == null));
            }

            if (example != null)
            {
                sections.Add(BuildExampleSelection(help, name, example));
            }
        }
        else
        {
            if (!help.HasHelp)
            {
                sections.Add(help.Parameters.Count > 0 ? NoHelpWithParameters : NoHelp);
            }

            sections.Add(BuildSynopsis(help));
            sections.Add(BuildDescription(help));
            sections.Add(BuildSyntax(help, name));

            // Full takes precedence over Examples when both are set.
            if (options.Full)
            {
                sections.Add(BuildParameterDetails(help, help.Parameters, $"PARAMETERS ({help.Parameters.Count})"));
                sections.Add(BuildExamples(help));
                sections.Add(BuildLinks(help));
            }
            else if (options.Examples)
            {
                // A null here would be dropped by the join, so examples-only mode states the
                // absence explicitly.
                sections.Add(BuildExamples(help) ?? "This command has no examples.");
            }
            else
            {
                sections.Add(BuildParameterIndex(help));
                sections.Add(BuildExampleIndex(help));
                sections.Add(BuildNext(help, name));
            }
        }

        // Builders may return null or blank to omit a section; this filter drops them, and "\n\n"
        // puts one blank line between the rest.
        return string.Join("\n\n", sections.Where(section => !string.IsNullOrWhiteSpace(section))).TrimEnd();
    }

    /// <summary>
    /// Renders the response returned when no command name was supplied.
    /// </summary>
    public static string FormatMissingCommand()
    {
        return "A command name is required. Use list_app_commands or list_commands to find command names.";
    }

    /// <summary>
    /// Renders the response returned when the command cannot be found.
    /// </summary>
    public static string FormatCommandNotFound(string command, string module, IReadOnlyList<string> suggestions)
    {
        var message = new StringBuilder();
        message.Append("Command '").Append(command).Append("' was not found");

        if (!string.IsNullOrWhiteSpace(module))
        {
            message.Append(" in module '").Append(module).Append('\'');
        }

        message.Append(".\n");

        // suggestions is read directly, so callers must pass a list, which may be empty.
        if (suggestions.Count > 0)
        {
            message.Append("Did you mean: ").Append(string.Join(", ", suggestions)).Append("?\n");
        }

        message.Append(
            "Use list_app_commands to search the App development commands (for example filter: \"table\"), or list_commands to list the commands in a module.");

        return message.ToString();
    }

    /// <summary>
    /// Renders the response returned when the requested module is not available.
    /// </summary>
    public static string FormatModuleNotFound(string module)
    {
        return $"Module '{module}' was not found on this server.\n" +
               "The App development commands, such as New-UDTable, are in the 'Universal' module: " +
               "call command_help without a module, or with module: \"Universal\". Use list_app_commands to find them.";
    }

    /// <summary>
    /// Renders the response returned when help could not be read.
    /// </summary>
    public static string FormatError(string command, string message)
    {
        return string.IsNullOrWhiteSpace(message)
            ? $"Help for '{command}' could not be read."
            : $"Help for '{command}' could not be read: {message}";
    }

    /// <summary>
    /// Reduces text to a single line, breaking at a sentence end when one falls in a useful position and
    /// ellipsizing otherwise.
    /// </summary>
    internal static string Summarize(string text, int maxLength = SummaryLength)
    {
        // Flatten collapses every whitespace run to one space, so the result is a single line;
        // null or blank input gives "", which callers test by Length.
        var flat = Flatten(text);

        if (flat.Length <= maxLength)
        {
            return flat;
        }

        // Matches come in text order. The first sentence end that lies before the limit and yields
        // at least MinSentenceLength characters wins. For a 200-character text whose first period
        // is at index 12 and second at index 60, the 61-character first two sentences are
        // returned.
        foreach (Match match in SentenceEnd.Matches(flat))
        {
            if (match.Index >= maxLength)
            {
                // Later matches are even further right, so none of them can fit.
                break;
            }

            if (match.Index + 1 >= MinSentenceLength)
            {
                return flat.Substring(0, match.Index + 1);
            }
        }

        // Searching back from maxLength - 4 keeps the cut text plus "..." within the limit: a cut
        // at index 116 gives at most 119 characters.
        var cut = flat.LastIndexOf(' ', maxLength - 4);

        // If there is no space, or the last space falls before the halfway point (60 for 120), the
        // text is cut hard at maxLength - 3, so a long unbroken token does not shrink the summary
        // to under half.
        if (cut < maxLength / 2)
        {
            cut = maxLength - 3;
        }

        // Trailing separators are trimmed so the ellipsis does not follow a comma or colon.
        return flat.Substring(0, cut).TrimEnd(' ', ',', ';', ':') + "...";
    }

    private static string BuildName(CommandHelp help, string name)
    {
        var builder = new StringBuilder("NAME\n");
        builder.Append(Indent).Append(name).Append('\n');

        // The alias line appears only when the alias differs from the resolved name, ignoring
        // case.
        if (!string.IsNullOrWhiteSpace(help.AliasName) &&
            !help.AliasName.Equals(name, StringComparison.OrdinalIgnoreCase))
        {
            builder.Append(Indent).Append(help.AliasName).Append(" is an alias for ").Append(name).Append(".\n");
        }

        var origin = DescribeOrigin(help);
        if (origin != null)
        {
            builder.Append(Indent).Append(origin).Append('\n');
        }

        // Every section is trimmed of its final newline because Format supplies the spacing
        // between sections.
        return builder.ToString().TrimEnd('\n');
    }

    /// <summary>
    /// Module "Universal" with type "Cmdlet" gives "Module: Universal (Cmdlet)"; with neither value
    /// it returns null and the origin line is omitted.
    /// </summary>
    private static string DescribeOrigin(CommandHelp help)
    {
        var hasModule = !string.IsNullOrWhiteSpace(help.Module);
        var hasType = !string.IsNullOrWhiteSpace(help.CommandType);

        if (hasModule)
        {
            return hasType ? $"Module: {help.Module} ({help.CommandType})" : $"Module: {help.Module}";
        }

        return hasType ? $"Type: {help.CommandType}" : null;
    }

    private static string BuildSynopsis(CommandHelp help)
    {
        return string.IsNullOrWhiteSpace(help.Synopsis)
            ? null
            : "SYNOPSIS\n" + IndentBlock(help.Synopsis, 1);
    }

    private static string BuildDescription(CommandHelp help)
    {
        if (string.IsNullOrWhiteSpace(help.Description))
        {
            return null;
        }

        // A description that merely restates the synopsis is dropped as a duplicate.
        if (Flatten(help.Description).Equals(Flatten(help.Synopsis), StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return "DESCRIPTION\n" + IndentBlock(help.Description, 1);
    }

    private static string BuildSyntax(CommandHelp help, string name)
    {
        // Writes one line per set: the name, each mandatory parameter with its type, an
        // optional-parameters placeholder and a set label. With no sets and no parameters, SYNTAX
        // is left out.
        var sets = GetSyntaxSets(help);

        if (sets.Count == 0)
        {
            return null;
        }

        var builder = new StringBuilder("SYNTAX\n");

        foreach (var set in sets)
        {
            builder.Append(Indent).Append(name);

            foreach (var mandatory in set.MandatoryParameters)
            {
                builder.Append(" -").Append(mandatory);

                // The type is looked up by name in the command's parameter list; a name missing
                // from that list gets no type. Switch types are left off because a switch takes no
                // value.
                var type = FindParameter(help, mandatory)?.Type;
                if (!string.IsNullOrWhiteSpace(type) && !type.Equals("switch", StringComparison.OrdinalIgnoreCase))
                {
                    builder.Append(" <").Append(type).Append('>');
                }
            }

            // Only counts are compared, so any set with non-mandatory members gets the
            // placeholder.
            if (set.Parameters.Count > set.MandatoryParameters.Count)
            {
                builder.Append(" [optional parameters]");
            }

            var label = DescribeSet(set, sets.Count);
            if (label != null)
            {
                builder.Append("    (").Append(label).Append(')');
            }

            builder.Append('\n');
        }

        return builder.ToString().TrimEnd('\n');
    }

    private static IReadOnlyList<CommandParameterSetHelp> GetSyntaxSets(CommandHelp help)
    {
        // Declared sets are used as they are.
        if (help.ParameterSets.Count > 0)
        {
            return help.ParameterSets;
        }

        if (help.Parameters.Count == 0)
        {
            return Array.Empty<CommandParameterSetHelp>();
        }

        // Without declared sets, one set is built from the IsMandatory flags so SYNTAX can still
        // show the required parameters.
        return new[]
        {
            new CommandParameterSetHelp
            {
                Name = AllParameterSets,
                MandatoryParameters = help.Parameters
                    .Where(p => p.IsMandatory)
                    .Select(p => p.Name)
                    .ToList(),
                Parameters = help.Parameters.Select(p => p.Name).ToList()
            }
        };
    }

    private static string DescribeSet(CommandParameterSetHelp set, int setCount)
    {
        // A label only helps tell sets apart, so a single set, or the built set, gets none;
        // otherwise the result is like "ByName set, default".
        if (setCount < 2 || set.Name == AllParameterSets)
        {
            return null;
        }

        return set.IsDefault ? $"{set.Name} set, default" : $"{set.Name} set";
    }

    private static string BuildParameterIndex(CommandHelp help)
    {
        if (help.Parameters.Count == 0)
        {
            return null;
        }

        var builder = new StringBuilder($"PARAMETERS ({help.Parameters.Count})\n");

        foreach (var parameter in help.Parameters)
        {
            // Each line reads like "-Path <string> (required) - Specifies the path.", with the
            // marker and summary omitted when empty.
            builder.Append(Indent).Append('-').Append(parameter.Name).Append(TypeSuffix(parameter));

            var marker = DescribeMarker(help, parameter);
            if (marker != null)
            {
                builder.Append(" (").Append(marker).Append(')');
            }

            var summary = Summarize(parameter.Description);
            if (summary.Length > 0)
            {
                builder.Append(" - ").Append(summary);
            }

            builder.Append('\n');
        }

        return builder.ToString().TrimEnd('\n');
    }

    /// <summary>
    /// Shared by full mode (all parameters) and parameter selection (only the matches); the caller
    /// supplies the header.
    /// </summary>
    private static string BuildParameterDetails(
        CommandHelp help,
        IReadOnlyList<CommandParameterHelp> parameters,
        string header)
    {
        if (parameters.Count == 0)
        {
            return null;
        }

        var builder = new StringBuilder(header).Append('\n');

        for (var index = 0; index < parameters.Count; index++)
        {
            var parameter = parameters[index];

            if (index > 0)
            {
                // A blank line separates parameters, but no blank line comes before the first one.
                builder.Append('\n');
            }

            builder.Append(Indent).Append('-').Append(parameter.Name).Append(TypeSuffix(parameter)).Append('\n');

            if (!string.IsNullOrWhiteSpace(parameter.Description))
            {
                builder.Append(IndentBlock(parameter.Description, 2)).Append('\n');
            }

            // The traits line is written even when there is no description, so each parameter
            // always ends with Required and Position.
            builder.Append(Indent).Append(Indent).Append(DescribeTraits(help, parameter)).Append('\n');
        }

        return builder.ToString().TrimEnd('\n');
    }

    private static string DescribeTraits(CommandHelp help, CommandParameterHelp parameter)
    {
        var requiredScope = RequiredScope(help, parameter);
        var traits = new List<string>
        {
            "Required: " + (requiredScope == null ? "no" :
                requiredScope.Length == 0 ? "yes" : "in " + requiredScope),
            "Position: " + (parameter.Position?.ToString(CultureInfo.InvariantCulture) ?? "named")
        };

        if (IsInSubsetOfSets(help, parameter))
        {
            traits.Add("Parameter sets: " + string.Join(", ", parameter.ParameterSets));
        }

        if (parameter.ValidValues.Count > 0)
        {
            traits.Add("Valid values: " + string.Join(", ", parameter.ValidValues));
        }

        return string.Join("; ", traits);
    }

    private static string DescribeMarker(CommandHelp help, CommandParameterHelp parameter)
    {
        var requiredScope = RequiredScope(help, parameter);
        // Required wins over set membership, so the marker shows at most one of the two.
        if (requiredScope != null)
        {
            return requiredScope.Length == 0 ? "required" : "required in " + requiredScope;
        }

        if (IsInSubsetOfSets(help, parameter))
        {
            return string.Join(", ", parameter.ParameterSets) +
                   (parameter.ParameterSets.Count == 1 ? " set" : " sets");
        }

        return null;
    }

    /// <summary>
    /// Returns null when the parameter is not mandatory. Returns an empty string when it is
    /// mandatory in every set. Otherwise returns the comma-joined sets it is mandatory in. With
    /// three sets and MandatoryIn ["ByName"] the result is "ByName".
    /// </summary>
    private static string RequiredScope(CommandHelp help, CommandParameterHelp parameter)
    {
        if (!parameter.IsMandatory)
        {
            return null;
        }

        // A command with no declared sets counts as one set, so any mandatory parameter is simply
        // required.
        var setCount = Math.Max(help.ParameterSets.Count, 1);

        return setCount > 1 && parameter.MandatoryIn.Count < setCount
            ? string.Join(", ", parameter.MandatoryIn)
            : string.Empty;
    }

    private static bool IsInSubsetOfSets(CommandHelp help, CommandParameterHelp parameter)
    {
        var setCount = Math.Max(help.ParameterSets.Count, 1);

        // True only when the command has several sets and the parameter lists some, but not all,
        // of them; an empty list counts as belonging to all sets.
        return setCount > 1 && parameter.ParameterSets.Count > 0 && parameter.ParameterSets.Count < setCount;
    }

    private static string BuildExampleIndex(CommandHelp help)
    {
        return help.Examples.Count == 0
            ? null
            : $"EXAMPLES ({help.Examples.Count})\n{DescribeExampleList(help.Examples)}";
    }

    private static string DescribeExampleList(IEnumerable<CommandExampleHelp> examples)
    {
        return string.Join('\n', examples.Select(example => $"{Indent}{example.Number}. {ExampleLabel(example)}"));
    }

    /// <summary>
    /// Unlike RenderExampleSet, this prints every example in full with no cap.
    /// </summary>
    private static string BuildExamples(CommandHelp help)
    {
        if (help.Examples.Count == 0)
        {
            return null;
        }

        var builder = new StringBuilder($"EXAMPLES ({help.Examples.Count})\n");

        for (var index = 0; index < help.Examples.Count; index++)
        {
            if (index > 0)
            {
                builder.Append('\n');
            }

            AppendExample(builder, help.Examples[index], level: 1);
        }

        return builder.ToString().TrimEnd('\n');
    }

    private static string BuildLinks(CommandHelp help)
    {
        // Blank links are dropped and the others trimmed, so the section is omitted if nothing
        // remains.
        var links = help.Links.Where(link => !string.IsNullOrWhiteSpace(link)).ToList();

        return links.Count == 0
            ? null
            : "RELATED LINKS\n" + string.Join('\n', links.Select(link => Indent + link.Trim()));
    }

    private static string BuildNext(CommandHelp help, string name)
    {
        var hints = new List<string>();
        // JSON serialization turns the name into a quoted, escaped literal, so
        // "Universal\New-UDTable" becomes "Universal\\New-UDTable" inside the suggested call.
        var serializedName = JsonSerializer.Serialize(string.IsNullOrWhiteSpace(help.Module)
            ? name
            : help.Module + "\\" + name);

        // The hint prefers the first parameter that is required in every set, and falls back to
        // the first parameter.
        var parameter = help.Parameters
            .FirstOrDefault(p => RequiredScope(help, p)?.Length == 0) ??
            help.Parameters.FirstOrDefault();

        if (parameter != null)
        {
            hints.Add(
                $"Parameter details and the examples that use them: command_help(command: {serializedName}, parameter: \"{parameter.Name}\")");
        }

        var example = help.Examples.FirstOrDefault();
        if (example != null)
        {
            hints.Add(
                $"One example in full: command_help(command: {serializedName}, example: \"{example.Number}\")");
        }

        // With no parameters and no examples there is nothing to select, so NEXT is omitted.
        if (hints.Count == 0)
        {
            return null;
        }

        // The "Everything" hint is added only after at least one narrower hint exists.
        hints.Add($"Everything: command_help(command: {serializedName}, full: true)");

        return "NEXT\n" + string.Join('\n', hints.Select(hint => Indent + hint));
    }

    private static IReadOnlyList<string> BuildParameterSelection(
        CommandHelp help,
        string name,
        string selector,
        bool includeExamples)
    {
        if (help.Parameters.Count == 0)
        {
            return new[] { "This command has no parameters." };
        }

        // An empty pattern list matches nothing and leads to the "no parameter matches" message.
        var matches = MatchParameters(help.Parameters, SplitPatterns(selector));

        if (matches.Count == 0)
        {
            // The message lists every parameter with its dash so the next request can name one
            // exactly.
            var available = string.Join(", ", help.Parameters.Select(p => "-" + p.Name));

            return new[]
            {
                $"No parameter of {name} matches '{selector}'.\nAvailable parameters: {available}"
            };
        }

        var sections = new List<string>
        {
            BuildParameterDetails(help, matches, $"PARAMETERS ({matches.Count} of {help.Parameters.Count} match '{selector}')")
        };

        if (includeExamples)
        {
            // False when an example selector was also given, because Format then adds that
            // selection.
            sections.Add(BuildExamplesUsing(help, matches));
        }

        return sections;
    }

    private static List<CommandParameterHelp> MatchParameters(
        IReadOnlyList<CommandParameterHelp> parameters,
        IReadOnlyList<string> patterns)
    {
        var chosen = new HashSet<CommandParameterHelp>();

        foreach (var pattern in patterns)
        {
            // An exact name match, ignoring case, wins for that pattern. Only when there is none
            // does the pattern fall back to a wildcard match or a substring match. "Path" against
            // Path and LiteralPath picks only Path, while "pat" picks both.
            var matches = parameters.Where(p => p.Name.Equals(pattern, StringComparison.OrdinalIgnoreCase)).ToList();

            if (matches.Count == 0)
            {
                if (CommandNameFilter.ContainsWildcard(pattern))
                {
                    var wildcard = CommandNameFilter.CreateWildcardRegex(pattern);
                    matches = parameters.Where(p => wildcard.IsMatch(p.Name)).ToList();
                }
                else
                {
                    matches = parameters.Where(p => p.Name.Contains(pattern, StringComparison.OrdinalIgnoreCase)).ToList();
                }
            }

            // Matches from all patterns are merged, so a parameter picked by two patterns appears
            // once.
            chosen.UnionWith(matches);
        }

        // Preserve declaration order whatever the overlapping patterns produced.
        return parameters.Where(chosen.Contains).ToList();
    }

    private static List<string> SplitPatterns(string selector)
    {
        // "-Name, Path;-Id" yields Name, Path and Id. Leading dashes are stripped so written
        // parameter names work, and entries that were only dashes are dropped.
        return selector.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(pattern => pattern.TrimStart('-').Trim())
            .Where(pattern => pattern.Length > 0)
            .ToList();
    }

    private static string BuildExamplesUsing(CommandHelp help, IReadOnlyList<CommandParameterHelp> parameters)
    {
        if (help.Examples.Count == 0)
        {
            return null;
        }

        // Each regex finds "-Name" only when no word character or dash comes directly before or
        // after it. "-Path" matches in "Get-Item -Path x" but not in "-PathType", and the search
        // ignores case.
        var usages = parameters
            .Select(p => new Regex(@"(?<![\w-])-" + Regex.Escape(p.Name) + @"(?![\w-])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            .ToList();

        var matches = help.Examples.Where(example =>
        {
            // Title and description are searched as well as code.
            var text = ExampleSearchText(example);
            return usages.Any(usage => usage.IsMatch(text));
        }).ToList();

        // More than three parameters would make the heading unwieldy, so it becomes generic.
        var target = parameters.Count <= 3
            ? string.Join(", ", parameters.Select(p => "-" + p.Name))
            : "THE MATCHED PARAMETERS";

        if (matches.Count == 0)
        {
            var pronoun = parameters.Count == 1 ? "it" : "them";

            return $"EXAMPLES USING {target}\n{Indent}None of the {help.Examples.Count} examples use {pronoun}. " +
                   "Use examples: true to read them all, or example: \"<number>\" for one.";
        }

        return RenderExampleSet($"EXAMPLES USING {target} ({matches.Count} of {help.Examples.Count})", matches);
    }

    private static string BuildExampleSelection(CommandHelp help, string name, string selector)
    {
        if (help.Examples.Count == 0)
        {
            return "This command has no examples.";
        }

        // A numeric selector is tried first; any other text goes to the title and body search.
        var numbered = ExampleNumber.Match(selector);

        if (numbered.Success)
        {
            // Digits too large for an int make TryParse fail, which gives the "has no example"
            // reply listing the available numbers.
            var found = int.TryParse(
                numbered.Groups[1].Value,
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out var number);

            var example = found
                ? help.Examples.FirstOrDefault(candidate => candidate.Number == number)
                : null;

            return example != null
                ? RenderSingleExample(example)
                : $"{name} has no example {numbered.Groups[1].Value}.\nAvailable examples:\n{DescribeExampleList(help.Examples)}";
        }

        var matches = FindExamples(help.Examples, selector);

        // Exactly one match is shown on its own; several are shown through the capped set
        // renderer.
        return matches.Count switch
        {
            0 => $"No example of {name} matches '{selector}'.\nAvailable examples:\n{DescribeExampleList(help.Examples)}",
            1 => RenderSingleExample(matches[0]),
            _ => RenderExampleSet($"EXAMPLES MATCHING '{selector}' ({matches.Count} of {help.Examples.Count})", matches)
        };
    }

    private static List<CommandExampleHelp> FindExamples(IReadOnlyList<CommandExampleHelp> examples, string selector)
    {
        // The search runs in three tiers, each only if the one before found nothing: exact
        // flattened title, then title containing the selector, then title, description and code
        // containing it, all ignoring case.
        var titled = examples.Where(example =>
            Flatten(example.Title).Equals(selector, StringComparison.OrdinalIgnoreCase)).ToList();

        if (titled.Count > 0)
        {
            return titled;
        }

        var titledContains = examples.Where(example =>
            Flatten(example.Title).Contains(selector, StringComparison.OrdinalIgnoreCase)).ToList();

        if (titledContains.Count > 0)
        {
            return titledContains;
        }

        return examples.Where(example =>
            ExampleSearchText(example).Contains(selector, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    private static string RenderSingleExample(CommandExampleHelp example)
    {
        var builder = new StringBuilder();
        // Level 0 puts the heading at the left margin and the body one level in.
        AppendExample(builder, example, level: 0);
        return builder.ToString().TrimEnd('\n');
    }

    private static string RenderExampleSet(string header, IReadOnlyList<CommandExampleHelp> examples)
    {
        var builder = new StringBuilder(header).Append('\n');
        var shown = examples.Take(MaxExamplesInFull).ToList();

        for (var index = 0; index < shown.Count; index++)
        {
            if (index > 0)
            {
                builder.Append('\n');
            }

            AppendExample(builder, shown[index], level: 1);
        }

        // Examples beyond the cap are listed on one "More:" line as "number. label".
        if (examples.Count > shown.Count)
        {
            builder.Append('\n').Append(Indent).Append("More: ")
                .Append(string.Join(", ", examples.Skip(shown.Count)
                    .Select(example => $"{example.Number}. {ExampleLabel(example)}")))
                .Append(". Read one with example: \"<number>\".\n");
        }

        return builder.ToString().TrimEnd('\n');
    }

    private static void AppendExample(StringBuilder builder, CommandExampleHelp example, int level)
    {
        // The heading is indented by level; description and code go one level deeper.
        builder.Append(' ', level * Indent.Length).Append("EXAMPLE ").Append(example.Number);

        if (!string.IsNullOrWhiteSpace(example.Title))
        {
            builder.Append(": ").Append(Flatten(example.Title));
        }

        builder.Append('\n');

        var hasDescription = !string.IsNullOrWhiteSpace(example.Description);

        if (hasDescription)
        {
            builder.Append(IndentBlock(example.Description, level + 1)).Append('\n');
        }

        if (!string.IsNullOrWhiteSpace(example.Code))
        {
            // A blank line separates description from code only when both are present.
            if (hasDescription)
            {
                builder.Append('\n');
            }

            builder.Append(IndentBlock(example.Code, level + 1)).Append('\n');
        }
    }

    private static string ExampleLabel(CommandExampleHelp example)
    {
        if (!string.IsNullOrWhiteSpace(example.Title))
        {
            return Flatten(example.Title);
        }

        // With no title, the label is the first non-blank code line; null code counts as empty and
        // gives "(untitled)".
        var firstLine = (example.Code ?? string.Empty)
            .Split('\n')
            .Select(line => line.Trim())
            .FirstOrDefault(line => line.Length > 0);

        if (firstLine == null)
        {
            return "(untitled)";
        }

        return firstLine.Length <= MaxLabelLength ? firstLine : firstLine.Substring(0, 77) + "...";
    }

    private static string ExampleSearchText(CommandExampleHelp example)
    {
        // Null parts become empty in the interpolation, so the result is never null.
        return $"{example.Title}\n{example.Description}\n{example.Code}";
    }

    private static CommandParameterHelp FindParameter(CommandHelp help, string name)
    {
        return help.Parameters.FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
    }

    private static string TypeSuffix(CommandParameterHelp parameter)
    {
        return string.IsNullOrWhiteSpace(parameter.Type) ? string.Empty : " <" + parameter.Type + ">";
    }

    private static string NormalizeSelector(string selector)
    {
        var trimmed = selector?.Trim();
        // "*" means no selector, so it brings back the default view rather than matching
        // everything.
        return string.IsNullOrEmpty(trimmed) || trimmed == "*" ? null : trimmed;
    }

    private static string Flatten(string text)
    {
        return string.IsNullOrWhiteSpace(text) ? string.Empty : Whitespace.Replace(text, " ").Trim();
    }

    /// <summary>
    /// Callers check for blank text first, since text is used here without a null check.
    /// </summary>
    private static string IndentBlock(string text, int level)
    {
        var prefix = new string(' ', level * Indent.Length);

        // Line endings are unified to LF, and trailing spaces are trimmed from each line.
        var lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n')
            .Select(line => line.TrimEnd())
            .ToList();

        // Leading and trailing blank lines are removed, while blank lines inside the text are
        // kept.
        while (lines.Count > 0 && lines[0].Length == 0)
        {
            lines.RemoveAt(0);
        }

        while (lines.Count > 0 && lines[lines.Count - 1].Length == 0)
        {
            lines.RemoveAt(lines.Count - 1);
        }

        // Only non-empty lines get the prefix (level 2 gives 8 spaces), so kept blank lines carry
        // no trailing whitespace.
        return string.Join('\n', lines.Select(line => line.Length == 0 ? line : prefix + line));
    }
}
