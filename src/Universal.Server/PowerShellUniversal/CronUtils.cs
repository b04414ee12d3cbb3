/*
 * Turns an interval in minutes into a five-field cron expression by splitting it into days, hours
 * and minutes.
 */
using System;

namespace PowerShellUniversal
{
    public static class CronUtils
    {
        public static string ToCron(this int minutes)
        {
            // Zero and negative counts also give every minute.
            if (minutes <= 1) { return "* * * * *"; }

            var timeSpan = TimeSpan.FromMinutes(minutes);
            var cronMinutes = timeSpan.Minutes == 0 ? "0" : (timeSpan.TotalMinutes < 60 ? $"*/{timeSpan.Minutes}" : $"{timeSpan.Minutes}");
            var cronHours = timeSpan.Hours == 0 ? (timeSpan.TotalHours < 24 ? "*" : "0") : (timeSpan.TotalHours < 24 ? $"*/{timeSpan.Hours}" : $"{timeSpan.Hours}");
            var cronDays = timeSpan.Days == 0 ? "*" : $"*/{timeSpan.Days}";

            return $"{cronMinutes} {cronHours} {cronDays} * *";
        }
    }
}
