/*
 * Subscribes a PowerShell script block to one group of a SignalR hub and keeps one live connection
 * per hub name in a static dictionary that every invocation in the process shares. Each call first
 * stops and drops any earlier connection for the same hub. It then builds a new connection to the
 * saved or given server and registers a handler that deserializes incoming CLIXML, runs the script
 * block on it and returns the output serialized again. The connection is started synchronously and
 * recorded. On .NET Framework, the static constructor also installs a resolver that loads missing
 * dependencies from this assembly's folder.
 */
using Microsoft.AspNetCore.Http.Connections; 
using Microsoft.AspNetCore.SignalR.Client;
using System;
using System.Collections.Generic;
using System.IO;
using System.Management.Automation;
using System.Reflection;
using System.Runtime.InteropServices;

namespace PowerShellUniversal
{
    [Cmdlet(VerbsCommunications.Connect, "PSUEventHub")]
    public class ConnectEventHubCommand : UniversalAutomation.RemoteCommand
    {
        [Parameter(Mandatory = true)]
        public string Hub { get; set; }

        [Parameter(Mandatory = true)]
        public ScriptBlock ScriptBlock { get; set; }
        /// <summary>
        /// Keyed by hub name. ProcessRecord removes an existing key before adding, because
        /// Dictionary.Add throws on a duplicate key.
        /// </summary>
        internal static Dictionary<string, HubConnection> _connections;

        static ConnectEventHubCommand()
        {
            _connections = new Dictionary<string, HubConnection>();
            if (RuntimeInformation.FrameworkDescription.StartsWith(".NET Framework"))
            {
                // When a load fails, looks for "<simple name>.dll" beside this assembly. Returning
                // null lets the original load failure stand.
                AppDomain.CurrentDomain.AssemblyResolve += (object sender, ResolveEventArgs args) => {
                    string folderPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                    AssemblyName assemblyName = new AssemblyName(args.Name);
                    string assemblyPath = Path.Combine(folderPath, assemblyName.Name + ".dll");
                    if (File.Exists(assemblyPath))
                    {
                        return Assembly.LoadFrom(assemblyPath);
                    }
                    return null;
                };
            }
        }

        protected override void ProcessRecord()
        {
            if (_connections.ContainsKey(Hub))
            {
                // Blocks until the old connection stops, so its handler for this group is gone
                // before a new one is registered.
                _connections[Hub].StopAsync().GetAwaiter().GetResult();
                _connections.Remove(Hub);
            }

            // The address and token Connect-PSUServer stored fill in what the parameters leave out.
            _ = RestService;

            var endpoint = "eventhub";

            // Either an app token or default credentials selects the authenticated endpoint. If
            // both are set, both options below apply.
            if (this.AppToken != null || UseDefaultCredentials == true)
            {
                endpoint = "autheventhub";
            }

            var hubConnection = new HubConnectionBuilder()
                .WithUrl($"{ComputerName}/{endpoint}?group={Hub}", options => {

                    if (this.AppToken != null)
                    {
                        options.AccessTokenProvider = () => System.Threading.Tasks.Task.FromResult(this.AppToken);
                    }

                    if (UseDefaultCredentials == true)
                    {
                        options.UseDefaultCredentials = true;
                    }
                })
                .WithAutomaticReconnect()
                .Build();

            // The handler is registered under the hub name. Because it returns a string, the
            // caller receives the script block's output as CLIXML.
            hubConnection.On<string, string>(Hub, (data) => {
                var deserialized = PSSerializer.Deserialize(data);
                var result = ScriptBlock.InvokeWithContext(new Dictionary<string, ScriptBlock>(), new List<PSVariable>()
                {
                    new PSVariable("_", deserialized),
                    new PSVariable("PSItem", deserialized),
                    new PSVariable("EventData", deserialized)
                });
                return PSSerializer.Serialize(result);
            });
            
            // Blocks until connected. If the start throws, the new connection is never recorded,
            // and any earlier one for this hub is already removed.
            hubConnection.StartAsync().GetAwaiter().GetResult();

            _connections.Add(Hub, hubConnection);
        }
    }
}
