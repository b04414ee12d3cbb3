/*
 * Holds a test's most recent run, how many runs there were, and an optional success rate.
 */
namespace PowerShellUniversal.Models.Testing
{
    public class TestActivitySummary
    {
        public TestRun? LastRun { get; set; }
        public int RunCount { get; set; }
        public double? SuccessRate { get; set; }
    }
}
