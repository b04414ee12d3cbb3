/*
 * Starts a test run: after a permission check it validates the request, optionally against an
 * earlier run, saves a new TestRun record and queues it as a background job. When an earlier run
 * is given, its path and its exclude and full-name filters are reused, so the new run repeats that
 * scope. The record is inserted before the job is queued.
 */
using Daldevel.PowerShellUniversal.Admin.V1;
using PowerShellUniversal;
using UniversalAutomation;
using PowerShellUniversal.Interfaces;
using PowerShellUniversal.Models.Automation;
using PowerShellUniversal.Models.Testing;
using System.Linq.Expressions;
using Grpc.Core;

namespace Universal.Server.Services.Admin;

sealed partial class AdminAutomationGrpcService : AutomationService.AutomationServiceBase
{
    public override async Task<TestingRun> StartTestingRun(StartTestingRequest request, ServerCallContext context)
    {
        await RequireTestingAsync("execute", context);
        var options = await GetTestingOptions(new(), context);
        // An empty PreviousRunId starts a fresh run. A non-empty id that matches no run raises
        // NotFound rather than falling back to request.Path.
        var previous = string.IsNullOrEmpty(request.PreviousRunId) ? null : await database.GetTable<TestRun>().GetAsync(AdminGrpc.ParseId(request.PreviousRunId, "id")) ?? throw AdminGrpc.NotFound("TestRun");
        // Only Finished or Failed runs can be repeated.
        if (previous is not null && previous.Status is not (TestResultStatus.Finished or TestResultStatus.Failed)) throw AdminGrpc.Invalid("The test run has not finished.");
        var path = previous?.Path ?? request.Path;
        // A blank path is always rejected. The stored-file check applies only to fresh runs, and
        // "." passes without a matching file.
        if (string.IsNullOrWhiteSpace(path) || previous is null && path != "." && !await database.GetTable<TestFile>().AnyAsync(file => file.Path == path)) throw AdminGrpc.Invalid("Select an existing test file.");
        // Blank environment, credential or computer values skip their checks. Set values must be
        // among the testing options. Tags are limited to 200 entries of at most 1024 characters
        // each.
        if (!string.IsNullOrWhiteSpace(request.Environment) && !options.Environments.Contains(request.Environment) || !string.IsNullOrWhiteSpace(request.Credential) && !options.Credentials.Contains(request.Credential) || !string.IsNullOrWhiteSpace(request.Computer) && !options.Computers.Contains(request.Computer) || request.Tags.Count > 200 || request.Tags.Any(tag => tag.Length > 1024)) throw AdminGrpc.Invalid("Invalid test execution options.");

        // Blank values and the "Default" environment are stored as null, and blank tags are
        // dropped. Tags always come from the request, while the exclude and full-name filters come
        // only from the previous run and are null for a fresh run.
        var run = new TestRun { Path = path, StartTime = DateTime.UtcNow, Environment = string.IsNullOrWhiteSpace(request.Environment) || request.Environment == "Default" ? null : request.Environment, Credential = string.IsNullOrWhiteSpace(request.Credential) ? null : request.Credential, Computer = string.IsNullOrWhiteSpace(request.Computer) ? null : request.Computer, TagFilter = request.Tags.Where(tag => !string.IsNullOrWhiteSpace(tag)).ToList(), ExcludeTagFilter = previous?.ExcludeTagFilter?.ToList(), FullNameFilter = previous?.FullNameFilter?.ToList() };
        await database.InsertAsync(run);
        // The job service is resolved from the request's service provider.
        context.GetHttpContext().RequestServices.GetRequiredService<IJobService>().Enqueue<ITestService>(service => service.StartTestAsync(run));
        return MapTestingRun(run);
    }
}
