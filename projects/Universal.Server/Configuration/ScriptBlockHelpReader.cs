using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Language;
using PowerShellUniversal;
using PowerShellUniversal.Interfaces;
using PS = System.Management.Automation.PowerShell;

namespace Universal.Server.Utilities;

/// <summary>
/// Comment-based help of scripts (parsed from the file) and of module commands (read from the
/// command's definition after importing its module into a runspace of its own).
/// </summary>
[Service(typeof(IScriptBlockHelpReader), Microsoft.Extensions.DependencyInjection.ServiceLifetime.Singleton)]
public class ScriptBlockHelpReader : IScriptBlockHelpReader
{
    public ScriptBlockHelp GetHelp(string path)
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
        var ast = Parser.ParseFile(path, out _, out _);
        return ToHelp(ast.GetHelpContent(), ast.ParamBlock);
    }

    public ScriptBlockHelp GetHelp(string module, string command)
    {
        var (info, _) = FindCommand(module, command);
        var function = (info as FunctionInfo)?.ScriptBlock.Ast as FunctionDefinitionAst;
        return function == null ? null : ToHelp(function.GetHelpContent(), function.Body.ParamBlock);
    }

    public ScriptBlockHelp GetScriptBlockHelp(string path) => GetHelp(path);

    public ScriptBlockHelp GetScriptBlockHelp(string module, string command) => GetHelp(module, command);

    public string GetFullHelpText(string module, string command)
    {
        using var shell = Shell(module);
        var text = shell.AddCommand("Get-Help").AddParameter("Name", command).AddParameter("Full").AddCommand("Out-String").Invoke<string>();
        return shell.HadErrors ? null : string.Concat(text).Trim();
    }

    public CommandHelp GetCommandHelp(string module, string command)
    {
        var help = new CommandHelp { Name = command, Module = module };
        var (info, status) = FindCommand(module, command);
        help.Status = status;
        if (info == null) return help;

        help.Name = info.Name;
        help.CommandType = info.CommandType.ToString();
        if (info is AliasInfo alias)
        {
            help.AliasName = alias.Name;
            help.Name = alias.Definition;
        }

        foreach (var set in info.ParameterSets)
        {
            help.ParameterSets.Add(new CommandParameterSetHelp
            {
                Name = set.Name,
                IsDefault = set.IsDefault,
                Parameters = set.Parameters.Select(m => m.Name).ToList(),
                MandatoryParameters = set.Parameters.Where(m => m.IsMandatory).Select(m => m.Name).ToList()
            });
        }

        var scriptHelp = GetHelp(module, command);
        help.HasHelp = scriptHelp != null;
        help.Synopsis = scriptHelp?.Description?.Trim();
        help.Description = scriptHelp?.LongDescription?.Trim();
        help.Links = scriptHelp?.Links ?? help.Links;
        help.Examples = scriptHelp?.Examples.Select((m, i) => new CommandExampleHelp { Number = i + 1, Title = m.Title, Code = m.Code, Description = m.Description }).ToList() ?? help.Examples;
        foreach (var parameter in info.Parameters?.Values ?? Enumerable.Empty<ParameterMetadata>())
        {
            var sets = info.ParameterSets.Where(m => m.Parameters.Any(p => p.Name == parameter.Name)).ToList();
            help.Parameters.Add(new CommandParameterHelp
            {
                Name = parameter.Name,
                Type = parameter.ParameterType?.Name,
                Description = scriptHelp?.Parameters.FirstOrDefault(m => string.Equals(m.Name, parameter.Name, StringComparison.OrdinalIgnoreCase))?.Description,
                Position = sets.SelectMany(m => m.Parameters).FirstOrDefault(p => p.Name == parameter.Name && p.Position >= 0)?.Position,
                ParameterSets = sets.Select(m => m.Name).ToList(),
                MandatoryIn = sets.Where(m => m.Parameters.Any(p => p.Name == parameter.Name && p.IsMandatory)).Select(m => m.Name).ToList(),
                ValidValues = parameter.Attributes.OfType<ValidateSetAttribute>().SelectMany(m => m.ValidValues).ToList()
            });
        }
        return help;
    }

    public IReadOnlyDictionary<string, string> GetCommandSynopses(string module, IReadOnlyCollection<string> commands) =>
        commands.Distinct(StringComparer.OrdinalIgnoreCase).ToDictionary(m => m, m => GetHelp(module, m)?.Description?.Trim(), StringComparer.OrdinalIgnoreCase);

    private static PS Shell(string module)
    {
        var shell = PS.Create(System.Management.Automation.Runspaces.InitialSessionState.CreateDefault2());
        if (!string.IsNullOrEmpty(module))
        {
            shell.AddCommand("Import-Module").AddParameter("Name", module).AddParameter("ErrorAction", "SilentlyContinue").Invoke();
            shell.Commands.Clear();
        }
        return shell;
    }

    private static (CommandInfo, CommandHelpStatus) FindCommand(string module, string command)
    {
        try
        {
            using var shell = Shell(module);
            if (!string.IsNullOrEmpty(module) && !shell.AddCommand("Get-Module").AddParameter("Name", module).Invoke().Any())
                return (null, CommandHelpStatus.ModuleNotFound);
            shell.Commands.Clear();
            var info = shell.AddCommand("Get-Command").AddParameter("Name", command).AddParameter("ErrorAction", "SilentlyContinue").Invoke<CommandInfo>().FirstOrDefault();
            return (info, info == null ? CommandHelpStatus.CommandNotFound : CommandHelpStatus.Found);
        }
        catch (Exception)
        {
            return (null, CommandHelpStatus.Error);
        }
    }

    private static ScriptBlockHelp ToHelp(CommentHelpInfo content, ParamBlockAst parameters)
    {
        if (content == null) return null;
        var help = new ScriptBlockHelp { Description = content.Synopsis, LongDescription = content.Description };
        help.Links.AddRange(content.Links ?? Enumerable.Empty<string>());
        foreach (var parameter in content.Parameters ?? new Dictionary<string, string>())
        {
            var ast = parameters?.Parameters.FirstOrDefault(m => string.Equals(m.Name.VariablePath.UserPath, parameter.Key, StringComparison.OrdinalIgnoreCase));
            help.Parameters.Add(new ScriptBlockParameterHelp { Name = ast?.Name.VariablePath.UserPath ?? parameter.Key, Description = parameter.Value?.Trim(), Type = ast?.StaticType.Name });
        }
        // An example's first line is its code, the lines after it its description.
        foreach (var (example, index) in (content.Examples ?? Enumerable.Empty<string>()).Select((m, i) => (m.Trim(), i)))
        {
            var lines = example.Split('\n', 2);
            help.Examples.Add(new ScriptBlockExample { Title = $"Example {index + 1}", Code = lines[0].Trim(), Description = lines.Length > 1 ? lines[1].Trim() : null });
        }
        return help;
    }
}
