using System.Text;
using Daldevel.PowerShellUniversal.Admin.V1;
using Google.Protobuf;
using Universal.Tests.Admin;
using Xunit;

namespace Universal.Tests.Terminals;

public class PtyTerminalTests
{
    [Fact]
    public async Task AdministratorPtyTerminalEchoesTypedInputAndRunsIt()
    {
        await using var server = await AdminServer.StartAsync();
        var terminals = new TerminalService.TerminalServiceClient(server.Channel(await server.GrantTokenAsync("admin", "Administrator")));

        var terminal = await terminals.CreateTerminalAsync(new CreateTerminalRequest { Purpose = TerminalPurpose.Administrator, Columns = 120, Rows = 30 });
        var id = terminal.Resource.Id;
        try
        {
            await terminals.SendTerminalInputAsync(new SendTerminalInputRequest { TerminalId = id, Data = ByteString.CopyFromUtf8("'pty-' + (6 * 7)\r") });

            var output = new StringBuilder();
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            using var stream = terminals.AttachTerminal(new AttachTerminalRequest { TerminalId = id }, cancellationToken: timeout.Token);
            while (!output.ToString().Contains("pty-42") && await stream.ResponseStream.MoveNext(timeout.Token))
                output.Append(stream.ResponseStream.Current.Output?.Data.ToStringUtf8());

            Assert.Contains("(6 * 7)", output.ToString());
            Assert.Contains("pty-42", output.ToString());
        }
        finally
        {
            await terminals.CloseTerminalAsync(new CloseTerminalRequest { TerminalId = id });
        }
    }
}
