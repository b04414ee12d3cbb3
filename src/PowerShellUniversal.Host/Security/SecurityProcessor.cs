/*
 * Runs user-supplied PowerShell scripts that decide authentication and role membership, inside
 * runspaces built from the environment's session state. The constructor tries to build that
 * InitialSessionState once. If that fails, it logs the error through IClient, and both public
 * methods try again lazily on their next call. AuthenticateAsync runs one script with a
 * PSCredential and turns its first AuthenticationResult into an AuthenticateResponse.
 * AuthorizeAsync runs each role script in one shared runspace and collects the names of roles
 * whose script returned true. Script output streams are relayed to the server log while the
 * scripts run.
 */
using System;
using System.Collections.Generic;
using System.Management.Automation;
using System.Threading.Tasks;
using PowerShellUniversal.Utilities;
using System.Linq;
using PowerShellUniversal;
using PowerShellUniversal.Security;
using System.Security;
using System.Management.Automation.Runspaces;
using Newtonsoft.Json;
using StackExchange.Profiling;

namespace Security
{
    public class SecurityProcessor
    {
        private readonly PowerShellUniversal.EnvironmentConfig _environment;
        private readonly IClient _universalClient;
        private InitialSessionState _initialSessionState;

        /// <summary>
        /// A failure building the session state is only logged here, not thrown;
        /// _initialSessionState stays null until a later method call manages to build it.
        /// </summary>
        public SecurityProcessor(PowerShellUniversal.EnvironmentConfig environment, IClient client)
        {
            this._environment = environment;
            this._universalClient = client;

            try
            {
                _initialSessionState = UniversalAutomation.Host.EnvironmentConfigService.CreateSessionState(_environment);
            }
            catch(Exception ex) 
            {
                client.Log(new AgentLogMessage { Message = ex.Message, Level = AgentLogLevel.Error, Scope = "System", Feature = "Security" } );
            }
        }

        /// <summary>
        /// Leaves every field null, so both methods would pass a null environment to
        /// CreateSessionState and use a null client for variables and logging.
        /// </summary>
        public SecurityProcessor()
        {
        }

        /// <summary>
        /// Failures are never thrown to the caller; they come back as InternalErrorMessage on the
        /// response.
        /// </summary>
        public async ValueTask<AuthenticateResponse> AuthenticateAsync(AuthenticateRequest request)
        {
            try
            {
                // Awaiting an already completed task continues synchronously, so the whole script
                // run happens on the caller's thread before the ValueTask completes.
                await Task.CompletedTask;

                var securePassword = new SecureString();

                // A null Password makes this loop throw, which the outer catch turns into a
                // response carrying only the exception message.
                foreach (char c in request.Password)
                {
                    securePassword.AppendChar(c);
                }

                var psCredential = new PSCredential(request.UserName, securePassword);

                AuthenticationResult? result = null;

                // Lazy retry of the constructor's work; if it fails again, the exception reaches
                // the outer catch and only its message is returned.
                if (_initialSessionState == null)
                {
                    _initialSessionState = UniversalAutomation.Host.EnvironmentConfigService.CreateSessionState(_environment);
                }

                using (var runspace = RunspaceFactory.CreateRunspace(_initialSessionState))
                {
                    runspace.Name = "Security";

                    // Anything thrown while opening the runspace or running the script becomes a
                    // failed result carrying the full ex.ToString(), including the stack trace;
                    // failures outside this block carry only ex.Message.
                    try
                    {
                        runspace.Open();

                        using (var powerShell = System.Management.Automation.PowerShell.Create())
                        {
                            powerShell.Runspace = runspace;

                            // Request variables are queued first, so the fixed names set below win
                            // on a clash. For example, a request variable named Headers is
                            // overwritten by the header dictionary, because its Set-Variable runs
                            // later in the same Invoke.
                            foreach (var environmentVariable in request.Variables)
                            {
                                this.SetVariable(powerShell, environmentVariable.Name, environmentVariable.Value);
                            }

                            var headers = new Dictionary<string, string>();
                            foreach (var header in request.Headers)
                            {
                                // Dictionary.Add throws on a duplicate or null key, and the inner
                                // catch turns that into a failed authentication; the same holds
                                // for cookies below.
                                headers.Add(header.Key!, header.Value!);
                            }

                            var cookies = new Dictionary<string, string>();
                            foreach (var header in request.Cookies)
                            {
                                cookies.Add(header.Key!, header.Value!);
                            }

                            SetVariable(powerShell, "Headers", headers);
                            SetVariable(powerShell, "Cookies", cookies);
                            SetVariable(powerShell, "UniversalClient", _universalClient);
                            SetVariable(powerShell, "PSUSecurityContextId", request.SecurityContextId);


                            // Every stream message is sent to the server log tagged with the
                            // authentication script resource; the returned ValueTask is not
                            // awaited.
                            var log = new Action<AgentLogLevel, string>((level, message) =>
                            {
                                _universalClient.Log(new AgentLogMessage { Level = level, Message = message, Resource = "authentication.ps1", Scope = "User", Feature = "Security" });
                            });

                            powerShell.Streams.Information.DataAdded += (t, e) => log(AgentLogLevel.Information, powerShell.Streams.Information[e.Index].ToString());

                            powerShell.Streams.Error.DataAdded += (t, e) => log(AgentLogLevel.Error, powerShell.Streams.Error[e.Index].GetErrorMessage());

                            powerShell.Streams.Warning.DataAdded += (t, e) => log(AgentLogLevel.Warning, powerShell.Streams.Warning[e.Index].ToString());

                            powerShell.Streams.Verbose.DataAdded += (t, e) => log(AgentLogLevel.Verbose, powerShell.Streams.Verbose[e.Index].ToString());

                            // Debug output is logged at Verbose level because no separate debug
                            // level is used here.
                            powerShell.Streams.Debug.DataAdded += (t, e) => log(AgentLogLevel.Verbose, powerShell.Streams.Debug[e.Index].ToString());

                            // AddStatement starts a new pipeline after the queued Set-Variable
                            // statements, so the variables exist before the script reads them, and
                            // all run in one Invoke.
                            powerShell.AddStatement().AddScript(request.Script)
                                                     .AddParameter("Credential", psCredential);

                            // Only the first output convertible to AuthenticationResult is used;
                            // Set-Variable writes nothing, so it cannot take that place.
                            result = powerShell.Invoke<AuthenticationResult>().FirstOrDefault();

                            // Errors are appended even when a result was returned, without
                            // changing its Success. For example, a script that writes an error and
                            // then returns success yields Success true with that error in
                            // InternalErrorMessage.
                            if (powerShell.HadErrors)
                            {
                                if (result == null)
                                    result = new AuthenticationResult() { InternalErrorMessage = "Did not receive authentication result." };

                                foreach (var error in powerShell.Streams.Error)
                                {
                                    result.InternalErrorMessage += Environment.NewLine + error.ToString() + Environment.NewLine + error.ScriptStackTrace;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        result = new AuthenticationResult() { Success = false, InternalErrorMessage = ex.ToString() };
                    }
                }

                // Reached when the script produced no output and no errors, so there was nothing
                // to build a response from.
                if (result == null)
                {
                    return new AuthenticateResponse()
                    {
                        Success = false,
                        InternalErrorMessage = "Authentication did not return a value. Make sure to return a value from New-AuthenticationResult",
                    };
                }

                // Only non-empty strings are copied, so empty ones leave the response fields at
                // their defaults.
                var response = new AuthenticateResponse() { Success = result.Success};

                if(!string.IsNullOrEmpty(result.ErrorMessage))
                    response.ErrorMessage = result.ErrorMessage;

                if(!string.IsNullOrEmpty(result.InternalErrorMessage))
                    response.InternalErrorMessage = result.InternalErrorMessage;

                if(!string.IsNullOrEmpty(result.UserName))
                    response.UserName = result.UserName;

                // Claims are sent as a JSON string rather than as structured data.
                if(result.Claims != null)
                    response.Claims = JsonConvert.SerializeObject(result.Claims);

                return response;
            }
            catch (Exception ex)
            {
                // Success is not set here, so it keeps the response type's default.
                return new AuthenticateResponse
                {
                    InternalErrorMessage = ex.Message
                };
            }
        }

        /// <summary>
        /// Queues a Set-Variable statement instead of running it, so variables only take effect
        /// when the caller later calls Invoke, in the order they were queued.
        /// </summary>
        void SetVariable(System.Management.Automation.PowerShell powershell, string name, object value)
        {
            powershell.AddStatement()
                      .AddCommand("Set-Variable")
                      .AddParameter("Name", name)
                      .AddParameter("Value", value);
        }

        /// <summary>
        /// All role scripts share one runspace, so functions or variables defined by one script are
        /// still visible to the scripts after it. Each script gets its own PowerShell instance,
        /// which keeps HadErrors and stream handlers per script.
        /// </summary>
        public async ValueTask<AuthorizationResponse> AuthorizeAsync(AuthorizationRequest request)
        {
            try
            {
                await Task.CompletedTask;

                var response = new AuthorizationResponse();

                if (_initialSessionState == null)
                {
                    _initialSessionState = UniversalAutomation.Host.EnvironmentConfigService.CreateSessionState(_environment);
                }

                // The profiler steps only time the runspace creation and each policy run; they do
                // not affect the result.
                using (MiniProfiler.Current.Step("CreateRunspace"))
                using (var runspace = RunspaceFactory.CreateRunspace(_initialSessionState))
                {
                    // The principal is deserialized once and the same object is passed as the User
                    // parameter to every script.
                    var user = JsonConvert.DeserializeObject<ClaimsPrincipal>(request.ClaimsPrincipal);

                    runspace.Open();

                    // Scripts with a null body are skipped, and the rest run in request order; a
                    // role is granted only by its own script's output.
                    foreach (var script in request.Scripts.Where(m => m.Script != null))
                    {
                        var allow = false;

                        using (var powerShell = System.Management.Automation.PowerShell.Create())
                        {
                            powerShell.Runspace = runspace;

                            var log = new Action<AgentLogLevel, string>((level, message) =>
                            {
                                _universalClient.Log(new AgentLogMessage { Level = level, Message = message, Resource = "roles.ps1", Scope = "User", Feature = "Security" });
                            });

                            powerShell.Streams.Information.DataAdded += (t, e) => log(AgentLogLevel.Information, powerShell.Streams.Information[e.Index].ToString());

                            powerShell.Streams.Error.DataAdded += (t, e) => log(AgentLogLevel.Error, powerShell.Streams.Error[e.Index].GetErrorMessage());

                            powerShell.Streams.Warning.DataAdded += (t, e) => log(AgentLogLevel.Warning, powerShell.Streams.Warning[e.Index].ToString());

                            powerShell.Streams.Verbose.DataAdded += (t, e) => log(AgentLogLevel.Verbose, powerShell.Streams.Verbose[e.Index].ToString());

                            powerShell.Streams.Debug.DataAdded += (t, e) => log(AgentLogLevel.Verbose, powerShell.Streams.Debug[e.Index].ToString());

                            PSObject? userInfo = null;

                            // UserInfo JSON is converted with ConvertFrom-Json in a separate
                            // PowerShell instance that has no Runspace set, so it runs outside the
                            // role runspace. It is parsed again for every script, and empty input
                            // leaves the variable null.
                            if (!string.IsNullOrEmpty(request.UserInfo))
                            {
                                using (var pow = System.Management.Automation.PowerShell.Create())
                                {
                                    pow.AddCommand("ConvertFrom-Json")
                                       .AddParameter("InputObject", request.UserInfo);

                                    userInfo = pow.Invoke<PSObject>().FirstOrDefault();
                                }
                            }

                            SetVariable(powerShell, "UniversalClient", _universalClient);
                            SetVariable(powerShell, "UserInfo", userInfo);

                            // The script is queued after both Set-Variable statements, so
                            // UniversalClient and UserInfo are set before it runs.
                            powerShell.AddStatement()
                                      .AddScript(script.Script)
                                      .AddParameter("User", user);

                            using (MiniProfiler.Current.Step("Invoke Policy"))
                            using (PowerShellUniversal.RolePolicyExecutionContext.Enter())
                            {
                                try
                                {
                                    // The first output converted to bool decides the role, and no
                                    // output gives false. When Invoke throws, allow stays false
                                    // and the message is appended. InternalErrorMessage starts
                                    // null, so the first message begins with a line break.
                                    allow = powerShell.Invoke<bool>().FirstOrDefault();
                                }
                                catch (Exception ex)
                                {
                                    // The exception message is appended to error text collected
                                    // from earlier scripts; later errors are appended to it.
                                    response.InternalErrorMessage += Environment.NewLine + ex.Message;
                                }
                            }

                            // Non-terminating errors are recorded even when the script also
                            // returned true; they do not revoke the role.
                            if (powerShell.HadErrors)
                            {
                                foreach (var error in powerShell.Streams.Error)
                                {
                                    response.InternalErrorMessage += Environment.NewLine + error.ToString() + Environment.NewLine + error.ScriptStackTrace;
                                }
                            }

                            // For example, a script ending with $true adds its Name to ValidRoles,
                            // while one returning $false or nothing adds no role.
                            if (allow)
                            {
                                response.ValidRoles.Add(script.Name!);
                            }
                        }
                    }
                }

                return response;
            }
            catch (Exception ex)
            {
                // Any exception outside the per-script catch discards roles and error text
                // gathered so far and returns just its message.
                return new AuthorizationResponse
                {
                    InternalErrorMessage = ex.Message,
                };
            }
        }
    }
}
