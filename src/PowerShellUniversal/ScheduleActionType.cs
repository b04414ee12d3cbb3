/*
 * What a schedule runs: a script, workflow, test or endpoint.
 */
namespace PowerShellUniversal
{
    public enum ScheduleActionType
    {
        Script,
        Workflow,
        Test,
        Endpoint
    }
}
