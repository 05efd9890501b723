using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;

namespace FamilyPlanner
{
    internal static class CalendarCsvFormat
    {
        public static readonly string[] Keys = new[]
        {
            "date", "title", "category", "allDay", "start", "end", "todo", "done", "important", "showDday",
            "anniversaryDate", "recurrence", "reminder", "notes", "source",
            "id", "anniversaryType", "recurrenceMode", "recurrenceDays", "categoryId", "recurrenceInterval"
        };

        public static string Header(string key)
        {
            return MinenixLocalization.T("csv." + key);
        }

        public static string HeaderLine()
        {
            string[] values = Keys.Select(Header).ToArray();
            if (values.Any(x => x.IndexOf(',') >= 0)) throw new InvalidOperationException("A CSV header name must not contain a comma.");
            return string.Join(",", values);
        }

        public static Dictionary<string, int> Index(List<string> headerRow)
        {
            // When translations collide, the first catalog entry remains canonical.
            var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string key in Keys)
            {
                foreach (string name in Names(key))
                {
                    if (!names.ContainsKey(name)) names[name] = key;
                }
            }
            var index = new Dictionary<string, int>(StringComparer.Ordinal);
            for (int i = 0; i < headerRow.Count; i++)
            {
                string key;
                string cell = (headerRow[i] ?? "").Trim();
                if (names.TryGetValue(cell, out key) && !index.ContainsKey(key)) index[key] = i;
            }
            return index;
        }

        public static string Value(Dictionary<string, int> index, List<string> row, string key)
        {
            int i;
            return index.TryGetValue(key, out i) && i < row.Count ? row[i] : "";
        }

        public static string YesNo(bool value)
        {
            return MinenixLocalization.T(value ? "csv.yes" : "csv.no");
        }

        public static bool IsYes(string value)
        {
            string text = (value ?? "").Trim();
            return text.Length > 0 && (text.Equals("true", StringComparison.OrdinalIgnoreCase)
                || text == "1" || Names("yes").Any(x => x.Equals(text, StringComparison.OrdinalIgnoreCase)));
        }

        public static string SourceText(PlannerItem item)
        {
            if (!Store.IsGoogleItem(item)) return MinenixLocalization.T("csv.sourceLocal");
            string calendar = string.IsNullOrWhiteSpace(item.GoogleCalendarName)
                ? MinenixLocalization.T("csv.googleCalendar") : item.GoogleCalendarName;
            return MinenixLocalization.F("csv.sourceGoogle", calendar);
        }

        public static string RecurrenceText(PlannerItem item)
        {
            int frequency = Array.IndexOf(FrequencyIds, item.RecurrenceFrequency ?? "");
            if (frequency < 0) return "";
            string result = MinenixLocalization.T("csv." + FrequencyKeys[frequency]);
            if (item.RecurrenceCount > 0) return result + " · " + MinenixLocalization.F("csv.recurCount", item.RecurrenceCount);
            if (item.RecurrenceUntil > item.Start.Date)
                return result + " · " + MinenixLocalization.F("csv.recurUntil",
                    item.RecurrenceUntil.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            return result;
        }

        public static void ApplyRecurrence(string value, PlannerItem item)
        {
            string text = (value ?? "").Trim();
            if (text.Length == 0) return;
            for (int i = 0; i < FrequencyKeys.Length; i++)
            {
                if (Names(FrequencyKeys[i]).Any(x => x.Length > 0 && text.StartsWith(x, StringComparison.OrdinalIgnoreCase)))
                {
                    item.RecurrenceFrequency = FrequencyIds[i]; break;
                }
            }
            if (string.IsNullOrWhiteSpace(item.RecurrenceFrequency)) return;
            foreach (string format in Names("recurCount"))
            {
                Match match = Regex.Match(text, Pattern(format, @"(\d+)"), RegexOptions.IgnoreCase);
                if (match.Success && int.TryParse(match.Groups[1].Value, out item.RecurrenceCount)) break;
            }
            foreach (string format in Names("recurUntil"))
            {
                Match match = Regex.Match(text, Pattern(format, @"(\d{4}-\d{2}-\d{2})"), RegexOptions.IgnoreCase);
                DateTime parsed;
                if (match.Success && DateTime.TryParseExact(match.Groups[1].Value, "yyyy-MM-dd",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed)) { item.RecurrenceUntil = parsed; break; }
            }
        }

        private static readonly string[] FrequencyKeys = { "recurDaily", "recurWeekly", "recurMonthly", "recurYearly" };
        private static readonly string[] FrequencyIds = { "daily", "weekly", "monthly", "yearly" };

        private static string Pattern(string format, string group)
        {
            int position = format.IndexOf("{0}", StringComparison.Ordinal);
            if (position < 0) return Regex.Escape(format);
            return Regex.Escape(format.Substring(0, position)) + group + Regex.Escape(format.Substring(position + 3));
        }

        private static IEnumerable<string> Names(string key)
        {
            foreach (string id in MinenixLocalization.CatalogIds)
            {
                string value;
                if (MinenixLocalization.TryGet(id, "csv." + key, out value) && !string.IsNullOrWhiteSpace(value)) yield return value;
            }
        }
    }
}
