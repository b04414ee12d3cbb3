/*
 * Builds the "git" command with clone, pull and push subcommands, each bound to GitOptions and its
 * own handler type, plus an option-less disable-crl subcommand. The five option objects are
 * created once and then added to all three of clone, pull and push, so all three accept the same
 * flags and defaults.
 */
using System.CommandLine;
using System.Linq;
using UniversalAutomation;

namespace PSUCLI
{
    public class GitCommand : Command
    {
        public GitCommand() : base("git", "A command for interacting with Git repositories using PowerShell Universal tools.")
        {
            var urlOption = new Option<string>("--url", "-u")
            {
                Description = "The URL of the Git repository to clone."
            };

            var pathOption = new Option<string>("--path", "-p")
            {
                Description = "The path to clone the repository to."
            };
            var usernameOption = new Option<string>("--username", "-un")
            {
                Description = "The username to use when cloning the repository."
            };
            var passwordOption = new Option<string>("--password", "-pw")
            {
                Description = "The password or app token to use when cloning the repository."
            };
            // When --branch is omitted the factory supplies "main", so handlers receive a branch
            // name instead of null; the other four options have no default and arrive as null when
            // not given.
            var branchOption = new Option<string>("--branch", "-b")
            {
                Description = "The branch to clone.",
                DefaultValueFactory = result => "main"
            };

            // Clone, pull and push take an identical option list; a flag added to only one of them
            // would not be accepted by the other two.
            var cloneCommand = new Command<GitOptions, GitCloneHandler>("clone", "Clone a Git repository.")
            {
                urlOption,
                pathOption,
                usernameOption,
                passwordOption,
                branchOption
            };
            Subcommands.Add(cloneCommand);

            var gitCommand = new Command<GitOptions, GitPullHandler>("pull", "Pull from a Git repository.")
            {
                urlOption,
                pathOption,
                usernameOption,
                passwordOption,
                branchOption
            };
            Subcommands.Add(gitCommand);

            var gitPushCommand = new Command<GitOptions, GitPushHandler>("push", "Push from a Git repository.")
            {
                urlOption,
                pathOption,
                usernameOption,
                passwordOption,
                branchOption
            };
            Subcommands.Add(gitPushCommand);

            // EmptyOptions pairs this subcommand with GitDisableCrl, which reads nothing from the
            // command line.
            var disableCrlCommand = new Command<EmptyOptions, GitDisableCrl>("disable-crl", "Disables the SSL CRL check for git.");
            Subcommands.Add(disableCrlCommand);
        }
    }
}
