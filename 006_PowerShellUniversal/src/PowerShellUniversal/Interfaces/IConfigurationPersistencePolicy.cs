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
}
