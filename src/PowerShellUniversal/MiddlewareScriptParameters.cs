/*
 * Parses a PowerShell script with the PowerShell parser. It reports whether the script has a param
 * block, whether that block declares Context, Next or HttpContext (matched case-insensitively),
 * and the first parse error. It also decides from the running-marker variable's value whether job
 * creation is allowed, refusing it only for the two scheduled command middleware types.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Language;

namespace PowerShellUniversal
{
    /// <summary>
    /// Parses a middleware script's param() block.
    /// </summary>
    public sealed class MiddlewareScriptParameters
    {
        public const string Context = "Context";
        public const string Next = "Next";
        public const string HttpContext = "HttpContext";
        public const string RunningVariable = "__PSUMiddlewareRunning";

        /// <summary>
        /// Scheduled command middleware cannot create jobs.
        /// </summary>
        public static bool CanCreateJobs(object runningVariable)
        {
            // Null values, non-enum values and other middleware types all allow jobs.
            var value = runningVariable is PSObject psObject ? psObject.BaseObject : runningVariable;
            return !(value is MiddlewareType type &&
                     (type == MiddlewareType.ScheduledCommand ||
                      type == MiddlewareType.ScheduledCommandBackground));
        }

        private MiddlewareScriptParameters(bool hasParamBlock, ICollection<string> names, string parseError)
        {
            HasParamBlock = hasParamBlock;
            // These lookups use the collection's own comparer. Inspect passes a case-insensitive
            // set, so $context matches.
            HasContext = names.Contains(Context);
            HasNext = names.Contains(Next);
            HasHttpContext = names.Contains(HttpContext);
            ParseError = parseError;
        }

        public bool HasParamBlock { get; }
        public bool HasContext { get; }
        public bool HasNext { get; }
        public bool HasHttpContext { get; }
        public string ParseError { get; }

        public static MiddlewareScriptParameters Inspect(string script)
        {
            // A null script parses as empty. The parser still returns an AST when there are
            // errors, so names are read even from an invalid script.
            ScriptBlockAst ast = Parser.ParseInput(script ?? string.Empty, out Token[] _, out ParseError[] errors);
            var names = ast.ParamBlock == null
                ? Array.Empty<string>()
                : ast.ParamBlock.Parameters.Select(p => p.Name.VariablePath.UserPath);

            return new MiddlewareScriptParameters(
                ast.ParamBlock != null,
                new HashSet<string>(names, StringComparer.OrdinalIgnoreCase),
                errors.Length > 0 ? errors[0].Message : null);
        }
    }
}
