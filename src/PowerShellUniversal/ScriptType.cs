/*
 * Kinds of script: PowerShell, batch, prompt or workflow.
 */
namespace PowerShellUniversal
{
    public enum ScriptType
    {
        PowerShell,
        Batch,
        Prompt,
        Workflow
    }
}
