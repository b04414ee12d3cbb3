/*
 * Finds and loads the appsettings configuration the server would use. GetScope decides from the
 * CLI's own directory whether it sits in a per-user or machine install. Select turns that scope
 * and the candidate paths into one file plus a flag. BuildConfiguration then layers the shipped
 * file, that file, environment variables and server arguments. The command-line helpers split a
 * raw service command line with SplitCommandLine, treating token zero as the executable, to get
 * its directory, its arguments and any appsettings option.
 */
using System.Text;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Configuration.CommandLine;
using Microsoft.Extensions.Configuration.EnvironmentVariables;
using PSUCLI;

namespace PSUCLI
{
    public static class ServerAppSettingsLocator
    {
        /// <summary>
        /// Both sides are normalized with a trailing separator, so the user test is a true
        /// directory prefix: with local data C:\Users\a\AppData\Local, a CLI in
        /// ...\Programs\PowerShellUniversal\bin is User, but one in
        /// ...\Programs\PowerShellUniversalOld is not. Machine needs an exact case-insensitive
        /// match with the service's directory, and a blank service directory skips that test.
        /// </summary>
        public static InstallationScope GetScope(string cliDirectory, string serviceExecutableDirectory, string localApplicationData)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(cliDirectory);
            ArgumentException.ThrowIfNullOrWhiteSpace(localApplicationData);

            var normalizedCliDirectory = NormalizeDirectory(cliDirectory);
            var normalizedUserDirectory = NormalizeDirectory(Path.Combine(localApplicationData, "Programs", "PowerShellUniversal"));

            if (normalizedCliDirectory.StartsWith(normalizedUserDirectory, StringComparison.OrdinalIgnoreCase))
                return InstallationScope.User;

            if (!string.IsNullOrWhiteSpace(serviceExecutableDirectory) &&
                string.Equals(normalizedCliDirectory, NormalizeDirectory(serviceExecutableDirectory), StringComparison.OrdinalIgnoreCase))
                return InstallationScope.Machine;

            return InstallationScope.Unknown;
        }

        public static (string? Path, bool PassedAsArgument) Select(
            InstallationScope scope,
            string? serviceAppSettingsPath,
            string machineAppSettingsPath,
            string userAppSettingsPath)
        {
            // For machine scope, the service's own argument path wins when its file exists and is
            // flagged as passed; otherwise the machine file is used unflagged.
            var machinePath = !string.IsNullOrWhiteSpace(serviceAppSettingsPath) && File.Exists(serviceAppSettingsPath)
                ? (serviceAppSettingsPath, true)
                : File.Exists(machineAppSettingsPath)
                    ? (machineAppSettingsPath, false)
                    : ((string?)null, false);

            // The user file is flagged true, so BuildConfiguration ranks it above environment
            // variables, as it does an explicit argument.
            var userPath = File.Exists(userAppSettingsPath) ? (userAppSettingsPath, true) : ((string?)null, false);
            switch (scope)
            {
                case InstallationScope.Machine:
                    return machinePath;
                case InstallationScope.User:
                    if (userPath.Item1 is not null)
                        return userPath;

                    // User scope falls back to the plain machine file and ignores the service's
                    // argument path.
                    return File.Exists(machineAppSettingsPath) ? (machineAppSettingsPath, false) : (null, false);
                default:
                    // With an unknown scope the choice must be unambiguous: both files present
                    // throws, otherwise whichever exists is returned, or (null, false).
                    if (machinePath.Item1 is not null && userPath.Item1 is not null)
                        throw new InvalidOperationException($"Both a machine-wide configuration ({machinePath.Item1}) and a per-user configuration ({userPath.Item1}) exist. Pass --appsettings to choose one.");

                    return machinePath.Item1 is not null ? machinePath : userPath;
            }
        }


        const string AppSettingsOption = "appsettings";

        /// <summary>
        /// Scans the tokens after the executable for the option, case-insensitively, in the forms
        /// --appsettings=x, --appsettings x, /appsettings x or appsettings=x. The first match
        /// decides, so a trailing --appsettings or a blank value gives null even if a later token
        /// repeats the option.
        /// </summary>
        public static string? GetAppSettingsArgument(string? commandLine)
        {
            var args = SplitCommandLine(commandLine);
            for (int n = 1; n < args.Count; n++)
            {
                string a = args[n];
                string name;
                if (a.StartsWith("--", StringComparison.Ordinal))
                    name = a[2..];
                else if (a.StartsWith('/'))
                    name = a[1..];
                else if (a.Contains('='))
                    name = a;
                else
                    continue;

                string? value = null;
                var separator = name.IndexOf('=');
                if (separator >= 0)
                {
                    value = name[(separator + 1)..];
                    name = name[..separator];
                }

                if (!string.Equals(name, AppSettingsOption, StringComparison.OrdinalIgnoreCase)) continue;
                if (value is null && n + 1 < args.Count)
                    value = args[n + 1];

                return string.IsNullOrWhiteSpace(value) ? null : value;
            }

            return null;
        }

        public static IReadOnlyList<string> GetArguments(string? commandLine)
        {
            var args = SplitCommandLine(commandLine);
            // Drops the executable token so that the rest can be handed to AddCommandLine.
            return args.Count == 0 ? [] : [.. args.Skip(1)];
        }

        public static IConfigurationRoot BuildConfiguration(
            string? shippedAppSettingsPath,
            string? appSettingsPath,
            bool passedAsArgument,
            IEnumerable<string>? serverArguments)
        {
            // Later sources override earlier ones: the optional shipped file ranks lowest and the
            // server arguments highest. A discovered file sits below environment variables, a
            // passed one above them, and either must exist or Build throws.
            var builder = new ConfigurationBuilder();
            if (!string.IsNullOrWhiteSpace(shippedAppSettingsPath))
                builder.AddJsonFile(shippedAppSettingsPath, optional: true);

            if (appSettingsPath is not null && !passedAsArgument)
                builder.AddJsonFile(appSettingsPath, optional: false);

            builder.AddEnvironmentVariables();

            if (appSettingsPath is not null && passedAsArgument)
                builder.AddJsonFile(appSettingsPath, optional: false);

            if (serverArguments is not null)
                builder.AddCommandLine(serverArguments.ToArray());

            return builder.Build();
        }

        public static string? GetExecutableDirectory(string? commandLine)
        {
            var args = SplitCommandLine(commandLine);
            // Path.GetDirectoryName gives an empty string when the first token has no directory
            // part.
            return args.Count == 0 ? null : Path.GetDirectoryName(args[0]);
        }

        /// <summary>
        /// Splits on unquoted whitespace; double quotes toggle quoting and are dropped, and
        /// backslashes have no escape meaning. For a "b c" "" the result is [a, b c, ""], because
        /// quotes alone mark an empty argument.
        /// </summary>
        static List<string> SplitCommandLine(string? commandLine)
        {
            var result = new List<string>();
            if (string.IsNullOrWhiteSpace(commandLine)) return result;

            var current = new StringBuilder();
            bool quoted = false, hasArgument = false;
            foreach (var character in commandLine)
            {
                if (character == '"')
                {
                    quoted = !quoted;
                    hasArgument = true;
                    continue;
                }

                if (char.IsWhiteSpace(character) && !quoted)
                {
                    if (!hasArgument) continue;

                    result.Add(current.ToString());
                    current.Clear();
                    hasArgument = false;
                    continue;
                }

                current.Append(character);
                hasArgument = true;
            }

            if (hasArgument) result.Add(current.ToString());
            return result;
        }

        /// <summary>
        /// Expands environment variables, resolves relative paths against the current directory and
        /// keeps exactly one trailing separator, so C:\PSU\\ and C:\PSU both become C:\PSU\.
        /// </summary>
        static string NormalizeDirectory(string directory) =>
            Path.GetFullPath(Environment.ExpandEnvironmentVariables(directory))
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
    }
}
