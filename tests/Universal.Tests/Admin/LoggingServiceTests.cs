using System.Text;
using Daldevel.PowerShellUniversal.Admin.V1;
using Grpc.Core;
using Xunit;

namespace Universal.Tests.Admin;

public class LoggingServiceTests
{
    [Fact]
    public async Task AnAppTokenListsAndDownloadsTheSystemLogFilesAndNoFileOutsideTheirFolder()
    {
        await using var server = await AdminServer.StartAsync();
        var logging = new LoggingDiagnosticsService.LoggingDiagnosticsServiceClient(server.Channel(await server.GrantTokenAsync("admin", "Administrator")));
        var files = await logging.ListLogFilesAsync(new LoggingRequest());
        Assert.Equal("Information", files.LogLevel);
        var name = Assert.Single(files.Files);
        Assert.StartsWith("systemLog", name);

        var text = new StringBuilder();
        using (var download = logging.DownloadLogFile(new DownloadLogFileRequest { FileName = name }))
        {
            await foreach (var chunk in download.ResponseStream.ReadAllAsync())
                text.Append(chunk.Data.ToStringUtf8());
        }
        Assert.Contains("Now listening on", text.ToString());

        using var outside = logging.DownloadLogFile(new DownloadLogFileRequest { FileName = "../psu.db" });
        var refused = await Assert.ThrowsAsync<RpcException>(() => outside.ResponseStream.MoveNext());
        Assert.Equal(StatusCode.NotFound, refused.StatusCode);
    }
}
