/*
 * Converts a planner item's own fields into string marks and back. Write builds the dictionary
 * from Common plus, for anniversary remote copies, the Anniversary keys. Encode flattens such a
 * dictionary into one escaped string, and Decode parses that string back. Apply copies a received
 * dictionary onto an item, normalizing recurrence and rollover through GoogleCalendar, and
 * Category picks the category id. Flags are written as "1" or "0".
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace FamilyPlanner
{
    // Key/value marks that carry the planner's own fields on remote calendar events.
    // On Microsoft calendars they travel encoded in one extended property.
    internal static class MinenixEventMarks
    {
        internal const string MicrosoftPropertyId = "String {d31e5342-ca3f-45dd-a6e4-48f44dfffd1f} Name MinenixMarks";

        internal static Dictionary<string, string> Write(PlannerItem item)
        {
            Dictionary<string, string> marks = Common(item);
            // The anniversary keys are merged through the indexer, so a shared key would be
            // overwritten rather than throw.
            if (item.AnniversaryRemoteCopy)
                foreach (KeyValuePair<string, string> mark in Anniversary(item)) marks[mark.Key] = mark.Value;
            return marks;
        }

        internal static Dictionary<string, string> Anniversary(PlannerItem item)
        {
            // A null Id is written as "" and a null type as "other".
            Dictionary<string, string> marks = new Dictionary<string, string>
            {
                { "minenixAnniversaryId", item.Id ?? "" },
                { "minenixAnniversaryType", item.AnniversaryType ?? "other" },
                { "minenixAnniversaryLunar", item.AnniversaryLunar ? "1" : "0" }
            };
            // A year of zero or less writes no key at all, so readers must treat a missing year as
            // unknown.
            if (item.AnniversaryRemoteYear > 0)
                marks["minenixAnniversaryYear"] = item.AnniversaryRemoteYear.ToString(CultureInfo.InvariantCulture);
            return marks;
        }

        /// <summary>
        /// An unknown category still gets its legacy token, but its id falls back to "personal". A
        /// default date (year 1) is below 1900 and is written as "".
        /// </summary>
        private static Dictionary<string, string> Common(PlannerItem item) => new Dictionary<string, string>
        {
            { "minenix", "1" },
            { "minenixTodo", item.IsTodo ? "1" : "0" },
            { "minenixCategory", CategoryIds.LegacyToken(item.Category) },
            { "minenixCategoryId", CategoryIds.IsKnown(item.Category) ? item.Category : "personal" },
            // Legacy marker: any non-empty rollover mode is written as 1.
            { "minenixRollover", string.IsNullOrWhiteSpace(item.RolloverMode) ? "0" : "1" },
            { "minenixRolloverMode", item.RolloverMode ?? "none" },
            { "minenixReminder", item.ReminderMinutes.ToString() },
            { "minenixImportant", item.Important ? "1" : "0" },
            { "minenixDday", item.ShowDday ? "1" : "0" },
            { "minenixImportantBackground", item.ImportantBackgroundColor ?? "" },
            { "minenixImportantText", item.ImportantTextColor ?? "" },
            { "minenixAnniversaryDate", item.AnniversaryDate.Year >= 1900 ? item.AnniversaryDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : "" },
            { "minenixRecurrence", item.RecurrenceFrequency ?? "" },
            { "minenixRecurrenceMode", item.RecurrenceMode ?? "" },
            { "minenixRecurrenceDays", item.RecurrenceDays ?? "" },
            { "minenixRecurrenceCount", item.RecurrenceCount.ToString(CultureInfo.InvariantCulture) }
        };

        internal static void Apply(PlannerItem item, IDictionary<string, string> p, bool special)
        {
            // The received dictionary itself is kept on the item, not a copy.
            item.RemoteMarks = p;
            item.MinenixManaged = p != null && p.TryGetValue("minenix", out string managed) && managed == "1";
            item.IsTodo = !special && (p != null && p.TryGetValue("minenixTodo", out string todo) ? todo == "1" : !item.AllDay);
            // Important and D-day keep their current values when the key is absent, but the two
            // colours below are reset to null.
            if (p != null && p.TryGetValue("minenixImportant", out string important)) item.Important = important == "1";
            item.ImportantBackgroundColor = p != null && p.TryGetValue("minenixImportantBackground", out string customBackground) ? customBackground : null;
            item.ImportantTextColor = p != null && p.TryGetValue("minenixImportantText", out string customText) ? customText : null;
            if (p != null && p.TryGetValue("minenixDday", out string dday)) item.ShowDday = dday == "1";
            // An unparsable or missing date leaves the item's existing anniversary date untouched.
            if (p != null && p.TryGetValue("minenixAnniversaryDate", out string date) && DateTime.TryParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime anniversaryDate))
                item.AnniversaryDate = anniversaryDate.Date;
            // Frequency is set first because mode and days are normalized against it, and days
            // also against the item's Start.
            item.RecurrenceFrequency = p != null && p.TryGetValue("minenixRecurrence", out string frequency) ? GoogleCalendar.NormalizeRecurrenceFrequency(frequency) : null;
            item.RecurrenceMode = p != null && p.TryGetValue("minenixRecurrenceMode", out string mode) ? GoogleCalendar.NormalizeRecurrenceMode(item.RecurrenceFrequency, mode) : null;
            item.RecurrenceDays = p != null && p.TryGetValue("minenixRecurrenceDays", out string days) ? GoogleCalendar.NormalizeRecurrenceDays(item.RecurrenceFrequency, item.RecurrenceMode, days, item.Start) : null;
            // Negative counts are clamped, so "-3" becomes 0. A missing or unparsable count also
            // gives 0.
            item.RecurrenceCount = p != null && p.TryGetValue("minenixRecurrenceCount", out string count) && int.TryParse(count, out int parsedCount)
                ? Math.Max(0, parsedCount)
                : 0;
            // Google task events never get a rollover mode, whatever the marks say.
            item.RolloverMode = !item.GoogleTaskEvent && p != null && p.TryGetValue("minenixRolloverMode", out string rollover)
                ? GoogleCalendar.NormalizeRolloverMode(rollover)
                : null;
            // The legacy flag "1" only applies when the mode is still empty after normalization,
            // and it maps to "next_day".
            if (string.IsNullOrWhiteSpace(item.RolloverMode) && !item.GoogleTaskEvent &&
                p != null && p.TryGetValue("minenixRollover", out string legacyRollover) && legacyRollover == "1")
                item.RolloverMode = "next_day";
            // This is derived last so that it reflects both the new mode and the legacy fallback.
            item.AutoRollover = !string.IsNullOrWhiteSpace(item.RolloverMode);
        }

        /// <summary>
        /// The id key wins. The legacy token is read only when no id key exists. A null dictionary
        /// or neither key gives null.
        /// </summary>
        internal static string Category(IDictionary<string, string> p) =>
            p != null && (p.TryGetValue("minenixCategoryId", out string id) || p.TryGetValue("minenixCategory", out id))
                ? CategoryIds.Parse(id)
                : null;

        /// <summary>
        /// Keys and values are percent-escaped, so "&amp;" and "=" inside them cannot break the
        /// pairs. A null value becomes empty.
        /// </summary>
        internal static string Encode(IDictionary<string, string> marks) =>
            string.Join("&", marks.Select(x => Uri.EscapeDataString(x.Key) + "=" + Uri.EscapeDataString(x.Value ?? "")));

        internal static Dictionary<string, string> Decode(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            var values = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (string part in text.Split('&'))
            {
                int i = part.IndexOf('=');
                // A part with no "=" or with an empty key is skipped. For example, "a=1&=x&b"
                // yields only a=1.
                if (i <= 0) continue;
                // Only the first "=" splits, so later duplicates overwrite earlier ones, and a
                // pair with a malformed escape is dropped alone.
                try { values[Uri.UnescapeDataString(part.Substring(0, i))] = Uri.UnescapeDataString(part.Substring(i + 1)); }
                catch (UriFormatException) { }
            }
            // An empty result is returned as null, not as an empty dictionary.
            return values.Count == 0 ? null : values;
        }
    }
}
