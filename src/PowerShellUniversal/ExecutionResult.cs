/*
 * Holds the outcome of one execution as data text, a result type and an optional extended error
 * message. It is a plain class with no data contract attributes.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel.DataAnnotations;
using System.Data.Common;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Runtime.Versioning;
using Newtonsoft.Json;
using UniversalAutomation;

namespace PowerShellUniversal
{
    public class ExecutionResult
    {
        public string Data { get; set; }
        public ExecutionResultType Type { get; set; }
        public string ExtendedErrorMessage { get; set; }
    }
}
