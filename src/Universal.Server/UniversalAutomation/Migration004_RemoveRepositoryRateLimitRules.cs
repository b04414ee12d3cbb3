/*
 * Migration 4 deletes every stored rate limit rule unless configuration sends persistence to the
 * database, either globally or for rate limit rules alone, and then logs how many rules it
 * removed.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace UniversalAutomation;

public class Migration004_RemoveRepositoryRateLimitRules : IMigration
{
    public int Version => 4;
    public string Description => "Remove persistent rate limit rules that repository mode now keeps in memory";

    public async Task RunAsync(PowerShellUniversal.IDatabaseTransaction tx, IServiceProvider serviceProvider)
    {
        var configuration = serviceProvider.GetRequiredService<IConfiguration>();
        var logger = serviceProvider.GetRequiredService<ILogger<Migration004_RemoveRepositoryRateLimitRules>>();

        // Either the global setting or the rule-specific override set to Database, in any letter
        // case, skips deletion; a missing key yields null, which IsDatabase treats as false.
        if (IsDatabase(configuration["Data:Persistence"]) || IsDatabase(configuration["Data:Persistence:RateLimitRule"]))
        {
            logger.LogInformation("Keeping persistent rate limit rules because database persistence is configured.");
            return;
        }

        // ToArray reads all rules first, so the deletes run over a fixed list and Length gives the
        // logged count.
        var rules = tx.Where<PowerShellUniversal.RateLimitRule>(_ => true).ToArray();

        foreach (var rule in rules)
        {
            await tx.DeleteAsync(rule);
        }

        logger.LogInformation("Removed {Count} persistent rate limit rules; repository mode loads them from ratelimits.ps1.", rules.Length);
    }

    private static bool IsDatabase(string value) => "Database".Equals(value, StringComparison.OrdinalIgnoreCase);
}
