/*
 * Carries a running job's PowerShell host traffic to a job agent service over a gRPC channel on a
 * loopback port. The constructor opens the channel and builds a typed client for the agent
 * contract. Every prompt, read, write, progress and error call then sends one request on that
 * client and takes its reply through ToResult before returning. Prompts and reads check the
 * reply's Cancel flag and stop the script with JobCancelledException when it is set. All calls
 * share the one channel, which Dispose shuts down once.
 */
using Grpc.Core;
using PowerShellUniversal;
using PowerShellUniversal.Services;
using ProtoBuf.Grpc.Client;
using ProtoBuf.Grpc.Configuration;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Host;
using System.Reflection;

namespace UniversalAutomation.Host
{
    public class GrpcProtocol : IProtocol, IDisposable
    {
        private readonly PowerShellUniversal.IJobAgent _client;
        private readonly Channel _channel;
        private bool _disposedValue;

        public GrpcProtocol(int port)
        {
            // The options turn off any HTTP proxy for the loopback hop, and the value -1 lifts the
            // gRPC receive and send size limits, so large script output is not rejected for its
            // size.
            _channel = new Channel(GrpcLoopbackTarget.ForGrpcCore(port), ChannelCredentials.Insecure, [new ChannelOption("grpc.enable_http_proxy", 0), new ChannelOption("grpc.max_receive_message_length", -1), new ChannelOption("grpc.max_send_message_length", -1)]);
            // The service binder controls how the agent contract's methods are mapped to gRPC
            // calls, and CreateGrpcService below needs the client factory built from it.
            var clientFactory = ClientFactory.Create(BinderConfiguration.Create(binder: new UniversalServiceBinder()));
            _client = _channel.CreateGrpcService<PowerShellUniversal.IJobAgent>(clientFactory);
        }

        public void SetClientPort(int port)
        {
            // Sends the given port to the agent wrapped in an AgentInformation message.
            _client.SetAgentInformation(new PowerShellUniversal.AgentInformation { Port = port });
        }

        #region IHostUserInterface Methods

        public Dictionary<string, PSObject> Prompt(string caption, string message, Collection<FieldDescription> descriptions)
        {
            // Only the first field is asked for, so a multi-field prompt returns a single entry.
            // First throws InvalidOperationException when the collection is empty.
            var field = descriptions.First();
            // The field name is sent as the message text. Secure is true only when the type name
            // is exactly "SecureString".
            var response = _client.RequestFeedbackAsync(new JobFeedbackRequest { Message = field.Name, Secure = field.ParameterTypeName == "SecureString" }).ToResult();

            // A null reply does not count as a cancel; it falls through and yields a null value
            // under the field name.
            if (response?.Cancel == true)
            {
                throw new UniversalHost.JobCancelledException();
            }

            return new Dictionary<string, PSObject> { { field.Name, PSObject.AsPSObject(ConvertPromptResponse(response?.Response, field.ParameterTypeName)) } };
        }

        private static object? ConvertPromptResponse(string? response, string parameterTypeName)
        {
            if (response is null)
            {
                return null;
            }

            // For example, "42" with "Int32" returns the int 42, while "abc" with "Int32" falls
            // back to the string "abc". An unlisted type name such as "String" returns the text
            // unchanged. Number and date parsing uses the current culture, because these TryParse
            // overloads take no format provider.
            return parameterTypeName switch
            {
                "Boolean" or "System.Boolean" or "SwitchParameter" or "System.Management.Automation.SwitchParameter" =>
                    bool.TryParse(response, out var value) ? value : response,
                "Int32" or "System.Int32" =>
                    int.TryParse(response, out var value) ? value : response,
                "Int64" or "System.Int64" =>
                    long.TryParse(response, out var value) ? value : response,
                "Double" or "System.Double" =>
                    double.TryParse(response, out var value) ? value : response,
                "Decimal" or "System.Decimal" =>
                    decimal.TryParse(response, out var value) ? value : response,
                "System.DateTime" or "DateTime" =>
                    DateTime.TryParse(response, out var value) ? value : response,
                "System.DateOnly" or "DateOnly" =>
                    ConvertRuntimeType(response, "System.DateOnly"),
                "System.TimeOnly" or "TimeOnly" =>
                    ConvertRuntimeType(response, "System.TimeOnly"),
                "SecureString" or "System.Security.SecureString" =>
                    response.ToSecureString(),
                _ => response,
            };
        }

        private static object? ConvertRuntimeType(string response, string typeName)
        {
            // Type.GetType on the full name returns null when the running runtime lacks the type,
            // and the raw text is then kept.
            var type = Type.GetType(typeName);
            if (type is null)
            {
                return response;
            }

            // Looks up a public static TryParse(string, out T). MakeByRefType builds the
            // out-parameter type so that the overload can be matched.
            var tryParse = type.GetMethod("TryParse", [typeof(string), type.MakeByRefType()]);
            if (tryParse is null)
            {
                return response;
            }

            // The second slot receives the out value after Invoke. It is used only when TryParse
            // returned true, so a failed parse returns the original text.
            object?[] arguments = [response, null];
            return tryParse.Invoke(null, arguments) is true ? arguments[1] : response;
        }

        public int PromptForChoice(string caption, string message, Collection<ChoiceDescription> choices, int defaultChoice)
        {
            return -1;
        }

        public PSCredential PromptForCredential(string caption, string message, string userName, string targetName, PSCredentialTypes allowedCredentialTypes, PSCredentialUIOptions options)
        {
            return null;
        }

        public PSCredential PromptForCredential(string caption, string message, string userName, string targetName)
        {
            return null;
        }

        public string ReadLine()
        {
            // No Secure flag is set, so the reply comes back as plain text. A missing reply or
            // response becomes an empty string rather than null.
            var result = _client.RequestFeedbackAsync(new JobFeedbackRequest { Message = "Read-Host" }).ToResult();
            if (result?.Cancel ?? false)
            {
                throw new UniversalHost.JobCancelledException();
            }

            return result?.Response ?? string.Empty;
        }

        public System.Security.SecureString? ReadLineAsSecureString()
        {
            var result = _client.RequestFeedbackAsync(new JobFeedbackRequest { Message = "Read-Host", Secure = true }).ToResult();
            if (result?.Cancel ?? false)
            {
                throw new UniversalHost.JobCancelledException();
            }

            // Unlike ReadLine, a missing reply yields null instead of an empty SecureString.
            return result?.Response?.ToSecureString();
        }

        public void Write(ConsoleColor foregroundColor, ConsoleColor backgroundColor, string value)
        {
            _client.WriteAsync(new JobWriteHost { Message = value, Type = JobOutputType.Output }).ToResult();
        }

        public void Write(string value)
        {
            // No NewLine flag is set, so the text continues the current line; WriteLine sets the
            // flag.
            _client.WriteAsync(new JobWriteHost { Message = value, Type = JobOutputType.Output }).ToResult();
        }

        public void WriteDebugLine(string message)
        {
            // The debug, error, verbose and warning writers differ from WriteLine only in their
            // JobOutputType tag, and each of them ends its text with a newline.
            _client.WriteAsync(new JobWriteHost { Message = message, Type = JobOutputType.Debug, NewLine = true }).ToResult();
        }

        public void WriteErrorLine(string value)
        {
            _client.WriteAsync(new JobWriteHost { Message = value, Type = JobOutputType.Error, NewLine = true }).ToResult();
        }

        public void WriteLine(string value)
        {
            _client.WriteAsync(new JobWriteHost { Message = value, NewLine = true, Type = JobOutputType.Output }).ToResult();
        }

        public void WriteProgress(long sourceId, ProgressRecord record)
        {
            // Percent and seconds are copied as they are, including PowerShell's -1, which means
            // the value was not given.
            var progressMessage = new JobProgress
            {
                PercentComplete = record.PercentComplete,
                SecondsRemaining = record.SecondsRemaining,
            };

            if (!string.IsNullOrEmpty(record.Activity))
            {
                progressMessage.Activity = record.Activity;
            }

            // String fields are assigned only when they are non-null; otherwise the message keeps
            // its default values.
            if (record.Activity is not null)
            {
                progressMessage.Activity = record.Activity;
            }
            if (record.CurrentOperation is not null)
            {
                progressMessage.CurrentOperation = record.CurrentOperation;
            }
            if (record.StatusDescription is not null)
            {
                progressMessage.StatusDescription = record.StatusDescription;
            }

            _client.ReportProgressAsync(progressMessage).ToResult();
        }

        public void WriteVerboseLine(string message)
        {
            _client.WriteAsync(new JobWriteHost { Message = message, Type = JobOutputType.Verbose, NewLine = true }).ToResult();
        }

        public void WriteWarningLine(string message)
        {
            _client.WriteAsync(new JobWriteHost { Message = message, Type = JobOutputType.Warning, NewLine = true }).ToResult();
        }

        public void WriteError(JobError error)
        {
            // Sends the structured error with its message and stack trace, whereas WriteErrorLine
            // sends only the text.
            _client.WriteErrorAsync(error).ToResult();
        }

        /// <summary>
        /// Exposes the same client, so callers share this channel and its lifetime.
        /// </summary>
        public IJobAgent JobAgent => _client;

        private void Dispose(bool disposing)
        {
            // _disposedValue makes repeated Dispose calls do nothing. The shutdown is waited on
            // synchronously, so Dispose blocks until gRPC has closed the channel.
            if (!_disposedValue)
            {
                if (disposing)
                {
                    _channel.ShutdownAsync().Wait();
                }

                _disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(disposing: true);
        }
        #endregion
    }
}
