/*
 * Loads at most 1000 job queue entries stamped before a given date, oldest first, as a single
 * batch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using PowerShellUniversal.Models.Automation;

namespace PowerShellUniversal.Extensibility.Persistence.Extensions;

public static class JobQueueTableExtensions
{
    public static async Task<List<JobQueue>> GetExpirationJobQueuePageAsync(this ITable<JobQueue> table, DateTime expirationDate)
    {
        // Ordering before Take(1000) makes the batch the oldest expired entries. The strict
        // less-than leaves out entries stamped exactly at expirationDate.
        var queue = await table.QuerySingleAsync(async m => await m.Where(x => x.TimeStamp < expirationDate)
            .OrderBy(x => x.TimeStamp)
            .Take(1000)
            .ToListAsync());
        
        return queue;
    }
}
