/*
 * Packs a success flag, user name, error message and claims into one AuthenticationResult, which
 * is emitted in BeginProcessing before any pipeline input.
 */
using System.Linq;
using System.Management.Automation;
using PowerShellUniversal.Security;

namespace Universal.Cmdlets
{
    [Cmdlet(VerbsCommon.New, "PSUAuthenticationResult")]
    public class NewAuthenticationResultCommand : PSCmdlet
    {
        [Parameter]
        public ScriptBlock Claims { get; set; }
        [Parameter]
        public SwitchParameter Success { get; set; }
        [Parameter]
        public string UserName { get; set; }
        [Parameter]
        public string ErrorMessage { get; set; }

        protected override void BeginProcessing()
        {
            var result = new AuthenticationResult();

            // The Claims script block is run, and each output is unwrapped from its PSObject and
            // cast to Claim, so any other output type throws InvalidCastException; with no script
            // block, Claims stays null.
            result.Claims = Claims?.Invoke().Select(m => m.BaseObject).Cast<Claim>().ToList();

            result.ErrorMessage = ErrorMessage;
            result.Success = Success;
            result.UserName = UserName;

            WriteObject(result);
        }
    }
}
