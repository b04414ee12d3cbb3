namespace PowerShellUniversal.Models.Testing
{
    /// <summary>
    /// Aggregate metrics computed from a set of TestRuns.
    /// </summary>
    public class TestActivitySummary
    {
        /// <summary>
        /// The most recent TestRun for the test suite.
        /// </summary>
        public TestRun LastRun { get; set; }

        /// <summary>
        /// Total number of recorded test runs.
        /// </summary>
        public int RunCount { get; set; }

        /// <summary>
        /// The success rate of the recorded test runs.
        /// </summary>
        public double? SuccessRate { get; set; }
    }
}
