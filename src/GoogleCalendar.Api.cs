/*
 * Connects the planner to Google Calendar and keeps the two in step. ConnectAsync signs in through
 * a loopback redirect with PKCE, then stores an encrypted refresh token and account id in the app
 * data folder. EnsureToken exchanges that refresh token for an access token held in static fields.
 * Send attaches the token as a bearer header to every API request. SyncAsync uploads new or
 * pending local rows, reads each calendar's events from one year back to two years ahead, merges
 * them into the local list and removes rows the server no longer has; it then fetches the repeat
 * rules of recurring series. The single-event writes all call EnsureToken before sending and share
 * the same static token, expiry and failed-series set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace FamilyPlanner
{
    /// <summary>
    /// Google Calendar (API v3) as the google service: sign-in for installed apps (loopback
    /// redirect with PKCE), the sync pass and single-event writes. Built like MicrosoftCalendar.
    /// </summary>
    internal static partial class GoogleCalendar
    {
        // An OAuth client of type "Desktop app" from the Google Cloud console (README, Google).
        internal const string ClientId = "YOUR_GOOGLE_CLIENT_ID";
        internal const string ClientSecret = "YOUR_GOOGLE_CLIENT_SECRET";
        /// <summary>
        /// Kept separately so IsConfigured can tell the shipped placeholder from a real client id.
        /// </summary>
        private const string PlaceholderClientId = "YOUR_GOOGLE_CLIENT_ID";
        internal const string CalendarScope = "https://www.googleapis.com/auth/calendar";
        internal const string TasksScope = "https://www.googleapis.com/auth/tasks";
        private const string AuthorizeAddress = "https://accounts.google.com/o/oauth2/v2/auth";
        private const string TokenAddress = "https://oauth2.googleapis.com/token";
        private const string ApiAddress = "https://www.googleapis.com/calendar/v3";
        /// <summary>
        /// Compared ignoring case by IsMoonCalendar.
        /// </summary>
        private const string MoonCalendarId = "ht3jlfaac5lfd6263ulfh4tql8@group.calendar.google.com";
        /// <summary>
        /// At most this many series masters are fetched in an ordinary sync; a forced pass allows
        /// 300.
        /// </summary>
        private const int SeriesRulesPerSync = 40;

        /// <summary>
        /// One client serves every request, and each request times out after 15 seconds.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        /// <summary>
        /// Holds the series ids whose master could not be read; later unforced syncs skip them for
        /// the rest of the process. Entries are only ever added in this class, and only
        /// forceSeriesRules retries them.
        /// </summary>
        private static readonly HashSet<string> seriesRuleFailed = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// The access token and its UTC expiry live only in memory, so the first call after
        /// start-up always refreshes.
        /// </summary>
        private static string accessToken;
        private static DateTime expiresAt;
        /// <summary>
        /// The listener of a sign-in still waiting for the browser, kept so CancelConnect can stop
        /// it.
        /// </summary>
        private static HttpListener pendingListener;

        private static string Api
        {
            // Resolved through ServiceOrigin.Of on every use, like the sign-in and token
            // addresses, so all requests follow the same origin setting.
            get { return ServiceOrigin.Of(ApiAddress); }
        }

        private static string TokenPath
        {
            // IsConnected only checks that this file exists; its contents are read when a token is
            // refreshed.
            get { return Path.Combine(AppDataPaths.Root, "google-token.dat"); }
        }

        private static string AccountPath
        {
            get { return Path.Combine(AppDataPaths.Root, "google-account.dat"); }
        }

        /// <summary>
        /// The placeholder client id counts as not set up, except while the sign-in address points
        /// at another server (MINENIX_SERVICE_ORIGIN), which decides itself what it accepts.
        /// </summary>
        internal static bool IsConfigured
        {
            get
            {
                // With the placeholder id and the default sign-in address this is false; with the
                // placeholder but another sign-in server it is true.
                return !string.IsNullOrWhiteSpace(ClientId)
                       && (!string.Equals(ClientId, PlaceholderClientId, StringComparison.Ordinal) || ServiceOrigin.Of(AuthorizeAddress) != AuthorizeAddress);
            }
        }

        internal static bool IsConnected
        {
            get { return File.Exists(TokenPath); }
        }

        internal static string ConnectedAccountId
        {
            get
            {
                try
                {
                    // The stored id is decrypted; a read or decrypt failure is logged and reported
                    // as no account.
                    return File.Exists(AccountPath) ? Unprotect(File.ReadAllBytes(AccountPath)) : null;
                }
                catch (Exception error)
                {
                    ErrorLog.Write("Read connected Google account", error, null);
                    return null;
                }
            }
        }

        internal static void RememberAccount(string id)
        {
            // A blank id writes nothing, so an account file already on disk stays as it was.
            if (!string.IsNullOrWhiteSpace(id))
            {
                File.WriteAllBytes(AccountPath, Protect(id));
            }
        }

        internal static string AuthorizeUrl(string redirect, string state, string challenge)
        {
            // Calendar and tasks scopes are requested together, separated by a space.
            // access_type=offline with prompt=consent asks Google to return a refresh token on
            // every sign-in. S256 declares that the challenge is the SHA-256 form of the verifier.
            return ServiceOrigin.Of(AuthorizeAddress) + "?client_id=" + E(ClientId) + "&redirect_uri=" + E(redirect)
                   + "&response_type=code&scope=" + E(CalendarScope + " " + TasksScope) + "&state=" + E(state)
                   + "&code_challenge=" + E(challenge) + "&code_challenge_method=S256&access_type=offline&prompt=consent";
        }

        internal static string CodeRedemptionBody(string code, string redirect, string verifier)
        {
            // The redemption must repeat the same redirect and send the verifier whose challenge
            // was in the sign-in address, or the code is refused.
            return "client_id=" + E(ClientId) + "&client_secret=" + E(ClientSecret) + "&code=" + E(code)
                   + "&code_verifier=" + E(verifier) + "&grant_type=authorization_code&redirect_uri=" + E(redirect);
        }

        internal static string RefreshBody(string refreshToken)
        {
            return "client_id=" + E(ClientId) + "&client_secret=" + E(ClientSecret) + "&refresh_token=" + E(refreshToken)
                   + "&grant_type=refresh_token";
        }

        /// <summary>Google lets the user untick single scopes on the consent page.</summary>
        internal static bool GrantsTasks(string grantedScope)
        {
            // An exact match in the space-separated granted list; a null scope gives false.
            return (grantedScope ?? "").Split(' ').Contains(TasksScope);
        }

        internal static async Task ConnectAsync()
        {
            if (!IsConfigured)
            {
                throw new ExternalProviderSetupException(MinenixLocalization.T("google.notRegistered"));
            }
            string verifier = OAuthLoopback.NewVerifier();
            string challenge = OAuthLoopback.ChallengeFor(verifier);
            HttpListener listener = new HttpListener();
            int port = OAuthLoopback.FreePort();
            string redirect = "http://127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture) + "/";
            listener.Prefixes.Add(redirect);
            listener.Start();
            pendingListener = listener;
            string state = OAuthLoopback.NewState();
            // The callback clears pendingListener only if it still refers to this listener, so a
            // sign-in started later is not forgotten.
            OAuthLoopback.Reply reply = await OAuthLoopback.WaitForRedirectAsync(listener, AuthorizeUrl(redirect, state, challenge), () =>
            {
                if (pendingListener == listener)
                {
                    pendingListener = null;
                }
            });
            string error = reply.Error;
            if (error != null)
            {
                throw new InvalidOperationException(error == "access_denied"
                    ? MinenixLocalization.T("google.loginDenied")
                    : MinenixLocalization.F("google.loginProviderError", new object[] { error }));
            }
            // The state must equal the one sent, which rejects a redirect that did not come from
            // this attempt.
            if (reply.State != state)
            {
                throw new InvalidOperationException(MinenixLocalization.T("google.badResponse"));
            }
            GoogleToken token = await TokenRequest(CodeRedemptionBody(reply.Code, redirect, verifier));
            // Without a refresh token EnsureToken could never renew access, so the sign-in fails
            // before anything is written.
            if (string.IsNullOrWhiteSpace(token.RefreshToken))
            {
                throw new InvalidOperationException(MinenixLocalization.T("google.noRefreshToken"));
            }
            // Set before the next call because Send reads accessToken when it builds the request.
            SetAccessToken(token);
            // The primary calendar's id is the account's address; read before anything is kept,
            // so a failure here leaves the service disconnected.
            GoogleCalendarEntry primary = await Send<GoogleCalendarEntry>(HttpMethod.Get, Api + "/calendars/primary", null);
            SaveRefreshToken(token.RefreshToken);
            // The tasks marker file is written or removed to match what the user actually granted
            // this time.
            if (GrantsTasks(token.Scope))
            {
                File.WriteAllText(TasksScopePath, "1");
            }
            else if (File.Exists(TasksScopePath))
            {
                File.Delete(TasksScopePath);
            }
            RememberAccount(primary == null ? null : primary.Id);
        }

        internal static void Disconnect()
        {
            // Only memory and files are cleared; a sign-in that is still pending is left to
            // CancelConnect.
            accessToken = null;
            expiresAt = DateTime.MinValue;
            foreach (string path in new[] { TokenPath, AccountPath, TasksScopePath })
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
        }

        internal static void CancelConnect()
        {
            // pendingListener is cleared before stopping, so the completion callback finds nothing
            // left to clear.
            HttpListener listener = pendingListener;
            pendingListener = null;
            if (listener != null && listener.IsListening)
            {
                listener.Stop();
            }
        }

        internal static async Task<List<GoogleCalendarSetting>> SyncAsync(List<PlannerItem> local, List<GoogleCalendarSetting> saved, bool forceSeriesRules)
        {
            await EnsureToken();

            HashSet<string> uploadedEventIds = new HashSet<string>();
            // Uploads rows that belong to a Google calendar (not tasks, not task-mirror events)
            // and have either never been uploaded or are marked pending. The query is turned into
            // a list first so it is evaluated once.
            foreach (PlannerItem item in local.Where(x =>
                !x.GoogleTaskEvent && !string.IsNullOrWhiteSpace(x.GoogleCalendarId) && !GoogleTasks.IsSource(x.GoogleCalendarId)
                && (string.IsNullOrWhiteSpace(x.GoogleEventId) || x.PendingGoogleSync)
                && ExternalCalendar.ServiceOf(x) == ExternalCalendar.Google).ToList())
            {
                // A row the server refuses stays pending and is counted; the others still go.
                try
                {
                    await UpsertAsync(item);
                }
                catch (RemoteApiException error) when (!CalendarSyncRun.IsAuthenticationError(error))
                {
                    ErrorLog.Write("Upload Google event", error, "calendar " + ErrorLog.Tag(item.GoogleCalendarId));
                    item.PendingGoogleSync = true;
                    CalDavSync.LastUploadFailures++;
                    continue;
                }
                if (!string.IsNullOrWhiteSpace(item.GoogleEventId))
                {
                    // Ids uploaded in this pass protect their rows from removal below, even if the
                    // read that follows misses them.
                    uploadedEventIds.Add(item.GoogleEventId);
                }
            }

            // The read window runs from local midnight today minus one year to plus two years,
            // converted to UTC for the query.
            DateTime from = DateTime.Today.AddYears(-1).ToUniversalTime();
            DateTime to = DateTime.Today.AddYears(2).ToUniversalTime();
            List<GoogleCalendarEntry> entries = await ReadPagesAsync<GoogleCalendarPage, GoogleCalendarEntry>(
                Api + "/users/me/calendarList?maxResults=250", x => x.Items, x => x.NextPageToken, "google.calendarPageLoop");
            List<GoogleCalendarSetting> calendars = MapCalendars(entries, saved);
            foreach (GoogleCalendarSetting calendar in calendars)
            {
                // First always finds the entry, because MapCalendars builds its settings only from
                // these same entries.
                int defaultReminder = DefaultReminder(entries.First(x => x.Id == calendar.Id));
                List<GoogleEvent> remoteEvents = await ReadPagesAsync<GoogleEventPage, GoogleEvent>(EventsUrl(calendar.Id, from, to),
                    x => x.Items, x => x.NextPageToken, "google.eventPageLoop");
                HashSet<string> remoteIds = new HashSet<string>();
                foreach (GoogleEvent remote in remoteEvents.Where(IsLive))
                {
                    remoteIds.Add(remote.Id);
                    // A local row matches only when both the event id and the calendar agree.
                    PlannerItem item = local.FirstOrDefault(x => x.GoogleEventId == remote.Id && x.GoogleCalendarId == calendar.Id);
                    // An occurrence not yet known locally is adopted by the local master row of
                    // its series. The master row then takes the occurrence's id, and the series id
                    // moves to GoogleRecurringEventId.
                    if (item == null && !string.IsNullOrWhiteSpace(remote.RecurringEventId))
                    {
                        PlannerItem master = local.FirstOrDefault(x => x.GoogleEventId == remote.RecurringEventId && !string.IsNullOrWhiteSpace(x.RecurrenceFrequency));
                        if (master != null)
                        {
                            item = master;
                            item.GoogleEventId = remote.Id;
                            item.GoogleRecurringEventId = remote.RecurringEventId;
                        }
                    }
                    if (item == null)
                    {
                        // Anything still unmatched becomes a new row with a fresh GUID as its
                        // planner id.
                        item = new PlannerItem { Id = Guid.NewGuid().ToString(), GoogleEventId = remote.Id };
                        local.Add(item);
                    }
                    // A row the server refused keeps its edit for the next try.
                    if (!item.PendingGoogleSync)
                    {
                        ApplyRemote(item, remote, calendar, defaultReminder);
                    }
                }

                // A row is removed when it has a Google id in this calendar, starts inside the
                // sync range, is not pending, was not just uploaded and was not among the live
                // remote events. Rows outside the range are kept because the read did not cover
                // them.
                local.RemoveAll(delegate (PlannerItem x)
                {
                    return !string.IsNullOrWhiteSpace(x.GoogleEventId)
                           && x.GoogleCalendarId == calendar.Id
                           && InSyncRange(x.Start)
                           && !x.PendingGoogleSync
                           && !uploadedEventIds.Contains(x.GoogleEventId)
                           && !remoteIds.Contains(x.GoogleEventId);
                });

                // Rules are fetched after the events so that occurrences already carry their
                // series id for grouping.
                await ReadSeriesRulesAsync(calendar.Id, local, forceSeriesRules);
            }
            return calendars;
        }

        internal static bool IsLive(GoogleEvent e)
        {
            // Cancelled events and events missing an id, start or end count as not live; SyncAsync
            // neither adopts them nor counts them as present.
            return e != null && e.Status != "cancelled" && e.Start != null && e.End != null && !string.IsNullOrWhiteSpace(e.Id);
        }

        internal static string EventsUrl(string calendarId, DateTime fromUtc, DateTime toUtc)
        {
            // singleEvents=true makes Google expand each series into separate occurrences; a page
            // holds up to 2500 of them.
            return EventUrl(calendarId, null) + "?singleEvents=true&maxResults=2500&timeMin="
                   + E(fromUtc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture))
                   + "&timeMax=" + E(toUtc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture));
        }

        private static string EventUrl(string calendarId, string eventId)
        {
            // A blank calendar id addresses the account's primary calendar.
            string calendar = string.IsNullOrWhiteSpace(calendarId) ? "primary" : calendarId;
            return Api + "/calendars/" + E(calendar) + "/events" + (eventId == null ? "" : "/" + E(eventId));
        }

        /// <summary>Google's moon-phase calendar, received only while ReceiveMoonCalendar is set.</summary>
        internal static bool IsMoonCalendar(string id, string name)
        {
            string text = name ?? "";
            // A calendar matches by its id, or by a name that contains either of the listed
            // titles.
            return string.Equals(id, MoonCalendarId, StringComparison.OrdinalIgnoreCase)
                   || text.IndexOf("Phases of the Moon", StringComparison.OrdinalIgnoreCase) >= 0 || text.Contains("달의 위상");
        }

        internal static List<GoogleCalendarSetting> MapCalendars(List<GoogleCalendarEntry> entries, List<GoogleCalendarSetting> saved)
        {
            List<GoogleCalendarSetting> calendars = new List<GoogleCalendarSetting>();
            foreach (GoogleCalendarEntry entry in entries ?? new List<GoogleCalendarEntry>())
            {
                if (entry == null || string.IsNullOrWhiteSpace(entry.Id) || entry.Deleted)
                {
                    continue;
                }
                // The user's own name for the calendar takes precedence over the calendar's
                // summary.
                string name = string.IsNullOrWhiteSpace(entry.SummaryOverride) ? entry.Summary : entry.SummaryOverride;
                if (!ReceiveMoonCalendar && IsMoonCalendar(entry.Id, name))
                {
                    continue;
                }
                GoogleCalendarSetting old = saved == null ? null : saved.FirstOrDefault(x => x.Id == entry.Id);
                bool holiday = ExternalCalendar.IsHolidayCalendar(entry.Id, name);
                bool writable = entry.AccessRole == "owner" || entry.AccessRole == "writer";
                string remoteColor = string.IsNullOrWhiteSpace(entry.BackgroundColor) ? "#5B8DEF" : entry.BackgroundColor;
                // A saved colour overrides the remote one, while OriginalColor always keeps the
                // remote one. New calendars start visible and listed. Editable needs owner or
                // writer access and a non-holiday calendar, and then follows the saved choice; a
                // calendar seen for the first time is editable only if it is the primary.
                calendars.Add(new GoogleCalendarSetting
                {
                    Id = entry.Id,
                    Name = name,
                    Color = old != null && !string.IsNullOrWhiteSpace(old.Color) ? old.Color : remoteColor,
                    OriginalColor = remoteColor,
                    Primary = entry.Primary,
                    AccessRole = entry.AccessRole,
                    Visible = old == null || old.Visible,
                    Listed = old == null || old.Listed,
                    Editable = writable && !holiday && (old == null ? entry.Primary : old.Editable),
                    Provider = ExternalCalendar.Google
                });
            }
            return calendars;
        }

        /// <summary>The calendar's shortest default popup, or -1 when it has none.</summary>
        internal static int DefaultReminder(GoogleCalendarEntry entry)
        {
            List<GoogleReminder> reminders = entry == null || entry.DefaultReminders == null ? new List<GoogleReminder>() : entry.DefaultReminders;
            // Takes the smallest minutes value among all default reminders, whatever their method;
            // an empty or missing list gives -1.
            return reminders.Count == 0 ? -1 : reminders.Min(x => x.Minutes);
        }

        internal static void ApplyRemote(PlannerItem item, GoogleEvent e, GoogleCalendarSetting calendar, int defaultReminder)
        {
            bool special = GoogleSpecialDays.IsBirthdayEventType(e.EventType);
            item.Title = string.IsNullOrWhiteSpace(e.Summary) ? MinenixLocalization.T("google.untitled") : e.Summary;
            item.ExternalProvider = ExternalCalendar.Google;
            item.GoogleCalendarId = calendar.Id;
            item.GoogleCalendarName = calendar.Name;
            item.GoogleCalendarColor = calendar.Color;
            item.GoogleReadOnly = !calendar.Editable;
            item.GoogleRecurringEventId = string.IsNullOrWhiteSpace(e.RecurringEventId) ? null : e.RecurringEventId;
            item.GoogleEventType = string.IsNullOrWhiteSpace(e.EventType) || e.EventType == "default" ? null : e.EventType;
            item.GoogleTaskEvent = false;
            item.RemoteColorToken = e.ColorId ?? "";
            Dictionary<string, string> marks = MarksOf(e);
            string category = MinenixEventMarks.Category(marks) ?? item.Category;
            // The category comes, in order of precedence, from a holiday calendar, then a
            // birthday-type event, then a stored mark naming a valid slot, and otherwise
            // "personal".
            item.Category = ExternalCalendar.IsHolidayCalendar(calendar.Id, calendar.Name)
                ? "holiday"
                : special ? GoogleSpecialDays.Category(e.EventType) : CategoryIds.IsSlot(category) ? category : "personal";
            item.Notes = string.IsNullOrWhiteSpace(e.Description) ? null : e.Description.Replace("\r\n", "\n").Trim();
            // An event is all-day when its start carries a date. ParseTime throws if neither form
            // is readable, although IsLive has already filtered out missing times.
            item.AllDay = !string.IsNullOrWhiteSpace(e.Start.Date);
            item.Start = ParseTime(e.Start);
            item.End = ParseTime(e.End);
            if (marks != null || special)
            {
                MinenixEventMarks.Apply(item, marks, special);
            }
            else if (!item.MinenixManaged)
            {
                item.IsTodo = !item.AllDay;
            }
            item.ReminderMinutes = ReminderOf(e.Reminders, item.AllDay, defaultReminder);
            // Set even when the reminder is -1, meaning the remote state was read and there is no
            // reminder.
            item.ReminderConfigured = true;
        }

        internal static int ReminderOf(GoogleReminders reminders, bool allDay, int defaultReminder)
        {
            if (reminders == null)
            {
                return -1;
            }
            if (reminders.Overrides != null && reminders.Overrides.Count > 0)
            {
                // Overrides win over the defaults, and the earliest one counts: overrides at 10
                // and 30 minutes give 10 before normalizing.
                return NormalizeReminderMinutes(reminders.Overrides.Min(x => x.Minutes), allDay);
            }
            // Calendar defaults apply only when the event uses them and the calendar has one; in
            // every other case the result is -1.
            return reminders.UseDefault && defaultReminder >= 0 ? NormalizeReminderMinutes(defaultReminder, allDay) : -1;
        }

        internal static Dictionary<string, string> MarksOf(GoogleEvent e)
        {
            Dictionary<string, string> marks = e == null || e.ExtendedProperties == null ? null : e.ExtendedProperties.Private;
            // Returns a copy, and only when the marker key is present, so later edits never change
            // the event object and unmarked events give null.
            return marks != null && marks.ContainsKey("minenix") ? new Dictionary<string, string>(marks, StringComparer.Ordinal) : null;
        }

        internal static DateTime ParseTime(GoogleEventTime value)
        {
            DateTime date;
            DateTimeOffset moment;
            // An all-day date comes back as midnight with no zone conversion; a timed value is
            // converted through its offset to local time.
            if (value != null && DateTime.TryParseExact(value.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
            {
                return date;
            }
            if (value != null && DateTimeOffset.TryParse(value.DateTime, CultureInfo.InvariantCulture, DateTimeStyles.None, out moment))
            {
                return moment.LocalDateTime;
            }
            throw new InvalidOperationException("Google event time is missing: " + (value == null ? "null" : value.Date ?? value.DateTime ?? "null"));
        }

        /// <summary>The zone Google expands a timed series in: an IANA name.</summary>
        internal static string TimeZoneName()
        {
            TimeZoneInfo local = TimeZoneInfo.Local;
            string iana;
            // A Windows zone id is converted to IANA when possible; otherwise the local id is sent
            // unchanged.
            return !local.HasIanaId && TimeZoneInfo.TryConvertWindowsIdToIanaId(local.Id, out iana) ? iana : local.Id;
        }

        internal static GoogleEvent EventFor(PlannerItem item, bool includeTimes, bool includeRecurrence)
        {
            GoogleEvent body = new GoogleEvent
            {
                Summary = item.Title ?? "",
                Description = item.Notes ?? "",
                ExtendedProperties = new GoogleExtendedProperties { Private = MinenixEventMarks.Write(item) },
                Reminders = new GoogleReminders { Overrides = new List<GoogleReminder>() },
                ColorId = item.AnniversaryRemoteCopy ? GoogleEventColors.Nearest(item.AnniversaryRemoteColor) : null
            };
            if (item.ReminderMinutes >= 0)
            {
                // Without a reminder the overrides list stays empty, so the event is still sent
                // with no popup.
                body.Reminders.Overrides.Add(new GoogleReminder { Method = "popup", Minutes = NormalizeReminderMinutes(item.ReminderMinutes, item.AllDay) });
            }
            if (includeTimes)
            {
                if (item.AllDay)
                {
                    // The all-day end is exclusive: an end on or before the start becomes the day
                    // after the start, so a one-day event on the 1st is sent ending on the 2nd.
                    DateTime end = item.End.Date <= item.Start.Date ? item.Start.Date.AddDays(1) : item.End.Date;
                    body.Start = new GoogleEventTime { Date = item.Start.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) };
                    body.End = new GoogleEventTime { Date = end.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) };
                }
                else
                {
                    // A timed end earlier than the start is clamped to the start.
                    DateTime end = item.End < item.Start ? item.Start : item.End;
                    body.Start = new GoogleEventTime { DateTime = Rfc3339(item.Start), TimeZone = TimeZoneName() };
                    body.End = new GoogleEventTime { DateTime = Rfc3339(end), TimeZone = TimeZoneName() };
                }
            }
            if (includeRecurrence)
            {
                string rule = RecurrenceService.GoogleRecurrenceRule(item);
                // An item without a rule sends an empty list, not null.
                body.Recurrence = rule == null ? new List<string>() : new List<string> { rule };
            }
            return body;
        }

        private static string Rfc3339(DateTime local)
        {
            // The value is marked local so that zzz writes the machine's offset, such as +09:00.
            return DateTime.SpecifyKind(local, DateTimeKind.Local).ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture);
        }

        internal static string RuleOf(List<string> recurrence)
        {
            // Only the first RRULE line is returned; EXDATE and other lines are ignored.
            return recurrence == null ? null : recurrence.FirstOrDefault(x => x != null && x.StartsWith("RRULE:", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Reads an RRULE line into the item's repeat fields; false for anything the planner's
        /// own rules cannot write back the same (the caller then clears them).
        /// </summary>
        internal static bool ApplyRecurrence(string rule, PlannerItem item)
        {
            if (rule == null || item == null || !rule.StartsWith("RRULE:", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            Dictionary<string, string> parts = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (string part in rule.Substring(6).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int equals = part.IndexOf('=');
                string name = equals > 0 ? part.Substring(0, equals).Trim().ToUpperInvariant() : "";
                // Any part outside this list, including one without '=' (its name reads as ""),
                // makes the whole rule unsupported.
                if (!new[] { "FREQ", "INTERVAL", "COUNT", "UNTIL", "BYDAY", "BYMONTHDAY", "BYMONTH", "WKST" }.Contains(name))
                {
                    return false;
                }
                parts[name] = part.Substring(equals + 1).Trim().ToUpperInvariant();
            }
            string text;
            int interval = 1;
            int count = 0;
            int number;
            DateTime until = DateTime.MinValue;
            // INTERVAL must be 1 to 999, and NumberStyles.None refuses signs and spaces.
            if (parts.TryGetValue("INTERVAL", out text) && (!int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out interval) || interval < 1 || interval > 999))
            {
                return false;
            }
            if (parts.TryGetValue("COUNT", out text) && (!int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out count) || count < 1))
            {
                return false;
            }
            if (parts.TryGetValue("UNTIL", out text) && !TryUntil(text, out until))
            {
                return false;
            }
            // BYMONTHDAY and BYMONTH are only range-checked and are not copied onto the item.
            if (parts.TryGetValue("BYMONTHDAY", out text) && (!int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out number) || number < 1 || number > 31))
            {
                return false;
            }
            if (parts.TryGetValue("BYMONTH", out text) && (!int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out number) || number < 1 || number > 12))
            {
                return false;
            }
            string byDay;
            parts.TryGetValue("BYDAY", out byDay);
            string[] days = (byDay ?? "").Split(',').Where(x => x.Length > 0).ToArray();
            bool dated = parts.ContainsKey("BYMONTHDAY");
            string frequency;
            string mode;
            string codes = null;
            parts.TryGetValue("FREQ", out text);
            switch (text)
            {
                case "DAILY":
                    // A daily rule with any BY part cannot be written back, so it is refused.
                    if (days.Length > 0 || dated || parts.ContainsKey("BYMONTH"))
                    {
                        return false;
                    }
                    frequency = "daily";
                    mode = "daily";
                    break;
                case "WEEKLY":
                    if (dated || parts.ContainsKey("BYMONTH") || days.Any(x => !RecurrenceService.DayCodes.Contains(x)))
                    {
                        return false;
                    }
                    // Days are put into DayCodes order. Exactly Monday to Friday with interval 1
                    // becomes the weekdays mode, and an empty BYDAY falls back to the start's
                    // weekday.
                    string[] ordered = RecurrenceService.DayCodes.Where(days.Contains).ToArray();
                    if (interval == 1 && string.Join(",", ordered) == "MO,TU,WE,TH,FR")
                    {
                        frequency = "daily";
                        mode = "weekdays";
                    }
                    else
                    {
                        frequency = "weekly";
                        mode = "weekly";
                        codes = ordered.Length > 0 ? string.Join(",", ordered) : RecurrenceService.DayCode(item.Start.DayOfWeek);
                    }
                    break;
                case "MONTHLY":
                case "YEARLY":
                    bool yearly = text == "YEARLY";
                    // BYMONTH is accepted only for yearly rules, at most one BYDAY is allowed, and
                    // never together with BYMONTHDAY.
                    if ((!yearly && parts.ContainsKey("BYMONTH")) || (days.Length > 0 && dated) || days.Length > 1)
                    {
                        return false;
                    }
                    if (days.Length == 1)
                    {
                        codes = RecurrenceService.NthCode(days[0]);
                        if (codes == null)
                        {
                            return false;
                        }
                    }
                    frequency = yearly ? "yearly" : "monthly";
                    // For example, MONTHLY with BYDAY=2TU gives "monthly_nth" with the code from
                    // NthCode, while MONTHLY alone gives "monthly_date".
                    mode = frequency + (codes == null ? "_date" : "_nth");
                    break;
                default:
                    return false;
            }
            item.RecurrenceFrequency = frequency;
            item.RecurrenceMode = mode;
            item.RecurrenceDays = codes;
            item.RecurrenceCount = count;
            item.RecurrenceUntil = until;
            // The weekdays mode always stores interval 1.
            item.RecurrenceInterval = mode == "weekdays" ? 1 : interval;
            return true;
        }

        private static bool TryUntil(string text, out DateTime until)
        {
            DateTime value;
            if (DateTime.TryParseExact(text, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out value))
            {
                until = value;
                return true;
            }
            // A UTC UNTIL is converted to a local date; east of UTC, a value late in the day can
            // land on the following date.
            if (DateTime.TryParseExact(text, "yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out value))
            {
                until = value.ToLocalTime().Date;
                return true;
            }
            until = DateTime.MinValue;
            return false;
        }

        private static async Task ReadSeriesRulesAsync(string calendarId, List<PlannerItem> local, bool forceSeriesRules)
        {
            // Series in this calendar are picked when a member needs its rule and the series has
            // not failed before, unless the pass is forced. The least recently read come first, up
            // to the cap.
            List<IGrouping<string, PlannerItem>> pending = local
                .Where(x => !string.IsNullOrWhiteSpace(x.GoogleRecurringEventId) && x.GoogleCalendarId == calendarId)
                .GroupBy(x => x.GoogleRecurringEventId)
                .Where(g => (forceSeriesRules || !seriesRuleFailed.Contains(g.Key))
                            && g.Any(x => RecurrenceService.NeedsSeriesRule(x, forceSeriesRules)))
                .OrderBy(g => g.Min(x => x.SeriesRuleReadAt))
                .Take(forceSeriesRules ? 300 : SeriesRulesPerSync)
                .ToList();
            foreach (IGrouping<string, PlannerItem> series in pending)
            {
                GoogleEvent master;
                try
                {
                    master = await Send<GoogleEvent>(HttpMethod.Get, EventUrl(calendarId, series.Key), null);
                }
                catch (Exception error)
                {
                    // A failed read marks the series, so ordinary syncs stop asking for it.
                    seriesRuleFailed.Add(series.Key);
                    ErrorLog.Write("Read Google recurrence rule", error, "series " + ErrorLog.Tag(series.Key));
                    continue;
                }
                string rule = master == null ? null : RuleOf(master.Recurrence);
                // With no rule nothing changes, and SeriesRuleReadAt stays old, so the series
                // stays near the front next time.
                if (rule != null)
                {
                    DateTime readAt = DateTime.UtcNow;
                    foreach (PlannerItem item in series)
                    {
                        // The raw rule is stored even when the planner cannot represent it and its
                        // repeat fields are cleared.
                        item.RemoteRecurrenceRule = rule;
                        if (!ApplyRecurrence(rule, item))
                        {
                            RecurrenceService.ClearFields(item);
                        }
                        item.SeriesRuleReadAt = readAt;
                    }
                }
            }
        }

        internal static async Task UpsertAsync(PlannerItem item)
        {
            if (GoogleTasks.IsSource(item.GoogleCalendarId))
            {
                await GoogleTasks.UpsertAsync(item);
                return;
            }
            await EnsureToken();
            if (string.IsNullOrWhiteSpace(item.GoogleEventId))
            {
                GoogleEvent body = EventFor(item, true, true);
                // The id comes from RemoteCreateKey, so a retried insert reuses the same id.
                body.Id = CreateId(item.RemoteCreateKey);
                try
                {
                    GoogleEvent created = await Send<GoogleEvent>(HttpMethod.Post, EventUrl(item.GoogleCalendarId, null), Write(body));
                    item.GoogleEventId = created.Id;
                }
                catch (RemoteApiException error)
                {
                    // 409: an earlier attempt with the same key was stored after all.
                    if (error.StatusCode != 409 || body.Id == null)
                    {
                        throw;
                    }
                    // The event already exists under the id that was sent, so that id is adopted.
                    item.GoogleEventId = body.Id;
                }
            }
            else
            {
                // A PATCH sends a repeat rule only for rows that are not occurrences of a series.
                await Send<GoogleEvent>(new HttpMethod("PATCH"), EventUrl(item.GoogleCalendarId, item.GoogleEventId),
                    Write(EventFor(item, true, string.IsNullOrWhiteSpace(item.GoogleRecurringEventId))));
            }
            // Success clears the pending flag and the create key, and marks the row as written by
            // the planner.
            item.ExternalProvider = ExternalCalendar.Google;
            item.MinenixManaged = true;
            item.PendingGoogleSync = false;
            item.RemoteCreateKey = null;
        }

        /// <summary>An event id of Google's alphabet (0-9, a-v) from the create key, so a retried insert is refused as a duplicate.</summary>
        internal static string CreateId(string createKey)
        {
            // Keeps only digits and a to v after lowercasing: "A1B2-C3D4" becomes "a1b2c3d4".
            // Fewer than five characters gives null, and Google then assigns the id.
            string id = new string((createKey ?? "").ToLowerInvariant().Where(c => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'v')).ToArray());
            return id.Length < 5 ? null : id;
        }

        internal static async Task UpsertSeriesAsync(PlannerItem item)
        {
            // A row that is not an occurrence is written as a single event.
            if (string.IsNullOrWhiteSpace(item.GoogleRecurringEventId))
            {
                await UpsertAsync(item);
                return;
            }
            await EnsureToken();
            string url = EventUrl(item.GoogleCalendarId, item.GoogleRecurringEventId);
            // Times are left out, so a series-wide edit only patches the text, reminder and marks,
            // plus the rule when allowed.
            GoogleEvent body = EventFor(item, false, true);
            string rule = RuleOf(body.Recurrence);
            body.Recurrence = null;
            if (rule != null)
            {
                GoogleEvent master = await Send<GoogleEvent>(HttpMethod.Get, url, null);
                string remoteRule = master == null ? null : RuleOf(master.Recurrence);
                // If the remote rule changed since it was last read, the local rule is not sent.
                // The rest of the edit still goes, and resetting SeriesRuleReadAt forces a fresh
                // read.
                if (remoteRule != null && RecurrenceService.RemoteRuleChanged(item.RemoteRecurrenceRule, remoteRule))
                {
                    ErrorLog.Write("Skip series rule upload", new InvalidOperationException("remote recurrence changed since last read"),
                        "series " + ErrorLog.Tag(item.GoogleRecurringEventId));
                    RecurrenceService.LastUploadSkippedRecurrence = true;
                    item.SeriesRuleReadAt = default(DateTime);
                }
                else if (remoteRule != null)
                {
                    // Exceptions (EXDATE) of the series stay; the next sync reads the new rule back.
                    body.Recurrence = new List<string> { rule };
                    // Every non-RRULE line of the master is kept after the new rule.
                    body.Recurrence.AddRange(master.Recurrence.Where(x => x != remoteRule));
                    item.RemoteRecurrenceRule = rule;
                    item.SeriesRuleReadAt = default(DateTime);
                }
            }
            await Send<GoogleEvent>(new HttpMethod("PATCH"), url, Write(body));
            item.PendingGoogleSync = false;
        }

        internal static async Task DeleteAsync(PlannerItem item, bool wholeSeries)
        {
            if (string.IsNullOrWhiteSpace(item.GoogleEventId))
            {
                return;
            }
            if (GoogleTasks.IsSource(item.GoogleCalendarId))
            {
                await GoogleTasks.DeleteAsync(item);
                return;
            }
            await EnsureToken();
            // A whole-series delete removes the master, which takes every occurrence with it.
            string eventId = wholeSeries && !string.IsNullOrWhiteSpace(item.GoogleRecurringEventId)
                ? item.GoogleRecurringEventId
                : item.GoogleEventId;
            try
            {
                await Send<object>(HttpMethod.Delete, EventUrl(item.GoogleCalendarId, eventId), null);
            }
            catch (InvalidOperationException error)
            {
                // An event that is already gone (404 or 410) counts as deleted.
                if (!IsAlreadyDeleted(error))
                {
                    throw;
                }
            }
        }

        internal static async Task<bool?> EventExistsAsync(string calendarId, string eventId)
        {
            if (string.IsNullOrWhiteSpace(eventId))
            {
                // null means unknown: there is no id, or the check failed for some reason other
                // than the event being gone.
                return null;
            }
            try
            {
                await EnsureToken();
                GoogleEvent remote = await Send<GoogleEvent>(HttpMethod.Get, EventUrl(calendarId, eventId), null);
                return remote != null && remote.Status != "cancelled";
            }
            catch (Exception error)
            {
                if (IsAlreadyDeleted(error))
                {
                    return false;
                }
                ErrorLog.Write("Check Google event", error, null);
                return null;
            }
        }

        internal static bool IsAlreadyDeleted(Exception error)
        {
            int status = RemoteApiException.StatusOf(error);
            if (status == 404 || status == 410)
            {
                return true;
            }
            // A known status other than 404 or 410 is a real failure; only status zero falls back
            // to the message text.
            if (status != 0)
            {
                return false;
            }
            string message = error == null ? null : error.Message;
            return !string.IsNullOrWhiteSpace(message)
                   && (message.IndexOf("HTTP 404", StringComparison.OrdinalIgnoreCase) >= 0
                       || message.IndexOf("HTTP 410", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>"This and following": the series ends the moment before the item.</summary>
        internal static async Task TrimSeriesBeforeAsync(PlannerItem item)
        {
            if (string.IsNullOrWhiteSpace(item.GoogleRecurringEventId))
            {
                await DeleteAsync(item, false);
                return;
            }
            await EnsureToken();
            string url = EventUrl(item.GoogleCalendarId, item.GoogleRecurringEventId);
            GoogleEvent master = await Send<GoogleEvent>(HttpMethod.Get, url, null);
            string rule = master == null ? null : RuleOf(master.Recurrence);
            if (rule == null)
            {
                return;
            }
            // Only the RRULE line is replaced; EXDATE and other lines go back unchanged.
            List<string> recurrence = master.Recurrence.Select(x => x == rule ? RuleEndingBefore(rule, item) : x).ToList();
            await Send<GoogleEvent>(new HttpMethod("PATCH"), url, Write(new GoogleEvent { Recurrence = recurrence }));
        }

        internal static string RuleEndingBefore(string rule, PlannerItem item)
        {
            // An all-day series ends on the day before the item. A timed series ends one second
            // before the item's start, in UTC, so a 09:00 start at UTC+9 gives 23:59:59 UTC on the
            // previous day.
            string until = item.AllDay
                ? item.Start.Date.AddDays(-1).ToString("yyyyMMdd", CultureInfo.InvariantCulture)
                : DateTime.SpecifyKind(item.Start, DateTimeKind.Local).AddSeconds(-1).ToUniversalTime().ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);
            // COUNT and UNTIL are both removed because a rule may carry only one of them.
            IEnumerable<string> kept = rule.Substring(6).Split(';')
                .Where(x => !x.StartsWith("COUNT=", StringComparison.OrdinalIgnoreCase) && !x.StartsWith("UNTIL=", StringComparison.OrdinalIgnoreCase));
            return "RRULE:" + string.Join(";", kept.Concat(new[] { "UNTIL=" + until }));
        }

        internal static async Task EnsureToken()
        {
            // A token with more than a minute left is reused.
            if (!string.IsNullOrWhiteSpace(accessToken) && expiresAt > DateTime.UtcNow.AddMinutes(1))
            {
                return;
            }
            if (!IsConfigured)
            {
                throw new ExternalProviderSetupException(MinenixLocalization.T("google.notRegistered"));
            }
            if (!IsConnected)
            {
                throw new InvalidOperationException(MinenixLocalization.T("google.notConnected"));
            }
            GoogleToken token = await TokenRequest(RefreshBody(LoadRefreshToken()));
            // A new refresh token is saved only when Google returns one; otherwise the stored one
            // stays.
            if (!string.IsNullOrWhiteSpace(token.RefreshToken))
            {
                SaveRefreshToken(token.RefreshToken);
            }
            SetAccessToken(token);
        }

        private static async Task<GoogleToken> TokenRequest(string body)
        {
            string response = await RemoteRetry.SendAsync(Http,
                () => new HttpRequestMessage(HttpMethod.Post, ServiceOrigin.Of(TokenAddress))
                {
                    Content = new StringContent(body, Encoding.UTF8, "application/x-www-form-urlencoded")
                },
                (int status, string reason, string responseBody) =>
                {
                    // Reads the error fields from the response body and logs them with the status;
                    // the returned text becomes the failure message.
                    GoogleToken failed = Read<GoogleToken>(responseBody);
                    string message = (failed.Error ?? "unknown_error") + ": " + (failed.ErrorDescription ?? MinenixLocalization.T("google.signInFailed"));
                    ErrorLog.Write("Google OAuth token request", new InvalidOperationException(message),
                        "HTTP " + status.ToString(CultureInfo.InvariantCulture) + " · " + (failed.Error ?? "unknown_error"));
                    return message;
                });
            return Read<GoogleToken>(response);
        }

        internal static async Task<T> Send<T>(HttpMethod method, string url, string json)
        {
            string response = await RemoteRetry.SendAsync(Http,
                () =>
                {
                    // The factory builds a new request for every attempt, since a request message
                    // cannot be sent twice, and it reads accessToken at that moment.
                    HttpRequestMessage request = new HttpRequestMessage(method, url);
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                    if (json != null)
                    {
                        request.Content = new StringContent(json, Encoding.UTF8, "application/json");
                    }
                    return request;
                },
                (int status, string reason, string body) => "HTTP " + status.ToString(CultureInfo.InvariantCulture) + " " + reason + " · " + body);
            // Asking for object, or receiving an empty body, skips parsing and gives default.
            if (typeof(T) == typeof(object) || string.IsNullOrWhiteSpace(response))
            {
                return default(T);
            }
            return Read<T>(response);
        }

        /// <summary>Every page of a Google list (url already has a query); a page token seen twice stops it.</summary>
        internal static async Task<List<TItem>> ReadPagesAsync<TPage, TItem>(string url, Func<TPage, List<TItem>> items, Func<TPage, string> next, string loopKey)
        {
            List<TItem> result = new List<TItem>();
            HashSet<string> tokens = new HashSet<string>(StringComparer.Ordinal);
            string token = null;
            do
            {
                // A page token seen before means the server is looping, so reading stops with an
                // error instead of running forever.
                if (token != null && !tokens.Add(token))
                {
                    throw new InvalidOperationException(MinenixLocalization.T(loopKey));
                }
                TPage page = await Send<TPage>(HttpMethod.Get, url + (token == null ? "" : "&pageToken=" + E(token)), null);
                if (page != null && items(page) != null)
                {
                    result.AddRange(items(page));
                }
                // A missing page or a blank next token ends the loop.
                token = page == null ? null : next(page);
            }
            while (!string.IsNullOrWhiteSpace(token));
            return result;
        }

        private static bool InSyncRange(DateTime value)
        {
            return OAuthLoopback.InSyncRange(value);
        }

        private static void SetAccessToken(GoogleToken token)
        {
            accessToken = token.AccessToken;
            // The lifetime is at least 60 seconds. Combined with EnsureToken's one-minute margin,
            // a token that short is renewed on the very next call.
            expiresAt = DateTime.UtcNow.AddSeconds(Math.Max(60, token.ExpiresIn));
        }

        private static string E(string value)
        {
            return OAuthLoopback.Escape(value);
        }

        private static byte[] Protect(string value)
        {
            return OAuthLoopback.Protect(value);
        }

        private static string Unprotect(byte[] value)
        {
            return OAuthLoopback.Unprotect(value);
        }

        private static void SaveRefreshToken(string value)
        {
            // The folder is created before the first write, since a fresh install may not have it
            // yet.
            Directory.CreateDirectory(Path.GetDirectoryName(TokenPath));
            File.WriteAllBytes(TokenPath, Protect(value));
        }

        private static string LoadRefreshToken()
        {
            return Unprotect(File.ReadAllBytes(TokenPath));
        }

        private static T Read<T>(string json)
        {
            return OAuthLoopback.Read<T>(json);
        }

        private static string Write<T>(T value)
        {
            return OAuthLoopback.Write(value);
        }
    }
}
