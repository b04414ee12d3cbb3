namespace PowerShellUniversal.SQLite;

/// <summary>
/// Writes the seed database to the path given as the only argument.
/// </summary>
public static class Program
{
    public static void Main(string[] args) => SeedDatabase.Generate(args[0]);
}
