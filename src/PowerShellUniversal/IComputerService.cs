/*
 * Queries and updates computers and their groups, and runs methods on computers. The synchronous
 * group checks take only group names, while the async check also takes a node name. RunMethod,
 * ScheduleMethod and UnscheduleMethod take Expression<Action<T>>, so the call is passed as an
 * expression tree rather than run directly. Scheduling takes an id and a cron string, and
 * unscheduling takes an id.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PowerShellUniversal
{
    public interface IComputerService
    {
        bool ComputerInAnyGroup(IEnumerable<string> groupNames);
        bool ComputerInGroup(string groupName);
        Task<bool> ComputerInGroupAsync(string nodeName, string groupName);
        Task DeleteAsync(Computer computer);
        Task<string> GetRandomComputerFromGroupAsync(string group);
        Task<IEnumerable<string>> GetAllComputerGroupAsync(string group);
        void RunMethod<T>(System.Linq.Expressions.Expression<System.Action<T>> method);
        Task<Computer> GetThisComputerAsync();
        Task UpdateComputerAsync(Computer computer);
        Computer GetThisComputer();
        Computer GetComputer(string computerName);
        void RunMethod<T>(string computerName, System.Linq.Expressions.Expression<System.Action<T>> method);
        void ScheduleMethod<T>(string id, string cron, System.Linq.Expressions.Expression<System.Action<T>> method);
        void UnscheduleMethod<T>(string id);
        /// <summary>
        /// clear defaults to false when it is omitted.
        /// </summary>
        Task SetLoadingInfoAsync(string state, bool clear = false);
        Task SetOnlineAsync();
        bool IsOnline { get; }
    }
}
