using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Extensions.Configuration;

namespace PSUCLI;

/// <summary>
/// Finds the appsettings.json file the PowerShell Universal server will load.
/// </summary>
/// <remarks>
/// The installation shipped with the CLI and the running installation can differ, so the CLI cannot assume
/// that the two are in sync.
/// </remarks>
public static class ServerAppSettingsLocator
{
    private const string AppSettingsOption = "appsettings";

    /// <summary>
    /// Resolves whether the running CLI belongs to a user or machine installation.
    /// </summary>
    /// <param name="cliDirectory">The directory containing the running CLI executable.</param>
    /// <param name="serviceExecutableDirectory">The directory of the machine-wide Windows service, if one is registered.</param>
    /// <param name="localApplicationData">The path of the AppData LocalApplicationData directory for the current user.</param>
    public static InstallationScope GetScope(string cliDirectory, string? serviceExecutableDirectory, string localApplicationData)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(cliDirectory);
        ArgumentException.ThrowIfNullOrWhiteSpace(localApplicationData);

        // The trailing separator added by NormalizeDirectory makes the prefix test match whole
        // segments, so a CLI in "...\PowerShellUniversal2\" is not taken for one in
        // "...\PowerShellUniversal\".
        var cli = NormalizeDirectory(cliDirectory);
        var userRoot = NormalizeDirectory(Path.Combine(localApplicationData, "Programs", "PowerShellUniversal"));

        // Any directory below the per-user root counts as a user installation. Case is ignored, as
        // in Windows paths.
        if (cli.StartsWith(userRoot, StringComparison.OrdinalIgnoreCase))
        {
            return InstallationScope.User;
        }

        // The service directory must equal the CLI directory exactly. A CLI in a subdirectory of
        // it gives Unknown.
        if (!string.IsNullOrWhiteSpace(serviceExecutableDirectory) &&
            string.Equals(cli, NormalizeDirectory(serviceExecutableDirectory), StringComparison.OrdinalIgnoreCase))
        {
            return InstallationScope.Machine;
        }

        return InstallationScope.Unknown;
    }

    /// <summary>
    /// Selects the installation configuration from the known locations and the installation scope.
    /// </summary>
    /// <param name="scope">Whether the running installation is a user or machine installation.</param>
    /// <param name="serviceAppSettingsPath">The --appsettings argument passed to an installed PowerShell Universal Windows service.</param>
    /// <param name="machineAppSettingsPath">The shared machine-wide installation's configuration.</param>
    /// <param name="userAppSettingsPath">The current user's per-user configuration.</param>
    public static (string? appSettingsPath, bool appSettingsPassedAsArgument) Select(
        InstallationScope scope,
        string? serviceAppSettingsPath,
        string machineAppSettingsPath,
        string userAppSettingsPath)
    {
        // The service's --appsettings path is used only if that file exists. Otherwise the
        // machine-wide file is used, flagged as not passed by argument.
        var service = !string.IsNullOrWhiteSpace(serviceAppSettingsPath) && File.Exists(serviceAppSettingsPath)
            ? (serviceAppSettingsPath, true)
            : File.Exists(machineAppSettingsPath)
                ? (machineAppSettingsPath, false)
                : (null, false);
        // A user file is flagged as passed by argument, so BuildConfiguration gives it precedence
        // over environment variables.
        var user = File.Exists(userAppSettingsPath)
            ? (userAppSettingsPath, true)
            : (null, false);

        switch (scope)
        {
            case InstallationScope.Machine:
                // Machine scope never looks at the per-user file.
                return service;
            case InstallationScope.User:
                // User scope falls back to the machine-wide file but never to the service's
                // --appsettings path.
                return user.Item1 is not null
                    ? user
                    : File.Exists(machineAppSettingsPath)
                        ? (machineAppSettingsPath, false)
                        : (null, false);
            default:
                // With an unknown scope, two candidates are ambiguous and throw. One candidate is
                // returned. With neither, the user tuple is (null, false).
                if (service.Item1 is not null && user.Item1 is not null)
                {
                    throw new InvalidOperationException(
                        $"Both a machine-wide configuration ({service.Item1}) and a per-user configuration ({user.Item1}) exist. Pass --appsettings to choose one.");
                }

                return service.Item1 is null ? user : service;
        }
    }

    /// <summary>
    /// Extracts the value of a --appsettings argument from the ImagePath of a registered service.
    /// </summary>
    /// <remarks>
    /// A path containing spaces is stored quoted, so the command line is tokenized as a Windows command
    /// line rather than split on whitespace. Matching of the option name is case-insensitive.
    /// </remarks>
    public static string? GetAppSettingsArgument(string? commandLine)
    {
        var tokens = SplitCommandLine(commandLine);

        // Starts at 1 because token 0 is the executable.
        for (var i = 1; i < tokens.Count; i++)
        {
            var token = tokens[i];

            string option;
            if (token.StartsWith("--", StringComparison.Ordinal))
            {
                option = token.Substring(2);
            }
            else if (token.StartsWith('/'))
            {
                option = token.Substring(1);
            }
            else if (token.Contains('='))
            {
                // Options may also be given as name=value without a leading dash.
                option = token;
            }
            else
            {
                continue;
            }

            string? value = null;

            var separator = option.IndexOf('=');
            // Splits at the first '=', so "--appsettings=a=b.json" gives the value "a=b.json".
            if (separator >= 0)
            {
                value = option.Substring(separator + 1);
                option = option.Substring(0, separator);
            }

            if (string.Equals(option, AppSettingsOption, StringComparison.OrdinalIgnoreCase))
            {
                // The next token is taken only when there was no '='. "--appsettings=" yields an
                // empty value and returns null without consuming the next token.
                if (value is null && (i + 1) < tokens.Count)
                {
                    value = tokens[i + 1];
                }

                // The first matching option wins, and a blank value counts as absent.
                return string.IsNullOrWhiteSpace(value) ? null : value;
            }
        }

        return null;
    }

    /// <summary>
    /// Gets the arguments passed to the server by an installed service.
    /// </summary>
    public static IReadOnlyList<string> GetArguments(string? commandLine)
    {
        var tokens = SplitCommandLine(commandLine);

        return tokens.Count == 0
            ? Array.Empty<string>()
            : tokens.Skip(1).ToArray();
    }

    /// <summary>
    /// Builds the configuration in the same order the server uses.
    /// </summary>
    /// <remarks>
    /// The server gives an explicit --appsettings argument precedence over environment variables and lets
    /// environment variables override the default configuration file. The arguments passed to the server
    /// are added last.
    /// </remarks>
    /// <param name="shippedAppSettingsPath">The server's default configuration file in the CLI installation, if any.</param>
    /// <param name="appSettingsPath">The configuration file that will be used.</param>
    /// <param name="passedAsArgument">Whether that file was passed with --appsettings, which gives it the highest precedence.</param>
    /// <param name="serverArguments">The arguments passed to the server, which take highest precedence.</param>
    public static IConfigurationRoot BuildConfiguration(string? shippedAppSettingsPath, string? appSettingsPath, bool passedAsArgument, IEnumerable<string> serverArguments)
    {
        var builder = new ConfigurationBuilder();

        if (!string.IsNullOrWhiteSpace(shippedAppSettingsPath))
        {
            // Optional and added first, so it has the lowest precedence, and a missing shipped
            // file is ignored.
            builder.AddJsonFile(shippedAppSettingsPath, optional: true);
        }

        // Without an explicit --appsettings argument the server lets environment variables override the
        // configuration file, so the file is added before them. A PowerShellUniversal__* environment
        // variable would therefore take precedence over a setting that was changed in the file.
        if (appSettingsPath is not null && !passedAsArgument)
        {
            // Not optional, so Build throws if the selected file no longer exists.
            builder.AddJsonFile(appSettingsPath, optional: false);
        }

        builder.AddEnvironmentVariables();

        // An explicit --appsettings argument gives the file precedence over environment variables.
        if (appSettingsPath is not null && passedAsArgument)
        {
            builder.AddJsonFile(appSettingsPath, optional: false);
        }

        // The arguments passed to the server are the last provider the server adds, so they take
        // precedence over the configuration file and environment variables.
        if (serverArguments is not null)
        {
            builder.AddCommandLine(serverArguments.ToArray());
        }

        return builder.Build();
    }

    /// <summary>
    /// Gets the directory of the executable portion of a registered service command line.
    /// </summary>
    public static string? GetExecutableDirectory(string? commandLine)
    {
        var tokens = SplitCommandLine(commandLine);

        return tokens.Count == 0 ? null : Path.GetDirectoryName(tokens[0]);
    }

    /// <summary>
    /// Quotes toggle grouping and are dropped, and backslashes are not escapes. "\"C:\Program
    /// Files\s.exe\" --appsettings \"C:\a b.json\"" gives three tokens: the executable, the option
    /// and "C:\a b.json". Text next to a quote joins the token, so a"b c"d gives "ab cd".
    /// </summary>
    private static List<string> SplitCommandLine(string? commandLine)
    {
        var tokens = new List<string>();

        if (string.IsNullOrWhiteSpace(commandLine))
        {
            return tokens;
        }

        var current = new StringBuilder();
        var inQuotes = false;
        var hasToken = false;

        foreach (var character in commandLine)
        {
            if (character == '"')
            {
                inQuotes = !inQuotes;
                // Marking a token here means an empty pair of quotes still yields an empty token.
                hasToken = true;
            }
            else if (char.IsWhiteSpace(character) && !inQuotes)
            {
                if (hasToken)
                {
                    tokens.Add(current.ToString());
                    current.Clear();
                    hasToken = false;
                }
            }
            else
            {
                current.Append(character);
                hasToken = true;
            }
        }

        if (hasToken)
        {
            tokens.Add(current.ToString());
        }

        return tokens;
    }

    /// <summary>
    /// Expands environment variables, resolves a relative path against the current directory and
    /// ends with exactly one separator. Both "C:\Foo" and "C:\Foo\\" become "C:\Foo\".
    /// </summary>
    private static string NormalizeDirectory(string directory)
    {
        var full = Path.GetFullPath(Environment.ExpandEnvironmentVariables(directory))
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

        return full + Path.DirectorySeparatorChar;
    }
}
