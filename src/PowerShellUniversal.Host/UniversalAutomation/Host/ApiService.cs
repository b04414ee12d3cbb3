/*
 * Runs registered PowerShell endpoint scripts for incoming API requests and turns what they return
 * into HTTP-style responses. setEnvironment must run first, because it builds the runspace factory
 * that executeRequest takes a runspace from on each call. addApi and deleteApi maintain a
 * concurrent map of endpoints keyed by id. executeRequest reads that map to find the script and
 * its parameter metadata. Each request binds its data as session variables and builds a command
 * line that calls the script block with escaped arguments. It forwards the output streams to the
 * client log and maps timeouts, errors and results to status codes and a JSON body.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UniversalDashboard.Services;
using System.Management.Automation;
using PowerShellUniversal;
using System.Management.Automation.Runspaces;
using System.IO;
using System.Collections.Concurrent;
using StackExchange.Profiling;

namespace UniversalAutomation.Host
{
    /// <summary>
    /// One runspace factory serves every request. setEnvironment replaces it as a whole, so
    /// requests that start afterwards use the new one.
    /// </summary>
    public class ApiService
    {
        private IUDRunspaceFactory _runspaceFactory;
        private readonly IClient _universalClient;
        private EnvironmentConfig _environment;
        /// <summary>
        /// executeRequest reads this map while addApi and deleteApi change it, so all of them go
        /// through the same thread-safe dictionary.
        /// </summary>
        private ConcurrentDictionary<long, InternalEndpoint> _endpoints = new ConcurrentDictionary<long, InternalEndpoint>();

        /// <summary>
        /// Reports false until setEnvironment has created a factory.
        /// </summary>
        public bool IsRunspacePoolExhausted => _runspaceFactory?.IsExhausted ?? false;

        /// <summary>
        /// Does nothing until setEnvironment has created a factory.
        /// </summary>
        public void ResetRunspacePool() => _runspaceFactory?.ResetPool();

        public ApiService(IClient universalClient)
        {
            _universalClient = universalClient;
        }

        /// <summary>
        /// Returns an empty string on success and the exception message on failure instead of
        /// throwing. _environment is assigned before the session state is built, so if that step
        /// throws, the new config is stored but the previous factory stays in use.
        /// </summary>
        public string setEnvironment(EnvironmentConfig environmentConfig)
        {
            try
            {
                var pse = environmentConfig.Environment;
                _environment = environmentConfig;
                var iss = EnvironmentConfigService.CreateSessionState(environmentConfig);
                _runspaceFactory = new UDRunspaceFactory(iss, _universalClient, pse);
                return string.Empty;
            }
            catch (Exception e)
            {
                return e.Message;
            }         
        }

        /// <summary>
        /// An unknown id returns a default ApiResponse. Any exception inside the try becomes a 400
        /// with the message as the body, including a missing factory when setEnvironment has not
        /// run.
        /// </summary>
        public ApiResponse executeRequest(ApiRequest request)
        {
            if (!_endpoints.TryGetValue(request.Id, out var internalEndpoint))
            {
                return new ApiResponse();
            }

            // Serves as the Source of every log message from this run and is exposed to the script
            // as $PSUTraceId; for example, id 42 gives "endpoint:42".
            var traceId = $"endpoint:{request.Id}";

            try
            {
                // The script is parsed before a runspace is taken, so a syntax error goes to the
                // catch as a 400 without touching the factory.
                var scriptBlock = ScriptBlock.Create(internalEndpoint.Script);

                using (var powerShell = PowerShell.Create())
                {
                    // The reference is disposed at the end of this block. The JSON conversion
                    // further down binds to it too, so it has to stay inside this block.
                    using (var runspaceReference = _runspaceFactory.GetRunspace())
                    {
                        runspaceReference.SetRunspace(powerShell);

                        // Set params
                        if (!internalEndpoint.HasParamBlock)
                        {
                            // If there is no param block, set variables from the parameters collection
                            foreach (var param in request.Parameters)
                            {
                                SetVariable(powerShell, param.Key, param.Value);
                            }
                        }
                        else
                        {
                            // With a param block, identity, username and apptoken are taken out of
                            // the parameter list unless the script declares them. They then arrive
                            // as variables instead of being passed as named arguments. Matching
                            // ignores case, and only the first match of each name is moved.
                            if (!internalEndpoint.HasIdentityInParamBlock)
                            {
                                var identityParam = request.Parameters.FirstOrDefault(m => m.Key.Equals("identity", StringComparison.OrdinalIgnoreCase));

                                if (identityParam != null)
                                {
                                    // Removing the entry changes the request's own collection,
                                    // which the argument-building loop below reads later.
                                    request.Parameters.Remove(identityParam);
                                    SetVariable(powerShell, "Identity", identityParam.Value);
                                }
                            }

                            if (!internalEndpoint.HasUserInParamBlock)
                            {
                                var userParam = request.Parameters.FirstOrDefault(m => m.Key.Equals("username", StringComparison.OrdinalIgnoreCase));

                                if (userParam != null)
                                {
                                    request.Parameters.Remove(userParam);
                                    SetVariable(powerShell, "Username", userParam.Value);
                                }
                            }

                            if (!internalEndpoint.HasAppTokenInParamBlock)
                            {
                                var appTokenParam = request.Parameters.FirstOrDefault(m => m.Key.Equals("apptoken", StringComparison.OrdinalIgnoreCase));
                                if (appTokenParam != null)
                                {
                                    request.Parameters.Remove(appTokenParam);
                                    SetVariable(powerShell, "apptoken", appTokenParam.Value);
                                }
                            }
                        }

                        // Set variables
                        foreach (var variable in request.Variables)
                        {
                            // Request variables are bound after the parameter-derived ones. If
                            // names collide, the request variable is set last and its value wins.
                            SetVariable(powerShell, variable.Key, variable.Value);
                        }

                        // Connection
                        var headers = new Dictionary<string, string>();
                        foreach (var header in request.Headers)
                        {
                            // Dictionary.Add throws on a repeated key, and the outer catch turns
                            // that into a 400.
                            headers.Add(header.Key, header.Value);
                        }

                        var cookies = new Dictionary<string, string>();
                        foreach (var cookie in request.Cookies)
                        {
                            cookies.Add(cookie.Key, cookie.Value);
                        }

                        if (!string.IsNullOrEmpty(request.ClaimsPrincipal))
                        {
                            SetVariable(powerShell, "ClaimsPrincipal", request.ClaimsPrincipal);
                        }

                        SetVariable(powerShell, "UniversalClient", _universalClient);
                        SetVariable(powerShell, "Data", request.Data);
                        // Only %20 is decoded; any other percent escapes reach $Url unchanged.
                        request.Url = request.Url.Replace("%20", " ");
                        SetVariable(powerShell, "Url", request.Url);
                        SetVariable(powerShell, "Method", request.Method);
                        SetVariable(powerShell, "Headers", headers);
                        SetVariable(powerShell, "Cookies", cookies);
                        SetVariable(powerShell, "PSUTraceId", traceId);
                        // The parsed script is passed as $PSUSB, so the command string calls it
                        // with "& $PSUSB" instead of embedding the script text.
                        SetVariable(powerShell, "PSUSB", scriptBlock);

                        // Without a param block the command is just "& $PSUSB". With one, each
                        // parameter is appended; for example, Name=O'Brien and a bool Force=true
                        // give "& $PSUSB -Name 'O''Brien' -Force $True ".
                        var commandString = "& $PSUSB";

                        if (internalEndpoint.HasParamBlock)
                        {
                            commandString += " ";

                            foreach (var param in request.Parameters)
                            {
                                // Names containing anything other than letters, digits or
                                // underscore are skipped and never written into the command.
                                if (!IsValidParameterName(param.Key))
                                {
                                    continue;
                                }

                                object value = param.Value;
                                // ParameterTypes is looked up by the lowercased name, so its keys
                                // must be lowercase to match.
                                var key = param.Key.ToLower();

                                if (internalEndpoint.ParameterTypes.ContainsKey(key))
                                {
                                    if (internalEndpoint.ParameterTypes[key] == typeof(bool))
                                    {
                                        // bool.Parse accepts only "true" or "false" (case
                                        // ignored). Any other value throws, and the request ends
                                        // as a 400. The parsed value prints as True or False,
                                        // which gives $True or $False.
                                        value = bool.Parse(param.Value);
                                        commandString += $"-{param.Key} ${value} ";
                                    }
                                    else
                                    {
                                        // The value is wrapped in single quotes with its quotes
                                        // doubled, so PowerShell reads it as one literal string
                                        // with no variable expansion.
                                        commandString += "-" + param.Key + " '" + EscapeSingleQuoted(param.Value) + "' ";
                                    }
                                }
                                else
                                {
                                    commandString += "-" + param.Key + " '" + EscapeSingleQuoted(param.Value) + "' ";
                                }
                            }
                        }

                        // AddStatement keeps the script separate from the Set-Variable statements
                        // that SetVariable queued earlier, so those statements run before it.
                        powerShell.AddStatement().AddScript($"{commandString}");

                        // Each new stream record is sent to the client log as soon as it is
                        // written, tagged with the trace id. Verbose and debug records both go out
                        // at Debug level.
                        powerShell.Streams.Information.DataAdded += (t, e) =>
                        {
                            _universalClient.Log(new AgentLogMessage()
                            {
                                Level = AgentLogLevel.Information,
                                Source = traceId,
                                Message = powerShell.Streams.Information[e.Index].ToString()
                            });
                        };

                        powerShell.Streams.Error.DataAdded += (t, e) =>
                        {
                            _universalClient.Log(new AgentLogMessage()
                            {
                                Level = AgentLogLevel.Error,
                                Source = traceId,
                                Message = powerShell.Streams.Error[e.Index].ToString()
                            });
                        };

                        powerShell.Streams.Warning.DataAdded += (t, e) =>
                        {
                            _universalClient.Log(new AgentLogMessage()
                            {
                                Level = AgentLogLevel.Warning,
                                Source = traceId,
                                Message = powerShell.Streams.Warning[e.Index].ToString()
                            });
                        };

                        powerShell.Streams.Verbose.DataAdded += (t, e) =>
                        {
                            _universalClient.Log(new AgentLogMessage()
                            {
                                Level = AgentLogLevel.Debug,
                                Source = traceId,
                                Message = powerShell.Streams.Verbose[e.Index].ToString()
                            });
                        };

                        powerShell.Streams.Debug.DataAdded += (t, e) =>
                        {
                            _universalClient.Log(new AgentLogMessage()
                            {
                                Level = AgentLogLevel.Debug,
                                Source = traceId,
                                Message = powerShell.Streams.Debug[e.Index].ToString()
                            });
                        };

                        IEnumerable<PSObject> result = null;
                        bool timedOut = false;

                        // Timeout is in seconds, and zero means wait with no limit.
                        if (internalEndpoint .Timeout== 0)
                        {
                            using (MiniProfiler.Current.Step($"ApiService.{nameof(powerShell.Invoke)}"))
                            {
                                result = powerShell.Invoke();
                            }
                        }
                        else
                        {
                            using (MiniProfiler.Current.Step($"ApiService.{nameof(powerShell.BeginInvoke)}"))
                            {
                                var invokeResult = powerShell.BeginInvoke();
                                // For example, a Timeout of 30 waits 30000 ms. If the wait runs
                                // out, the pipeline is stopped and the request is marked as timed
                                // out.
                                if (!invokeResult.AsyncWaitHandle.WaitOne((internalEndpoint.Timeout * 1000)))
                                {
                                    timedOut = true;
                                    try
                                    {
                                        // Failures from Stop are ignored; the timeout response is
                                        // returned either way.
                                        powerShell.Stop();
                                    }
                                    catch
                                    {

                                    }
                                }

                                try
                                {
                                    // EndInvoke throws after Stop, which is ignored, or on a
                                    // terminating error, which reaches the outer catch.
                                    result = powerShell.EndInvoke(invokeResult);
                                }
                                catch when (timedOut)
                                {

                                }
                            }
                        }

                        // A timeout always answers 408 with no body, whatever output the script
                        // produced.
                        if (timedOut)
                        {
                            return new ApiResponse()
                            {
                                StatusCode = 408
                            };
                        }

                        // With ErrorAction 1, any non-terminating error returns a 400. Its body
                        // lists each error record followed by its script stack trace. Otherwise
                        // errors reach only the log.
                        if (request.ErrorAction == 1 && powerShell.HadErrors)
                        {
                            var sb = new StringBuilder();

                            foreach (var error in powerShell.Streams.Error)
                            {
                                sb.AppendLine(error.ToString());
                                sb.AppendLine(error.ScriptStackTrace);
                            }
                            
                            return new ApiResponse()
                            {
                                Body = sb.ToString(),
                                StatusCode = 400,
                                ContentType = "application/json"
                            };
                        }

                        // A single null output gives 200 with no body.
                        if (result.Count() == 1 && result.ElementAt(0) == null)
                        {
                            return new ApiResponse()
                            {
                                StatusCode = 200,
                                ContentType = "application/json"
                            };
                        }

                        // A single string output is sent as the body unchanged, labelled as JSON.
                        if (result.Count() == 1 && result.ElementAt(0)?.BaseObject is string bodyString)
                        {
                            return new ApiResponse()
                            {
                                Body = bodyString,
                                StatusCode = 200,
                                ContentType = "application/json"
                            };
                        }

                        // When the first output is an ApiResponse, it is returned as is and any
                        // further output is dropped.
                        if (result.Any() && result.ElementAt(0).BaseObject is ApiResponse response)
                        {
                            return response;
                        }
                        else
                        {
                            var statusCode = 200;
                            var jsonResult = string.Empty;

                            // Any other output is serialized in the same runspace with
                            // ConvertTo-Json, at depth 5 and compressed.
                            using (var convertJson = PowerShell.Create())
                            {
                                runspaceReference.SetRunspace(convertJson);                               
                                convertJson.AddCommand("ConvertTo-Json")
                                    .AddParameter("InputObject", result)
                                    .AddParameter("Depth", 5)
                                    .AddParameter("Compress");

                                var convertJsonResult = convertJson.BeginInvoke();

                                // If serialization takes longer than 5 seconds, the body becomes
                                // the explanatory message with status 408 and the conversion is
                                // stopped.
                                if (!convertJsonResult.AsyncWaitHandle.WaitOne(5000))
                                {
                                    jsonResult = "Timed out while attempting to serialize to JSON. Certain object structures (like exceptions) cause ConvertTo-Json to never return and consume large amounts of memory. Consider returning a subset of the object or using the -Depth parameter on ConvertTo-Json.";
                                    statusCode = 408;

                                    try
                                    {
                                        convertJson.Stop();
                                    }
                                    catch
                                    {

                                    }
                                }

                                // Errors from EndInvoke are swallowed. After a timeout the message
                                // above stays; otherwise the body stays empty and the status stays
                                // 200.
                                try
                                {
                                    var jsonResultObj = (convertJson.EndInvoke(convertJsonResult).FirstOrDefault()) ?? string.Empty;
                                    if (jsonResultObj != null)
                                    {
                                        jsonResult = jsonResultObj.BaseObject.ToString();
                                    }
                                }
                                catch
                                {

                                }
                            }

                            return new ApiResponse()
                            {
                                Body = jsonResult,
                                StatusCode = statusCode,
                                ContentType = "application/json"
                            };
                        }
                    }
                }
            }
            catch (Exception e)
            {
                return new ApiResponse()
                {
                    Body = e.Message,
                    StatusCode = 400,
                    ContentType = "application/json"
                };
            }
        }

        /// <summary>
        /// Null and empty names are rejected. char.IsLetterOrDigit also accepts non-ASCII letters
        /// and digits.
        /// </summary>
        private static bool IsValidParameterName(string name)
        {
            return !string.IsNullOrEmpty(name) && name.All(c => char.IsLetterOrDigit(c) || c == '_');
        }

        /// <summary>
        /// Doubles the ASCII apostrophe and the quote marks U+2018 through U+201B, all of which
        /// PowerShell treats as single quotes. For example, "it's" becomes "it''s". A null value
        /// becomes an empty string.
        /// </summary>
        private static string EscapeSingleQuoted(string value)
        {
            if (value == null)
            {
                return string.Empty;
            }

            var sb = new StringBuilder(value.Length);
            foreach (var c in value)
            {
                sb.Append(c);
                if (c == '\'' || c == '\u2018' || c == '\u2019' || c == '\u201A' || c == '\u201B')
                {
                    sb.Append(c);
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// On a pool-bound instance, the variable is queued as a local-scope Set-Variable statement
        /// that runs ahead of the script. On a single runspace it is set directly in session state,
        /// and any failure there is ignored.
        /// </summary>
        private void SetVariable(PowerShell powerShell, string name, object value)
        {
            if (powerShell.RunspacePool != null)
            {
                powerShell.AddStatement()
                .AddCommand("Set-Variable", true)
                .AddParameter("Name", name)
                .AddParameter("Value", value);
            }
            else
            {
                try
                {
                    powerShell.Runspace.SessionStateProxy.SetVariable(name, value);
                }
                catch
                {

                }
            }
        }

        /// <summary>
        /// If Path is set, the file's contents replace any inline script, and a read failure throws
        /// to the caller. A null script is stored as empty. TryAdd keeps any existing endpoint with
        /// the same id, so replacing an endpoint needs deleteApi first.
        /// </summary>
        public void addApi(Endpoint request)
        {
            // If the script block is a file path load the file
            if (request.Path != null)
            {
                request.ScriptBlock = File.ReadAllText(request.Path);
            }

            if (request.ScriptBlock == null)
            {
                request.ScriptBlock = string.Empty;
            }

            _endpoints.TryAdd(request.Id, new InternalEndpoint(request.Id, request));
        }

        public void deleteApi(Endpoint endpoint)
        {
            // Removing an id that is not present does nothing.
            _endpoints.TryRemove(endpoint.Id, out var _);
        }
    }

}
