/*
 * Links a schedule's Name to its Hangfire identifier under a numeric Id.
 */
using PowerShellUniversal.Components;

namespace PowerShellUniversal.Models.Automation;

public class ScheduleKey : IModel
{
    public long Id { get; set; }
    public string Name { get; set; }
    public string HangfireId { get; set; }
}
