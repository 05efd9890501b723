using System;
using System.Collections.Generic;
using System.Linq;

namespace FamilyPlanner
{
    /// <summary>
    /// Keeps the saved calendar order in step with the calendars a sync pass left. Local and
    /// special categories use CategoryIds.OrderKey; a remote calendar is "service:calendar id".
    /// </summary>
    internal static class CategoryOrderPolicy
    {
        /// <summary>
        /// Drops the keys of calendars that are gone, but only for services whose pass succeeded
        /// (a failed service keeps its order for when it comes back), and appends the keys of
        /// calendars not yet in the order. The order of the kept keys does not change.
        /// </summary>
        internal static void Reconcile(PlannerSettings settings, ISet<string> allowedCalendarIds, IList<string> successfulServices)
        {
            if (settings.CategoryOrder == null) settings.CategoryOrder = new List<string>();
            settings.CategoryOrder.RemoveAll(key => Vanished(key, allowedCalendarIds, successfulServices));
            foreach (GoogleCalendarSetting calendar in settings.GoogleCalendars ?? new List<GoogleCalendarSetting>())
            {
                if (calendar == null || string.IsNullOrWhiteSpace(calendar.Id) || !allowedCalendarIds.Contains(calendar.Id)) continue;
                string key = KeyOf(calendar);
                if (!settings.CategoryOrder.Contains(key)) settings.CategoryOrder.Add(key);
            }
        }

        private static string KeyOf(GoogleCalendarSetting calendar)
        {
            // Google calendars and task lists carry no provider.
            string service = string.IsNullOrWhiteSpace(calendar.Provider) ? "google" : calendar.Provider.Trim().ToLowerInvariant();
            return service + ":" + calendar.Id;
        }

        private static bool Vanished(string key, ISet<string> allowedCalendarIds, IList<string> successfulServices)
        {
            int colon = (key ?? "").IndexOf(':');
            if (colon <= 0) return false;
            // Category keys ("local:…", "special:…", the Google birthday category) are no calendars.
            if (CategoryIds.All.Any(id => CategoryIds.OrderKey(id) == key)) return false;
            string service = key.Substring(0, colon);
            if (!successfulServices.Any(x => string.Equals(x, service, StringComparison.OrdinalIgnoreCase))) return false;
            return !allowedCalendarIds.Contains(key.Substring(colon + 1));
        }
    }
}
