using System.CommandLine;

namespace PSUCLI
{
    /// <summary>
    /// Holds settings for rotating an encryption key: sources for app settings and the database,
    /// the current key or key file, key size, a new key file, and backup-confirmation and force
    /// switches.
    /// </summary>
    public class RotateEncryptionKeyOptions : ICommandOptions
    {
        public string AppSettings { get; set; }
        public string ConnectionString { get; set; }
        public string DatabaseType { get; set; }
        public string EncryptionKey { get; set; }
        public string EncryptionKeyFile { get; set; }
        public string Password { get; set; }
        public int KeySize { get; set; }
        public string NewKeyFile { get; set; }
        public bool ConfirmBackup { get; set; }
        public bool Force { get; set; }
    }
}
