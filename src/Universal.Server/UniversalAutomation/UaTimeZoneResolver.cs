/*
 * Resolves Hangfire time zone IDs through NodaTime's tz database, turning a known zone into a
 * fixed-offset TimeZoneInfo and falling back to UTC otherwise.
 */
using System;
using Hangfire;
using NodaTime;

namespace UniversalAutomation
{
    public class UaTimeZoneResolver: ITimeZoneResolver
    {
    public TimeZoneInfo GetTimeZoneById([Hangfire.Annotations.NotNull] string timeZoneId)
    {
        try
        {
            var timeZone = DateTimeZoneProviders.Tzdb.GetZoneOrNull(timeZoneId);
            // The offset is sampled once at the current instant, so the returned zone keeps that
            // offset with no adjustment rules.
            return timeZone is null
                ? TimeZoneInfo.Utc
                : TimeZoneInfo.CreateCustomTimeZone(timeZoneId, TimeSpan.FromSeconds(timeZone.GetUtcOffset(Instant.FromDateTimeUtc(DateTime.UtcNow)).Seconds), timeZoneId, timeZoneId);
        }
        catch (Exception)
        {
            return TimeZoneInfo.Utc;
        }
    }
}
}
