using Daldevel.PowerShellUniversal.Admin.V1;
using Grpc.Core;
using Xunit;

namespace Universal.Tests.Admin;

public class NotebookServiceTests
{
    private const string Content = "# Greeting\n\nSays hello.\n\n```powershell\n\"Hello from $(1 + 1)\"\n```\n";

    [Fact]
    public async Task AnAppTokenSavesANotebookAndRunsItsCellAndAReaderIsRefusedTheSave()
    {
        await using var server = await AdminServer.StartAsync();
        var admin = new NotebookService.NotebookServiceClient(server.Channel(await server.GrantTokenAsync("admin", "Administrator")));

        var saved = await admin.SaveNotebookAsync(new SaveNotebookRequest { Definition = new NotebookDefinition { Name = "Greeting", Content = Content } });
        var document = await admin.GetDocumentAsync(new NotebookRequest { Id = saved.Id });
        Assert.Equal(new[] { false, true }, document.Cells.Select(cell => cell.Executable));
        Assert.Contains("<h1", document.Cells[0].Html);

        var output = await admin.ExecuteAsync(new NotebookRequest { Id = saved.Id, Revision = document.Revision, Cell = 1 });
        Assert.False(output.HadErrors);
        Assert.Contains("Hello from 2", output.Text);

        var reader = new NotebookService.NotebookServiceClient(server.Channel(await server.GrantTokenAsync("reader", "Reader")));
        var denied = await Assert.ThrowsAsync<RpcException>(async () =>
            await reader.SaveNotebookAsync(new SaveNotebookRequest { Definition = new NotebookDefinition { Name = "Other", Content = Content } }));
        Assert.Equal(StatusCode.PermissionDenied, denied.StatusCode);
    }
}
