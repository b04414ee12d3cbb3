namespace PowerShellUniversal.Extensibility;

/// <summary>
/// A configuration-file database held in a local database of its own. EFContextFactory opens the
/// local contexts (EFTable with local = true) on its connection string.
/// </summary>
public interface ILocalDatabase
{
    string ConnectionString { get; }
}
