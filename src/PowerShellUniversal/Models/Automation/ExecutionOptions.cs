/*
 * Carries the settings for starting a script run: the script, identity, credential, schedule,
 * queue, target computer group with its invocation type, correlation id, workflow name and
 * schedule parameters.
 */
using System;
using System.Collections.Generic;
using PowerShellUniversal;

namespace PowerShellUniversal.Models.Automation;

public class ExecutionOptions
{
    public string Script { get; set; }
    public long? IdentityId { get; set; }
    public string Credential { get; set; }
    public string Schedule { get; set; }
    public string Queue { get; set; }
    public string ComputerGroup { get; set; }
    public ComputerGroupInvocationType ComputerGroupInvocationType { get; set; }
    public Guid? CorrelationId { get; set; }
    public string WorkflowName { get; set; }
    public List<ScheduleParameter> ScheduleParameters { get; set; }
}
