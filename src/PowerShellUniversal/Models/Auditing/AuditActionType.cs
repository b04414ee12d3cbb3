/*
 * Audited action kinds, numbered implicitly from Create = 0 to Export = 6.
 */
namespace PowerShellUniversal.Models.Auditing;


public enum AuditActionType
{
    Create,
    Read,
    Update,
    Move,
    Delete,
    Execute,
    Export
}
