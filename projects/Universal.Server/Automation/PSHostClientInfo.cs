using System.Diagnostics;
using System.Management.Automation;
using System.Management.Automation.Remoting;
using System.Management.Automation.Remoting.Client;
using System.Management.Automation.Internal;
using System.Management.Automation.Runspaces;
using System.Runtime.InteropServices;

namespace PowerShellUniversal.Automation;

/// <summary>
/// A runspace in a local PowerShell process started as "executable arguments" (pwsh or
/// powershell.exe with -s): PowerShell remoting messages go over the process's standard input and
/// output.
/// </summary>
public sealed class PSHostClientInfo : RunspaceConnectionInfo
{
    public PSHostClientInfo(string computerName, string executable, string arguments)
    {
        ComputerName = computerName;
        Executable = executable;
        Arguments = arguments;
    }

    public string Executable { get; }

    public string Arguments { get; }

    public override string ComputerName { get; set; }

    public override PSCredential Credential { get; set; }

    public override AuthenticationMechanism AuthenticationMechanism { get => AuthenticationMechanism.Default; set => throw new NotSupportedException(); }

    public override string CertificateThumbprint { get => string.Empty; set => throw new NotSupportedException(); }

    public override RunspaceConnectionInfo Clone() => new PSHostClientInfo(ComputerName, Executable, Arguments) { Credential = Credential };

    public override BaseClientSessionTransportManager CreateClientSessionTransportManager(Guid instanceId, string sessionName, PSRemotingCryptoHelper cryptoHelper)
    {
        return new ProcessTransportManager(this, instanceId, cryptoHelper);
    }

    /// <summary>
    /// The first pwsh on the PATH, or null.
    /// </summary>
    public static string GetPwshPath()
    {
        var name = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "pwsh.exe" : "pwsh";
        return (Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Select(folder => Path.Combine(folder, name))
            .FirstOrDefault(File.Exists);
    }

    private sealed class ProcessTransportManager : ClientSessionTransportManagerBase
    {
        private readonly PSHostClientInfo _connectionInfo;
        private Process _process;

        public ProcessTransportManager(PSHostClientInfo connectionInfo, Guid runspaceId, PSRemotingCryptoHelper cryptoHelper)
            : base(runspaceId, cryptoHelper)
        {
            _connectionInfo = connectionInfo;
        }

        public override void CreateAsync()
        {
            var startInfo = new ProcessStartInfo(_connectionInfo.Executable, _connectionInfo.Arguments)
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            var credential = _connectionInfo.Credential;
            if (credential != null && OperatingSystem.IsWindows())
            {
                var user = credential.UserName.Split('\\');
                startInfo.UserName = user[^1];
                startInfo.Domain = user.Length > 1 ? user[0] : null;
                startInfo.Password = credential.Password;
            }

            _process = Process.Start(startInfo) ?? throw new PSRemotingTransportException($"{_connectionInfo.Executable} did not start.");
            _process.OutputDataReceived += (_, e) => { if (e.Data != null) HandleOutputDataReceived(e.Data); };
            _process.ErrorDataReceived += (_, e) => { if (e.Data != null) HandleErrorDataReceived(e.Data); };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();

            SetMessageWriter(_process.StandardInput);
        }

        protected override void CleanupConnection()
        {
            var process = Interlocked.Exchange(ref _process, null);
            if (process == null)
                return;

            try
            {
                if (!process.HasExited)
                    process.Kill(true);
            }
            catch (InvalidOperationException)
            {
            }

            process.Dispose();
        }
    }
}
