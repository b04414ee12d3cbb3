/*
 * Validates portal XAML markup against a fixed allow-list of Avalonia controls, properties,
 * namespaces and bindings, and reports what the markup references. Validate caps the size, parses
 * with DTDs prohibited and no resolver, then walks every element from the root, enforcing
 * element-count and depth limits and the placement rules for templates and widget hosts. Attribute
 * values that begin with a brace go to ValidateValue, which adds bound command names, value names
 * and two-way input types to collections shared across the whole walk. Widget hosts are collected
 * with parameters decoded by ParseParameters. Each rejection is a FormatException from Error,
 * carrying the line and position where available.
 */
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace Daldevel.PowerShellUniversal.Admin;

/// <summary>
/// A widget host found in page markup: its literal Widget name and its decoded Parameters.
/// </summary>
public sealed record PortalXamlWidget(
    string Name,
    IReadOnlyDictionary<string, string> Parameters);

/// <summary>
/// Result of a successful validation; the sets and the input map compare names case-insensitively.
/// </summary>
public sealed record PortalXamlValidation(
    IReadOnlyList<PortalXamlWidget> Widgets,
    IReadOnlySet<string> Commands,
    IReadOnlySet<string> Values,
    IReadOnlyDictionary<string, PortalXamlInputType> Inputs);

public static class PortalXamlValidator
{
    /// <summary>
    /// Limit of 131072 UTF-8 bytes, also reused as the reader's character limit.
    /// </summary>
    public const int MaximumBytes = 128 * 1024;
    /// <summary>
    /// Smallest markup that passes Validate: a single StackPanel root whose only attribute is the
    /// Avalonia namespace declaration.
    /// </summary>
    public const string EmptyXaml = """
        <StackPanel xmlns="https://github.com/avaloniaui" />
        """;

    /// <summary>
    /// Counts include the root; depth is the number of ancestors, so the root is 0 and an element
    /// with 32 ancestors is rejected.
    /// </summary>
    private const int MaximumElements = 500;
    private const int MaximumDepth = 32;
    private const int MaximumWidgets = 32;
    private const string AvaloniaNamespace = "https://github.com/avaloniaui";
    private const string XamlNamespace = "http://schemas.microsoft.com/winfx/2006/xaml";
    private const string PortalNamespace = "using:Daldevel.PowerShellUniversal.Admin.Avalonia";

    /// <summary>
    /// For example "{Binding Values[user_name], Mode=TwoWay}" matches with kind Values, name
    /// user_name and mode TwoWay; any other mode, or a name over 64 characters, fails the match.
    /// </summary>
    private static readonly Regex BindingPattern = new(
        @"^\{Binding\s+(?<kind>Values|Commands)\[(?<name>[A-Za-z_][A-Za-z0-9_-]{0,63})\](?:\s*,\s*Mode\s*=\s*(?<mode>OneWay|TwoWay))?\s*\}$",
        RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));

    // DataTemplate fields are supplied per item; only direct or indexed
    // TemplateBinding expressions are legitimate here.
    private static readonly Regex TemplateBindingPattern = new(
        @"^\{Binding(?:\s+\[[A-Za-z_][A-Za-z0-9_-]{0,63}\])?\s*\}$",
        RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));

    /// <summary>
    /// Same name rule as in the binding patterns: a letter or underscore, then up to 63 letters,
    /// digits, underscores or hyphens.
    /// </summary>
    private static readonly Regex IdentifierPattern = new(
        @"^[A-Za-z_][A-Za-z0-9_-]{0,63}$",
        RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));

    /// <summary>
    /// Allowed on every accepted element, widget hosts included.
    /// </summary>
    private static readonly HashSet<string> CommonProperties = new(StringComparer.Ordinal)
    {
        "Name", "Margin", "Width", "Height", "MinWidth", "MaxWidth", "MinHeight", "MaxHeight",
        "HorizontalAlignment", "VerticalAlignment", "IsVisible", "IsEnabled", "Opacity",
        "Grid.Row", "Grid.Column", "Grid.RowSpan", "Grid.ColumnSpan"
    };

    /// <summary>
    /// Keys are the only Avalonia element names accepted; each set lists the extra properties that
    /// element may carry. Property elements such as ListBox.ItemTemplate are keys too, and an empty
    /// set allows just the common properties.
    /// </summary>
    private static readonly Dictionary<string, HashSet<string>> ElementProperties =
        new(StringComparer.Ordinal)
        {
            ["StackPanel"] = ["Orientation", "Spacing"],
            ["Grid"] = ["ColumnDefinitions", "RowDefinitions", "ColumnSpacing", "RowSpacing"],
            ["Border"] = ["Background", "BorderBrush", "BorderThickness", "CornerRadius", "Padding"],
            ["ScrollViewer"] = ["HorizontalScrollBarVisibility", "VerticalScrollBarVisibility"],
            ["TextBlock"] = ["Text", "Foreground", "FontSize", "FontWeight", "TextWrapping", "TextAlignment"],
            ["TextBox"] = ["Text", "PlaceholderText", "IsReadOnly", "AcceptsReturn", "MaxLength"],
            ["Button"] = ["Content", "Command", "CommandParameter"],
            ["CheckBox"] = ["Content", "IsChecked", "Command", "CommandParameter"],
            ["ItemsControl"] = ["ItemsSource"],
            ["ListBox"] = ["ItemsSource", "SelectedItem"],
            ["ComboBox"] = ["ItemsSource", "SelectedItem", "PlaceholderText"],
            ["ProgressBar"] = ["Minimum", "Maximum", "Value", "IsIndeterminate"],
            ["Slider"] = ["Minimum", "Maximum", "Value"],
            ["Separator"] = [],
            ["ContentControl"] = ["Content"],
            ["DataTemplate"] = [],
            ["ItemsControl.ItemTemplate"] = [],
            ["ListBox.ItemTemplate"] = [],
            ["ComboBox.ItemTemplate"] = []
        };

    /// <summary>
    /// Pass isWidget as true for widget markup, where widget hosts are rejected.
    /// </summary>
    public static PortalXamlValidation Validate(string markup, bool isWidget = false)
    {
        ArgumentNullException.ThrowIfNull(markup);
        // Measured in bytes, so multibyte characters count for more than one toward the limit.
        if (Encoding.UTF8.GetByteCount(markup) > MaximumBytes)
        {
            throw new FormatException($"XAML exceeds the {MaximumBytes}-byte limit.");
        }

        XDocument document;
        // Prohibiting DTDs makes any DOCTYPE fail, and the null resolver stops external resources
        // from being loaded.
        using (var stringReader = new StringReader(markup))
        using (var reader = XmlReader.Create(stringReader, new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            MaxCharactersInDocument = MaximumBytes
        }))
        {
            // Line info is kept for Error's positions; preserved whitespace text nodes still pass
            // the content check because they are trimmed first.
            document = XDocument.Load(reader, LoadOptions.SetLineInfo | LoadOptions.PreserveWhitespace);
        }
        var root = document.Root ?? throw new FormatException("XAML must contain a root control.");
        // Processing instructions are rejected wherever they appear, not just at the top.
        if (document.DescendantNodes().OfType<XProcessingInstruction>().Any())
        {
            throw new FormatException("XAML processing instructions are not supported.");
        }
        // A widget host cannot be the root either, since its namespace is not the Avalonia one.
        if (root.Name.NamespaceName != AvaloniaNamespace ||
            root.Name.LocalName == "DataTemplate" ||
            root.Name.LocalName.Contains('.'))
        {
            throw Error(root, "The root must be a supported Avalonia control.");
        }

        // These collections are filled by ValidateValue across all elements; names are
        // case-insensitive, so Values[Name] and Values[name] become one entry.
        var widgets = new List<PortalXamlWidget>();
        var commands = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var values = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var inputs = new Dictionary<string, PortalXamlInputType>(StringComparer.OrdinalIgnoreCase);
        var elementCount = 0;

        // Document order, starting with the root itself.
        foreach (var element in root.DescendantsAndSelf())
        {
            // The counter is increased before the test, so the 501st element fails.
            if (++elementCount > MaximumElements || element.Ancestors().Count() >= MaximumDepth)
            {
                throw Error(element, "XAML exceeds the supported control count or nesting depth.");
            }

            var isWidgetHost =
                element.Name.NamespaceName == PortalNamespace &&
                element.Name.LocalName == "PortalWidgetHost";
            if (isWidgetHost)
            {
                // Rejected in widget markup and anywhere below a DataTemplate.
                if (isWidget || element.Ancestors().Any(ancestor =>
                        ancestor.Name.LocalName == "DataTemplate"))
                {
                    throw Error(element,
                        "Widget hosts are only supported directly in page layouts, outside templates.");
                }
                // The limit is checked before adding, so the 33rd host fails.
                if (element.Elements().Any() || widgets.Count >= MaximumWidgets)
                {
                    throw Error(element, "A widget host cannot contain children or exceed the widget limit.");
                }
                var widget = (string?)element.Attribute("Widget");
                if (string.IsNullOrWhiteSpace(widget) || widget.Length > 128)
                {
                    throw Error(element, "A widget host requires a widget name of at most 128 characters.");
                }
                widgets.Add(new PortalXamlWidget(widget, ParseParameters(element)));
            }
            else if (element.Name.NamespaceName != AvaloniaNamespace ||
                     !ElementProperties.ContainsKey(element.Name.LocalName))
            {
                // Anything not a widget host must be an Avalonia element listed in
                // ElementProperties, which makes the later ElementProperties[name] lookup succeed.
                throw Error(element, $"Unsupported XAML control '{element.Name.LocalName}'.");
            }

            var name = element.Name.LocalName;
            // For example ListBox.ItemTemplate must sit directly inside an element whose local
            // name is ListBox.
            if (name.EndsWith(".ItemTemplate", StringComparison.Ordinal) &&
                element.Parent?.Name.LocalName != name[..name.IndexOf('.')])
            {
                throw Error(element, "An item template must belong to its corresponding control.");
            }
            // A DataTemplate is only accepted as the direct child of some *.ItemTemplate element.
            if (name == "DataTemplate" &&
                (element.Parent == null ||
                 !element.Parent.Name.LocalName.EndsWith(".ItemTemplate", StringComparison.Ordinal)))
            {
                throw Error(element, "Data templates are only supported as item templates.");
            }

            foreach (var text in element.Nodes().OfType<XText>())
            {
                // Leading whitespace is ignored, so text such as "  {Binding X}" is still
                // rejected.
                if (text.Value.TrimStart().StartsWith('{'))
                {
                    throw Error(text, "Markup extensions are not supported in element content.");
                }
            }

            foreach (var attribute in element.Attributes())
            {
                if (attribute.IsNamespaceDeclaration)
                {
                    // Any prefix may be used, but it must map to one of the three known
                    // namespaces.
                    if (attribute.Value is not (AvaloniaNamespace or XamlNamespace or PortalNamespace))
                    {
                        throw Error(attribute, $"Unsupported XAML namespace '{attribute.Value}'.");
                    }
                    continue;
                }
                if (attribute.Name.NamespaceName == XamlNamespace)
                {
                    // The only directives allowed are x:Name with a valid identifier, and
                    // x:CompileBindings set to False (any letter case) on the root.
                    if (!(attribute.Name.LocalName == "Name" && IdentifierPattern.IsMatch(attribute.Value)) &&
                        !(attribute.Name.LocalName == "CompileBindings" &&
                          element == root &&
                          string.Equals(attribute.Value, "False", StringComparison.OrdinalIgnoreCase)))
                    {
                        throw Error(attribute, $"Unsupported XAML directive 'x:{attribute.Name.LocalName}'.");
                    }
                    continue;
                }

                var property = attribute.Name.LocalName;
                // Prefixed attributes never pass here; widget hosts accept Widget and Parameters
                // in place of an element-specific set.
                var isCommon = attribute.Name.NamespaceName.Length == 0 &&
                    (CommonProperties.Contains(property) || (isWidgetHost ? property is "Widget" or "Parameters" : ElementProperties[name].Contains(property)));
                if (!isCommon)
                {
                    throw Error(attribute, $"Unsupported property '{property}' on '{name}'.");
                }
                // ParseParameters reads the raw attribute text, so binding syntax is refused here
                // rather than left to ValidateValue.
                if (isWidgetHost && property is "Widget" or "Parameters" &&
                    attribute.Value.TrimStart().StartsWith('{'))
                {
                    throw Error(attribute, "Widget names and parameters must be literal values.");
                }
                ValidateValue(element, attribute, commands, values, inputs);
            }
        }

        return new PortalXamlValidation(widgets, commands, values, inputs);
    }

    /// <summary>
    /// Literal values are accepted unchanged; a value beginning with a brace must be a Values or
    /// Commands binding, or a simple item binding inside a template.
    /// </summary>
    private static void ValidateValue(
        XElement element,
        XAttribute attribute,
        HashSet<string> commands,
        HashSet<string> values,
        Dictionary<string, PortalXamlInputType> inputs)
    {
        // Trimmed, so leading or trailing whitespace does not hide a brace.
        var value = attribute.Value.Trim();
        if (!value.StartsWith('{'))
        {
            return;
        }

        var match = BindingPattern.Match(value);
        var property = attribute.Name.LocalName;
        if (match.Success)
        {
            var bindingName = match.Groups["name"].Value;
            var isCommand = match.Groups["kind"].Value.Equals("Commands", StringComparison.OrdinalIgnoreCase);
            var twoWay = match.Groups["mode"].Value.Equals(
                "TwoWay", StringComparison.OrdinalIgnoreCase);
            if (isCommand)
            {
                // Only the Command property may bind to Commands, so such a binding on
                // CommandParameter is rejected.
                if (property != "Command" || twoWay)
                {
                    throw Error(attribute, "Commands can only be used as one-way command bindings.");
                }
                commands.Add(bindingName);
                return;
            }

            if (property == "Command")
            {
                throw Error(attribute, "Command properties must bind to Commands.");
            }
            // Every bound value name is recorded, whether one-way or two-way.
            values.Add(bindingName);
            if (twoWay)
            {
                // Two-way bindings are accepted only on these control and property pairs, e.g.
                // TextBox.Text gives Text and Slider.Value gives Number.
                var inputType = (element.Name.LocalName, property) switch
                {
                    ("TextBox", "Text") => PortalXamlInputType.Text,
                    ("CheckBox", "IsChecked") => PortalXamlInputType.Boolean,
                    ("Slider", "Value") => PortalXamlInputType.Number,
                    ("ListBox" or "ComboBox", "SelectedItem") => PortalXamlInputType.Selection,
                    _ => throw Error(attribute, "Two-way bindings are not supported on this property.")
                };
                // Binding one name two-way from, say, a TextBox and a CheckBox fails; binding it
                // again from the same kind of control is accepted.
                if (inputs.TryGetValue(bindingName, out var existing) && existing != inputType)
                {
                    throw Error(attribute, $"Input '{bindingName}' is bound to incompatible control types.");
                }
                inputs[bindingName] = inputType;
            }
            return;
        }

        // Inside a DataTemplate, "{Binding}" or "{Binding [field]}" is accepted on Text or
        // Content; nothing is recorded because these read per-item data.
        if (element.Ancestors().Any(ancestor => ancestor.Name.LocalName == "DataTemplate") &&
            TemplateBindingPattern.IsMatch(value) && property is "Text" or "Content")
        {
            return;
        }

        throw Error(attribute, "Unsupported markup extension or binding.");
    }

    /// <summary>
    /// Query-string form: "a=1&amp;b=x%20y" gives a to "1" and b to "x y"; a missing or empty
    /// attribute gives an empty map.
    /// </summary>
    private static IReadOnlyDictionary<string, string> ParseParameters(XElement element)
    {
        var source = (string?)element.Attribute("Parameters") ?? "";
        if (source.Length > 2048)
        {
            throw Error(element, "Widget parameters exceed the 2048-character limit.");
        }
        var parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Empty entries are dropped, so "a=1&&b=2" is accepted; an entry without '=' or starting
        // with '=' is rejected.
        foreach (var item in source.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var index = item.IndexOf('=');
            // The count is checked before each add, so a 33rd pair fails.
            if (index <= 0 || parameters.Count >= 32)
            {
                throw Error(element, "Widget parameters must be URL-encoded name=value pairs.");
            }
            var name = Uri.UnescapeDataString(item[..index]);
            // Only the first '=' splits, so an unescaped value may itself contain '='.
            var value = Uri.UnescapeDataString(item[(index + 1)..]);
            // The decoded name must be an identifier, and a name differing only in letter case
            // counts as a duplicate.
            if (!IdentifierPattern.IsMatch(name) || !parameters.TryAdd(name, value))
            {
                throw Error(element, $"Invalid or duplicate widget parameter '{name}'.");
            }
        }
        return parameters;
    }

    private static FormatException Error(XObject node, string message)
    {
        // Every XObject implements IXmlLineInfo; positions exist here because the document was
        // loaded with SetLineInfo.
        IXmlLineInfo lineInfo = node;
        return new FormatException(lineInfo.HasLineInfo()
            ? $"{message} Line {lineInfo.LineNumber}, position {lineInfo.LinePosition}."
            : message);
    }
}
