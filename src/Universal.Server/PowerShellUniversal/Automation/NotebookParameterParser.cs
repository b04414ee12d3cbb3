/*
 * Reads a PowerShell script's param block with the PowerShell parser and turns it into
 * ScriptParameters metadata for building an input form. Parse walks each declared parameter and
 * emits one ScriptParameter per [Parameter] attribute, or a single one in the "Default" set when
 * there is none, collecting set names along the way. Attributes are matched by short upper-case
 * name through Name, and their arguments are read through Named and Constant, which accept only
 * literal syntax and never run script code. ResolveDefault converts a literal default to the
 * normalized type and serializes it. Parse errors are discarded throughout.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Language;

namespace PowerShellUniversal.Automation;

public static class NotebookParameterParser
{
    /// <summary>
    /// Syntax errors are ignored; only whether the returned AST carries a param block counts.
    /// </summary>
    public static bool HasParameterBlock(string code)
    {
        return Parser.ParseInput(code, out _, out _).ParamBlock != null;
    }

    /// <summary>
    /// Returns a false flag with empty lists when there is no param block, and throws
    /// InvalidOperationException for a parameter named SecurityContext in any case.
    /// </summary>
    public static NotebookParameterMetadata Parse(string code)
    {
        var ast = Parser.ParseInput(code, out _, out _);

        var result = new ScriptParameters();

        if (ast.ParamBlock == null)
        {
            return new NotebookParameterMetadata(false, result);
        }

        // Only DefaultParameterSetName is read from CmdletBinding; if several CmdletBinding
        // attributes set it, the last one wins.
        foreach (var attribute in ast.ParamBlock.Attributes.OfType<AttributeAst>().Where(a => Name(a) == "CMDLETBINDING"))
        {
            if (Named(attribute, "DefaultParameterSetName") is string defaultParameterSet)
            {
                result.DefaultParameterSet = defaultParameterSet;
            }
        }

        foreach (var parameter in ast.ParamBlock.Parameters)
        {
            // UserPath is the name without the sigil, so $UserName gives "UserName".
            var name = parameter.Name.VariablePath.UserPath;

            if (name.Equals("SecurityContext", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Notebook.InvalidParameter");
            }

            // Untyped parameters are treated as strings; [int]$Count becomes "System.Int32", while
            // an unlisted type such as [hashtable] keeps its written name.
            var type = TypeName(parameter.Attributes.OfType<TypeConstraintAst>().FirstOrDefault()?.TypeName.FullName ?? "string");
            var attributes = parameter.Attributes.OfType<AttributeAst>().ToArray();

            // Gathers string literals from every ValidateSet attribute and drops any non-constant
            // or non-string argument, so [ValidateSet('A','B')] yields ["A","B"].
            var validValues = attributes.Where(attribute => Name(attribute) == "VALIDATESET")
                .SelectMany(attribute => attribute.PositionalArguments)
                .Select(argument => Constant(argument, out var value) ? value as string : null)
                .OfType<string>()
                .ToArray();

            // The first DisplayName attribute whose first positional argument is a string literal
            // wins; otherwise the variable name is passed through SplitOnCamelCase.
            var displayName = attributes.Where(attribute => Name(attribute) == "DISPLAYNAME").Select(attribute => attribute.PositionalArguments.FirstOrDefault())
                .Select(argument => argument != null && Constant(argument, out var value) ? value as string : null)
                .FirstOrDefault(value => value != null) ?? parameter.Name.VariablePath.UserPath.SplitOnCamelCase();

            // Several [Parameter] attributes produce several entries with the same name, one per
            // attribute.
            var parameterAttributes = attributes.Where(a => Name(a) == "PARAMETER").ToArray();
            if (parameterAttributes.Length == 0)
            {
                AddParameter(null);
            }
            else
            {
                foreach (var parameterAttribute in parameterAttributes)
                {
                    AddParameter(parameterAttribute);
                }
            }

            void AddParameter(AttributeAst? binding)
            {
                // A missing attribute, a missing ParameterSetName or a non-string value all land
                // in "Default", and __AllParameterSets is folded into "Default" as well.
                var set = binding == null ? "Default" : Named(binding, "ParameterSetName") as string ?? "Default";
                if (set == "__AllParameterSets")
                {
                    set = "Default";
                }

                // Keeps set names unique in first-seen order.
                if (!result.ParameterSets.Contains(set))
                {
                    result.ParameterSets.Add(set);
                }

                var displayType = DisplayType(type, validValues);

                // Required is true when Mandatory reads as true (bare Mandatory or
                // Mandatory=$true) or, since && binds tighter than ||, whenever ValidateNotNull or
                // ValidateNotNullOrEmpty is present even without [Parameter]; DefaultValue keeps
                // the raw source text while ResolvedDefaultValue holds the serialized literal.
                result.Parameters.Add(new ScriptParameter
                {
                    Name = name,
                    DisplayName = displayName,
                    Type = type,
                    DisplayType = displayType,
                    HelpText = binding == null ? "" : Named(binding, "HelpMessage") as string ?? "",
                    ParameterSet = set,
                    Required = binding != null && Named(binding, "Mandatory") is true || attributes.Any(attribute =>
                    {
                        var attributeName = Name(attribute);
                        return attributeName == "VALIDATENOTNULL" || attributeName == "VALIDATENOTNULLOREMPTY";
                    }),
                    ValidValues = validValues,
                    DefaultValue = parameter.DefaultValue?.Extent.Text,
                    ResolvedDefaultValue = ResolveDefault(type, parameter.DefaultValue)
                });
            }
        }

        // Reached only for an empty param() block, because AddParameter always registers a set.
        if (result.ParameterSets.Count == 0)
        {
            result.ParameterSets.Add("Default");
        }

        if (result.DefaultParameterSet == null)
        {
            // Prefers the first named set over "Default"; sets [Default, Admin] give "Admin".
            result.DefaultParameterSet = result.ParameterSets.FirstOrDefault(set => set != "Default") ?? "Default";
        }

        return new NotebookParameterMetadata(true, result);
    }

    /// <summary>
    /// Both [System.Management.Automation.ValidateSetAttribute()] and [ValidateSet()] yield
    /// "VALIDATESET", which callers compare against upper-case constants.
    /// </summary>
    static string Name(AttributeAst attribute)
    {
        var name = attribute.TypeName.FullName.Split('.').Last();
        return (name.EndsWith("Attribute", StringComparison.OrdinalIgnoreCase) ? name[..^"Attribute".Length] : name).ToUpperInvariant();
    }

    /// <summary>
    /// Uses the first argument whose name matches case-insensitively; returns null when it is
    /// absent or not a literal, and true for a bare switch-style argument such as Mandatory.
    /// </summary>
    static object? Named(AttributeAst attribute, string name)
    {
        var argument = attribute.NamedArguments.FirstOrDefault(argument => argument.ArgumentName.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (argument == null)
        {
            return null;
        }

        if (argument.ExpressionOmitted)
        {
            return true;
        }

        return Constant(argument.Argument, out var value) ? value : null;
    }

    /// <summary>
    /// Resolves only literal syntax to a value and returns false for anything else, such as other
    /// variables, commands or operator expressions.
    /// </summary>
    static bool Constant(Ast ast, out object? value)
    {
        switch (ast)
        {
        case StringConstantExpressionAst stringConstant:
            value = stringConstant.Value;
            return true;

        case ConstantExpressionAst constant:
            value = constant.Value;
            return true;

        // $true, $false and $null are recognized in any letter case.
        case VariableExpressionAst variable when variable.VariablePath.UserPath.ToLowerInvariant() is "true" or "false" or "null":
            value = variable.VariablePath.UserPath.ToLowerInvariant() switch
            {
                "true" => true,
                "false" => false,
                _ => null
            };
            return true;

        // 'a','b' becomes object[] {"a","b"}; a single non-literal element fails the whole array.
        case ArrayLiteralAst array:
            {
                var values = new List<object?>();
                foreach (var element in array.Elements)
                {
                    if (!Constant(element, out var elementValue))
                    {
                        value = null;
                        return false;
                    }

                    values.Add(elementValue);
                }

                value = values.ToArray();
                return true;
            }

        // For @('a','b') the inner statement already yields an array, so its items are spread
        // rather than nested; bodies with traps are rejected.
        case ArrayExpressionAst array when !(array.SubExpression.Traps?.Count > 0):
            {
                var values = new List<object?>();
                foreach (var statement in array.SubExpression.Statements)
                {
                    if (!Constant(statement, out var statementValue))
                    {
                        value = null;
                        return false;
                    }

                    if (statementValue is object?[] items)
                    {
                        values.AddRange(items);
                    }
                    else
                    {
                        values.Add(statementValue);
                    }
                }

                value = values.ToArray();
                return true;
            }

        // Parentheses, single foreground pipelines and commands without redirections are unwrapped
        // down to the inner expression.
        case ParenExpressionAst parenthesis:
            return Constant(parenthesis.Pipeline, out value);

        case PipelineAst { Background: false, PipelineElements.Count: 1 } pipeline:
            return Constant(pipeline.PipelineElements[0], out value);

        case CommandExpressionAst command when command.Redirections.Count == 0:
            return Constant(command.Expression, out value);

        default:
            value = null;
            return false;
        }
    }

    /// <summary>
    /// Returns null when there is no default, the default is not a literal, the type is unsupported
    /// or conversion fails.
    /// </summary>
    static string? ResolveDefault(string type, ExpressionAst? expression)
    {
        if (expression == null || !Constant(expression, out var value))
        {
            return null;
        }

        // DateOnly and TimeOnly are first converted to string and parsed below; types such as
        // SecureString get no resolved default.
        var conversionType = type switch
        {
            "System.String" or "System.DateOnly" or "System.TimeOnly" => typeof(string),
            "System.String[]" => typeof(string[]),
            "System.Int32" => typeof(int),
            "System.Boolean" or "System.Management.Automation.SwitchParameter" => typeof(bool),
            "System.DateTime" => typeof(DateTime),
            _ => null
        };

        if (conversionType == null)
        {
            return null;
        }

        object? converted;
        try
        {
            // Applies PowerShell's conversion rules with the invariant culture, so the literal '5'
            // becomes the int 5 for an Int32 parameter.
            converted = LanguagePrimitives.ConvertTo(value, conversionType, CultureInfo.InvariantCulture);
            converted = type switch
            {
                "System.DateOnly" when converted is string text => DateOnly.Parse(text, CultureInfo.InvariantCulture).ToString("O", CultureInfo.InvariantCulture),
                "System.TimeOnly" when converted is string text => TimeOnly.Parse(text, CultureInfo.InvariantCulture).ToString("O", CultureInfo.InvariantCulture),
                _ => converted
            };
            // PSSerializer produces a CLIXML string of the converted value.
            return PSSerializer.Serialize(converted);
        }
        catch (Exception exception) when (exception is PSInvalidCastException or FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// Normalizes common type aliases case-insensitively to full names; unknown names are returned
    /// unchanged with their original case.
    /// </summary>
    static string TypeName(string type) => type.ToLowerInvariant() switch
    {
        "string" or "system.string" => "System.String",
        "string[]" or "system.string[]" => "System.String[]",
        "int" or "int32" or "system.int32" => "System.Int32",
        "bool" or "boolean" or "system.boolean" => "System.Boolean",
        "switch" or "switchparameter" or "system.management.automation.switchparameter" => "System.Management.Automation.SwitchParameter",
        "datetime" or "system.datetime" => "System.DateTime",
        "dateonly" or "system.dateonly" => "System.DateOnly",
        "timeonly" or "system.timeonly" => "System.TimeOnly",
        "securestring" or "system.security.securestring" => "System.Security.SecureString",
        "pscredential" or "system.management.automation.pscredential" => "System.Management.Automation.PSCredential",
        _ => type
    };

    /// <summary>
    /// String arrays are matched first so they stay StringArray even with a ValidateSet, while any
    /// other type with valid values becomes Select, so [int] with ValidateSet gives Select.
    /// </summary>
    static ParameterType DisplayType(string type, string[] validValues) => type switch
    {
        "System.String[]" => ParameterType.StringArray,
        _ when validValues.Length > 0 => ParameterType.Select,
        "System.Int32" => ParameterType.Integer,
        "System.Boolean" or "System.Management.Automation.SwitchParameter" => ParameterType.Boolean,
        "System.DateTime" => ParameterType.DateTime,
        "System.DateOnly" => ParameterType.Date,
        "System.TimeOnly" => ParameterType.TimeOnly,
        "System.Security.SecureString" => ParameterType.SecureString,
        "System.Management.Automation.PSCredential" => ParameterType.Credential,
        _ => ParameterType.String
    };

}

