using System;

namespace PowerShellUniversal
{
    public static class CronUtils
    {
        public static string ToCron(this int minutes)
        {
            if (minutes <= 1) { return "* * * * *"; }

            var timeSpan = TimeSpan.FromMinutes(minutes);
            var cronMinutes = timeSpan.Minutes == 0 ? "0" : $"*/{timeSpan.Minutes}";
            var cronHours = timeSpan.Hours == 0 ? "*" : $"*/{timeSpan.Hours}";

            return $"{cronMinutes} {cronHours} * * *";
        }
    }
}
