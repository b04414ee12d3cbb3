/*
 * Defines the admin command-line verb with two subcommands, reset and list. Each is bound to a
 * generic command that fills an AdminOptions instance from the parsed options and passes it to
 * that subcommand's handler type. Each option object is created once and attached to whichever
 * subcommands use it. An option's long name, with its dashes removed, must match an AdminOptions
 * property name, ignoring case, for its value to reach the handler.
 */
using Microsoft.Data.SqlClient;
using Npgsql;
using PowerShellUniversal;
using System.CommandLine;
using System.Data.Common;
using System.Security.Cryptography;

namespace PSUCLI
{
    /// <summary>
    /// Filled by reflection, not by hand. An option named --encryption-key-file lands in
    /// EncryptionKeyFile because both reduce to encryptionkeyfile. Renaming either side leaves the
    /// property at its default, with no error.
    /// </summary>
    public class AdminOptions : ICommandOptions
    {
        public string? AppSettings { get; set; }
        public string? ConnectionString { get; set; }
        public string? DatabaseType { get; set; }
        public string? EncryptionKey { get; set; }
        public string? EncryptionKeyFile { get; set; }
        public string? Password { get; set; }
        /// <summary>
        /// Receives 32 when --key-size is omitted under reset. It stays 0 under list, which does
        /// not register that option.
        /// </summary>
        public int KeySize { get; set; }
        public string? UserName { get; set; }
        public string? UserPassword { get; set; }
    }

    public class AdminCommand : Command
    {
        public AdminCommand() : base("admin", "Command for working with the admin user account.")
        {
            var encryptionKeyOption = new Option<string>("--encryption-key", "-ec") { Description = "The encryption key for the database password." };

            var encryptionKeyFileOption = new Option<string>("--encryption-key-file", "-ekf") { Description = "The encryption key file." };

            var connectionStringOption = new Option<string>("--connection-string", "-cn") { Description = "The database connection string." };

            var databaseTypeOption = new Option<string>("--database-type", "-dt") { Description = "The type of database to interact with." };

            var appSettingsOption = new Option<string>("--appsettings", "-as") { Description = "The server's appsettings.json. Defaults to the installed server's configuration." };

            var passwordOption = new Option<string>("--password", "-pw") { Description = "The password to use for encryption." };

            var keySizeOption = new Option<int>("--key-size", "-ks") { Description = "The size, in bytes, of the key derived from --password: 16, 24, or 32.", DefaultValueFactory = _ => 32 };

            // Binding uses only the first name, --user-name, which reduces to username and matches
            // UserName. The other two names only widen what the parser accepts.
            var usernameOption = new Option<string>("--user-name", "--username", "-un") { Description = "The admin user name to reset." };

            var adminPasswordOption = new Option<string>("--user-password", "-up") { Description = "The admin password to reset." };

            var resetAdminCommand = new Command<AdminOptions, AdminResetHandler>("reset", "Resets an admin user account password, to 'admin' unless --user-password is given.")
            {
                appSettingsOption,
                connectionStringOption,
                databaseTypeOption,
                encryptionKeyOption,
                encryptionKeyFileOption,
                passwordOption,
                keySizeOption,
                usernameOption,
                adminPasswordOption
            };

            // Registers only the three connection options, so every other AdminOptions property
            // keeps its default when this subcommand runs.
            var listAdminCommand = new Command<AdminOptions, AdminListHandler>("list", "Lists the current admin user accounts in the database.")
            {
                appSettingsOption,
                connectionStringOption,
                databaseTypeOption
            };


            Subcommands.Add(resetAdminCommand);
            Subcommands.Add(listAdminCommand);

        }
    }

}
