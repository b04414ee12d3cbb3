/*
 * Enumerates installation scopes; Unknown, the first member, is the default value.
 */
namespace PSUCLI;

public enum InstallationScope
{
    Unknown,
    Machine,
    User
}
