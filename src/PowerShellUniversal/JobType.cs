/*
 * What a job runs: a script, prompt, workflow, endpoint or script block.
 */
namespace PowerShellUniversal
{
    public enum JobType
    {
        Script,
        Prompt,
        Workflow,
        Endpoint,
        ScriptBlock
    }
}
