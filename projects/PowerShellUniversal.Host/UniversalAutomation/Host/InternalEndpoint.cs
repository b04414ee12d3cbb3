using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation.Language;
using PowerShellUniversal;

namespace UniversalAutomation.Host
{
    /// <summary>
    /// An API endpoint as the API process runs it: its script and what its param block declares.
    /// </summary>
    public class InternalEndpoint
    {
        public InternalEndpoint(long id, Endpoint endpoint)
        {
            Id = id;
            Script = endpoint.ScriptBlock ?? string.Empty;
            Timeout = endpoint.Timeout;

            var ast = Parser.ParseInput(Script, out _, out _);
            var parameters = ast.ParamBlock?.Parameters ?? (IEnumerable<ParameterAst>)Array.Empty<ParameterAst>();
            HasParamBlock = ast.ParamBlock != null;
            ParameterTypes = parameters.ToDictionary(p => p.Name.VariablePath.UserPath.ToLowerInvariant(), p => p.StaticType);
            HasIdentityInParamBlock = ParameterTypes.ContainsKey("identity");
            HasUserInParamBlock = ParameterTypes.ContainsKey("username");
            HasAppTokenInParamBlock = ParameterTypes.ContainsKey("apptoken");
        }

        public long Id { get; }

        public string Script { get; }

        /// <summary>
        /// Seconds; 0 runs without a limit.
        /// </summary>
        public int Timeout { get; }

        public bool HasParamBlock { get; }

        public bool HasIdentityInParamBlock { get; }

        public bool HasUserInParamBlock { get; }

        public bool HasAppTokenInParamBlock { get; }

        /// <summary>
        /// Declared parameter types by lower-case parameter name.
        /// </summary>
        public Dictionary<string, Type> ParameterTypes { get; }
    }
}
