namespace PowerShellUniversal;

/// <summary>
/// The database the server runs on, as ConfigureElsa reads it: Type is the database plugin's name
/// ("SQL", "SQLite" or "PostgreSQL").
/// </summary>
public class Database
{
    public string Type { get; set; } = string.Empty;

    /// <summary>
    /// The database of the "Plugins" setting: SQL before SQLite before PostgreSQL, as psu reads it
    /// (whole names; "SQLite" is not "SQL"). No database plugin gives an empty Type.
    /// </summary>
    public static Database FromPlugins(IEnumerable<string> plugins)
    {
        var names = plugins.ToHashSet(StringComparer.OrdinalIgnoreCase);
        return new Database { Type = new[] { "SQL", "SQLite", "PostgreSQL" }.FirstOrDefault(names.Contains) ?? string.Empty };
    }

    /// <summary>True for the SQL Server plugin ("SQL"); "SQLite" is another type.</summary>
    public bool IsSqlServer() => Type.Equals("SQL", StringComparison.OrdinalIgnoreCase);
}
