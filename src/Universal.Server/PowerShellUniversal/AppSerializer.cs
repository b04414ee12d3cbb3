/*
 * Converts between designer models and PowerShell script text. One Serialize overload writes a
 * New-UDPageLayout command with one script block per breakpoint. The other writes one command line
 * per component, using the parameter metadata from the component service to decide how each value
 * is written, and then formats the result with Invoke-Formatter when PSScriptAnalyzer is
 * installed. Deserialize works in the other direction: it hands the page's script to the component
 * service, which captures the command calls as components.
 */
using System.Management.Automation;
using System.Management.Automation.Language;
using System.Management.Automation.Runspaces;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PowerShellUniversal
{
    public class AppSerializer : IAppSerializer
    {
        private readonly IAppComponentService _appComponentService;

        public AppSerializer(IAppComponentService appComponentService)
        {
            _appComponentService = appComponentService;
        }

        /// <summary>
        /// Null breakpoint lists are left out, and an empty list gives an empty block. For example,
        /// Large holding one item with Id a at row 1, column 2 and spans of 1 gives " -Large {", a
        /// tab, then "New-UDItemLayout -Id 'a' -Row 1 -Column 2 -RowSpan 1 -ColumnSpan 1", a
        /// newline and "}".
        /// </summary>
        public string Serialize(DesignerPageLayout pageLayout)
        {
            var sb = new StringBuilder();
            sb.Append("New-UDPageLayout");

            if (pageLayout.Large != null)
            {
                sb.Append(" -Large {");
                foreach (var item in pageLayout.Large)
                {
                    // Only the Id is quoted and escaped; the numbers are written as they are.
                    sb.AppendLine($"\tNew-UDItemLayout -Id '{EscapeSingleQuoted(item.Id)}' -Row {item.Row} -Column {item.Column} -RowSpan {item.RowSpan} -ColumnSpan {item.ColumnSpan}");
                }
                sb.Append("}");
            }

            if (pageLayout.Medium != null)
            {
                sb.Append(" -Medium {");
                foreach (var item in pageLayout.Medium)
                {
                    sb.AppendLine($"\tNew-UDItemLayout -Id '{EscapeSingleQuoted(item.Id)}' -Row {item.Row} -Column {item.Column} -RowSpan {item.RowSpan} -ColumnSpan {item.ColumnSpan}");
                }
                sb.Append("}");
            }

            if (pageLayout.Small != null)
            {
                sb.Append(" -Small {");
                foreach (var item in pageLayout.Small)
                {
                    sb.AppendLine($"\tNew-UDItemLayout -Id '{EscapeSingleQuoted(item.Id)}' -Row {item.Row} -Column {item.Column} -RowSpan {item.RowSpan} -ColumnSpan {item.ColumnSpan}");
                }
                sb.Append("}");
            }

            if (pageLayout.ExtraSmall != null)
            {
                sb.Append(" -ExtraSmall {");
                foreach (var item in pageLayout.ExtraSmall)
                {
                    sb.AppendLine($"\tNew-UDItemLayout -Id '{EscapeSingleQuoted(item.Id)}' -Row {item.Row} -Column {item.Column} -RowSpan {item.RowSpan} -ColumnSpan {item.ColumnSpan}");
                }
                sb.Append("}");
            }

            if (pageLayout.ExtraExtraSmall != null)
            {
                sb.Append(" -ExtraExtraSmall {");
                foreach (var item in pageLayout.ExtraExtraSmall)
                {
                    sb.AppendLine($"\tNew-UDItemLayout -Id '{EscapeSingleQuoted(item.Id)}' -Row {item.Row} -Column {item.Column} -RowSpan {item.RowSpan} -ColumnSpan {item.ColumnSpan}");
                }
                sb.Append("}");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Null becomes an empty string. Single quotes are doubled so the value stays inside a
        /// single-quoted literal, for example it's becomes it''s.
        /// </summary>
        private static string EscapeSingleQuoted(object? value)
        {
            return CodeGeneration.EscapeSingleQuotedStringContent(value?.ToString() ?? string.Empty);
        }

        /// <summary>
        /// Writes the command name followed by each property that matches a known parameter,
        /// ignoring case. Keys with no matching parameter are skipped. Because GetParameters is
        /// lazy, each lookup below runs Get-Command again.
        /// </summary>
        private void SerializeComponent(StringBuilder stringBuilder, string type, Dictionary<string, object>? componentParameters)
        {
            stringBuilder.Append(type);
            var parameters = _appComponentService.GetParameters(type);

            if (componentParameters != null)
            {
                foreach (var prop in componentParameters)
                {
                    var parameter = parameters.FirstOrDefault(p => p.Name.EqualsIgnoreCase(prop.Key));

                    if (parameter != null)
                    {
                        // A switch is written as a bare flag only when its value is true; a false
                        // value is left out.
                        if (parameter.Type == "SwitchParameter")
                        {
                            if (Convert.ToBoolean(prop.Value))
                            {
                                stringBuilder.Append($" -{parameter.Name} ");
                            }
                        }
                        else if (parameter.Type == "Boolean")
                        {
                            // Writes a PowerShell boolean variable; for example, true gives
                            // -Hidden $True.
                            stringBuilder.Append($" -{parameter.Name} ${Convert.ToBoolean(prop.Value)}");
                        }
                        else if (parameter.Type == "Object" && prop.Value is JObject componentJson)
                        {
                            // A nested component is written recursively inside parentheses so that
                            // it is evaluated as the argument, for example -Content (New-Thing
                            // -Text 'a'). A JSON object without a type drops the whole parameter.
                            var type2 = componentJson.Value<string>("type");

                            if (type2 == null)
                            {
                                continue;
                            }

                            stringBuilder.Append($" -{parameter.Name} ");
                            var parameters2 = componentJson["parameters"]?.ToObject<Dictionary<string, object>?>();
                            stringBuilder.Append("(");
                            SerializeComponent(stringBuilder, type2, parameters2);
                            stringBuilder.Append(")");
                        }
                        else if (parameter.Type == "Endpoint")
                        {
                            // Endpoint code is trimmed and wrapped in braces on its own lines,
                            // unquoted, so it stays executable script.
                            stringBuilder.Append($" -{parameter.Name} {{{Environment.NewLine}{prop.Value?.ToString().Trim()}{Environment.NewLine}}}");
                        }
                        else
                        {
                            // Every other type is written as a quoted string, so a number 3
                            // becomes '3'.
                            stringBuilder.Append($" -{parameter.Name} '{EscapeSingleQuoted(prop.Value)}'");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Each component is written on its own line. If the text is empty or only whitespace, it
        /// is returned before any runspace is created.
        /// </summary>
        public string Serialize(List<DesignerComponent> components)
        {
            var stringBuilder = new StringBuilder();

            foreach (var component in components)
            {
                SerializeComponent(stringBuilder, component.Type, component.Parameters);
                stringBuilder.AppendLine();
            }

            var content = stringBuilder.ToString();

            if (string.IsNullOrWhiteSpace(content))
            {
                return content;
            }

            // A fresh runspace is used on each call and disposed when the method returns.
            using var runspace = RunspaceFactory.CreateRunspace();
            runspace.Open();
            using (var powerShell = PowerShell.Create())
            {
                powerShell.Runspace = runspace;
                // ListAvailable finds the module when it is installed, without importing it.
                powerShell.AddCommand("Get-Module").AddParameter("Name", "PSScriptAnalyzer").AddParameter("ListAvailable");

                if (powerShell.Invoke().Any())
                {
                    powerShell.Commands.Clear();
                    // Formatting is done only when the analyzer is present; an empty result falls
                    // back to the unformatted text.
                    powerShell.AddCommand("Invoke-Formatter").AddParameter("ScriptDefinition", content);
                    var result = powerShell.Invoke<string>();

                    if (result.Any())
                    {
                        return result.First();
                    }
                }

                return content;
            }
        }

        /// <summary>
        /// The page's script text goes to the component service for capture; the page layout is
        /// passed through unchanged.
        /// </summary>
        public DesignerApp Deserialize(long dashboardId, string sessionId, string pageId, DashboardPage page)
        {
            var components = _appComponentService.DeserializeComponents(dashboardId, sessionId, pageId, page.Content.ScriptBlock.ToString());
            var layouts = page.Layout;

            return new DesignerApp
            {
                Components = components,
                Layouts = layouts
            };
        }


    }
}
