/*
 * Entity holding system-wide settings: a license key, a nullable migration version, flags for
 * database, translation and pending repository import, and a configuration persistence setting.
 */
using System.ComponentModel.DataAnnotations;
using System.Resources;

namespace PowerShellUniversal;

public class SystemSettings : IModel
{
    public long Id { get; set; }

    public string? AccountLicenseKey { get; set; }

    public int? MigrationVersion { get; set; }

    public bool DatabaseInitialized { get; set; }

    public bool TranslationsInitialized { get; set; }

    public bool RepositoryImportPending { get; set; }
    public string? ConfigurationPersistence { get; set; }
}
