/*
 * Checks a middleware script against its type and, if it passes, writes a middleware definition
 * holding the script text; nothing is saved here.
 */
using System.Management.Automation;
using Grpc.Core;

namespace PowerShellUniversal
{
    [Cmdlet(VerbsCommon.New, "PSUMiddleware")]
    public class NewMiddlewareCommand : GrpcCommand
    {
        [Parameter(Mandatory = true)]
        public string Name { get; set; }
        [Parameter(Mandatory = true)]
        public ScriptBlock ScriptBlock { get; set; }
        [Parameter()]
        public int Order { get; set; }
        [Parameter()]
        public MiddlewareType Type { get; set; }
        /// <summary>
        /// Defaults to 30; zero or negative values are rejected at binding.
        /// </summary>
        [Parameter()]
        [ValidateRange(1, int.MaxValue)]
        public int Timeout { get; set; } = 30;

        protected override void ProcessRecord()
        {

            var script = ScriptBlock.ToString();

            // A non-null message becomes an argument error on ScriptBlock, so no object is
            // written.
            var error = MiddlewareValidation.GetScriptError(Type, script);

            if (error != null)
            {
                throw new PSArgumentException(error, nameof(ScriptBlock));
            }

            var middleware = new PowerShellMiddleware
                                 { Name = Name, ScriptBlock = script, Order = Order, Type = Type, Timeout = Timeout };

            WriteObject(middleware);
        }
    }
}
