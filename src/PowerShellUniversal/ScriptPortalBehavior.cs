/*
 * Portal behavior for a script: show a form, run on load, or show the last run.
 */
namespace PowerShellUniversal
{
    public enum ScriptPortalBehavior
    {
        DisplayForm,
        RunOnLoad,
        LastRun,
        LastRunForUser
    }
}
