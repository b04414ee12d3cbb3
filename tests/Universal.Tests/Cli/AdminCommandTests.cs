using System.Text;
using System.Xml.Linq;
using Daldevel.Cryptography;
using PowerShellUniversal;
using Xunit;

namespace Universal.Tests.Cli;

public class AdminCommandTests
{
    [Fact]
    public void ResetStoresAHashTheSignInVerifiesListsAdminsAndRefusesOthers()
    {
        using var psu = new Psu();
        var keyFile = psu.WriteKeyFile(out var key);
        var appSettings = psu.WriteAppSettings(psu.ConnectionString, keyFile);

        var reset = psu.Run("admin", "reset", "--appsettings", appSettings, "--user-password", "s3cret");
        Assert.Equal(0, reset.ExitCode);

        // The secret is the CliXml string of the Base64 hash, encrypted with the configured key.
        var hash = Convert.FromBase64String(XDocument.Parse(psu.ReadSecret("PSUIdentity_admin", key)).Root.Elements().Single(m => m.Name.LocalName == "S").Value);
        Assert.True(Managed.VerifyPassword(Encoding.UTF8.GetBytes("s3cret"), hash, null));
        Assert.False(Managed.VerifyPassword(Encoding.UTF8.GetBytes("admin"), hash, null));

        using (var context = psu.Open())
        {
            context.Identity.Add(new Identity { Name = "bob", RoleName = "Operator", LocalAccount = true });
            context.SaveChanges();
        }

        Assert.NotEqual(0, psu.Run("admin", "reset", "-as", appSettings, "-un", "bob").ExitCode);
        using (var context = psu.Open())
        {
            Assert.False(context.SecretVariables.Any(m => m.Name == "PSUIdentity_bob"));
        }

        var list = psu.Run("admin", "list", "-as", appSettings);
        Assert.Equal(0, list.ExitCode);
        Assert.Equal(new[] { "admin" }, list.Output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
    }

    [Fact]
    public void ARelativeDataSourceIsTheServerFoldersDatabaseFromAnyFolder()
    {
        using var psu = new Psu();
        // The shipped setting in a server folder other than the folder psu runs in (psu.Folder).
        var server = Path.Combine(psu.Folder, "server");
        Psu.CreateDatabase(Path.Combine(server, "data", "psu.db"));
        var appSettings = psu.WriteAppSettings("Data Source=data/psu.db", psu.WriteKeyFile(out _), Path.Combine(server, "appsettings.json"));

        Assert.Equal(0, psu.Run("admin", "reset", "--appsettings", appSettings, "--user-password", "s3cret").ExitCode);
        Assert.Equal("admin", psu.Run("admin", "list", "--appsettings", appSettings).Output.Trim());
        Assert.False(Directory.Exists(Path.Combine(psu.Folder, "data")));
    }
}
