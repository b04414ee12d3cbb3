namespace PowerShellUniversal;

/// <summary>
/// Defines a database table intended to also store settings in configuration files
/// </summary>
public interface IConfigurationModel : IModel
{
    /// <summary>
    /// Gets or sets a value determining whether or not the given file is read only
    /// </summary>
    bool ReadOnly { get; set; }

    /// <summary>
    /// Gets or sets the module that this configuration belongs to
    /// </summary>
    string Module { get; set; }

    /// <summary>
    /// Gets or sets the command that this configuration is exposing
    /// </summary>
    string Command { get; set; }

    /// <summary>
    /// Gets or sets the module that is the source of this configuration
    /// </summary>
    string SourceModule { get; set; }

    /// <summary>
    /// Gets or sets the base directory where the source module was installed
    /// </summary>
    string SourceModuleBase { get; set; }
}
