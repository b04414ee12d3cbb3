/*
 * Updates an existing AI tool, found by Id or through a piped AiTool object. The current record is
 * fetched from the server, and only the parameters the caller actually bound are copied onto it.
 * The whole record is then sent back with UpdateAsync. Because bound parameters are checked
 * instead of null values, a caller can clear a field by passing null or an empty value explicitly.
 */
using PowerShellUniversal;
using PowerShellUniversal.Models.Intelligence;
using PowerShellUniversal.Platform;
using System;
using System.Collections.Generic;
using System.Management.Automation;

namespace UniversalAutomation
{
    [Cmdlet(VerbsCommon.Set, "PSUAiTool")]
    public class SetAiToolCommand : GrpcCommand
    {
        [Parameter(Mandatory = true, ParameterSetName = nameof(Id), Position = 0)]
        public long Id { get; set; }

        [Parameter(Mandatory = true, ParameterSetName = nameof(AiTool), Position = 0, ValueFromPipeline = true)]
        public AiTool? AiTool { get; set; }

        [Parameter(Mandatory = false)]
        public string? Name { get; set; }

        [Parameter(Mandatory = false)]
        public string? Description { get; set; }

        [Parameter(Mandatory = false)]
        public bool? Authenticated { get; set; }

        [Parameter(Mandatory = false)]
        public string[]? Roles { get; set; }

        [Parameter(Mandatory = false)]
        public string? ScriptFullPath { get; set; }

        [Parameter(Mandatory = false)]
        public int? DefaultMaxWaitTimeoutSeconds { get; set; }

        [Parameter(Mandatory = false)]
        public string? Environment { get; set; }

        [Parameter(Mandatory = false)]
        public string? Computer { get; set; }

        [Parameter(Mandatory = false)]
        public SwitchParameter Mcp { get; set; }

        protected override void ProcessRecord()
        {
            var service = GetService<IModelService<AiTool>>();

            AiTool? item = null;

            // For a piped object only its Id is used. The record is reloaded from the server, so
            // other changes made to the piped object are not applied.
            if (ParameterSetName == nameof(AiTool))
            {
                Id = AiTool!.Id;
            }

            item = service.Get(Id).ToResult();

            // An unknown Id throws before any field is changed, so nothing is sent to the server.
            if (item == null)
            {
                throw new Exception("AiTool not found");
            }

            if (MyInvocation.BoundParameters.ContainsKey(nameof(Name)))
            {
                item.Name = Name;
            }

            if (MyInvocation.BoundParameters.ContainsKey(nameof(Description)))
            {
                item.Description = Description;
            }

            if (MyInvocation.BoundParameters.ContainsKey(nameof(Authenticated)))
            {
                // Binding Authenticated to null stores false.
                item.Authenticated = Authenticated.GetValueOrDefault();
            }

            if (MyInvocation.BoundParameters.ContainsKey(nameof(Roles)))
            {
                // Binding Roles to null clears the list to an empty list instead of leaving it
                // null.
                item.Roles = Roles != null ? new List<string>(Roles) : new List<string>();
            }

            if (MyInvocation.BoundParameters.ContainsKey(nameof(ScriptFullPath)))
            {
                item.ScriptFullPath = ScriptFullPath;
            }

            if (MyInvocation.BoundParameters.ContainsKey(nameof(DefaultMaxWaitTimeoutSeconds)))
            {
                // A bound null timeout falls back to the type's DefaultMaxWaitTimeoutSecondsValue.
                item.DefaultMaxWaitTimeoutSeconds = DefaultMaxWaitTimeoutSeconds.GetValueOrDefault(AiTool.DefaultMaxWaitTimeoutSecondsValue);
            }

            if(MyInvocation.BoundParameters.ContainsKey(nameof(Environment)))
            {
                // A blank or whitespace-only environment name is stored as null; for example, "  "
                // becomes null.
                item.Environment = string.IsNullOrWhiteSpace(Environment) ? null : Environment;
            }

            if(MyInvocation.BoundParameters.ContainsKey(nameof(Computer)))
            {
                // Computer follows the same rule: blank input clears the value to null.
                item.Computer = string.IsNullOrWhiteSpace(Computer) ? null : Computer;
            }

            // Mcp changes only when the switch is bound, so -Mcp:$false turns it off while
            // omitting the switch keeps the current value.
            if (MyInvocation.BoundParameters.ContainsKey(nameof(Mcp)))
            {
                item.Mcp = Mcp;
            }

            // The updated record is not written, so the cmdlet produces no output.
            service.UpdateAsync(item).ToResult();
        }
    }
}
