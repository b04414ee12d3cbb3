/*
 * Fills in the readable ScheduleString of schedules and, where it can, their NextExecution time,
 * for one schedule or for a batch. The single-schedule path handles continuous, one-time and cron
 * schedules separately. It converts one-time dates into the schedule's time zone with NodaTime and
 * asks the job service for the next cron run. The batch path only sets descriptions in its loop,
 * then passes the whole collection to the job service. Any failure while describing a schedule is
 * caught and written into that schedule's ScheduleString instead of being thrown. Extension
 * helpers resolve a schedule's system time zone with a UTC fallback and map schedule action types
 * to job types.
 */
using System;
using System.Collections.Generic;
using PowerShellUniversal.Common;
using Microsoft.EntityFrameworkCore;
using Hangfire;
using Hangfire.Common;
using UniversalAutomation.Host;
using System.Data.SqlTypes;
using UniversalAutomation.Common;
using UniversalAutomation;
using Microsoft.Extensions.Logging;
using NodaTime;

namespace PowerShellUniversal.Automation
{
    /// <summary>
    /// Translates schedules when they have been viewed or created within PowerShell Universal.
    /// </summary>
    public class ScheduleDescriptionService : IScheduleDescriptionService
    {

        private readonly IJobService _jobService;
        private readonly Microsoft.Extensions.Logging.ILogger _logger;

        public ScheduleDescriptionService(IJobService jobService, Microsoft.Extensions.Logging.ILogger<IScheduleDescriptionService> logger)
        {
            _jobService = jobService;
            _logger = logger;
        }

        public void SetDescription(Schedule schedule)
        {
            try
            {
                // Continuous schedules take precedence over OneTime and Cron.
                if (schedule.Continuous)
                {
                    schedule.ScheduleString = $"Repeats with delay of {schedule.Delay}";
                }
                else if (schedule.OneTime != null)
                {
                    schedule.ScheduleString = "Runs one time.";
                    var timeZone = schedule.GetDateTimeZone(_logger);
                    var oneTime = schedule.OneTime.Value;

                    // A UTC time in the UTC zone needs no conversion.
                    if (timeZone == DateTimeZone.Utc && oneTime.Kind == DateTimeKind.Utc)
                    {
                        schedule.NextExecution = oneTime;
                    }
                    else
                    {
                        // Other times are first made UTC. Local times are converted, while
                        // Unspecified times are taken as already UTC without any shift.
                        if (oneTime.Kind == DateTimeKind.Local)
                        {
                            oneTime = oneTime.ToUniversalTime();
                        }
                        else if (oneTime.Kind == DateTimeKind.Unspecified)
                        {
                            oneTime = DateTime.SpecifyKind(oneTime, DateTimeKind.Utc);
                        }

                        var instant = Instant.FromDateTimeUtc(oneTime);
                        var zonedDateTime = new ZonedDateTime(instant, timeZone);
                        var dateTimeOffset = zonedDateTime.ToDateTimeOffset();
                        // NextExecution becomes the wall-clock time in the schedule's zone. For
                        // example, 12:00 UTC in a zone at +02:00 becomes 14:00, with the offset
                        // dropped.
                        schedule.NextExecution = dateTimeOffset.DateTime;
                    }
                }
                else
                {
                    var timeZone = schedule.GetDateTimeZone(_logger);
                    schedule.NextExecution = _jobService.GetNextExecutionTime(schedule);
                    // The description comes from the raw Cron string, followed by the zone in
                    // parentheses.
                    schedule.ScheduleString = $"{CronExpressionDescriptor.ExpressionDescriptor.GetDescription(schedule.Cron)}{(timeZone == null ? string.Empty : $" ({timeZone})")}";
                }
            }
            catch (Exception ex)
            {
                schedule.ScheduleString = "Failed to format description: " + ex.Message;
            }
        }

        public void SetDescription(IEnumerable<Schedule> schedules)
        {
            foreach (var schedule in schedules)
            {
                try
                {
                    if (schedule.Continuous)
                    {
                        schedule.ScheduleString = $"Repeats with delay of {schedule.Delay}";
                    }
                    else if (schedule.OneTime != null)
                    {
                        schedule.ScheduleString = "Runs one time.";
                    }
                    else
                    {
                        var timeZone = schedule.GetDateTimeZone(_logger).ToString();
                        // The batch path describes schedule.ToCron(), where the single path uses
                        // the Cron property.
                        schedule.ScheduleString = CronExpressionDescriptor.ExpressionDescriptor.GetDescription(schedule.ToCron()) + (timeZone == null ? string.Empty : " (" + timeZone + ")");
                    }
                }
                catch (Exception ex)
                {
                    schedule.ScheduleString = "Failed to format description: " + ex.Message;
                }
            }

            // Next execution times are filled in for the whole batch after the loop, including
            // schedules whose description failed.
            _jobService.GetNextExecutionTime(schedules);
        }
    }

    public static class ScheduleExtensionMethods
    {
        public static System.TimeZoneInfo GetTimeZoneInfo(this Schedule schedule, ILogger logger)
        {
            // Null or empty names mean UTC, and an unknown name is logged and also falls back to
            // UTC instead of throwing.
            if (string.IsNullOrEmpty(schedule.TimeZoneString))
            {
                return System.TimeZoneInfo.Utc;
            }

            try
            {
                return System.TimeZoneInfo.FindSystemTimeZoneById(schedule.TimeZoneString);
            }
            catch (Exception ex)
            {
                logger?.LogWarning($"Failed to find time zone '{schedule.TimeZoneString}'. Returning UTC. Exception was {ex}");
                return System.TimeZoneInfo.Utc;
            }
        }

        public static JobType ToJobType(this ScheduleActionType scheduleActionType)
        {
            switch (scheduleActionType)
            {
                case ScheduleActionType.Script:
                    return JobType.Script;
                case ScheduleActionType.Endpoint:
                    return JobType.Endpoint;
                default:
                    // Any action type other than Script or Endpoint throws.
                    throw new Exception($"Unsupported schedule action type: {scheduleActionType}");
            }
        }
    }
}
