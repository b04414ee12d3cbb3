/*
 * Schedule model service extended with two operations: list schedules together with their
 * execution times, and trigger a schedule by its ID.
 */
using PowerShellUniversal.Platform;
using System.Collections.Generic;
using System.ServiceModel;
using System.Threading.Tasks;

namespace PowerShellUniversal
{
    [ServiceContract]
    public interface IScheduleService : IModelService<Schedule>
    {
        [OperationContract]
        Task<IEnumerable<Schedule>> GetScheduleWithExecutionTimeAsync();

        [OperationContract]
        Task TriggerAsync(LongRequest id);
    }
}
