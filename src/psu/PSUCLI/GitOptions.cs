/*
 * Carries the parsed git flags and runs them through three handlers that follow the same order:
 * publish the repository path under the configuration key Data:RepositoryPath, insert a
 * GitSettings row built from the flags, then call the Git service. Clone differs only in calling
 * InitializeAsync before pulling. Every handler returns 0 once its awaited calls complete, and an
 * exception from any call propagates instead. The disable-crl handler writes a single
 * machine-level environment variable.
 */
using System;
using System.CommandLine;
using System.Threading;
using System.Threading.Tasks;
using UniversalAutomation;

namespace PSUCLI
{
    public class GitOptions : ICommandOptions
    {
        public string Url { get; set; }
        public string Path { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string Branch { get; set; }
    }

    public class GitDisableCrl : ICommandOptionsHandler<EmptyOptions>
    {
        public async Task<int> HandleAsync(EmptyOptions options, CancellationToken cancellationToken)
        {
            // Completes at once and only makes the method a valid async body; nothing is actually
            // awaited.
            await Task.CompletedTask;

            // The Machine target writes the persistent system environment rather than this
            // process's variables, so it affects processes started afterwards; on Windows this
            // usually needs administrator rights, and on non-Windows platforms .NET ignores the
            // Machine target.
            Environment.SetEnvironmentVariable("GIT_SSL_NO_VERIFY", "true", EnvironmentVariableTarget.Machine);

            return 0;
        }
    }
    public class GitPushHandler : ICommandOptionsHandler<GitOptions>
    {

        private readonly IGitService _gitService;
        private readonly PowerShellUniversal.IDatabase _database;
        private readonly DynamicConfigurationProvider _configurationProvider;
        /// <summary>
        /// All three dependencies are supplied by the caller; this handler owns none of them and
        /// disposes nothing.
        /// </summary>
        public GitPushHandler(IGitService gitService, PowerShellUniversal.IDatabase database, DynamicConfigurationProvider configurationProvider)
        {
            _gitService = gitService;
            _database = database;
            _configurationProvider = configurationProvider;
        }

        public async Task<int> HandleAsync(GitOptions options, CancellationToken cancellationToken)
        {
            // Runs before the settings insert and the Git call, so configuration read during
            // either already holds the path given with --path.
            _configurationProvider.Provider.Add("Data:RepositoryPath", options.Path);

           
            // The row goes into the SQLite in-memory database that Program creates, so these
            // credentials last only for this process run.
            await _database.GetTable<PowerShellUniversal.GitSettings>().InsertAsync(new PowerShellUniversal.GitSettings()
            {
                Remote = options.Url,
                UserName = options.UserName,
                Password = options.Password,
                Branch = options.Branch
            });


            // Push runs after the settings row exists, so the service can find the remote,
            // credentials and branch just inserted.
            await _gitService.PushAsync();


            return 0;
        }
    }
    public class GitPullHandler : ICommandOptionsHandler<GitOptions>
    {

        private readonly IGitService _gitService;
        private readonly PowerShellUniversal.IDatabase _database;
        private readonly DynamicConfigurationProvider _configurationProvider;
        public GitPullHandler(IGitService gitService, PowerShellUniversal.IDatabase database, DynamicConfigurationProvider configurationProvider)
        {
            _gitService = gitService;
            _database = database;
            _configurationProvider = configurationProvider;
        }

        public async Task<int> HandleAsync(GitOptions options, CancellationToken cancellationToken)
        {
            _configurationProvider.Provider.Add("Data:RepositoryPath", options.Path);

           
            await _database.GetTable<PowerShellUniversal.GitSettings>().InsertAsync(new PowerShellUniversal.GitSettings()
            {
                Remote = options.Url,
                UserName = options.UserName,
                Password = options.Password,
                Branch = options.Branch
            });


            // Unlike clone, no initialization happens here.
            await _gitService.PullAsync();


            return 0;
        }
    }
    public class GitCloneHandler : ICommandOptionsHandler<GitOptions>
    {

        private readonly IGitService _gitService;
        private readonly PowerShellUniversal.IDatabase _database;
        private readonly DynamicConfigurationProvider _configurationProvider;
        public GitCloneHandler(IGitService gitService, PowerShellUniversal.IDatabase database, DynamicConfigurationProvider configurationProvider)
        {
            _gitService = gitService;
            _database = database;
            _configurationProvider = configurationProvider;
        }

        public async Task<int> HandleAsync(GitOptions options, CancellationToken cancellationToken)
        {
            _configurationProvider.Provider.Add("Data:RepositoryPath", options.Path);

           
            await _database.GetTable<PowerShellUniversal.GitSettings>().InsertAsync(new PowerShellUniversal.GitSettings()
            {
                Remote = options.Url,
                UserName = options.UserName,
                Password = options.Password,
                Branch = options.Branch
            });


            // Initialization runs before the pull; swapping these two calls would pull before the
            // repository is initialized.
            await _gitService.InitializeAsync(false);
            await _gitService.PullAsync();


            return 0;
        }
    }
}
