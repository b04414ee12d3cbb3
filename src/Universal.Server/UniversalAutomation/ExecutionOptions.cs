/*
 * Holds the script, identity, credential, schedule and queue settings for one execution. Clone
 * makes an independent copy of them.
 */
using System.Collections;
using System.Collections.Generic;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Management.Automation.Language;
using Microsoft.Extensions.Caching.Memory;
using PowerShellUniversal;

namespace UniversalAutomation
{
    public class ExecutionOptions
    {
        public string Script { get; set; }
        public long? IdentityId { get; set; }
        public string Credential { get; set; }
        public string Schedule { get; set; }
        public string Queue { get; set; }

        /// <summary>
        /// Copies each of the five properties. They are strings or a nullable long, so the copy
        /// shares nothing mutable with the original.
        /// </summary>
        public ExecutionOptions Clone()
        {
            return new()
            {
                Script = Script,
                IdentityId = IdentityId,
                Credential = Credential,
                Schedule = Schedule,
                Queue = Queue
            };
        }
    }
}
