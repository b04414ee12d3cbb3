/*
 * Defines a git command whose clone, pull and push subcommands share one set of repository
 * options, plus a disable-crl subcommand that takes none. Each git handler first stores the
 * repository path in the dynamic configuration provider, then inserts a GitSettings row built from
 * the options, and only then calls the git service. Both steps have to come first because the
 * service methods take no arguments and must find the path and remote settings already in place.
 * Handlers get the git service, database and provider through their constructors.
 */
using System;
using System.CommandLine;
using System.CommandLine.Parsing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PowerShellUniversal.Extensibility;

namespace PSUCLI
{
    public class GitCommand : Command
    {
        /// <summary>
        /// One option object per setting is built once and added to clone, pull and push, so the
        /// three subcommands share the same names, aliases, help text and default.
        /// </summary>
        public GitCommand() : base("git", "A command for interacting with Git repositories using PowerShell Universal tools.")
        {
            var url = new Option<string>("--url", "-u")
            {
                Description = "The URL of the Git repository to clone."
            };

            var path = new Option<string>("--path", "-p")
            {
                Description = "The path to clone the repository to.",
            };

            var username = new Option<string>("--username", "-un")
            {
                Description = "The username to use when cloning the repository."
            };

            var password = new Option<string>("--password", "-pw")
            {
                Description = "The password or app token to use when cloning the repository."
            };

            // Only the branch has a default: an omitted --branch becomes "main", while an omitted
            // url, path, username or password gives no value.
            var branch = new Option<string>("--branch", "-b")
            {
                Description = "The branch to clone.",
                DefaultValueFactory = (ArgumentResult a) =>
                {
                    return "main";
                }
            };

            // The generic arguments pair the subcommand with the options type it fills and the
            // handler type that runs when it is chosen.
            var cloneCommand = new Command<GitOptions, GitCloneHandler>("clone", "Clone a Git repository.");
            cloneCommand.Add(url);
            cloneCommand.Add(path);
            cloneCommand.Add(username);
            cloneCommand.Add(password);
            cloneCommand.Add(branch);
            this.Subcommands.Add(cloneCommand);

            var pullCommand = new Command<GitOptions, GitPullHandler>("pull", "Pull from a Git repository.");
            pullCommand.Add(url);
            pullCommand.Add(path);
            pullCommand.Add(username);
            pullCommand.Add(password);
            pullCommand.Add(branch);
            this.Subcommands.Add(pullCommand);

            var pushCommand = new Command<GitOptions, GitPushHandler>("push", "Push from a Git repository.");
            pushCommand.Add(url);
            pushCommand.Add(path);
            pushCommand.Add(username);
            pushCommand.Add(password);
            pushCommand.Add(branch);
            this.Subcommands.Add(pushCommand);

            // The subcommand takes no options, so it uses EmptyOptions and adds nothing.
            var disableCrlCommand = new Command<EmptyOptions, GitDisableCrl>("disable-crl", "Disables the SSL CRL check for git.");
            this.Subcommands.Add(disableCrlCommand);
        }
    }

    /// <summary>
    /// Holds the parsed values that each git handler copies into configuration and into the
    /// GitSettings row.
    /// </summary>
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
        /// <summary>
        /// The awaited completed task only gives the async method an await. The GIT_CONFIG_COUNT,
        /// GIT_CONFIG_KEY_0 and GIT_CONFIG_VALUE_0 variables set http.schannelCheckRevoke=false,
        /// which tells git to skip only the certificate revocation check. The variables are written
        /// at machine scope, not process scope, so they persist for later git runs instead of this
        /// process.
        /// </summary>
        public async Task<int> HandleAsync(EmptyOptions options, CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
            Environment.SetEnvironmentVariable("GIT_CONFIG_COUNT", "1", EnvironmentVariableTarget.Machine);
            Environment.SetEnvironmentVariable("GIT_CONFIG_KEY_0", "http.schannelCheckRevoke", EnvironmentVariableTarget.Machine);
            Environment.SetEnvironmentVariable("GIT_CONFIG_VALUE_0", "false", EnvironmentVariableTarget.Machine);
            return 0;
        }
    }

    public class GitPushHandler : ICommandOptionsHandler<GitOptions>
    {
        /// <summary>
        /// These are the shared collaborators every handler needs: the git service that does the
        /// work, the database it reads settings from, and the provider that carries the repository
        /// path.
        /// </summary>
        private readonly UniversalAutomation.IGitService _gitService;
        private readonly PowerShellUniversal.IDatabase _database;
        private readonly DynamicConfigurationProvider _configurationProvider;

        public GitPushHandler(UniversalAutomation.IGitService gitService, PowerShellUniversal.IDatabase database, DynamicConfigurationProvider configurationProvider)
        {
            _gitService = gitService;
            _database = database;
            _configurationProvider = configurationProvider;
        }

        public async Task<int> HandleAsync(GitOptions options, CancellationToken cancellationToken)
        {
            // The path goes under Data:RepositoryPath before the push, since PushAsync takes no
            // path and must find it in configuration.
            _configurationProvider.Provider.Add("Data:RepositoryPath", options.Path);

            // The database is created fresh in memory for each run, so this row holds the only git
            // settings from this process.
            var gitSettings = _database.GetTable<PowerShellUniversal.GitSettings>();
            await gitSettings.InsertAsync(new PowerShellUniversal.GitSettings()
            {
                Remote = options.Url,
                UserName = options.UserName,
                Password = options.Password,
                Branch = options.Branch
            });

            // The handler returns 0 once the push completes; a failed push surfaces as an
            // exception from PushAsync rather than as a different exit code.
            await _gitService.PushAsync();
            return 0;
        }
    }

    public class GitPullHandler : ICommandOptionsHandler<GitOptions>
    {
        private readonly UniversalAutomation.IGitService _gitService;
        private readonly PowerShellUniversal.IDatabase _database;
        private readonly DynamicConfigurationProvider _configurationProvider;

        public GitPullHandler(UniversalAutomation.IGitService gitService, PowerShellUniversal.IDatabase database, DynamicConfigurationProvider configurationProvider)
        {
            _gitService = gitService;
            _database = database;
            _configurationProvider = configurationProvider;
        }

        public async Task<int> HandleAsync(GitOptions options, CancellationToken cancellationToken)
        {
            // Pull follows the same order as push: path first, then settings, then the git call.
            _configurationProvider.Provider.Add("Data:RepositoryPath", options.Path);

            var gitSettings = _database.GetTable<PowerShellUniversal.GitSettings>();
            await gitSettings.InsertAsync(new PowerShellUniversal.GitSettings()
            {
                Remote = options.Url,
                UserName = options.UserName,
                Password = options.Password,
                Branch = options.Branch
            });

            // This is the same call that clone makes after initializing.
            await _gitService.PullAsync();
            return 0;
        }
    }

    public class GitCloneHandler : ICommandOptionsHandler<GitOptions>
    {
        private readonly UniversalAutomation.IGitService _gitService;
        private readonly PowerShellUniversal.IDatabase _database;
        private readonly DynamicConfigurationProvider _configurationProvider;

        public GitCloneHandler(UniversalAutomation.IGitService gitService, PowerShellUniversal.IDatabase database, DynamicConfigurationProvider configurationProvider)
        {
            _gitService = gitService;
            _database = database;
            _configurationProvider = configurationProvider;
        }

        public async Task<int> HandleAsync(GitOptions options, CancellationToken cancellationToken)
        {
            // Clone stores the path and settings exactly as pull does, because the initialize call
            // below also reads them.
            _configurationProvider.Provider.Add("Data:RepositoryPath", options.Path);

            var gitSettings = _database.GetTable<PowerShellUniversal.GitSettings>();
            await gitSettings.InsertAsync(new PowerShellUniversal.GitSettings()
            {
                Remote = options.Url,
                UserName = options.UserName,
                Password = options.Password,
                Branch = options.Branch
            });

            // Clone is an initialize followed by a pull, in that order, and reuses the same path
            // and settings row.
            await _gitService.InitializeAsync(false);
            await _gitService.PullAsync();

            return 0;
        }
    }
}
