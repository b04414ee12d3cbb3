/*
 * Base for PowerShell cmdlets that create, read, update and delete one model type through an
 * IResourceClient. BeginProcessing must run first to set the client: it reuses one found in the
 * ResourceClient variable or else builds an HTTP client from the parameters and session variables.
 * The protected helpers then block on the client's asynchronous calls with AsyncContext.Run and
 * write any results to the pipeline.
 */
using Nito.AsyncEx;
using PowerShellUniversal;
using System;
using System.Management.Automation;

namespace PowerShellUniversal.Extensibility
{
    public abstract class ResourceCmdlet<T> : PSCmdlet where T : IModel
    {
        [Parameter, Alias("Uri")]
        public string ComputerName { get; set; }

        [Parameter]
        public string AppToken { get; set; }

        [Parameter]
        public SwitchParameter UseDefaultCredentials { get; set; }

        [Parameter]
        public SwitchParameter Integrated { get; set; }

        protected IResourceClient ResourceClient { get; private set; }

        protected override void BeginProcessing()
        {
            // A client already in scope wins, and the connection parameters are then ignored.
            ResourceClient = GetVariableValue("ResourceClient") as IResourceClient;

            if (ResourceClient == null)
            {
                var sessionComputerName = SessionState.PSVariable.GetValue("PSUComputerName") as string;

                // An explicit ComputerName takes precedence over the session's PSUComputerName.
                if (ComputerName == null)
                {
                    ComputerName = sessionComputerName;
                }

                if (ComputerName == null)
                {
                    throw new Exception("Please specify a ComputerName");
                }

                if (!string.IsNullOrEmpty(ComputerName) && !ComputerName.StartsWith("HTTPS", StringComparison.OrdinalIgnoreCase) && !ComputerName.StartsWith("HTTP", StringComparison.OrdinalIgnoreCase))
                {
                    ComputerName = "http://" + ComputerName + ":5000";
                }

                // The token falls back to PSUAppToken and may stay null if that variable is unset.
                if (this.AppToken == null)
                {
                    this.AppToken = SessionState.PSVariable.GetValue("PSUAppToken") as string;
                }

                ResourceClient = new HttpResourceClient(this.AppToken, ComputerName, UseDefaultCredentials);
            }
        }

        protected void Create(T model)
        {
            var result = AsyncContext.Run(() => ResourceClient.CreateAsync(model).AsTask());

            WriteObject(result);
        }

        protected void Delete(T model)
        {
            // Only the model's Id is sent for deletion.
            AsyncContext.Run(() => ResourceClient.DeleteAsync<T>(model.Id).AsTask());
        }

        protected void Update(T model)
        {
            AsyncContext.Run(() => ResourceClient.UpdateAsync(model).AsTask());
        }

        protected void Get()
        {
            var result = AsyncContext.Run(() => ResourceClient.GetAsync<T>().AsTask());

            // The true flag enumerates the collection, so each model goes down the pipeline
            // separately.
            WriteObject(result, true);
        }

        protected void Get(long id)
        {
            var result = AsyncContext.Run(() => ResourceClient.GetAsync<T>(id).AsTask());

            WriteObject(result, true);
        }
    }
}
