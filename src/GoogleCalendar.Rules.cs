using System;
using System.IO;
using System.Linq;

namespace FamilyPlanner
{
    /// <summary>
    /// The Google Calendar rules that need no network: which calendars a pass receives, the
    /// Tasks permission, and the normalising of the planner's own marks read back from remote
    /// events. Sign-in and sync are in GoogleCalendar.Api.cs.
    /// </summary>
    internal static partial class GoogleCalendar
    {
        private const int MaxReminderMinutes = 40320;

        /// <summary>Set once per sync pass: receive Google's moon-phase calendar only when true.</summary>
        internal static bool ReceiveMoonCalendar;

        private static string TasksScopePath
        {
            get { return Path.Combine(AppDataPaths.Root, "google-tasks-scope.dat"); }
        }

        /// <summary>Google's moon phases are not received while the planner draws its own.</summary>
        internal static bool ReceivesMoonCalendar(PlannerSettings settings)
        {
            return settings != null && settings.ShowGoogleMoonCalendar && !settings.ShowMoonPhase;
        }

        /// <summary>True when the granted scope included Tasks: a marker file written at sign-in.</summary>
        internal static bool HasTasksPermission
        {
            get { return File.Exists(TasksScopePath); }
        }

        /// <summary>Minutes before the start, 0 to four weeks; "off" is decided by the caller.</summary>
        internal static int NormalizeReminderMinutes(int minutes, bool allDay)
        {
            return Math.Min(MaxReminderMinutes, Math.Max(0, minutes));
        }

        /// <summary>next_day, next_week or next_weekday; null for blank, "none" and anything else.</summary>
        internal static string NormalizeRolloverMode(string mode)
        {
            string value = (mode ?? "").Trim().ToLowerInvariant();
            return value == "next_day" || value == "next_week" || value == "next_weekday" ? value : null;
        }

        internal static string NormalizeRecurrenceFrequency(string frequency)
        {
            string value = (frequency ?? "").Trim().ToLowerInvariant();
            return value == "daily" || value == "weekly" || value == "monthly" || value == "yearly" ? value : null;
        }

        /// <summary>A mode the frequency allows; an unknown one becomes the frequency's first mode.</summary>
        internal static string NormalizeRecurrenceMode(string frequency, string mode)
        {
            string[] allowed = ModesOf(NormalizeRecurrenceFrequency(frequency));
            if (allowed == null) return null;
            string value = (mode ?? "").Trim().ToLowerInvariant();
            // Restored anniversary masters of older versions carry "date".
            if (value == "date") value = "yearly_date";
            return allowed.Contains(value) ? value : allowed[0];
        }

        /// <summary>
        /// Weekly: distinct day codes in week order (the start's day when none is valid).
        /// Monthly or yearly by weekday: one "&lt;n&gt;&lt;DD&gt;", n 1 to 4 or -1 (from the start when
        /// invalid). Otherwise null.
        /// </summary>
        internal static string NormalizeRecurrenceDays(string frequency, string mode, string days, DateTime start)
        {
            string kind = NormalizeRecurrenceFrequency(frequency);
            string how = NormalizeRecurrenceMode(kind, mode);
            if (kind == "weekly")
            {
                string[] given = (days ?? "").Split(',').Select(x => x.Trim().ToUpperInvariant()).ToArray();
                string[] codes = RecurrenceService.DayCodes.Where(given.Contains).ToArray();
                return codes.Length > 0 ? string.Join(",", codes) : RecurrenceService.DayCode(start.DayOfWeek);
            }
            if (how == "monthly_nth" || how == "yearly_nth")
            {
                string nth = RecurrenceService.NthCode(days);
                if (nth != null) return nth;
                int week = (start.Day - 1) / 7 + 1;
                return (week == 5 ? "-1" : week.ToString(System.Globalization.CultureInfo.InvariantCulture)) + RecurrenceService.DayCode(start.DayOfWeek);
            }
            return null;
        }

        private static string[] ModesOf(string frequency)
        {
            switch (frequency)
            {
                case "daily": return new[] { "daily", "weekdays" };
                case "weekly": return new[] { "weekly" };
                case "monthly": return new[] { "monthly_date", "monthly_nth" };
                case "yearly": return new[] { "yearly_date", "yearly_nth" };
                default: return null;
            }
        }
    }
}
