using System;
using System.Collections.Generic;
using System.Linq;

namespace FamilyPlanner
{
    /// <summary>
    /// When items occur and reminders are due. A reminder fires from its time until the
    /// occurrence ends, outside quiet hours and while not snoozed; done moves SnoozeUntil to the
    /// occurrence's end, so it stays quiet until the next occurrence.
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

        /// <summary>
        /// The occurrence of item that has not ended at from: the item itself, else, for an item
        /// with its own repeat, a copy at its next occurrence (a lunar anniversary on that year's
        /// solar date); null when none is left. An occurrence a sync brought down does not repeat.
        /// </summary>
        internal static PlannerItem Occurrence(PlannerItem item, DateTime from)
        {
            TimeSpan length = EndOf(item) - item.Start;
            if (item.Start + length > from) return item;
            if (string.IsNullOrWhiteSpace(item.RecurrenceFrequency) || !string.IsNullOrWhiteSpace(item.GoogleRecurringEventId)) return null;
            IEnumerable<DateTime> starts;
            if (item.AnniversaryLunar)
            {
                starts = Enumerable.Range(from.Year - 1, 3).Select(year =>
                {
                    DateTime solar;
                    return MinenixLunarDate.TryOccurrence(AnniversarySync.BasisOf(item), year, out solar) ? solar.Date + item.Start.TimeOfDay : DateTime.MinValue;
                });
            }
            else
            {
                string rule = RecurrenceService.GoogleRecurrenceRule(item);
                starts = rule == null ? null : SubscriptionRecurrence.Occurrences(item.Start, item.AllDay, rule.Substring("RRULE:".Length), from - length, DateTime.MaxValue);
            }
            DateTime next = starts == null ? DateTime.MinValue : starts.FirstOrDefault(x => x + length > from);
            if (next == DateTime.MinValue) return null;
            PlannerItem copy = item.Clone();
            copy.Start = next;
            copy.End = item.End > item.Start ? next + (item.End - item.Start) : next;
            return copy;
        }

        /// <summary>The items whose current occurrence is due, in the order of those occurrences.</summary>
        internal static List<PlannerItem> Due(IEnumerable<PlannerItem> items, PlannerSettings settings, DateTime now)
        {
            if (!settings.RemindersEnabled || Quiet(settings, now)) return new List<PlannerItem>();
            return items.Where(x => x != null && !x.Completed && x.SnoozeUntil <= now).Select(x => Tuple.Create(x, Occurrence(x, now)))
                .Where(x => x.Item2 != null && At(x.Item2, settings) <= now).OrderBy(x => x.Item2.Start).Select(x => x.Item1).ToList();
        }

        /// <summary>
        /// Snooze for the minutes chosen from now, or, with null (done or closed), until the end
        /// of each item's occurrence that was due at dueAt.
        /// </summary>
        internal static void Complete(IEnumerable<PlannerItem> due, int? snoozeMinutes, DateTime dueAt, DateTime now)
        {
            foreach (PlannerItem item in due)
                item.SnoozeUntil = snoozeMinutes.HasValue ? now.AddMinutes(snoozeMinutes.Value) : EndOf(Occurrence(item, dueAt) ?? item);
        }

        private static DateTime EndOf(PlannerItem item)
        {
            return item.End > item.Start ? item.End : item.Start.AddMinutes(1);
        }

        private static bool Quiet(PlannerSettings settings, DateTime now)
        {
            int start = settings.QuietStartHour, end = settings.QuietEndHour, hour = now.Hour;
            if (start == end) return false;
            return start < end ? hour >= start && hour < end : hour >= start || hour < end;
        }
    }
}
