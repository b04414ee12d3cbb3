using System.Text;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal;
using PowerShellUniversal.Models.Auditing;
using Xunit;

namespace Universal.Tests.Diagnostics;

[Collection("Diagnostics")]
public class AuditLogTests(TestServer server)
{
    [Fact]
    public async Task AuditRecordsAreStoredQueriedAndExported()
    {
        var auditing = server.App.Services.GetRequiredService<IAuditingService>();
        await auditing.WriteAsync(new AuditRecord { Action = AuditActionType.Create, Feature = "Security", UserName = "auditor", Success = true, Resource = new AuditResource { Type = "Identity", Name = "bob" } }, default);
        auditing.WriteSynchronously(new AuditRecord { Action = AuditActionType.Delete, Feature = "Security", UserName = "auditor", Success = false, ErrorMessage = "in use", Resource = new AuditResource { Type = "Identity", Name = "alice" } }, default);

        var auditLog = server.App.Services.GetRequiredService<IAuditLogService>();
        var failed = await auditLog.QueryAsync(new AuditLogQuery { UserName = "auditor", Success = false }, default);
        Assert.Equal(1, failed.TotalCount);
        Assert.Equal(("Delete", "alice", "Identity"), (failed.Items.Single().Action, failed.Items.Single().Resource, failed.Items.Single().ResourceType));

        using var csv = new MemoryStream();
        await auditLog.ExportAsync(new AuditLogQuery { UserName = "auditor", Take = 1 }, AuditLogExportFormat.Csv, csv, default);
        var lines = Encoding.UTF8.GetString(csv.ToArray()).Trim().Split('\n');
        Assert.Equal(3, lines.Length);
        Assert.Contains("\"alice\"", lines[1]);
    }
}
