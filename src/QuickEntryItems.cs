using System;
using System.Collections.Generic;
using System.Linq;

namespace FamilyPlanner
{
    /// <summary>
    /// What the quick entry offers and makes: the enabled local categories (keyed by
    /// CategoryIds.OrderKey) and the editable calendars (keyed "service:calendar id", as the
    /// category order keys them), and one item per line typed.
    /// </summary>
    internal static class QuickEntryItems
    {
        /// <summary>Key, label and group heading of each target, grouped as QuickEntryWindow expects.</summary>
        internal static List<Tuple<string, string, string>> Targets(PlannerSettings settings)
        {
            List<Tuple<string, string, string>> targets = CategoryIds.Local
                .Where(id => CategorySlots.Enabled(settings, id))
                .Select(id => Tuple.Create(CategoryIds.OrderKey(id), CategoryIds.DisplayName(id), MinenixLocalization.T("app.name"))).ToList();
            foreach (GoogleCalendarSetting calendar in Writable(settings))
                targets.Add(Tuple.Create(KeyOf(calendar), calendar.Name, ExternalCalendar.ServiceName(ExternalCalendar.ServiceOf(calendar))));
            return targets;
        }

        /// <summary>
        /// The item for one typed line on date: local in the chosen category, or marked for
        /// upload to the chosen calendar by the next sync pass.
        /// </summary>
        internal static PlannerItem From(string line, DateTime date, string targetKey, PlannerSettings settings, DateTime today)
        {
            NaturalEntry.Result entry = NaturalEntry.Parse(line, date, today);
            DateTime start = entry.Date.AddHours(entry.Hour).AddMinutes(entry.Minute);
            DateTime end = !entry.HasTime ? start.AddDays(1)
                : entry.HasEnd ? entry.Date.AddHours(entry.EndHour).AddMinutes(entry.EndMinute)
                : start.AddMinutes(Math.Max(1, settings.DefaultDurationMinutes));
            if (end <= start) end = end.AddDays(1);
            PlannerItem item = new PlannerItem
            {
                Id = Guid.NewGuid().ToString(), Title = entry.Title, Start = start, End = end, AllDay = !entry.HasTime,
                Category = CategoryIds.FromOrderKey(targetKey), SnoozeUntil = new DateTime(2000, 1, 1), CreatedInMinenix = true,
                RecurrenceFrequency = entry.Repeat
            };
            item.RecurrenceMode = GoogleCalendar.NormalizeRecurrenceMode(entry.Repeat, null);
            item.RecurrenceDays = GoogleCalendar.NormalizeRecurrenceDays(entry.Repeat, item.RecurrenceMode, null, start);
            GoogleCalendarSetting calendar = Writable(settings).FirstOrDefault(x => KeyOf(x) == targetKey);
            if (calendar != null)
            {
                string service = ExternalCalendar.ServiceOf(calendar);
                item.GoogleCalendarId = calendar.Id;
                item.GoogleCalendarName = calendar.Name;
                item.GoogleCalendarColor = calendar.Color;
                item.ExternalProvider = service == ExternalCalendar.Google ? null : service;
                item.PendingGoogleSync = true;
            }
            return item;
        }

        private static IEnumerable<GoogleCalendarSetting> Writable(PlannerSettings settings)
        {
            return (settings.GoogleCalendars ?? new List<GoogleCalendarSetting>())
                .Where(x => x != null && x.Editable && x.Listed && !GoogleTasks.IsSource(x.Id));
        }

        private static string KeyOf(GoogleCalendarSetting calendar)
        {
            return ExternalCalendar.ServiceOf(calendar) + ":" + calendar.Id;
        }
    }
}
