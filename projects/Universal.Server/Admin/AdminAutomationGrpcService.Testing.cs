using Daldevel.PowerShellUniversal.Admin.V1;
using PowerShellUniversal.Models.Testing;
using TestSuite = PowerShellUniversal.Models.Testing.TestSuite;

namespace Universal.Server.Services.Admin;

/// <summary>
/// The testing protocol messages (testing.proto) of stored test runs and their result trees.
/// </summary>
internal sealed partial class AdminAutomationGrpcService
{
    private static TestingRun MapTestingRun(TestRun run)
    {
        var result = new TestingRun
        {
            Id = run.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
            Path = run.Path ?? "",
            Status = (int)run.Status,
            StartedAt = AdminGrpc.Timestamp(run.StartTime),
            EndedAt = AdminGrpc.Timestamp(run.EndTime),
            Total = run.Total,
            Errors = run.ErrorCount,
            Failures = run.FailureCount,
            Skipped = run.SkippedCount,
            Ignored = run.IgnoredCount,
            NotRun = run.NotRunCount,
            Invalid = run.InvalidCount,
            Environment = run.Environment ?? "",
            Credential = run.Credential ?? "",
            Computer = run.Computer ?? "",
            Error = run.Error ?? "",
        };
        result.Tags.Add(run.TagFilter ?? []);
        result.ExcludedTags.Add(run.ExcludeTagFilter ?? []);
        result.FullNames.Add(run.FullNameFilter ?? []);
        return result;
    }

    private static TestingSuite MapTestingSuite(TestSuite suite)
    {
        if (suite is null)
        {
            return null;
        }

        var result = new TestingSuite
        {
            Id = suite.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
            Name = suite.Name ?? "",
            Description = suite.Description ?? "",
            Type = suite.Type ?? "",
            Result = suite.Result ?? "",
            Success = suite.Success,
            DurationTicks = suite.Time.Ticks,
        };
        result.Children.Add((suite.ChildSuites ?? []).Select(MapTestingSuite));
        result.Cases.Add((suite.TestCases ?? []).Select(testCase => new TestingCase
        {
            Name = testCase.Name ?? "",
            Description = testCase.Description ?? "",
            Result = testCase.Result ?? "",
            Success = testCase.Success,
            DurationTicks = testCase.Time.Ticks,
            FailureMessage = testCase.FailureMessage ?? "",
            FailureStackTrace = testCase.FailureStackTrace ?? "",
        }));
        return result;
    }
}
