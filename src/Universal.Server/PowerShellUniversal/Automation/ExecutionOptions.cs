/*
 * A plain record of settable values describing how a script run is requested.
 */
using System;

namespace PowerShellUniversal.Automation
{
    public class ExecutionOptions
    {
        public string Script { get; set; }

        /// <summary>
        /// Nullable, so null can mean no identity was set.
        /// </summary>
        public long? IdentityId { get; set; }

        public string Credential { get; set; }

        public string Schedule { get; set; }

        public string Queue { get; set; }

        public Guid? CorrelationId { get; set; }
    }
}
