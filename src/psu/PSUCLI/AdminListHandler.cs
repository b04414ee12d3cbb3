/*
 * Prints the names of administrator identities from the server database, one per line, sorted
 * case-insensitively. Settings and the database context come from AdminCommandUtilities, and the
 * context is disposed whether or not the query succeeds.
 */
using System;
using System.CommandLine;
using System.CommandLine.Invocation;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using PowerShellUniversal.Extensibility;

namespace PSUCLI;

/// <summary>
/// Lists PowerShell Universal administrators.
/// </summary>
public class AdminListHandler : ICommandOptionsHandler<AdminOptions>
{
    public async Task<int> HandleAsync(AdminOptions options, CancellationToken cancellationToken)
    {
        // Settings messages go to standard error so standard output carries only the names.
        var settings = AdminCommandUtilities.LoadSettings(options.AppSettings, System.Console.Error);

        PSUDataContext? context = null;
        try
        {
            context = AdminCommandUtilities.CreateDatabaseContext(options, settings);

            // Roles are checked in memory after loading, because IsAdministrator splits the
            // comma-separated RoleName; "Reader, administrator" matches.
            var administratorNames = (await context.Identity
                    .AsNoTracking()
                    .Where(identity => identity.RoleName != null && identity.Name != null)
                    .ToListAsync(cancellationToken))
                .Where(AdminCommandUtilities.IsAdministrator)
                .Select(identity => identity.Name)
                .OfType<string>();

            // Names differing only in case, such as "Admin" and "admin", print once.
            foreach (var name in administratorNames.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(identityName => identityName, StringComparer.OrdinalIgnoreCase))
            {
                Console.WriteLine(name);
            }

            return 0;
        }
        finally
        {
            // The context is still null when CreateDatabaseContext throws, for example on an
            // unsupported database type.
            if (context != null)
            {
                await context.DisposeAsync();
            }
        }
    }
}
