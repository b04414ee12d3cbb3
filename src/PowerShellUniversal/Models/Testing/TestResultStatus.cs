/*
 * Test run states in declaration order, Queued = 0 through Failed = 3. Reordering them changes the
 * numbers.
 */
namespace PowerShellUniversal.Models.Testing;

public enum TestResultStatus
{
    Queued,
    Running,
    Finished,
    Failed
}
