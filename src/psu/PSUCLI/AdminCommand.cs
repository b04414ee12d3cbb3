/*
 * Defines the admin command with two subcommands, reset and list. Each subcommand is bound to
 * AdminOptions and run by its own handler type through the generic Command<TOptions,
 * TOptionsHandler>. Option values reach AdminOptions by name: each option's long name, with its
 * dashes stripped and lowercased, must match a property name. So --encryption-key-file fills
 * EncryptionKeyFile, and --user-name fills UserName.
 */
using System.CommandLine;

namespace PSUCLI
{
    public class AdminCommand : Command
    {
        public AdminCommand() : base("admin", "Command for working with the admin user account.")
        {
            // Each option object is declared once and shared by both subcommands, so reset and
            // list accept the same spellings and aliases for the settings they have in common.
            var encryptionKeyOption = new Option<string?>("--encryption-key", "-ec")
            {
                Description = "The encryption key for the database password."
            };

            var encryptionKeyFileOption = new Option<string?>("--encryption-key-file", "-ekf")
            {
                Description = "The encryption key file."
            };

            var connectionStringOption = new Option<string?>("--connection-string", "-cn")
            {
                Description = "The database connection string."
            };

            var databaseTypeOption = new Option<string?>("--database-type", "-dt")
            {
                Description = "The type of database to interact with."
            };

            var appSettingsOption = new Option<string?>("--appsettings", "-as")
            {
                Description = "The server's appsettings.json. Defaults to the installed server's configuration."
            };

            var passwordOption = new Option<string?>("--password", "-pw")
            {
                Description = "The password to use for encryption."
            };

            // When --key-size is omitted, the factory supplies 32, so reset sees a KeySize of 32
            // rather than 0.
            var keySizeOption = new Option<int>("--key-size", "-ks")
            {
                Description = "The size, in bytes, of the key derived from --password: 16, 24, or 32.", 
                DefaultValueFactory = _ => 32
            };

            // The extra aliases play no part in binding; only the first name, --user-name, becomes
            // the lookup key username.
            var userNameOption = new Option<string?>("--user-name", "--username", "-un")
            {
                Description = "The admin user name to reset."
            };

            var userPasswordOption = new Option<string?>("--user-password", "-up")
            {
                Description = "The admin password to reset."
            };

            var resetCommand = new Command<AdminOptions, AdminResetHandler>("reset", "Resets an admin user account password, to 'admin' unless --user-password is given.")
            {
                appSettingsOption, connectionStringOption, databaseTypeOption, encryptionKeyOption, encryptionKeyFileOption, passwordOption, keySizeOption, userNameOption, userPasswordOption
            };

            // list registers only the connection settings, so the key, password and user
            // properties of AdminOptions keep their defaults here: null for the strings and 0 for
            // KeySize.
            var listCommand = new Command<AdminOptions, AdminListHandler>("list", "Lists the current admin user accounts in the database.")
            {
                appSettingsOption, connectionStringOption, databaseTypeOption
            };

            Subcommands.Add(resetCommand);
            Subcommands.Add(listCommand);
        }
    }

    /// <summary>
    /// These property names are the binding contract. Renaming a property without renaming its
    /// option, or the reverse, leaves the property at its default and raises no error.
    /// </summary>
    public class AdminOptions : ICommandOptions
    {
        public string? AppSettings { get; set; }
        public string? ConnectionString { get; set; }
        public string? DatabaseType { get; set; }
        public string? EncryptionKey { get; set; }
        public string? EncryptionKeyFile { get; set; }
        public string? Password { get; set; }
        public int KeySize { get; set; }
        public string? UserName { get; set; }
        public string? UserPassword { get; set; }
    }
}
