/*
 * Loads Computer records together with their Tags through ITable.QuerySingleAsync, which hands
 * each lambda a queryable to build on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using PowerShellUniversal;

namespace PowerShellUniversal.Extensibility.Persistence.Extensions
{
    public static class ComputerTableExtensions
    {
        /// <summary>
        /// Returns the first computer with exactly this name whose Type is Container, Host,
        /// Computer or ComputerOnly, or null when none matches; computers of any other type are
        /// never returned.
        /// </summary>
        public static async Task<Computer> GetExecutionComputerAsync(this ITable<Computer> computerTable, string name)
        {
            return await computerTable.QuerySingleAsync(async m => await m.Include(x => x.Tags).FirstOrDefaultAsync(
                x =>
                    (x.Type == ComputerType.Container || x.Type == ComputerType.Host || x.Type == ComputerType.Computer || x.Type == ComputerType.ComputerOnly) &&
                    x.Name == name
                ));
        }

        public static async Task<Computer> GetWithTagsAsync(this ITable<Computer> computerTable, long id)
        {
            return await computerTable.QuerySingleAsync(async m =>
            {
                var computer = await m.Include(m => m.Tags).FirstOrDefaultAsync(x => x.Id == id);

                if (computer == null)
                {
                    return null;
                }

                // Clears each tag's back-reference to its computer so the returned object graph
                // has no computer-to-tag-to-computer cycle.
                computer.Tags?.ForEach(r =>
                {
                    r.Computer = null;
                });

                return computer;
            });
        }

        /// <summary>
        /// Same as the single-id overload but for every computer; an empty table yields an empty
        /// list.
        /// </summary>
        public static async Task<IEnumerable<Computer>> GetWithTagsAsync(this ITable<Computer> computerTable)
        {
            return await computerTable.QuerySingleAsync(async m =>
            {
                var computers = await m.Include(m => m.Tags).ToListAsync();

                computers.ForEach(x => {
                    x.Tags?.ForEach(y => {

                        y.Computer = null;
                    });
                });

                return computers;
            });
        }
    }
}
