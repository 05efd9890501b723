using System;
using System.Collections.Generic;
using System.Linq;

namespace FamilyPlanner
{
    /// <summary>
    /// When reminders are due. A reminder fires from its time until the item ends, outside quiet
    /// hours and while not snoozed; done moves SnoozeUntil to the item's end, so it stays quiet.
    /// </summary>
    internal static class ReminderSchedule
    {
        /// <summary>
        /// The reminder time: all-day items at AllDayReminderMinuteOfDay, others ReminderMinutes
        /// (or the default when none was chosen) before the start; null for no reminder.
        /// </summary>
        internal static DateTime? At(PlannerItem item, PlannerSettings settings)
        {
            int minutes = item.ReminderConfigured ? item.ReminderMinutes : settings.DefaultReminderMinutes;
            if (minutes < 0) return null;
            return item.AllDay ? item.Start.Date.AddMinutes(settings.AllDayReminderMinuteOfDay) : item.Start.AddMinutes(-minutes);
        }

        internal static List<PlannerItem> Due(IEnumerable<PlannerItem> items, PlannerSettings settings, DateTime now)
        {
            if (!settings.RemindersEnabled || Quiet(settings, now)) return new List<PlannerItem>();
            return items.Where(x => x != null && !x.Completed && x.SnoozeUntil <= now && now < (x.End > x.Start ? x.End : x.Start.AddMinutes(1))
                                    && At(x, settings) <= now).OrderBy(x => x.Start).ToList();
        }

        /// <summary>Snooze for the minutes chosen, or, with null (done or closed), until each item ends.</summary>
        internal static void Complete(IEnumerable<PlannerItem> due, int? snoozeMinutes, DateTime now)
        {
            foreach (PlannerItem item in due)
                item.SnoozeUntil = snoozeMinutes.HasValue ? now.AddMinutes(snoozeMinutes.Value) : (item.End > item.Start ? item.End : item.Start.AddMinutes(1));
        }

        private static bool Quiet(PlannerSettings settings, DateTime now)
        {
            int start = settings.QuietStartHour, end = settings.QuietEndHour, hour = now.Hour;
            if (start == end) return false;
            return start < end ? hour >= start && hour < end : hour >= start || hour < end;
        }
    }
}
