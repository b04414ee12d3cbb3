/*
 * Cmdlet that sends a request to a hosted API endpoint and returns the response body. Header and
 * cookie hashtables are flattened into key/value lists, and the body is UTF-8 encoded. The request
 * goes either to the in-process Client or to the IPublicClient service. A 2xx status writes the
 * body and can store the whole response in a session variable; any other status throws
 * ApiResponseException.
 */
using Newtonsoft.Json;
using PowerShellUniversal;
using System;
using System.Collections;
using System.Linq;
using System.Management.Automation;
using System.Text;
using System.Data;
using Serilog;
using System.Security.Cryptography;
using System.Net;
using Universal.Cmdlets;

namespace Universal.Cmdlets.Apis
{
    [Cmdlet(VerbsLifecycle.Invoke, "PSUEndpoint")]
    public class InvokeEndpointCommand : GrpcCommand
    {
        [Parameter(Mandatory = true)]
        public string Url { get; set; }
        [Parameter]
        public Hashtable Headers { get; set; } = new Hashtable();
        [Parameter]
        public Hashtable Cookies { get; set; } = new Hashtable();
        [Parameter]
        public string Body { get; set; } = string.Empty;
        [Parameter]
        public string Method { get; set; } = "GET";
        [Parameter]
        public string ContentType { get; set; } = "application/json";
        [Parameter]
        public string ResponseVariable { get; set; }

        protected override void ProcessRecord()
        {
            // Refuses to run while RolePolicyExecutionContext reports an active role policy.
            if (RolePolicyExecutionContext.IsActive)
            {
                throw new InvalidOperationException("Invoke-PSUEndpoint cannot be called from a role policy.");
            }

            // Each key and value is converted with ToString, so every header and cookie entry
            // needs a non-null value.
            var headers = Headers.Cast<DictionaryEntry>().Select(header => new KeyValue
            {
                Key = header.Key.ToString(),
                 Value = header.Value.ToString()

            }).ToList();

            var cookies = Cookies.Cast<DictionaryEntry>().Select(cookie => new KeyValue
            {
                Key = cookie.Key.ToString(),
                Value = cookie.Value.ToString()

            }).ToList();

            var request = new ApiRequest
            {
                Url = Url,
                 Headers = headers,
                 Cookies = cookies,
                 Data = Encoding.UTF8.GetBytes(Body),
                 Method = Method,
                 ContentType = ContentType
            };

            // The in-process Client is used only when Configuration is true, a Client exists and
            // ShouldUseInProcessServiceProvider agrees; otherwise the call goes through the
            // IPublicClient service.
            var response = Configuration && Client != null && ShouldUseInProcessServiceProvider()
                ? Client.InvokeEndpointAsync(request).ToResult()
                : GetService<IPublicClient>().InvokeEndpointAsync(request).ToResult();

            // For HEAD requests the text body and the raw bytes are both cleared before the status
            // check, so the cmdlet writes null.
            if (Method.Equals("HEAD", StringComparison.OrdinalIgnoreCase))
            {
                response.Body = null;
                response.Data = Array.Empty<byte>();
            }

            // Success is 200 through 299 inclusive. For example, 204 writes the body, which may be
            // null, and 404 throws with the response attached.
            if (response.StatusCode >= (int)System.Net.HttpStatusCode.OK && response.StatusCode <= 299)
            {
                WriteObject(response.Body);

                // ResponseVariable receives the full response object, not just the body, and it is
                // set only on success.
                if (ResponseVariable.IsNotNullOrEmpty())
                {
                    SessionState.PSVariable.Set(ResponseVariable, response);
                }
            }
            else
            {
                throw new ApiResponseException(response, response.Body);
            }
        }
    }
}
