/*
 * Kinds of portal editor change: move, resize or any other change.
 */
namespace PowerShellUniversal;

public enum PortalEditorChangeType
{
    Move,
    Resize,
    Other
}
