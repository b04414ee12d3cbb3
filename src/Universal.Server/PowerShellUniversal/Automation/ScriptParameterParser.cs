/*
 * Discovers the parameters of a PowerShell script, module function or cmdlet and turns them into
 * ScriptParameters descriptions, and converts submitted job parameter text into PowerShell CLIXML.
 * Each GetParameters call opens a private runspace and makes it the default runspace through
 * DefaultRunspaceScope. It then runs Get-Command for the script path or module command, passing
 * any context values as ArgumentList so dynamic parameters can resolve. The first returned
 * command's metadata is walked parameter by parameter and set by set, with display type, valid
 * values and default value filled in by the private helpers. GetDynamicParameters reuses that
 * result and keeps only the dynamic entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Language;
using System.Management.Automation.Runspaces;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Collections.Concurrent;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.PowerShell;
using PowerShellUniversal;
using PowerShellUniversal.Platform;
using UniversalDashboard;
using System.Security;

namespace PowerShellUniversal.Automation
{
    /// <summary>
    /// Instances keep only the path service and logger. Every public call builds and disposes its
    /// own runspace, so calls share no PowerShell state.
    /// </summary>
    [Service(typeof(ScriptParameterParser), ServiceLifetime.Transient, false)]
    public class ScriptParameterParser
    {
        /// <summary>
        /// Swaps Runspace.DefaultRunspace for the given runspace while the scope is alive, and on
        /// Dispose restores the previous value, which may be null. In the GetParameters methods it
        /// is declared after the runspace and PowerShell objects, so as a using declaration it is
        /// disposed first, restoring the old default before the runspace is closed.
        /// </summary>
        private sealed class DefaultRunspaceScope : IDisposable
        {
            private readonly Runspace? previousRunspace;

            public DefaultRunspaceScope(Runspace runspace)
            {
                previousRunspace = Runspace.DefaultRunspace;
                Runspace.DefaultRunspace = runspace;
            }

            public void Dispose()
            {
                Runspace.DefaultRunspace = previousRunspace;
            }
        }

        /// <summary>
        /// Resolves the on-disk path of a script that has no module; that path is then passed to
        /// Get-Command as the name.
        /// </summary>
        private IPathService path;
        private readonly ILogger<ScriptParameterParser> logger;

        public ScriptParameterParser(IPathService pathService, ILogger<ScriptParameterParser> logger)
        {
            this.path = pathService;
            this.logger = logger;
        }

        /// <summary>
        /// Creates and opens a fresh runspace from the default session state, and the caller owns
        /// and must dispose it. Execution policy is set to Bypass only on Windows, and other
        /// platforms keep the default session state unchanged.
        /// </summary>
        private static Runspace CreateRunspace()
        {
            var state = InitialSessionState.CreateDefault();
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                state.ExecutionPolicy = ExecutionPolicy.Bypass;
            }

            var runspace = RunspaceFactory.CreateRunspace(state);
            runspace.Name = nameof(ScriptParameterParser);
            runspace.Open();
            return runspace;
        }

        /// <summary>
        /// Returns DefaultParameterSetName from the first CmdletBinding attribute, or null when
        /// there is no such attribute or the property is unset.
        /// </summary>
        private static string GetDefaultParameterSetName(IReadOnlyCollection<Attribute> attributes)
        {
            return attributes.OfType<CmdletBindingAttribute>().FirstOrDefault()?.DefaultParameterSetName;
        }

        /// <summary>
        /// Copies a script block's attributes into a list. A null script block yields an empty
        /// collection. A RuntimeException while reading the attributes is logged as a warning and
        /// also yields an empty collection, so callers then see a null display name and default
        /// parameter set instead of an exception.
        /// </summary>
        private IReadOnlyCollection<Attribute> GetScriptBlockAttributes(ScriptBlock scriptBlock, Script script)
        {
            if (scriptBlock == null)
            {
                return Array.Empty<Attribute>();
            }

            try
            {
                return scriptBlock.Attributes.ToList();
            }
            catch (RuntimeException ex)
            {
                logger.LogWarning(ex, "Failed to read attributes for script {ScriptName}.", script.Name);
                return Array.Empty<Attribute>();
            }
        }

        /// <summary>
        /// Returns the text of the first DisplayName attribute, or null when none is present.
        /// </summary>
        private static string GetDisplayName(IReadOnlyCollection<Attribute> attributes)
        {
            return attributes.OfType<DisplayNameAttribute>().FirstOrDefault()?.DisplayName;
        }

        /// <summary>
        /// Converts a job parameter's text value into a CLIXML string according to its declared
        /// type name. A missing type or value returns null, and a value that already starts with
        /// the PowerShell CLIXML header is returned unchanged so it is not serialized twice.
        /// </summary>
        public string SerializeParameter(JobParameter parameter)
        {
            if (String.IsNullOrEmpty(parameter.Type) || String.IsNullOrEmpty(parameter.Value))
            {
                return null;
            }

            if (parameter.Value.StartsWith("<Objs Version=\"1.1.0.1\" xmlns=\"http://schemas.microsoft.com/powershell/2004/04\">"))
            {
                return parameter.Value;
            }

            // Typed cases parse the text first, so "42" for System.Int32 serializes as an integer
            // rather than as a string. Text the parser cannot read makes Parse throw, and the
            // exception reaches the caller. Switch values are stored as plain booleans.
            switch (parameter.Type)
            {
                case "PSObject":
                    return SerializePsObject(parameter.Value);
                case "System.Int32":
                    return PSSerializer.Serialize(int.Parse(parameter.Value));
                case "System.DateTime":
                    return PSSerializer.Serialize(DateTime.Parse(parameter.Value));
                case "System.Boolean":
                case "System.Management.Automation.SwitchParameter":
                    return PSSerializer.Serialize(bool.Parse(parameter.Value));
                case "System.String[]":
                    // Only JSON array text such as ["a","b"] is deserialized into a string array.
                    // Any other text breaks out of the switch and is serialized below as one
                    // string.
                    if (parameter.Value.StartsWith("["))
                    {
                        return PSSerializer.Serialize(Newtonsoft.Json.JsonConvert.DeserializeObject<string[]>(parameter.Value));
                    }
                    break;
                default:
                    return PSSerializer.Serialize(parameter.Value);
            }

            return PSSerializer.Serialize(parameter.Value);
        }

        /// <summary>
        /// Parses the JSON with ConvertFrom-Json in a dedicated runspace and serializes the first
        /// output object. Input that produces no output makes First throw
        /// InvalidOperationException.
        /// </summary>
        private string SerializePsObject(string json)
        {
            using var ps = PowerShell.Create();
            using var rs = CreateRunspace();
            ps.Runspace = rs;
            ps.AddCommand("ConvertFrom-Json").AddParameter("InputObject", json);
            var result = ps.Invoke<PSObject>().First();
            return PSSerializer.Serialize(result);
        }

        /// <summary>
        /// Runs the JobParameter overload with hidden parameters excluded and keeps only the
        /// dynamic entries. Dynamic parameters are read only when context parameters are supplied,
        /// so passing null returns an empty parameter list while parameter sets and display name
        /// are still filled.
        /// </summary>
        public ScriptParameters GetDynamicParameters(Script script, IEnumerable<JobParameter> contextParameters)
        {
            ScriptParameters parameters = GetParameters(script, contextParameters, false);
            parameters.Parameters = parameters.Parameters.Where(m => m.Dynamic).ToList();
            return parameters;
        }

        /// <summary>
        /// Same dynamic-only filter over the ScheduleParameter overload; with null context the
        /// parameter list is empty.
        /// </summary>
        public ScriptParameters GetDynamicParameters(Script script, IEnumerable<ScheduleParameter> contextParameters)
        {
            ScriptParameters parameters = GetParameters(script, contextParameters);
            parameters.Parameters = parameters.Parameters.Where(m => m.Dynamic).ToList();
            return parameters;
        }

        /// <summary>
        /// Describes the command behind a script for schedule parameters. Unlike the JobParameter
        /// overload, it neither removes __AllParameterSets from the command's set names nor adds
        /// Default up front. Default therefore appears only once a parameter that belongs to all
        /// sets is processed, and DontShow parameters are always excluded.
        /// </summary>
        public ScriptParameters GetParameters(Script script, IEnumerable<ScheduleParameter> contextParameters)
        {
            using var rs = CreateRunspace();
            using var ps = PowerShell.Create();
            ps.Runspace = rs;
            using var runspaceScope = new DefaultRunspaceScope(rs);

            // Scripts without a module are looked up by file path; module scripts are looked up by
            // module and command name.
            if (script.Module.IsNullOrEmpty())
            {
                var scriptPath = path.GetScriptPath(script);
                ps.AddCommand("Get-Command").AddParameter("Name", scriptPath);
            }
            else
            {
                ps.AddCommand("Get-Command")
                    .AddParameter("Module", script.Module)
                    .AddParameter("Name", script.Command);
            }

            // Supplying ArgumentList lets Get-Command bind the given values, so dynamic parameters
            // that depend on them are included. Stored values are deserialized back into objects
            // here. Entries with a null value are skipped. Entries that are both variable-backed
            // and of type SecureString are also skipped, because the condition excludes only
            // entries where both hold.
            if (contextParameters != null)
            {
                var args = new List<object>();
                foreach (var parameter in contextParameters.Where(m => m.Value != null))
                {
                    if (!parameter.Variable || !string.Equals(parameter.Type, "System.Security.SecureString", StringComparison.OrdinalIgnoreCase))
                    {
                        args.Add("-" + parameter.Name);
                        args.Add(PSSerializer.Deserialize(parameter.Value));
                    }
                }
                ps.AddParameter("ArgumentList", args);
            }

            // Get-Command errors are not thrown here. An empty result is the sign that lookup
            // failed: the error stream is then logged and an empty ScriptParameters is returned.
            var result = ps.Invoke<System.Management.Automation.CommandInfo>();

            var parameters = new ScriptParameters();

            if (!result.Any())
            {
                logger.LogWarning("No command found for script {ScriptName} with module {Module}.", script.Command, script.Module);
                if (ps.HadErrors)
                {
                    foreach (var err in ps.Streams.Error)
                    {
                        logger.LogError("Error details: {ErrorDetails}", err.ToString());
                    }
                }
                return parameters;
            }

            // Only the first matching command is described.
            var info = result.First();
            ScriptBlock scriptBlock = null;
            switch(info)
            {
                // Scripts take their default parameter set from the CmdletBinding attribute, while
                // functions and cmdlets expose it directly. Cmdlets have no script block, so their
                // parameters get no default values and the command gets no display name.
                case ExternalScriptInfo externalScriptInfo:
                    {
                        var attributes = GetScriptBlockAttributes(externalScriptInfo.ScriptBlock, script);
                        var displayName = GetDisplayName(attributes);
                        if (!string.IsNullOrEmpty(displayName))
                        {
                            parameters.DisplayName = displayName;
                        }
                        parameters.DefaultParameterSet = GetDefaultParameterSetName(attributes);
                        parameters.ParameterSets = externalScriptInfo.ParameterSets.Select(m => m.Name).ToList();
                        scriptBlock = externalScriptInfo.ScriptBlock;
                        break;
                    }

                // For functions scriptBlock is set as well, so default values are read the same
                // way as in the JobParameter overload.
                case FunctionInfo functionInfo:
                    {
                        var displayName = GetDisplayName(GetScriptBlockAttributes(functionInfo.ScriptBlock, script));
                        if (!string.IsNullOrEmpty(displayName))
                        {
                            parameters.DisplayName = displayName;
                        }
                        parameters.DefaultParameterSet = functionInfo.DefaultParameterSet;
                        parameters.ParameterSets = functionInfo.ParameterSets.Select(m => m.Name).ToList();
                        scriptBlock = functionInfo.ScriptBlock;
                        break;
                    }

                case CmdletInfo cmdlet:
                    {
                        parameters.DefaultParameterSet = cmdlet.DefaultParameterSet;
                        parameters.ParameterSets = cmdlet.ParameterSets.Select(m => m.Name).ToList();
                        break;
                    }
            }

            var hasContext = contextParameters != null;
            // Each remaining parameter produces one entry per parameter set it belongs to. For
            // example, a parameter in sets A and B yields two ScriptParameter entries that differ
            // in ParameterSet, HelpText and Required.
            foreach (var param in info.Parameters.Select(m => m.Value))
            {
                // Dynamic parameters are taken only when context values were supplied. Built-in
                // parameter names are always dropped, compared case-insensitively.
                if (!hasContext && param.IsDynamic) continue;
                if (Constants.BuiltInParameters.Contains(param.Name, StringComparer.OrdinalIgnoreCase)) continue;

                var attribute = param.Attributes
                    .OfType<ParameterAttribute>()
                    .FirstOrDefault();

                // Parameters marked DontShow are never listed by this overload.
                if (attribute?.DontShow == true)
                    continue;

                foreach (var paramSet in param.ParameterSets)
                {
                    var name = paramSet.Key;

                    // Show should show up in the default parameter set
                    if (name == "__AllParameterSets")
                    {
                        name = "Default";
                    }

                    // Adding a set name the first time it is seen keeps every entry pointing at a
                    // listed set, including Default and sets that only dynamic parameters use.
                    if (!parameters.ParameterSets.Contains(name))
                    {
                        parameters.ParameterSets.Add(name);
                    }

                    // ValidateSet values become the choices. For an enum type they are replaced
                    // below by the enum member names, and GetParameterType then reports Select.
                    var validateSet = param.Attributes.OfType<ValidateSetAttribute>().FirstOrDefault();
                    IList<string> validValues = null;

                    if (validateSet != null)
                    {
                        validValues = validateSet.ValidValues;
                    }

                    var notNull = param.Attributes.OfType<ValidateNotNullAttribute>().FirstOrDefault();
                    var displayNameAttribute = param.Attributes.OfType<DisplayNameAttribute>().FirstOrDefault();

                    // Convert parameter name to Display Name
                    var displayName = param.Name;

                    if (displayNameAttribute != null)
                    {
                        displayName = displayNameAttribute.DisplayName;
                    }
                    else
                    {
                        displayName = displayName.SplitOnCamelCase();
                    }

                    // If we're dealing with an enum parameter, we want to populate ValidValues
                    if (param.ParameterType.IsEnum)
                    {
                        validValues = Enum.GetNames(param.ParameterType);
                    }

                    // Required is true when the parameter is mandatory in this set or carries
                    // ValidateNotNull, so a non-mandatory [ValidateNotNull()] parameter is still
                    // shown as required.
                    parameters.Parameters.Add(new ScriptParameter
                    {
                        DisplayName = displayName,
                        HelpText = paramSet.Value.HelpMessage,
                        Required = paramSet.Value.IsMandatory || notNull != null,
                        DisplayType = GetParameterType(param, validValues),
                        Type = param.ParameterType.FullName,
                        ParameterSet = name,
                        ValidValues = validValues,
                        Dynamic = param.IsDynamic,
                        Name = param.Name,
                        DefaultValue= GetDefaultValueForParameter(param.Name, scriptBlock)
                    });
                }
            }

            return parameters;
        }

        /// <summary>
        /// Describes the command behind a script for job runs. The command's own __AllParameterSets
        /// name is replaced by Default, which is always present. includeHiddenParameters lets
        /// DontShow parameters through.
        /// </summary>
        public ScriptParameters GetParameters(Script script, IEnumerable<JobParameter> contextParameters = null, bool includeHiddenParameters = false)
        {
            using var rs = CreateRunspace();
            using var ps = PowerShell.Create();
            ps.Runspace = rs;
            using var runspaceScope = new DefaultRunspaceScope(rs);

            if (script.Module.IsNullOrEmpty())
            {
                var scriptPath = path.GetScriptPath(script);
                ps.AddCommand("Get-Command").AddParameter("Name", scriptPath);
            }
            else
            {
                ps.AddCommand("Get-Command")
                    .AddParameter("Module", script.Module)
                    .AddParameter("Name", script.Command);
            }

            if (contextParameters != null)
            {
                var args = new List<object>();
                foreach (var parameter in contextParameters.Where(m => m.Value != null))
                {
                    if (!parameter.IsVariable || !string.Equals(parameter.Type, "System.Security.SecureString", StringComparison.OrdinalIgnoreCase))
                    {
                        // A switch whose value is false is left out entirely, so Get-Command sees
                        // it as not present.
                        if (parameter.Type == "System.Management.Automation.SwitchParameter" && !parameter.BoolValue)
                            continue;

                        args.Add("-" + parameter.Name);
                        // Credential values are passed as text with a leading $. For example, a
                        // value that deserializes to AdminCred becomes the string $AdminCred
                        // rather than the deserialized object.
                        if (parameter.DisplayType == ParameterType.Credential)
                        {
                            args.Add($"${PSSerializer.Deserialize(parameter.Value)}");
                        }
                        else
                        {
                            args.Add(PSSerializer.Deserialize(parameter.Value));
                        }
                    }
                }
                ps.AddParameter("ArgumentList", args);
            }

            var result = ps.Invoke<System.Management.Automation.CommandInfo>();

            var parameters = new ScriptParameters();

            if (!result.Any())
            {
                logger.LogWarning("No command found for script {ScriptName} with module {Module}.", script.Command, script.Module);
                if (ps.HadErrors)
                {
                    foreach (var err in ps.Streams.Error)
                    {
                        logger.LogError("Error details: {ErrorDetails}", err.ToString());
                    }
                }
                return parameters;
            }

            var info = result.First();

            // Update DefaultParameterSet
            ScriptBlock scriptBlock = null;
            switch(info)
            {
                case ExternalScriptInfo externalScriptInfo:
                    {
                        var attributes = GetScriptBlockAttributes(externalScriptInfo.ScriptBlock, script);
                        var displayName = GetDisplayName(attributes);
                        if (!string.IsNullOrEmpty(displayName))
                        {
                            parameters.DisplayName = displayName;
                        }
                        parameters.DefaultParameterSet = GetDefaultParameterSetName(attributes);
                        parameters.ParameterSets = externalScriptInfo.ParameterSets.Select(m => m.Name).ToList();
                        scriptBlock = externalScriptInfo.ScriptBlock;
                        break;
                    }

                case FunctionInfo functionInfo:
                    {
                        var displayName = GetDisplayName(GetScriptBlockAttributes(functionInfo.ScriptBlock, script));
                        if (!string.IsNullOrEmpty(displayName))
                        {
                            parameters.DisplayName = displayName;
                        }
                        parameters.DefaultParameterSet = functionInfo.DefaultParameterSet;
                        parameters.ParameterSets = functionInfo.ParameterSets.Select(m => m.Name).ToList();
                        scriptBlock = functionInfo.ScriptBlock;
                        break;
                    }

                case CmdletInfo cmdletInfo:
                    {
                        parameters.DefaultParameterSet = cmdletInfo.DefaultParameterSet;
                        parameters.ParameterSets = cmdletInfo.ParameterSets.Select(m => m.Name).ToList();
                        break;
                    }
            }

            // Sometimes parameter sets come in weird
            // When we call Get-Command on scripts with Mandatory parameters that don't belong to any
            // specified parameter sets, it doesn't know where to put them. We capture this value as __AllParameterSets.
            // Since this isn't actually a value designated by the script, we want to remove it and replace it with the actual 
            // parameter set name.
            parameters.ParameterSets.Remove("__AllParameterSets");

            // Showing parameters in the Default Parameter Set
            parameters.ParameterSets.Add("Default");

            var hasContext = contextParameters != null;
            foreach (var param in info.Parameters.Select(m => m.Value))
            {
                if (!hasContext && param.IsDynamic) continue;
                if (Constants.BuiltInParameters.Contains(param.Name, StringComparer.OrdinalIgnoreCase)) continue;

                var attribute = param.Attributes
                    .OfType<ParameterAttribute>()
                    .FirstOrDefault();

                // Hidden parameters are skipped unless the caller asked for them.
                if (!includeHiddenParameters && attribute?.DontShow == true)
                    continue;

                foreach (var paramSet in param.ParameterSets)
                {
                    var name = paramSet.Key;

                    // Show should show up in the default parameter set
                    if (name == "__AllParameterSets")
                    {
                        name = "Default";
                    }

                    // Default was already added above, so parameters in all sets never add it a
                    // second time. Set names not seen yet, such as those used only by dynamic
                    // parameters, are appended.
                    if (!parameters.ParameterSets.Contains(name))
                    {
                        parameters.ParameterSets.Add(name);
                    }

                    var validateSet = param.Attributes.OfType<ValidateSetAttribute>().FirstOrDefault();
                    IList<string> validValues = null;

                    if (validateSet != null)
                    {
                        validValues = validateSet.ValidValues;
                    }

                    var notNull = param.Attributes.OfType<ValidateNotNullAttribute>().FirstOrDefault();
                    var displayNameAttribute = param.Attributes.OfType<DisplayNameAttribute>().FirstOrDefault();

                    // Convert parameter name to Display Name
                    var displayName = param.Name;

                    if (displayNameAttribute != null)
                    {
                        displayName = displayNameAttribute.DisplayName;
                    }
                    else
                    {
                        displayName = displayName.SplitOnCamelCase();
                    }

                    // If we're dealing with an enum parameter, we want to populate ValidValues
                    if (param.ParameterType.IsEnum)
                    {
                        validValues = Enum.GetNames(param.ParameterType);
                    }

                    // DefaultValue comes from the script's syntax tree, so it is null for cmdlets
                    // and for parameters declared without a default.
                    parameters.Parameters.Add(new ScriptParameter
                    {
                        DisplayName = displayName,
                        HelpText = paramSet.Value.HelpMessage,
                        Required = paramSet.Value.IsMandatory || notNull != null,
                        DisplayType = GetParameterType(param, validValues),
                        Type = param.ParameterType.FullName,
                        ParameterSet = name,
                        ValidValues = validValues,
                        Dynamic = param.IsDynamic,
                        Name = param.Name,
                        DefaultValue = GetDefaultValueForParameter(param.Name, scriptBlock)
                    });
                }
            }

            return parameters;
        }

        /// <summary>
        /// Searches every ParameterAst in the script block's syntax tree, nested script blocks
        /// included, and takes the first one in tree order whose variable name matches
        /// case-insensitively. It returns the default expression's source text: param($Count = 5)
        /// gives 5, and $Name = 'x' gives 'x' with its quotes. A null script block or a missing
        /// default gives null.
        /// </summary>
        private static string GetDefaultValueForParameter(string parameter, ScriptBlock? scriptBlock)
        {
            var prop = scriptBlock
                ?.Ast
                .FindAll(m => m is ParameterAst, true)
                .OfType<ParameterAst>()
                .FirstOrDefault(m => m.Name.VariablePath.UserPath.EqualsIgnoreCase(parameter));

            return prop?.DefaultValue?.ToString();
        }

        /// <summary>
        /// Maps a parameter's .NET type to a form control kind. A non-empty list of valid values
        /// gives Select for every type except string arrays. So [ValidateSet('a','b')][string] is
        /// Select, while the same set on [string[]] stays StringArray. Unlisted types, such as a
        /// hashtable, fall back to String.
        /// </summary>
        private static ParameterType GetParameterType(ParameterMetadata metadata, IList<string> validValues = null)
        {
            if (validValues != null && validValues.Any() && metadata.ParameterType.FullName != "System.String[]")
            {
                return ParameterType.Select;
            }

            ParameterType simpleType;
            switch (metadata.ParameterType.FullName)
            {
                case "System.Int32":
                    simpleType = ParameterType.Integer;
                    break;
                case "System.DateTime":
                    simpleType = ParameterType.Date;
                    break;
                case "System.Boolean":
                case "System.Management.Automation.SwitchParameter":
                    simpleType = ParameterType.Boolean;
                    break;
                case "System.Management.Automation.PSCredential":
                    simpleType = ParameterType.Credential;
                    break;
                case "System.String[]":
                    simpleType = ParameterType.StringArray;
                    break;
                case "PowerShellUniversal.PSUFile":
                    simpleType = ParameterType.File;
                    break;
                // Matches a type whose full name is just File, with no namespace, and treats it
                // like PSUFile.
                case "File":
                    simpleType = ParameterType.File;
                    break;
                case "System.Security.SecureString":
                    simpleType = ParameterType.SecureString;
                    break;
                case "System.DateOnly":
                    simpleType = ParameterType.DateOnly;
                    break;
                case "System.TimeOnly":
                    simpleType = ParameterType.TimeOnly;
                    break;
                default:
                    simpleType = ParameterType.String;
                    break;
            }

            return simpleType;
        }
    }
}
