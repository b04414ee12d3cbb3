using PowerShellUniversal.Interfaces;

namespace PowerShellUniversal.Interfaces;

/// <summary>
/// Decides per model type whether configuration lives in the database or elsewhere.
/// </summary>
public interface IConfigurationPersistencePolicy
{
    /// <summary>
    /// Keys recognised from older configuration layouts.
    /// </summary>
    IReadOnlyList<string> LegacyKeys { get; }
    bool IsDatabase<T>();
    bool IsDatabase(Type type);

    /// <summary>
    /// True when the configuration is stored in the database (Data:Persistence = Database, or the
    /// mode the database records).
    /// </summary>
    bool IsDatabaseMode { get; }

    /// <summary>
    /// Stores the mode for every node; applyNow also switches this node at once.
    /// </summary>
    Task SetModeAsync(bool database, bool applyNow = true);
}
