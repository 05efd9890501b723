using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace FamilyPlanner
{
    /// <summary>
    /// Google Tasks lists, kept among the calendar settings under pseudo-calendar ids
    /// ("tasks:" + list id), and their rows (GoogleTaskEvent).
    /// </summary>
    internal static class GoogleTasks
    {
        internal const string SourcePrefix = "tasks:";

        internal static bool IsSource(string calendarId)
        {
            return calendarId != null && calendarId.StartsWith(SourcePrefix, StringComparison.Ordinal);
        }

        /// <summary>
        /// Reads and writes the task lists. Runs only while Google is connected, which needs the
        /// Google Calendar provider; the Google issue writes both.
        /// </summary>
        internal static Task<List<GoogleCalendarSetting>> SyncAsync(List<PlannerItem> items, List<GoogleCalendarSetting> previous)
        {
            throw new InvalidOperationException(MinenixLocalization.T("google.tasksFailed"));
        }

        /// <summary>
        /// Removes Google Calendar rows that only repeat a task row (same title on the same day),
        /// so the task row is the one copy. Rows not yet sent, or waiting to be sent, stay.
        /// Returns how many went.
        /// </summary>
        internal static int RemoveMirroredTaskEvents(List<PlannerItem> items)
        {
            HashSet<string> tasks = new HashSet<string>(items.Where(x => x != null && x.GoogleTaskEvent).Select(TaskKey), StringComparer.Ordinal);
            if (tasks.Count == 0) return 0;
            return items.RemoveAll(x => x != null && !x.GoogleTaskEvent && !x.PendingGoogleSync && !string.IsNullOrWhiteSpace(x.GoogleEventId)
                                        && !IsSource(x.GoogleCalendarId) && ExternalCalendar.ServiceOf(x) == ExternalCalendar.Google
                                        && tasks.Contains(TaskKey(x)));
        }

        private static string TaskKey(PlannerItem item)
        {
            return (item.Title ?? "").Trim() + "\n" + item.Start.Date.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
