using System;
using Microsoft.Extensions.Logging;
using PowerShellUniversal.Common;
using Newtonsoft.Json;
using NodaTime;

namespace PowerShellUniversal.Common
{
    public static class ScheduleExtensionMethods
    {
        public static TimeZoneInfo GetTimeZoneInfo(this Schedule schedule, ILogger logger)
        {
            if (string.IsNullOrEmpty(schedule.TimeZoneString))
                return TimeZoneInfo.Utc;

            try
            {
                // Names are looked up in the IANA tz database. An unknown name yields null here
                // rather than throwing.
                var dateTimeZone = DateTimeZoneProviders.Tzdb.GetZoneOrNull(schedule.TimeZoneString);
                if (dateTimeZone == null)
                {
                    return TimeZoneInfo.Utc;
                }

                // Prefer the system zone of the same name, which carries the daylight-saving rules.
                try
                {
                    return TimeZoneInfo.FindSystemTimeZoneById(dateTimeZone.Id);
                }
                catch (TimeZoneNotFoundException)
                {
                }
                catch (InvalidTimeZoneException)
                {
                }

                // Without a system zone, the zone gets one fixed offset, taken at the current instant,
                // and no daylight-saving rules. A schedule built from it keeps that offset even after
                // the region's clocks change.
                return TimeZoneInfo.CreateCustomTimeZone(
                schedule.TimeZoneString,
                TimeSpan.FromSeconds(dateTimeZone.GetUtcOffset(Instant.FromDateTimeUtc(DateTime.UtcNow)).Seconds),
                schedule.TimeZoneString,
                schedule.TimeZoneString);
            }
            catch (Exception e)
            {

                // Any failure falls back to UTC, so a bad zone name never stops the schedule from
                // loading.
                logger.LogWarning($"Failed to find time zone '{schedule.TimeZoneString}'. Returning UTC. Exception was {e}");
                return TimeZoneInfo.Utc;
            }
        }
    }
}
