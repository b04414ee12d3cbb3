/*
 * Parses the command line and runs one action. With -m it migrates the SQLite database at the
 * given path to the latest schema; otherwise, when a path is given, it converts the LiteDB file at
 * that path to SQLite in place. With neither a path nor -m, nothing runs.
 */
using CommandLine;
using Microsoft.EntityFrameworkCore;
using PowerShellUniversal;
using PowerShellUniversal.Extensibility;
using PowerShellUniversal.SQLite;
using UniversalAutomation;

namespace PSUDatabase;

class Program
{
    static void Main(string[] args)
    {
        // Parser.Default reports bad arguments itself, and WithParsed then does not run.
        Parser.Default.ParseArguments<Options>(args)
            .WithParsed(o =>
            {
                if (o.Migrate)
                {
                    if (o.Path == null)
                    {
                        Console.Error.WriteLine("A database path is required to migrate.");
                        return;
                    }
                    Console.WriteLine($"Migrating database at {o.Path}.");
                    // A null Path would yield "Data Source=", so it is rejected above.
                    using (var context = new PsuDbContext($"Data Source={o.Path}"))
                    {
                        context.Database.Migrate();
                        Console.WriteLine($"Migration complete.");
                    }
                }
                else if (o.Path != null)
                {
                    LiteDBConverter.Convert(o.Path);
                }
            });
    }
}
