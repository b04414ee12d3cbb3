/*
 * Writes a log message at a chosen level and, when the Console switch is set, echoes it to the
 * PowerShell streams first. Feature and Resource fall back to the session variables
 * PSUTraceFeature and PSUTraceId. When GrpcServices returns no client, the message goes to the
 * Serilog logger. It is written inside pushed log context scopes, which CompositeDisposable
 * disposes in reverse order. When there is a client, the message is sent as an AgentLogMessage
 * with scope "User".
 */
using PowerShellUniversal;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Log = Serilog.Log;
using LogMessage = Serilog.Events.LogEvent;

namespace UniversalAutomation
{
    [Cmdlet(VerbsCommunications.Write, "PSULog")]
    public class WriteLogCommand : PSCmdlet
    {
        [Parameter(Mandatory = true, Position = 0)]
        public string Message { get; set; }

        [Parameter]
        public string Feature { get; set; }

        [Parameter]
        public string Resource { get; set; }

        [Parameter]
        public Hashtable Properties { get; set; }

        [Parameter]
        public AgentLogLevel Level { get; set; } = AgentLogLevel.Information;

        [Parameter]
        public SwitchParameter Console { get; set; }

        protected override void ProcessRecord()
        {
            // The properties are collected once, so the same list feeds either the Serilog context
            // or the remote message.
            var properties = new List<KeyValue>();

            if (Properties != null)
            {
                foreach (var key in Properties.Keys)
                {
                    // Each property value is turned into text with ToString; a null value in
                    // the hashtable becomes an empty string.
                    properties.Add(new KeyValue() { Key = key.ToString(), Value = Properties[key]?.ToString() ?? string.Empty });
                }
            }

            // Only a null parameter falls back to the session variable. An explicitly passed empty
            // string is kept. The as cast yields null when the variable is unset or is not a
            // string.
            if (Feature == null)
				Feature = GetVariableValue("PSUTraceFeature") as string;

            if (Resource == null)
				Resource = GetVariableValue("PSUTraceId") as string;

            if (Console.IsPresent)
            {
                // Only these four levels are handled. Any other AgentLogLevel value throws
                // ArgumentOutOfRangeException, here and again in the Serilog branch.
                switch (Level)
                {
                    case AgentLogLevel.Information:
                        // Information is written with the source tag "Job". An error is written as
                        // a non-terminating ErrorRecord that wraps a new Exception holding the
                        // message.
                        WriteInformation(new InformationRecord(Message, "Job"));
                        break;
                    case AgentLogLevel.Warning:
                        WriteWarning(Message);
                        break;
                    case AgentLogLevel.Error:
                        WriteError(new ErrorRecord(new Exception(Message), "Job", ErrorCategory.InvalidOperation, null));
                        break;
                    case AgentLogLevel.Debug:
                        WriteDebug(Message);
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }

            // The client is looked up from the host and session state on every record. A null
            // client selects local Serilog logging.
            var client = GrpcServices.GetUniversalClient(Host, SessionState);

            if (client == null)
            {
                var logContexts = new List<IDisposable>();

                // The user scope is always pushed. Feature and resource are pushed only when they
                // contain non-whitespace text, while the remote message carries them exactly as
                // they are.
                logContexts.Add(LogContext.UserScope());

                if (!string.IsNullOrWhiteSpace(Feature))
                {
                    logContexts.Add(LogContext.Feature(Feature));
                }

                if (!string.IsNullOrWhiteSpace(Resource))
                {
                    logContexts.Add(LogContext.Resource(Resource));
                }

                // AddRange enumerates Select immediately, so every property is pushed onto the
                // Serilog LogContext before the message is logged, and each handle is kept for
                // disposal.
                logContexts.AddRange(
                    properties.Select(
                        property => global::Serilog.Context.LogContext.PushProperty(property.Key, property.Value)));

                using (new CompositeDisposable(logContexts))
                {
                    switch (Level)
                    {
                        case AgentLogLevel.Information:
                            // Message is passed to Serilog as a message template, so text inside
                            // braces is read as a placeholder.
                            Log.Information(Message);
                            break;
                        case AgentLogLevel.Warning:
                            Log.Warning(Message);
                            break;
                        case AgentLogLevel.Error:
                            Log.Error(Message);
                            break;
                        case AgentLogLevel.Debug:
                            Log.Debug(Message);
                            break;
                        default:
                            throw new ArgumentOutOfRangeException();
                    }
                }

                // Ends here because there is no client to send the message to.
                return;
            }

            var log = new AgentLogMessage()
            {
                Feature = Feature,
                Message = Message,
                Level = Level,
                Resource = Resource,
                Scope = "User",
                Properties = properties
            };

			// Blocks until the client's Log call completes. GetResult rethrows any failure as the
			// original exception.
			client.Log(log).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Disposes the contexts in the reverse of the order they were added.
        /// </summary>
        private sealed class CompositeDisposable : IDisposable
        {
			private IEnumerable<IDisposable> loggingContexts;

			public CompositeDisposable(IEnumerable<IDisposable> disposables)
            {
                this.loggingContexts = disposables;
            }

            public void Dispose()
            {
                // Reverse buffers the list. With contexts added in the order user, feature,
                // resource, then properties, the properties are disposed first and the user scope
                // last, unwinding the pushes like a stack.
                foreach (var disposable in this.loggingContexts.Reverse())
                {
                    disposable.Dispose();
                }
            }
        }
    }
}
