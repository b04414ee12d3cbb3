/*
 * Picks which computer should run a job. It reads each candidate's current job count from the
 * database's job table, finds the lowest count, and returns a computer with that count, choosing
 * at random when several tie.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal.Extensibility.Persistence.Extensions;

namespace PowerShellUniversal.Automation
{
    [Service(typeof(JobLoadBalancer), ServiceLifetime.Transient, false)]
    public class JobLoadBalancer
    {
        IDatabase _db;

        public JobLoadBalancer(IDatabase database)
        {
            _db = database;
        }

        public async Task<string> SelectLeastBusyComputerAsync(IEnumerable<string> availableComputers)
        {
            var computerArray = availableComputers as string[] ?? availableComputers.ToArray();

            if (computerArray.Length == 1)
            {
                return computerArray.First();
            }

            var jobTable = _db.GetTable<Job>();
            var computerJobDictionary = new Dictionary<string, int>();
            // Counts are queried one computer at a time. A name listed twice makes Dictionary.Add
            // throw, and an empty list leaves the dictionary empty, so Min below throws.
            foreach (var computer in computerArray)
            {
                var jobCount = await jobTable.GetCurrentJobCountAsync(computer);
                computerJobDictionary.Add(computer, jobCount);
            }

            var leastBusyJobCount = computerJobDictionary.Min(x => x.Value);
            var leastBusyComputers = computerJobDictionary.Where(x => x.Value == leastBusyJobCount).Select(x => x.Key).ToList();
            var rng = new Random();

            // Example: counts {A:2, B:0, C:0} give B or C, each with equal chance.
            return leastBusyComputers.Count > 1 ? leastBusyComputers[rng.Next(leastBusyComputers.Count)] : leastBusyComputers.First();
        }
    }
}
