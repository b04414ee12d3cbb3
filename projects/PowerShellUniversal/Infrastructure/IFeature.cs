namespace PowerShellUniversal;

/// <summary>
/// Marks a feature that a plugin offers to the server.
/// </summary>
public interface IFeature
{
}
