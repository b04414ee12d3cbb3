/*
 * Command-line options: -p names the database file, -m asks for schema migration instead of
 * conversion.
 */
using CommandLine;

namespace PSUDatabase;

public class Options
{
    [Option('p', "Path", Required = false, HelpText = "The path to the LiteDB or SQLite database.")]
    public string? Path { get; set; }
    
    [Option('m', "Migrate", Required = false, HelpText = "Migrates a SQLite database to the latest schema.")]
    public bool Migrate { get; set; }
}
