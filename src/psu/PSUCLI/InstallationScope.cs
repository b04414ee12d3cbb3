/*
 * Names where an install applies: unknown, machine-wide or per user.
 */
namespace PSUCLI;

/// <summary>
/// installation scope, machine or user.
/// </summary>
public enum InstallationScope
{
    Unknown,
    Machine,
    User
}
