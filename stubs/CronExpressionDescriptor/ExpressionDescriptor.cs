// Stand-in for the CronExpressionDescriptor package (not served): only GetDescription(string), the
// member the schedule code calls. Describes a 5-field (minute hour day month weekday) or 6-field
// (with seconds first) cron expression in plain English.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CronExpressionDescriptor
{
    public static class ExpressionDescriptor
    {
        private static readonly string[] Months = CultureInfo.InvariantCulture.DateTimeFormat.MonthNames;
        private static readonly string[] Days = CultureInfo.InvariantCulture.DateTimeFormat.DayNames;

        public static string GetDescription(string expression)
        {
            if (string.IsNullOrWhiteSpace(expression))
                throw new FormatException("Cron expression is empty.");

            var fields = expression.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (fields.Length == 5)
                fields = new[] { "0" }.Concat(fields).ToArray();
            if (fields.Length != 6)
                throw new FormatException($"Cron expression '{expression}' must have 5 or 6 fields.");

            var (second, minute, hour, day, month, weekday) = (fields[0], fields[1], fields[2], fields[3], fields[4], fields[5]);
            var parts = new List<string> { DescribeTime(second, minute, hour) };

            if (day != "*" && day != "?")
                parts.Add("on day " + DescribeList(day, v => v) + " of the month");
            if (weekday != "*" && weekday != "?")
                parts.Add("only on " + DescribeList(weekday, v => Name(Days, v, 0)));
            if (month != "*")
                parts.Add("only in " + DescribeList(month, v => Name(Months, v, 1)));

            return string.Join(", ", parts.Where(p => p.Length > 0));
        }

        private static string DescribeTime(string second, string minute, string hour)
        {
            bool fixedSecond = IsNumber(second), fixedMinute = IsNumber(minute), fixedHour = IsNumber(hour);
            var secondPrefix = DescribeUnit(second, "second") + ", ";

            if (fixedMinute && fixedHour)
                return (second == "0" ? string.Empty : secondPrefix) + "At " + FormatTime(int.Parse(hour), int.Parse(minute), fixedSecond && second != "0" ? int.Parse(second) : null);
            if (minute == "*" && hour == "*")
                return second == "0" ? "Every minute" : DescribeUnit(second, "second");

            var text = (second == "0" ? string.Empty : secondPrefix) + DescribeUnit(minute, "minute");
            if (hour != "*")
                text += ", " + (fixedHour ? "between " + FormatTime(int.Parse(hour), 0, null) + " and " + FormatTime(int.Parse(hour), 59, null) : DescribeUnit(hour, "hour"));
            return text;
        }

        private static string DescribeUnit(string field, string unit)
        {
            if (field == "*")
                return "Every " + unit;
            if (field.StartsWith("*/") || field.StartsWith("0/"))
                return $"Every {field[2..]} {unit}s";
            if (field.Contains('/'))
            {
                var split = field.Split('/');
                return $"Every {split[1]} {unit}s, starting at {unit} {split[0]}";
            }
            return $"At {unit} " + DescribeList(field, v => v);
        }

        private static string DescribeList(string field, Func<string, string> name)
        {
            var items = field.Split(',').Select(item =>
            {
                if (item.Contains('-'))
                {
                    var range = item.Split('-');
                    return name(range[0]) + " through " + name(range[1]);
                }
                return name(item);
            }).ToArray();
            return items.Length == 1 ? items[0] : string.Join(", ", items[..^1]) + " and " + items[^1];
        }

        // Months count from 1 (January); weekdays from 0 (Sunday, also 7).
        private static string Name(string[] names, string value, int first)
        {
            if (!int.TryParse(value, out var index))
                return value;
            return first == 1 ? names[index - 1] : names[index % 7];
        }

        private static bool IsNumber(string field) => int.TryParse(field, out _);

        private static string FormatTime(int hour, int minute, int? second)
        {
            var time = new DateTime(2000, 1, 1, hour % 24, minute, second ?? 0);
            return time.ToString(second is null ? "hh:mm tt" : "hh:mm:ss tt", CultureInfo.InvariantCulture);
        }
    }
}
