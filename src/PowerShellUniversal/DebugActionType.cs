/*
 * Nine debugger actions, numbered by position, with None (0) as the default.
 */
namespace PowerShellUniversal
{
    public enum DebugActionType {
        None,
        Command,
        Continue,
        Step,
        StepInto,
        StepOut,
        Complete,
        Break,
        Output
    }
}
