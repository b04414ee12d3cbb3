/*
 * Declares a service that sets a description on one schedule or on each schedule in a collection.
 */
using PowerShellUniversal;

namespace UniversalAutomation
{
    public interface IScheduleDescriptionService
    {
        void SetDescription(Schedule schedule);
        void SetDescription(IEnumerable<Schedule> schedules);
    }
}
