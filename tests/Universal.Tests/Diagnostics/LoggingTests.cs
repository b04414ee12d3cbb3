using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PowerShellUniversal;
using PowerShellUniversal.Interfaces;
using UniversalAutomation.ViewModels;
using Xunit;

namespace Universal.Tests.Diagnostics;

[Collection("Diagnostics")]
public class LoggingTests(TestServer server)
{
    [Fact]
    public async Task RaisingTheLogLevelAtRunTimeWritesDebugLinesToTheSystemLog()
    {
        var logger = server.App.Services.GetRequiredService<ILogger<LoggingTests>>();
        logger.LogDebug("debug line before the change");

        // What the settings service does when LogLevel changes: store it, then reconfigure.
        var database = server.App.Services.GetRequiredService<IDatabase>();
        var settings = database.Get<Settings>().FirstOrDefault() ?? database.InsertAsync(new Settings()).Result;
        settings.LogLevel = "Debug";
        database.Update(settings);
        server.App.Services.GetRequiredService<ILogConfigService>().Configure();
        logger.LogDebug("debug line after the change");

        var log = server.ReadSystemLog();
        Assert.Contains("[DBG][Universal.Tests.Diagnostics.LoggingTests] debug line after the change", log);
        Assert.DoesNotContain("debug line before the change", log);
    }

    [Fact]
    public async Task DatabaseTargetStoresUserLogsThatTheLogViewerReads()
    {
        var database = server.App.Services.GetRequiredService<IDatabase>();
        database.Insert(new LoggingTarget { Type = "Database", Level = "Information", Scope = "User", Feature = "Api", Resource = "/hello" });
        server.App.Services.GetRequiredService<ILogConfigService>().Configure();

        using (LogContext.UserScope())
        using (LogContext.Feature("Api"))
        using (LogContext.Resource("/hello"))
        {
            Serilog.Log.Information("Hello from {Endpoint}", "/hello");
        }
        Serilog.Log.Information("A system line that the target does not take");

        var page = new LogEntryPagedViewModel { Scope = "User", Feature = "Api", Resource = "/hello", Take = 10 };
        var text = await server.App.Services.GetRequiredService<ILogViewerService>().GetLogTextAsync(page);
        Assert.Contains("[Information] Hello from \"/hello\"", text);
        Assert.Equal(1, page.Total);
        Assert.Equal(Environment.MachineName, page.Page.Single().NodeName);
    }
}
