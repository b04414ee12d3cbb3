using System.Text;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal;
using PowerShellUniversal.Models.Auditing;
using Xunit;

namespace Universal.Tests.Diagnostics;

public class AuditLogTests
{
    [Fact]
    public async Task AuditRecordsAreStoredQueriedAndExported()
    {
        await using var server = await TestServer.StartAsync();
        var auditing = server.App.Services.GetRequiredService<IAuditingService>();
        await auditing.WriteAsync(new AuditRecord { Action = AuditActionType.Create, Feature = "Security", UserName = "admin", Success = true, Resource = new AuditResource { Type = "Identity", Name = "bob" } }, default);
        auditing.WriteSynchronously(new AuditRecord { Action = AuditActionType.Delete, Feature = "Security", UserName = "admin", Success = false, ErrorMessage = "in use", Resource = new AuditResource { Type = "Identity", Name = "alice" } }, default);

        var auditLog = server.App.Services.GetRequiredService<IAuditLogService>();
        var failed = await auditLog.QueryAsync(new AuditLogQuery { Success = false }, default);
        Assert.Equal(1, failed.TotalCount);
        Assert.Equal(("Delete", "alice", "Identity"), (failed.Items.Single().Action, failed.Items.Single().Resource, failed.Items.Single().ResourceType));

        using var csv = new MemoryStream();
        await auditLog.ExportAsync(new AuditLogQuery { Feature = "Security", Take = 1 }, AuditLogExportFormat.Csv, csv, default);
        var lines = Encoding.UTF8.GetString(csv.ToArray()).Trim().Split('\n');
        Assert.Equal(3, lines.Length);
        Assert.Contains("\"alice\"", lines[1]);
    }
}
