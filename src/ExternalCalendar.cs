using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace FamilyPlanner
{
    /// <summary>
    /// The registry of the calendar services the accounts window lists: google, microsoft, naver
    /// and icloud, in that order. Service ids are lower-case everywhere.
    /// </summary>
    internal static class ExternalCalendar
    {
        internal const string Google = "google";
        internal const string Microsoft = "microsoft";
        private const string GoogleHolidaySuffix = "#holiday@group.v.calendar.google.com";

        private static readonly ICalendarProvider[] Providers =
        {
            new GoogleCalendarProvider(),
            new MicrosoftCalendarProvider(),
            new CalDavCalendarProvider(CalDavAccounts.Naver),
            new CalDavCalendarProvider(CalDavAccounts.ICloud)
        };

        // Calendar id to service, so a new row that carries only a calendar id is still filed
        // under its service.
        private static readonly Dictionary<string, string> calendarService = new Dictionary<string, string>(StringComparer.Ordinal);
        private static readonly object gate = new object();

        internal static IEnumerable<ICalendarProvider> Connected
        {
            get { return Providers.Where(x => x.IsConnected); }
        }

        internal static ICalendarProvider ById(string id)
        {
            return Providers.FirstOrDefault(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase));
        }

        internal static bool IsService(string id)
        {
            return ById(id) != null;
        }

        /// <summary>True where the account is learned from the synced primary calendar (its id is the e-mail).</summary>
        internal static bool IsAccountProvider(string id)
        {
            return string.Equals(id, Google, StringComparison.OrdinalIgnoreCase);
        }

        internal static string ServiceOf(GoogleCalendarSetting calendar)
        {
            if (calendar == null) return null;
            string kind = CalDavSync.KindOf(calendar);
            if (kind != null) return kind;
            if (!string.IsNullOrWhiteSpace(calendar.Provider)) return calendar.Provider.Trim().ToLowerInvariant();
            // Google calendars, task lists and files of older versions carry no provider.
            return Google;
        }

        /// <summary>Null for local and subscription rows.</summary>
        internal static string ServiceOf(PlannerItem item)
        {
            if (item == null) return null;
            string kind = CalDavSync.KindOf(item);
            if (kind != null) return kind;
            if (!string.IsNullOrWhiteSpace(item.ExternalProvider)) return item.ExternalProvider.Trim().ToLowerInvariant();
            if (!string.IsNullOrWhiteSpace(item.GoogleCalendarId))
            {
                string known;
                lock (gate)
                {
                    if (calendarService.TryGetValue(item.GoogleCalendarId, out known)) return known;
                }
            }
            if (!string.IsNullOrWhiteSpace(item.GoogleCalendarId) || !string.IsNullOrWhiteSpace(item.GoogleEventId) || item.GoogleTaskEvent) return Google;
            return null;
        }

        internal static void RememberCalendars(IEnumerable<GoogleCalendarSetting> calendars)
        {
            lock (gate)
            {
                foreach (GoogleCalendarSetting calendar in calendars ?? Enumerable.Empty<GoogleCalendarSetting>())
                {
                    if (calendar != null && !string.IsNullOrWhiteSpace(calendar.Id)) calendarService[calendar.Id] = ServiceOf(calendar);
                }
            }
        }

        /// <summary>The item's provider; rows without one belong to Google, so this is never null.</summary>
        internal static ICalendarProvider ProviderFor(PlannerItem item)
        {
            return ById(ServiceOf(item)) ?? ById(Google);
        }

        internal static string ServiceName(string service)
        {
            if (string.Equals(service, Google, StringComparison.OrdinalIgnoreCase)) return "Google";
            if (string.Equals(service, Microsoft, StringComparison.OrdinalIgnoreCase)) return MinenixLocalization.T("settings.groupMicrosoft");
            if (CalDavAccounts.IsKind(service)) return CalDavAccounts.DisplayName(service.ToLowerInvariant());
            return service ?? "";
        }

        /// <summary>
        /// Catalog text is worded for Google. CalDAV providers return it unchanged, so the
        /// rewording for their kinds happens here.
        /// </summary>
        internal static string BrandFor(string service, string text)
        {
            if (text == null) return null;
            if (CalDavAccounts.IsKind(service)) return ReplaceGoogle(text, ServiceName(service));
            ICalendarProvider provider = ById(service);
            return provider == null ? text : provider.Brand(text);
        }

        internal static string ReplaceGoogle(string text, string name)
        {
            return text.Replace("Google Calendar", name).Replace("Google 캘린더", name).Replace("Google", name);
        }

        internal static bool IsHolidayCalendar(GoogleCalendarSetting calendar)
        {
            return calendar != null && IsHolidayCalendar(calendar.Id, calendar.Name);
        }

        internal static bool IsHolidayCalendar(string id, string name)
        {
            if (!string.IsNullOrEmpty(id) && id.EndsWith(GoogleHolidaySuffix, StringComparison.OrdinalIgnoreCase)) return true;
            string text = (name ?? "").Trim();
            // "공휴일" contains "휴일".
            return text.IndexOf("holiday", StringComparison.OrdinalIgnoreCase) >= 0 || text.Contains("휴일");
        }

        /// <summary>True when the last sync of the service could not read the marks of its events.</summary>
        internal static bool MarksMissing(string service)
        {
            return string.Equals(service, Microsoft, StringComparison.OrdinalIgnoreCase) && MicrosoftCalendar.LastSyncMissedMarks;
        }

        internal static bool IsAlreadyDeleted(Exception error)
        {
            return Providers.Any(x => x.IsAlreadyDeleted(error));
        }

        internal static Task DeleteAsync(PlannerItem item, bool wholeSeries)
        {
            return ProviderFor(item).DeleteAsync(item, wholeSeries);
        }

        /// <summary>
        /// The service's default calendar, where anniversaries are kept: its editable primary
        /// calendar, else (CalDAV marks none primary) its first editable calendar that is neither
        /// a holiday calendar nor a task list. Null when it has none.
        /// </summary>
        internal static GoogleCalendarSetting AnniversaryCalendarOf(List<GoogleCalendarSetting> calendars, string service)
        {
            List<GoogleCalendarSetting> mine = (calendars ?? new List<GoogleCalendarSetting>())
                .Where(x => x != null && string.Equals(ServiceOf(x), service, StringComparison.OrdinalIgnoreCase) && !GoogleTasks.IsSource(x.Id) && !IsHolidayCalendar(x))
                .ToList();
            return mine.FirstOrDefault(x => x.Primary && x.Editable) ?? mine.FirstOrDefault(x => x.Editable);
        }
    }
}
