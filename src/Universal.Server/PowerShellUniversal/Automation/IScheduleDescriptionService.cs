/*
 * Declares a service that fills in the description of a single schedule or of many schedules.
 */
namespace PowerShellUniversal.Automation;
public interface IScheduleDescriptionService
{
    void SetDescription(Schedule schedule);
    void SetDescription(IEnumerable<Schedule> schedules);
}
