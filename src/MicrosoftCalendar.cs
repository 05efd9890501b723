/*
 * Links the planner to Outlook calendars through Microsoft Graph. Sign-in uses an OAuth code flow
 * with PKCE over a localhost listener, keeps the refresh token on disk in protected form, and
 * caches an access token that EnsureToken renews before calls. SyncAsync uploads new or pending
 * local items first, then reads each calendar's events over a three-year window, maps them onto
 * local items, drops items the server no longer lists, and fills in series rules. All state is
 * static, so every caller shares one token, one pending listener and one set of failed series.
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
    internal static class MicrosoftCalendar
    {
        /// <summary>
        /// IsConfigured, ConnectAsync and EnsureToken refuse to start when this is blank.
        /// </summary>
        internal const string ClientId = "YOUR_MICROSOFT_CLIENT_ID";
        private const string Tenant = "common";
        /// <summary>
        /// The full scope adds MailboxSettings.ReadWrite, which the anniversary master category
        /// needs. LegacyScope is the same set without it and is used to refresh grants that never
        /// included it.
        /// </summary>
        internal const string Scope = "openid email offline_access User.Read Calendars.ReadWrite MailboxSettings.ReadWrite";
        internal const string LegacyScope = "openid email offline_access User.Read Calendars.ReadWrite";
        /// <summary>
        /// Category name put on anniversary copies, looked up in the master category list and
        /// recognised again by CategoryToken.
        /// </summary>
        internal const string AnniversaryCategory = "MINENIX Anniversary";
        private static readonly string Graph = ServiceOrigin.Of("https://graph.microsoft.com/v1.0");
        /// <summary>
        /// Identifies the single-value extended property that holds the planner's marks on each
        /// event. EventJson writes it, CalendarViewUrl expands it, and MarksOf finds it, ignoring
        /// case.
        /// </summary>
        private const string MarksPropertyId = "String {d31e5342-ca3f-45dd-a6e4-48f44dfffd1f} Name MinenixMarks";
        /// <summary>
        /// Cap on series masters read per calendar in an ordinary pass; a forced pass raises it to
        /// 300.
        /// </summary>
        private const int SeriesRulesPerSync = 40;

        /// <summary>
        /// One client shared by all requests, with 15 seconds allowed per request.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        /// <summary>
        /// Indexed by DayOfWeek's numeric value with Sunday at 0. DayCodeOf and RecurrenceFor use
        /// this to convert between Graph day names and the enum.
        /// </summary>
        private static readonly string[] DayNames = { "sunday", "monday", "tuesday", "wednesday", "thursday", "friday", "saturday" };
        /// <summary>
        /// Ordered colour list whose positions become Outlook preset names. NearestCategoryColor
        /// returns "preset" plus the index of the closest entry.
        /// </summary>
        private static readonly string[] CategoryPresets =
        {
            "#E74856", "#FF8C00", "#8E562E", "#FFF100", "#47D041", "#30C6CC", "#73AA24", "#4894FE", "#A083EF",
            "#EF6950", "#7C8B9E", "#4A5A6B", "#A0A0A0", "#6E6E6E", "#1F1F1F", "#A4262C", "#CA5010", "#603D30",
            "#C19C00", "#107C10", "#038387", "#5C7A1F", "#004E8C", "#5C2E91", "#C30052"
        };
        /// <summary>
        /// Series masters whose rule read failed. Ordinary passes skip them for the rest of the
        /// process; only a forced pass tries them again.
        /// </summary>
        private static readonly HashSet<string> seriesRuleFailed = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Cached bearer token and its expiry in UTC. They are process-wide and cleared by
        /// Disconnect.
        /// </summary>
        private static string accessToken;
        private static DateTime expiresAt;
        /// <summary>
        /// Listener of the sign-in in progress, kept so CancelConnect can stop it from another
        /// window.
        /// </summary>
        private static HttpListener pendingListener;

        static MicrosoftCalendar()
        {
            // Adds TLS 1.2 to the enabled protocols without removing any, before the class makes
            // its first request.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        }

        /// <summary>
        /// The mere existence of this file is what IsConnected reports.
        /// </summary>
        private static string TokenPath
        {
            get { return Path.Combine(AppDataPaths.Root, "microsoft-token.dat"); }
        }

        private static string AccountPath
        {
            get { return Path.Combine(AppDataPaths.Root, "microsoft-account.dat"); }
        }

        /// <summary>
        /// A marker file whose existence means the grant included mailbox settings. ConnectAsync
        /// writes or deletes it from the granted scope.
        /// </summary>
        private static string CategoryScopePath
        {
            get { return Path.Combine(AppDataPaths.Root, "microsoft-category-scope.dat"); }
        }

        public static bool HasCategoryPermission
        {
            // Decided from the marker file alone; the server is not asked.
            get { return File.Exists(CategoryScopePath); }
        }

        public static bool IsConfigured
        {
            get { return !string.IsNullOrWhiteSpace(ClientId); }
        }

        public static bool IsConnected
        {
            // A stored refresh token counts as connected even if it can no longer be redeemed.
            // That only shows at the next EnsureToken.
            get { return File.Exists(TokenPath); }
        }

        public static string ConnectedAccountId
        {
            get
            {
                try
                {
                    // Any read or unprotect failure is logged and reported as "no account" rather
                    // than thrown.
                    return File.Exists(AccountPath) ? Unprotect(File.ReadAllBytes(AccountPath)) : null;
                }
                catch (Exception error)
                {
                    ErrorLog.Write("Read connected Microsoft account", error, null);
                    return null;
                }
            }
        }

        public static void RememberAccount(string id)
        {
            // Blank ids are ignored, leaving any earlier stored id in place.
            if (!string.IsNullOrWhiteSpace(id))
            {
                File.WriteAllBytes(AccountPath, Protect(id));
            }
        }

        internal static string AuthorizeUrl(string redirect, string state, string challenge)
        {
            // The S256 challenge sent here is derived from the verifier that CodeRedemptionBody
            // sends later, so both must come from the same ConnectAsync call. response_mode=query
            // puts the code in the loopback URL's query. select_account makes the account picker
            // appear even when one account is already signed in.
            return ServiceOrigin.Of("https://login.microsoftonline.com/") + Tenant + "/oauth2/v2.0/authorize?client_id=" + E(ClientId)
                   + "&response_type=code&redirect_uri=" + E(redirect) + "&response_mode=query&scope=" + E(Scope)
                   + "&state=" + E(state) + "&code_challenge=" + E(challenge)
                   + "&code_challenge_method=S256&prompt=select_account";
        }

        internal static string CodeRedemptionBody(string code, string redirect, string verifier)
        {
            // The redirect must be the exact string used in AuthorizeUrl, and the verifier the one
            // the challenge came from.
            return "client_id=" + E(ClientId) + "&scope=" + E(Scope) + "&code=" + E(code) + "&redirect_uri=" + E(redirect)
                   + "&grant_type=authorization_code&code_verifier=" + E(verifier);
        }

        internal static string RefreshBody(string refreshToken)
        {
            return RefreshBody(refreshToken, true);
        }

        /// <summary>
        /// With categoryPermission false, the refresh asks only for LegacyScope, keeping the
        /// request within what the stored grant covered.
        /// </summary>
        internal static string RefreshBody(string refreshToken, bool categoryPermission)
        {
            return "client_id=" + E(ClientId) + "&scope=" + E(categoryPermission ? Scope : LegacyScope)
                   + "&refresh_token=" + E(refreshToken) + "&grant_type=refresh_token";
        }

        internal static bool GrantsCategories(string grantedScope)
        {
            // Granted scopes come back space-separated and may carry a resource prefix before the
            // permission name, hence EndsWith with case ignored. Null is read as an empty list,
            // giving false.
            return (grantedScope ?? "").Split(' ')
                .Any(x => x.EndsWith("MailboxSettings.ReadWrite", StringComparison.OrdinalIgnoreCase));
        }

        private static string Branded(string key)
        {
            // Reuses the shared google.* message keys and lets ExternalCalendar.BrandFor put the
            // Microsoft service name into the text.
            return ExternalCalendar.BrandFor("microsoft", MinenixLocalization.T(key));
        }

        public static async Task ConnectAsync()
        {
            if (!IsConfigured)
            {
                // Fails before any listener or port is opened.
                throw new ExternalProviderSetupException(MinenixLocalization.T("microsoft.notRegistered"));
            }
            string verifier = OAuthLoopback.NewVerifier();
            string challenge = OAuthLoopback.ChallengeFor(verifier);
            HttpListener listener = new HttpListener();
            // A free port becomes the loopback redirect. The listener must be started before the
            // browser is sent off, or the redirect would find nobody listening.
            int port = OAuthLoopback.FreePort();
            string redirect = "http://localhost:" + port.ToString() + "/";
            listener.Prefixes.Add(redirect);
            listener.Start();
            // Stored so CancelConnect can stop it. The cleanup callback clears the slot only if it
            // still holds this listener, so it does not drop a newer sign-in's listener.
            pendingListener = listener;
            string state = OAuthLoopback.NewState();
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
                // access_denied, the user declining, gets its own message. Any other error code is
                // shown inside a general provider-error message.
                throw new InvalidOperationException(error == "access_denied"
                    ? Branded("google.loginDenied")
                    : MinenixLocalization.F("google.loginProviderError", new object[] { error }));
            }
            // The state must equal the value sent, which rejects a redirect that this sign-in did
            // not start.
            if (reply.State != state)
            {
                throw new InvalidOperationException(Branded("google.badResponse"));
            }
            MicrosoftToken token = await TokenRequest(CodeRedemptionBody(reply.Code, redirect, verifier));
            // Without a refresh token the connection could not outlive the first access token, so
            // sign-in fails instead of saving a half-working connection.
            if (string.IsNullOrWhiteSpace(token.RefreshToken))
            {
                throw new InvalidOperationException(Branded("google.noRefreshToken"));
            }
            // The token is saved first: it makes IsConnected true and gives the account lookup
            // below a bearer token.
            SaveRefreshToken(token.RefreshToken);
            SetAccessToken(token);
            // The marker follows the scope actually granted, not the one requested. A user who
            // declined mailbox settings later refreshes with LegacyScope.
            if (GrantsCategories(token.Scope))
            {
                File.WriteAllText(CategoryScopePath, "1");
            }
            else if (File.Exists(CategoryScopePath))
            {
                File.Delete(CategoryScopePath);
            }
            // The account id comes from the signed-in user's profile, read with the fresh token.
            string account = AccountIdOf(await Send<MicrosoftUser>(HttpMethod.Get, Graph + "/me?$select=id,mail,userPrincipalName", null, false));
            if (!string.IsNullOrWhiteSpace(account))
            {
                RememberAccount(account);
            }
        }

        internal static string AccountIdOf(MicrosoftUser me)
        {
            if (me == null)
            {
                return null;
            }
            if (!string.IsNullOrWhiteSpace(me.Mail))
            {
                return me.Mail;
            }
            // Preference order is mail, then user principal name, then the object id. With mail
            // blank and a principal name present, the principal name is returned.
            return string.IsNullOrWhiteSpace(me.UserPrincipalName) ? me.Id : me.UserPrincipalName;
        }

        public static void Disconnect()
        {
            // Clearing the in-memory token as well makes the next call go through EnsureToken,
            // which now fails as not connected.
            accessToken = null;
            expiresAt = DateTime.MinValue;
            if (File.Exists(TokenPath))
            {
                File.Delete(TokenPath);
            }
            if (File.Exists(AccountPath))
            {
                File.Delete(AccountPath);
            }
            if (File.Exists(CategoryScopePath))
            {
                File.Delete(CategoryScopePath);
            }
        }

        public static void CancelConnect()
        {
            // The slot is taken and cleared first, so a second cancel or the redirect callback
            // finds nothing. Stopping the listener interrupts any request wait pending on it.
            HttpListener listener = pendingListener;
            pendingListener = null;
            if (listener != null && listener.IsListening)
            {
                listener.Stop();
            }
        }

        /// <summary>
        /// Set when any calendar in the last pass had to be read without marks after an HTTP 400;
        /// reset at the start of every pass.
        /// </summary>
        internal static bool LastSyncMissedMarks { get; private set; }

        public static async Task<List<GoogleCalendarSetting>> SyncAsync(List<PlannerItem> local, List<GoogleCalendarSetting> saved, bool forceSeriesRules)
        {
            LastSyncMissedMarks = false;
            // Every later request reads the static accessToken, so it must be valid before the
            // uploads start.
            await EnsureToken();

            // Ids written in this pass. The removal step spares them even if the calendar view
            // read afterwards does not list them yet.
            HashSet<string> uploadedEventIds = new HashSet<string>();
            // Picks this service's items that belong to a calendar and are new (no event id) or
            // pending; task-backed events are left out. ToList takes a snapshot because
            // UpsertAsync changes the fields this filter reads.
            foreach (PlannerItem item in local.Where(x =>
                !x.GoogleTaskEvent && !string.IsNullOrWhiteSpace(x.GoogleCalendarId)
                && (string.IsNullOrWhiteSpace(x.GoogleEventId) || x.PendingGoogleSync)
                && ExternalCalendar.ServiceOf(x) == "microsoft").ToList())
            {
                await UpsertAsync(item);
                item.PendingGoogleSync = false;
                if (!string.IsNullOrWhiteSpace(item.GoogleEventId))
                {
                    uploadedEventIds.Add(item.GoogleEventId);
                }
            }

            // From a year before today to two years after, converted to UTC for the calendar view
            // query.
            DateTime from = DateTime.Today.AddYears(-1).ToUniversalTime();
            DateTime to = DateTime.Today.AddYears(2).ToUniversalTime();
            // Remote calendars are merged with the saved settings, so user choices such as colour
            // and visibility survive each pass.
            List<GoogleCalendarSetting> calendars = MapCalendars(await ReadCalendarsAsync(), saved);
            foreach (GoogleCalendarSetting calendar in calendars)
            {
                List<MicrosoftEvent> remoteEvents = await ReadEventsAsync(calendar.Id, from, to);
                HashSet<string> remoteIds = new HashSet<string>();
                // Only live events are mapped. Cancelled, timeless, id-less and series-master
                // entries are skipped, and they do not count as present in the removal step.
                foreach (MicrosoftEvent remote in remoteEvents.Where(IsLive))
                {
                    remoteIds.Add(remote.Id);
                    // A local item matches when both the event id and the calendar agree.
                    PlannerItem item = local.FirstOrDefault(x => x.GoogleEventId == remote.Id && x.GoogleCalendarId == calendar.Id);
                    // An occurrence unknown locally may belong to a series held as a local
                    // recurring item; that item then takes this occurrence's id and keeps the
                    // master id. Later occurrences of the same series no longer find it this way,
                    // since its event id has changed, and are added as new items.
                    if (item == null && !string.IsNullOrWhiteSpace(remote.SeriesMasterId))
                    {
                        PlannerItem master = local.FirstOrDefault(x => x.GoogleEventId == remote.SeriesMasterId && !string.IsNullOrWhiteSpace(x.RecurrenceFrequency));
                        if (master != null)
                        {
                            item = master;
                            item.GoogleEventId = remote.Id;
                            item.GoogleRecurringEventId = remote.SeriesMasterId;
                        }
                    }
                    if (item == null)
                    {
                        // A remote event with no local match becomes a new item with a fresh
                        // random id. ApplyRemote then fills it in.
                        item = new PlannerItem { Id = Guid.NewGuid().ToString(), GoogleEventId = remote.Id };
                        local.Add(item);
                    }
                    ApplyRemote(item, remote, calendar);
                }

                // Drops local items of this calendar that are within the sync range, not pending,
                // not just uploaded, and missing from the view; for example, an event deleted in
                // Outlook disappears here. Items outside OAuthLoopback.InSyncRange are kept,
                // because a windowed read says nothing about them.
                local.RemoveAll(delegate (PlannerItem x)
                {
                    return !string.IsNullOrWhiteSpace(x.GoogleEventId)
                           && x.GoogleCalendarId == calendar.Id
                           && InSyncRange(x.Start)
                           && !x.PendingGoogleSync
                           && !uploadedEventIds.Contains(x.GoogleEventId)
                           && !remoteIds.Contains(x.GoogleEventId);
                });

                // Runs after the events, so series ids set during this pass are included in the
                // rule reads.
                await ReadSeriesRulesAsync(calendar.Id, local, forceSeriesRules);
            }
            // The mapped calendars go back to the caller to be saved, including calendars that
            // have no events.
            return calendars;
        }

        internal static bool IsLive(MicrosoftEvent e)
        {
            // Graph's seriesMaster entries are skipped because the calendar view already returns
            // their occurrences one by one.
            return e != null && !e.IsCancelled && e.Start != null && e.End != null && e.Type != "seriesMaster" && !string.IsNullOrWhiteSpace(e.Id);
        }

        internal static List<GoogleCalendarSetting> MapCalendars(List<MicrosoftCalendarEntry> entries, List<GoogleCalendarSetting> saved)
        {
            List<GoogleCalendarSetting> calendars = new List<GoogleCalendarSetting>();
            foreach (MicrosoftCalendarEntry entry in entries ?? new List<MicrosoftCalendarEntry>())
            {
                if (entry == null || string.IsNullOrWhiteSpace(entry.Id))
                {
                    continue;
                }
                // Earlier choices are found by calendar id. A renamed calendar keeps them, while a
                // new id starts from the defaults.
                GoogleCalendarSetting old = saved == null ? null : saved.FirstOrDefault(x => x.Id == entry.Id);
                bool holiday = ExternalCalendar.IsHolidayCalendar(entry.Id, entry.Name);
                string remoteColor = ColorOf(entry);
                // Holiday calendars always get the fixed holiday colour; otherwise a saved colour
                // wins over the remote one, and OriginalColor keeps the remote one. Visible and
                // Listed start true. Editable needs write access and a non-holiday calendar; a new
                // calendar starts editable only if it is the default one, and afterwards the saved
                // choice holds.
                calendars.Add(new GoogleCalendarSetting
                {
                    Id = entry.Id,
                    Name = entry.Name,
                    Color = holiday ? "#CF2B36" : old != null && !string.IsNullOrWhiteSpace(old.Color) ? old.Color : remoteColor,
                    OriginalColor = remoteColor,
                    Primary = entry.IsDefaultCalendar,
                    AccessRole = entry.CanEdit ? "writer" : "reader",
                    Visible = old == null || old.Visible,
                    Listed = old == null || old.Listed,
                    Editable = entry.CanEdit && !holiday && (old == null ? entry.IsDefaultCalendar : old.Editable),
                    Provider = "microsoft"
                });
            }
            return calendars;
        }

        internal static bool IsHolidayName(string name)
        {
            return ExternalCalendar.IsHolidayCalendar(null, name);
        }

        internal static string ColorOf(MicrosoftCalendarEntry entry)
        {
            if (entry != null && !string.IsNullOrWhiteSpace(entry.HexColor))
            {
                // hexColor wins when present, with "#" added if missing, so "A0A0A0" becomes
                // "#A0A0A0". Otherwise a known colour name maps to a fixed hex, and any other
                // name, or none, gives the default blue.
                return entry.HexColor.StartsWith("#", StringComparison.Ordinal) ? entry.HexColor : "#" + entry.HexColor;
            }
            switch (entry == null ? null : entry.Color)
            {
                case "lightBlue": return "#6FA8DC";
                case "lightGreen": return "#7BC47F";
                case "lightOrange": return "#F2A65A";
                case "lightGray": return "#A0A0A0";
                case "lightYellow": return "#E6C34A";
                case "lightTeal": return "#4DB6AC";
                case "lightPink": return "#E57FA3";
                case "lightBrown": return "#B08968";
                case "lightRed": return "#E06666";
                default: return "#5B8DEF";
            }
        }

        internal static void ApplyRemote(PlannerItem item, MicrosoftEvent e, GoogleCalendarSetting calendar)
        {
            // A blank subject shows as the localised untitled text.
            item.Title = string.IsNullOrWhiteSpace(e.Subject) ? MinenixLocalization.T("google.untitled") : e.Subject;
            item.ExternalProvider = "microsoft";
            item.GoogleCalendarId = calendar.Id;
            item.GoogleCalendarName = calendar.Name;
            item.GoogleCalendarColor = calendar.Color;
            // Items from a calendar the user has not made editable are marked read-only.
            item.GoogleReadOnly = !calendar.Editable;
            item.GoogleRecurringEventId = string.IsNullOrWhiteSpace(e.SeriesMasterId) ? null : e.SeriesMasterId;
            item.GoogleEventType = null;
            item.GoogleTaskEvent = false;
            // Either the anniversary category or "", depending on whether the event carries that
            // category.
            item.RemoteColorToken = CategoryToken(e);
            Dictionary<string, string> marks = MarksOf(e);
            string marked = MinenixEventMarks.Category(marks);
            // Uses the marks' category if present, else the item's current one. Holiday calendars
            // force "holiday", and any value that is not a valid slot falls back to "personal".
            string category = marked ?? item.Category;
            item.Category = ExternalCalendar.IsHolidayCalendar(calendar.Id, calendar.Name)
                ? "holiday"
                : CategoryIds.IsSlot(category) ? category : "personal";
            // Notes come from the body as plain text, because the event reads send the text Prefer
            // header. Blank bodies become null.
            item.Notes = e.Body == null ? null : TrimBody(e.Body.Content);
            item.AllDay = e.IsAllDay;
            // ParseTime throws on a blank or unreadable time, and the exception aborts the whole
            // pass.
            item.Start = ParseTime(e.Start, e.IsAllDay);
            item.End = ParseTime(e.End, e.IsAllDay);
            // Marked events get the planner's own fields back from the marks. An unmarked event
            // that the planner does not manage becomes a to-do when it has a time, and a plain
            // entry when it is all-day.
            if (marks != null)
            {
                MinenixEventMarks.Apply(item, marks, false);
            }
            else if (!item.MinenixManaged)
            {
                item.IsTodo = !item.AllDay;
            }
            // -1 means no reminder. Otherwise the minutes go through
            // GoogleCalendar.NormalizeReminderMinutes together with the all-day flag.
            item.ReminderMinutes = e.IsReminderOn ? GoogleCalendar.NormalizeReminderMinutes(e.ReminderMinutesBeforeStart, item.AllDay) : -1;
            item.ReminderConfigured = true;
        }

        internal static List<string> CategoriesFor(PlannerItem item, bool permitted)
        {
            // Only anniversary copies get a category, and only while the category permission is
            // held; all other cases return null.
            if (!permitted || item == null || !item.AnniversaryRemoteCopy)
            {
                return null;
            }
            return new List<string> { AnniversaryCategory };
        }

        internal static string CategoryToken(MicrosoftEvent e)
        {
            // Any other category list, including other categories, maps to the empty token.
            if (e == null || e.Categories == null || !e.Categories.Contains(AnniversaryCategory))
            {
                return "";
            }
            return AnniversaryCategory;
        }

        internal static string NearestCategoryColor(string hex)
        {
            // If the closest entry is at index 3, the result is "preset3". A negative index falls
            // back to "preset8".
            int index = MinenixColorDistance.Nearest(hex, CategoryPresets);
            return index >= 0 ? "preset" + index.ToString(CultureInfo.InvariantCulture) : "preset8";
        }

        public static async Task EnsureAnniversaryCategoryAsync(string hex)
        {
            // Without the mailbox-settings grant the master category list cannot be written, so
            // this returns quietly.
            if (!HasCategoryPermission)
            {
                return;
            }
            await EnsureToken();
            string color = NearestCategoryColor(hex);
            // The master list is read once. A category with this name (any case) is created if
            // absent or recoloured if its preset differs; nothing is ever deleted.
            MicrosoftCategoryPage page = await Send<MicrosoftCategoryPage>(HttpMethod.Get, Graph + "/me/outlook/masterCategories", null, false);
            MicrosoftCategory existing = page == null || page.Value == null
                ? null
                : page.Value.FirstOrDefault(x => string.Equals(x.DisplayName, AnniversaryCategory, StringComparison.OrdinalIgnoreCase));
            if (existing == null)
            {
                await Send<MicrosoftCategory>(HttpMethod.Post, Graph + "/me/outlook/masterCategories",
                    Write(new MicrosoftCategory { DisplayName = AnniversaryCategory, Color = color }), false);
            }
            else if (!string.Equals(existing.Color, color, StringComparison.OrdinalIgnoreCase))
            {
                // Only the colour is patched, so the existing name and id stay as they are.
                await Send<MicrosoftCategory>(new HttpMethod("PATCH"), Graph + "/me/outlook/masterCategories/" + E(existing.Id),
                    Write(new MicrosoftCategory { Color = color }), false);
            }
        }

        internal static Dictionary<string, string> MarksOf(MicrosoftEvent e)
        {
            if (e == null || e.ExtendedProperties == null)
            {
                return null;
            }
            // A missing property, or an event read without the expansion, gives null, and
            // ApplyRemote then treats the event as unmarked.
            MicrosoftExtendedProperty property = e.ExtendedProperties.FirstOrDefault(x =>
                x != null && string.Equals(x.Id, MarksPropertyId, StringComparison.OrdinalIgnoreCase));
            return property == null ? null : MinenixEventMarks.Decode(property.Value);
        }

        internal static string TrimBody(string content)
        {
            if (string.IsNullOrWhiteSpace(content))
            {
                return null;
            }
            // Line endings are normalised to "\n" and outer whitespace is removed, so unchanged
            // notes compare equal after a round trip.
            return content.Replace("\r\n", "\n").Trim();
        }

        internal static DateTime ParseTime(MicrosoftDateTime value, bool allDay)
        {
            string text = value == null ? null : value.DateTime;
            DateTime parsed;
            // Both missing and unparseable text throw. The message includes the text, or "null".
            if (string.IsNullOrWhiteSpace(text) || !DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed))
            {
                throw new InvalidOperationException("Microsoft event time is missing: " + (text ?? "null"));
            }
            // All-day times keep only the date, with no zone conversion, so the day does not shift
            // across time zones.
            if (allDay)
            {
                return parsed.Date;
            }
            string zone = value.TimeZone;
            // No zone, or "UTC", means the text is UTC and is shifted to local time. For example,
            // 09:00 shows as 11:00 on a machine two hours ahead.
            if (string.IsNullOrWhiteSpace(zone) || string.Equals(zone, "UTC", StringComparison.OrdinalIgnoreCase))
            {
                return DateTime.SpecifyKind(parsed, DateTimeKind.Utc).ToLocalTime();
            }
            try
            {
                // A named zone is converted from that system zone to local time. An unknown or
                // invalid zone id falls back to reading the time as UTC.
                return TimeZoneInfo.ConvertTime(DateTime.SpecifyKind(parsed, DateTimeKind.Unspecified),
                    TimeZoneInfo.FindSystemTimeZoneById(zone), TimeZoneInfo.Local);
            }
            catch (TimeZoneNotFoundException)
            {
                return DateTime.SpecifyKind(parsed, DateTimeKind.Utc).ToLocalTime();
            }
            catch (InvalidTimeZoneException)
            {
                return DateTime.SpecifyKind(parsed, DateTimeKind.Utc).ToLocalTime();
            }
        }

        internal static string EventJson(PlannerItem item, string timeZoneId, bool includeTimes, bool includeRecurrence)
        {
            // Marks are written on every create and patch, so the event always carries the item's
            // current planner fields. ReminderMinutes below zero turns the reminder off, and the
            // minutes sent are clamped at 0.
            MicrosoftEventWrite body = new MicrosoftEventWrite
            {
                Subject = item.Title ?? "",
                Body = new MicrosoftBody { ContentType = "text", Content = item.Notes ?? "" },
                IsReminderOn = item.ReminderMinutes >= 0,
                ReminderMinutesBeforeStart = Math.Max(0, item.ReminderMinutes),
                ExtendedProperties = new List<MicrosoftExtendedProperty>
                {
                    new MicrosoftExtendedProperty { Id = MarksPropertyId, Value = MinenixEventMarks.Encode(MinenixEventMarks.Write(item)) }
                },
                Categories = CategoriesFor(item, HasCategoryPermission)
            };
            // With includeTimes false, start, end and the all-day flag stay unset.
            // UpsertSeriesAsync uses this to patch a series master without moving it.
            if (includeTimes)
            {
                body.IsAllDay = item.AllDay;
                if (item.AllDay)
                {
                    // The all-day end is exclusive. An end on or before the start day becomes the
                    // next day, so a one-day item on the 5th is sent as midnight of the 5th to
                    // midnight of the 6th, in the local zone.
                    DateTime end = item.End.Date <= item.Start.Date ? item.Start.Date.AddDays(1) : item.End.Date;
                    body.Start = new MicrosoftDateTime { DateTime = item.Start.Date.ToString("yyyy-MM-dd'T'00:00:00", CultureInfo.InvariantCulture), TimeZone = timeZoneId };
                    body.End = new MicrosoftDateTime { DateTime = end.ToString("yyyy-MM-dd'T'00:00:00", CultureInfo.InvariantCulture), TimeZone = timeZoneId };
                }
                else
                {
                    // Timed items are sent as local wall-clock times tagged with the local zone
                    // id, not converted to UTC.
                    body.Start = new MicrosoftDateTime { DateTime = item.Start.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture), TimeZone = timeZoneId };
                    body.End = new MicrosoftDateTime { DateTime = item.End.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture), TimeZone = timeZoneId };
                }
            }
            if (includeRecurrence)
            {
                body.Recurrence = RecurrenceFor(item, timeZoneId);
            }
            return Write(body);
        }

        internal static MicrosoftRecurrence RecurrenceFor(PlannerItem item, string timeZoneId)
        {
            string frequency = item.RecurrenceFrequency;
            if (string.IsNullOrWhiteSpace(frequency))
            {
                return null;
            }
            // A daily rule in weekdays mode cannot be expressed as a daily pattern. It is sent as
            // weekly Monday to Friday with interval 1.
            bool weekdays = frequency == "daily" && item.RecurrenceMode == "weekdays";
            MicrosoftRecurrencePattern pattern = new MicrosoftRecurrencePattern
            {
                Interval = weekdays ? 1 : RecurrenceService.IntervalOf(item)
            };
            Tuple<string, string> nth;
            if (weekdays)
            {
                pattern.Type = "weekly";
                pattern.FirstDayOfWeek = "sunday";
                pattern.DaysOfWeek = new List<string> { "monday", "tuesday", "wednesday", "thursday", "friday" };
            }
            else if (frequency == "daily")
            {
                pattern.Type = "daily";
            }
            else if (frequency == "weekly")
            {
                pattern.Type = "weekly";
                pattern.FirstDayOfWeek = "sunday";
                // Day codes map to Graph names: "MO,WE,MO" gives monday and wednesday. Unknown
                // codes are dropped, and if none remain the start date's weekday is used.
                List<string> days = (item.RecurrenceDays ?? "").Split(',')
                    .Select(DayName)
                    .Where(x => x != null)
                    .Distinct()
                    .ToList();
                pattern.DaysOfWeek = days.Count > 0 ? days : new List<string> { DayNames[(int)item.Start.DayOfWeek] };
            }
            else if (frequency == "monthly" && item.RecurrenceMode == "monthly_nth" && (nth = NthParts(item.RecurrenceDays)) != null)
            {
                pattern.Type = "relativeMonthly";
                pattern.DaysOfWeek = new List<string> { nth.Item2 };
                pattern.Index = nth.Item1;
            }
            else if (frequency == "monthly")
            {
                pattern.Type = "absoluteMonthly";
                pattern.DayOfMonth = item.Start.Day;
            }
            else if (frequency == "yearly" && item.RecurrenceMode == "yearly_nth" && (nth = NthParts(item.RecurrenceDays)) != null)
            {
                pattern.Type = "relativeYearly";
                pattern.DaysOfWeek = new List<string> { nth.Item2 };
                pattern.Index = nth.Item1;
                pattern.Month = item.Start.Month;
            }
            else if (frequency == "yearly")
            {
                pattern.Type = "absoluteYearly";
                pattern.DayOfMonth = item.Start.Day;
                pattern.Month = item.Start.Month;
            }
            else
            {
                // An unknown frequency sends no recurrence at all.
                return null;
            }

            MicrosoftRecurrenceRange range = new MicrosoftRecurrenceRange
            {
                StartDate = item.Start.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                RecurrenceTimeZone = timeZoneId
            };
            // A count wins over an end date. An end date counts only if it falls after the start
            // day; otherwise the series has no end.
            if (item.RecurrenceCount > 0)
            {
                range.Type = "numbered";
                range.NumberOfOccurrences = item.RecurrenceCount;
            }
            else if (item.RecurrenceUntil > item.Start.Date)
            {
                range.Type = "endDate";
                range.EndDate = item.RecurrenceUntil.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            }
            else
            {
                range.Type = "noEnd";
            }
            return new MicrosoftRecurrence { Pattern = pattern, Range = range };
        }

        /// <summary>
        /// Flattens a rule into one comparable string, e.g.
        /// "GRAPH:v2;TYPE=weekly;INTERVAL=1;DAYS=monday;...". UpsertSeriesAsync compares this with
        /// the copy on the item to see whether the server's rule changed since it was read.
        /// </summary>
        internal static string RecurrenceText(MicrosoftRecurrence recurrence)
        {
            if (recurrence == null || recurrence.Pattern == null)
            {
                return null;
            }
            MicrosoftRecurrencePattern pattern = recurrence.Pattern;
            MicrosoftRecurrenceRange range = recurrence.Range;
            string days = pattern.DaysOfWeek == null ? "" : string.Join(",", pattern.DaysOfWeek.ToArray());
            List<string> parts = new List<string> { "GRAPH:v2", "TYPE=" + pattern.Type };
            parts.Add("INTERVAL=" + (pattern.Interval.HasValue ? pattern.Interval.Value.ToString(CultureInfo.InvariantCulture) : ""));
            parts.Add("DAYS=" + days);
            parts.Add("FIRSTDAY=" + pattern.FirstDayOfWeek);
            parts.Add("INDEX=" + pattern.Index);
            parts.Add("DAYOFMONTH=" + (pattern.DayOfMonth.HasValue ? pattern.DayOfMonth.Value.ToString(CultureInfo.InvariantCulture) : ""));
            parts.Add("MONTH=" + (pattern.Month.HasValue ? pattern.Month.Value.ToString(CultureInfo.InvariantCulture) : ""));
            parts.Add("RANGE=" + (range == null ? "" : (range.Type ?? "")));
            parts.Add("FROM=" + (range == null ? "" : (range.StartDate ?? "")));
            parts.Add("UNTIL=" + (range == null ? "" : (range.EndDate ?? "")));
            parts.Add("COUNT=" + (range == null || !range.NumberOfOccurrences.HasValue ? "" : range.NumberOfOccurrences.Value.ToString(CultureInfo.InvariantCulture)));
            parts.Add("TZ=" + (range == null ? "" : (range.RecurrenceTimeZone ?? "")));
            return string.Join(";", parts.ToArray());
        }

        internal static bool ApplyRecurrence(MicrosoftRecurrence recurrence, PlannerItem item)
        {
            if (recurrence == null || recurrence.Pattern == null || item == null)
            {
                return false;
            }
            MicrosoftRecurrencePattern pattern = recurrence.Pattern;
            // A missing interval means 1. Values outside 1 to 999 reject the rule.
            int interval = pattern.Interval.HasValue ? pattern.Interval.Value : 1;
            if (interval < 1 || interval > 999)
            {
                return false;
            }
            // Names are trimmed and lower-cased, so "Monday " matches DayNames.
            List<string> days = pattern.DaysOfWeek == null
                ? new List<string>()
                : pattern.DaysOfWeek.Select(x => (x ?? "").Trim().ToLowerInvariant()).ToList();
            string frequency;
            string mode;
            string codes = null;
            switch ((pattern.Type ?? "").Trim())
            {
                case "daily":
                    frequency = "daily";
                    mode = "daily";
                    break;
                case "weekly":
                    // A weekly pattern with no days cannot be represented, so it is rejected.
                    if (days.Count == 0)
                    {
                        return false;
                    }
                    // Exactly Monday to Friday, in any order, turns back into daily weekdays,
                    // reversing what RecurrenceFor sends.
                    if (days.Count == 5 && new[] { "monday", "tuesday", "wednesday", "thursday", "friday" }.All(days.Contains))
                    {
                        frequency = "daily";
                        mode = "weekdays";
                    }
                    else
                    {
                        // One unknown day name rejects the whole rule rather than dropping that
                        // day.
                        List<string> dayCodes = days.Select(DayCodeOf).ToList();
                        if (dayCodes.Any(x => x == null))
                        {
                            return false;
                        }
                        frequency = "weekly";
                        mode = "weekly";
                        codes = string.Join(",", dayCodes);
                    }
                    break;
                // Date-based monthly and yearly rules carry no codes; the day, and for yearly the
                // month, come from the item's start.
                case "absoluteMonthly":
                    frequency = "monthly";
                    mode = "monthly_date";
                    break;
                case "relativeMonthly":
                    // Relative patterns need exactly one day and an index NthCode knows.
                    codes = NthCode(pattern.Index, days);
                    if (codes == null)
                    {
                        return false;
                    }
                    frequency = "monthly";
                    mode = "monthly_nth";
                    break;
                case "absoluteYearly":
                    frequency = "yearly";
                    mode = "yearly_date";
                    break;
                case "relativeYearly":
                    codes = NthCode(pattern.Index, days);
                    if (codes == null)
                    {
                        return false;
                    }
                    frequency = "yearly";
                    mode = "yearly_nth";
                    break;
                default:
                    return false;
            }

            // No range means no end, and "numbered" without a number gives count 0. An unreadable
            // end date, or any other non-blank range type, rejects the rule.
            int count = 0;
            DateTime until = DateTime.MinValue;
            MicrosoftRecurrenceRange range = recurrence.Range;
            if (range != null)
            {
                string rangeType = (range.Type ?? "").Trim();
                if (rangeType == "numbered")
                {
                    count = range.NumberOfOccurrences.HasValue ? range.NumberOfOccurrences.Value : 0;
                }
                else if (rangeType == "endDate")
                {
                    DateTime end;
                    if (!DateTime.TryParseExact(range.EndDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out end))
                    {
                        return false;
                    }
                    until = end.Date;
                }
                else if (rangeType != "noEnd" && !string.IsNullOrWhiteSpace(rangeType))
                {
                    return false;
                }
            }
            // Fields are written only after every check has passed, so a rejected rule leaves the
            // item untouched for the caller to clear.
            item.RecurrenceFrequency = frequency;
            item.RecurrenceMode = mode;
            item.RecurrenceDays = codes;
            item.RecurrenceCount = count;
            item.RecurrenceUntil = until;
            // Weekdays mode always stores interval 1, whatever the weekly pattern said.
            item.RecurrenceInterval = mode == "weekdays" ? 1 : interval;
            return true;
        }

        private static string DayCodeOf(string name)
        {
            // Converts a name to its DayNames index, then to the DayOfWeek with that value, then
            // to RecurrenceService's code; an unknown name gives null.
            int index = Array.IndexOf(DayNames, (name ?? "").Trim().ToLowerInvariant());
            return index >= 0 ? RecurrenceService.DayCode((DayOfWeek)index) : null;
        }

        private static string NthCode(string index, List<string> days)
        {
            // Relative patterns with several days have no single nth code, so they are rejected.
            if (days.Count != 1)
            {
                return null;
            }
            string code = DayCodeOf(days[0]);
            if (code == null)
            {
                return null;
            }
            // "second" with tuesday gives "2" followed by tuesday's day code, and "last" gives
            // "-1". This is the form NthParts reads back.
            switch ((index ?? "").Trim())
            {
                case "first": return "1" + code;
                case "second": return "2" + code;
                case "third": return "3" + code;
                case "fourth": return "4" + code;
                case "last": return "-1" + code;
                default: return null;
            }
        }

        private static async Task ReadSeriesRulesAsync(string calendarId, List<PlannerItem> local, bool forceSeriesRules)
        {
            // Groups this calendar's occurrences by series master. A series qualifies if any
            // occurrence needs its rule and, outside forced passes, its earlier read did not fail.
            // Series read longest ago come first, and at most 40 (300 when forced) are read, so
            // large calendars catch up over several passes.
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
                MicrosoftEvent master;
                try
                {
                    // One GET per series, selecting only the id and the recurrence.
                    master = await Send<MicrosoftEvent>(HttpMethod.Get, Graph + "/me/events/" + E(series.Key) + "?$select=id,recurrence", null, false);
                }
                catch (Exception error)
                {
                    // A failed read is remembered and logged, and the pass moves on to the next
                    // series instead of failing.
                    seriesRuleFailed.Add(series.Key);
                    ErrorLog.Write("Read Microsoft recurrence rule", error, "series " + ErrorLog.Tag(series.Key));
                    continue;
                }
                // A master without a rule changes nothing, and its read time stays as it was.
                if (master != null && master.Recurrence != null)
                {
                    string rule = RecurrenceText(master.Recurrence);
                    DateTime readAt = DateTime.UtcNow;
                    foreach (PlannerItem item in series)
                    {
                        // Every occurrence gets the raw rule text. It also gets either the
                        // translated fields or, for a pattern the planner cannot express, cleared
                        // recurrence fields, and all share one read time.
                        item.RemoteRecurrenceRule = rule;
                        if (!ApplyRecurrence(master.Recurrence, item))
                        {
                            RecurrenceService.ClearFields(item);
                        }
                        item.SeriesRuleReadAt = readAt;
                    }
                }
            }
        }

        private static string DayName(string code)
        {
            // The reverse of DayCodeOf, for the two-letter codes stored in RecurrenceDays;
            // anything else gives null.
            switch ((code ?? "").Trim())
            {
                case "SU": return "sunday";
                case "MO": return "monday";
                case "TU": return "tuesday";
                case "WE": return "wednesday";
                case "TH": return "thursday";
                case "FR": return "friday";
                case "SA": return "saturday";
                default: return null;
            }
        }

        internal static Tuple<string, string> NthParts(string value)
        {
            // The last two characters are the day code and the rest a signed number: "-1FR" gives
            // (last, friday) and "3MO" gives (third, monday). 5 is also read as last; 0, 6 or an
            // unknown day gives null. At least three characters are needed so that a number is
            // present.
            if (string.IsNullOrWhiteSpace(value) || value.Length < 3)
            {
                return null;
            }
            string day = DayName(value.Substring(value.Length - 2));
            int number;
            if (day == null || !int.TryParse(value.Substring(0, value.Length - 2), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out number))
            {
                return null;
            }
            string index;
            switch (number)
            {
                case 1: index = "first"; break;
                case 2: index = "second"; break;
                case 3: index = "third"; break;
                case 4: index = "fourth"; break;
                case -1:
                case 5: index = "last"; break;
                default: return null;
            }
            return Tuple.Create(index, day);
        }

        public static async Task UpsertAsync(PlannerItem item)
        {
            await EnsureToken();
            // The local system zone id goes with every time, so Graph reads the times as
            // wall-clock times in this zone.
            string timeZoneId = TimeZoneInfo.Local.Id;
            if (string.IsNullOrWhiteSpace(item.GoogleEventId))
            {
                // Without a calendar id, the event is created in the account's default calendar.
                string url = string.IsNullOrWhiteSpace(item.GoogleCalendarId)
                    ? Graph + "/me/events"
                    : Graph + "/me/calendars/" + E(item.GoogleCalendarId) + "/events";
                // A create key, when present, becomes the event's transactionId, which Graph uses
                // to avoid creating a duplicate if the same POST is repeated. The key is cleared
                // once the create has succeeded.
                MicrosoftEvent created = await Send<MicrosoftEvent>(HttpMethod.Post, url,
                    WithTransactionId(EventJson(item, timeZoneId, true, true), item.RemoteCreateKey), false);
                item.GoogleEventId = created.Id;
            }
            else
            {
                // Updates patch the event or occurrence itself. Recurrence is included only for
                // items not tied to a series, so editing one occurrence never rewrites the series
                // rule.
                await Send<MicrosoftEvent>(new HttpMethod("PATCH"), Graph + "/me/events/" + E(item.GoogleEventId),
                    EventJson(item, timeZoneId, true, string.IsNullOrWhiteSpace(item.GoogleRecurringEventId)), false);
            }
            // From here on the item counts as planner-managed, which ApplyRemote uses when an
            // event comes back without marks.
            item.ExternalProvider = "microsoft";
            item.MinenixManaged = true;
            item.PendingGoogleSync = false;
            item.RemoteCreateKey = null;
        }

        private static string WithTransactionId(string json, string createKey)
        {
            if (string.IsNullOrWhiteSpace(createKey))
            {
                return json;
            }
            // Round-trips the JSON through the write type so the transaction id can be added
            // without rebuilding the body.
            MicrosoftEventWrite body = Read<MicrosoftEventWrite>(json);
            body.TransactionId = "minenix-" + createKey;
            return Write(body);
        }

        public static async Task UpsertSeriesAsync(PlannerItem item)
        {
            // An item that is not in a series is handled as a single event.
            if (string.IsNullOrWhiteSpace(item.GoogleRecurringEventId))
            {
                await UpsertAsync(item);
                return;
            }
            await EnsureToken();
            string timeZoneId = TimeZoneInfo.Local.Id;
            string url = Graph + "/me/events/" + E(item.GoogleRecurringEventId);
            // Built without times, so patching the master changes the rule, title, notes and marks
            // but not the series' start or end time.
            MicrosoftEventWrite body = Read<MicrosoftEventWrite>(EventJson(item, timeZoneId, false, true));
            if (body.Recurrence != null && body.Recurrence.Range != null)
            {
                // The range start is taken from the server's master, so the series does not move
                // to this occurrence's date. If the master has no usable range, no rule is sent at
                // all.
                MicrosoftEvent master = await Send<MicrosoftEvent>(HttpMethod.Get, url + "?$select=recurrence", null, false);
                if (master != null && master.Recurrence != null && master.Recurrence.Range != null
                    && !string.IsNullOrWhiteSpace(master.Recurrence.Range.StartDate))
                {
                    body.Recurrence.Range.StartDate = master.Recurrence.Range.StartDate;
                }
                else
                {
                    body.Recurrence = null;
                }
                if (body.Recurrence != null)
                {
                    // If the server's rule differs from the copy read earlier, another change
                    // happened meanwhile. The upload of the rule is skipped, logged and flagged,
                    // and the read time is reset so the next pass reads the new rule first.
                    string remoteRule = RecurrenceText(master.Recurrence);
                    if (RecurrenceService.RemoteRuleChanged(item.RemoteRecurrenceRule, remoteRule))
                    {
                        ErrorLog.Write("Skip series rule upload", new InvalidOperationException("remote recurrence changed since last read"),
                            "series " + ErrorLog.Tag(item.GoogleRecurringEventId));
                        body.Recurrence = null;
                        RecurrenceService.LastUploadSkippedRecurrence = true;
                        item.SeriesRuleReadAt = default(DateTime);
                    }
                    else if (string.IsNullOrWhiteSpace(item.RemoteRecurrenceRule) && remoteRule != null)
                    {
                        // With no earlier copy there is nothing to compare against, so the
                        // server's current text is stored for next time.
                        item.RemoteRecurrenceRule = remoteRule;
                    }
                }
            }
            // Sent even when the rule was dropped, so title, notes and marks still reach the
            // series.
            await Send<MicrosoftEvent>(new HttpMethod("PATCH"), url, Write(body), false);
            item.PendingGoogleSync = false;
        }

        public static async Task DeleteAsync(PlannerItem item, bool wholeSeries)
        {
            // An item that was never uploaded has nothing to delete remotely.
            if (string.IsNullOrWhiteSpace(item.GoogleEventId))
            {
                return;
            }
            await EnsureToken();
            // A whole-series delete targets the master, which takes every occurrence with it.
            // Otherwise only this event or occurrence goes.
            string eventId = wholeSeries && !string.IsNullOrWhiteSpace(item.GoogleRecurringEventId)
                ? item.GoogleRecurringEventId
                : item.GoogleEventId;
            try
            {
                await Send<object>(HttpMethod.Delete, Graph + "/me/events/" + E(eventId), null, false);
            }
            catch (InvalidOperationException error)
            {
                // An event that is already gone counts as deleted, so repeating a delete does not
                // fail.
                if (!IsAlreadyDeleted(error))
                {
                    throw;
                }
            }
        }

        public static async Task<bool?> EventExistsAsync(string eventId)
        {
            // A blank id cannot be checked, so the answer is unknown rather than false.
            if (string.IsNullOrWhiteSpace(eventId))
            {
                return null;
            }
            try
            {
                await EnsureToken();
                MicrosoftEvent remote = await Send<MicrosoftEvent>(HttpMethod.Get, Graph + "/me/events/" + E(eventId) + "?$select=id,isCancelled", null, false);
                // A cancelled event is treated the same as a missing one.
                return remote != null && !remote.IsCancelled;
            }
            catch (InvalidOperationException error)
            {
                // Not found gives false. Any other failure is logged and gives null, so the caller
                // does not read a network error as a deletion.
                if (IsAlreadyDeleted(error))
                {
                    return false;
                }
                ErrorLog.Write("Check Microsoft event", error, null);
                return null;
            }
            catch (Exception error)
            {
                ErrorLog.Write("Check Microsoft event", error, null);
                return null;
            }
        }

        internal static bool IsAlreadyDeleted(Exception error)
        {
            // The status from RemoteApiException is checked first: 404 or 410 means gone, and any
            // other known status means not gone. With no status (0), the message is searched for
            // Graph's not-found code or the "HTTP 404/410" text that Send's error format produces.
            int status = RemoteApiException.StatusOf(error);
            if (status == 404 || status == 410)
            {
                return true;
            }
            if (status != 0)
            {
                return false;
            }
            string message = error == null ? null : error.Message;
            return !string.IsNullOrWhiteSpace(message)
                   && (message.IndexOf("ErrorItemNotFound", StringComparison.OrdinalIgnoreCase) >= 0
                       || message.IndexOf("HTTP 404", StringComparison.OrdinalIgnoreCase) >= 0
                       || message.IndexOf("HTTP 410", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        public static async Task TrimSeriesBeforeAsync(PlannerItem item)
        {
            // A single event has no series to shorten, so it is simply deleted.
            if (string.IsNullOrWhiteSpace(item.GoogleRecurringEventId))
            {
                await DeleteAsync(item, false);
                return;
            }
            await EnsureToken();
            string url = Graph + "/me/events/" + E(item.GoogleRecurringEventId);
            MicrosoftEvent master = await Send<MicrosoftEvent>(HttpMethod.Get, url + "?$select=recurrence", null, false);
            // A master without a rule or range is left unchanged.
            if (master == null || master.Recurrence == null || master.Recurrence.Range == null)
            {
                return;
            }
            MicrosoftRecurrence recurrence = master.Recurrence;
            // Ends the series the day before this occurrence and replaces any count. For an
            // occurrence on the 10th, the end date becomes the 9th, so it and all later
            // occurrences go.
            recurrence.Range.Type = "endDate";
            recurrence.Range.NumberOfOccurrences = null;
            recurrence.Range.EndDate = item.Start.Date.AddDays(-1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            await Send<MicrosoftEvent>(new HttpMethod("PATCH"), url, Write(new MicrosoftEventWrite { Recurrence = recurrence }), false);
        }

        private static async Task EnsureToken()
        {
            // The cached token is reused while it has more than a minute left. With 30 seconds
            // left, it is refreshed first.
            if (!string.IsNullOrWhiteSpace(accessToken) && expiresAt > DateTime.UtcNow.AddMinutes(1))
            {
                return;
            }
            if (!IsConfigured)
            {
                throw new ExternalProviderSetupException(MinenixLocalization.T("microsoft.notRegistered"));
            }
            if (!IsConnected)
            {
                throw new InvalidOperationException(Branded("google.notConnected"));
            }
            // The refresh scope follows the stored grant through HasCategoryPermission.
            // LoadRefreshToken is reached only when the token file exists.
            MicrosoftToken token = await TokenRequest(RefreshBody(LoadRefreshToken(), HasCategoryPermission));
            // A refresh token that comes back replaces the stored one. If none comes back, the old
            // one stays.
            if (!string.IsNullOrWhiteSpace(token.RefreshToken))
            {
                SaveRefreshToken(token.RefreshToken);
            }
            SetAccessToken(token);
        }

        private static async Task<MicrosoftToken> TokenRequest(string body)
        {
            string response = await RemoteRetry.SendAsync(Http,
                () => new HttpRequestMessage(HttpMethod.Post, ServiceOrigin.Of("https://login.microsoftonline.com/" + Tenant + "/oauth2/v2.0/token"))
                {
                    Content = new StringContent(body, Encoding.UTF8, "application/x-www-form-urlencoded")
                },
                (int status, string reason, string responseBody) =>
                {
                    // On failure, the OAuth error body becomes "code: description" for the
                    // message; the log gets only the status and code.
                    MicrosoftToken failed = Read<MicrosoftToken>(responseBody);
                    string message = (failed.Error ?? "unknown_error") + ": " + (failed.ErrorDescription ?? Branded("google.signInFailed"));
                    ErrorLog.Write("Microsoft OAuth token request", new InvalidOperationException(message),
                        "HTTP " + status.ToString(CultureInfo.InvariantCulture) + " · " + (failed.Error ?? "unknown_error"));
                    return message;
                });
            return Read<MicrosoftToken>(response);
        }

        private static async Task<T> Send<T>(HttpMethod method, string url, string json, bool textBody)
        {
            string response = await RemoteRetry.SendAsync(Http,
                () =>
                {
                    HttpRequestMessage request = new HttpRequestMessage(method, url);
                    // The header is built inside the factory, so every attempt sends whatever
                    // token is current at that moment.
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                    if (textBody)
                    {
                        // Asks Graph for event bodies as plain text. Only the event reads set
                        // textBody.
                        request.Headers.TryAddWithoutValidation("Prefer", "outlook.body-content-type=\"text\"");
                    }
                    if (json != null)
                    {
                        request.Content = new StringContent(json, Encoding.UTF8, "application/json");
                    }
                    return request;
                },
                (int status, string reason, string body) => "HTTP " + status.ToString() + " " + reason + " · " + body);
            // Typed as object, or with an empty body such as a DELETE reply, the result is
            // default(T) and nothing is parsed.
            if (typeof(T) == typeof(object) || string.IsNullOrWhiteSpace(response))
            {
                return default(T);
            }
            return Read<T>(response);
        }

        private static async Task<List<MicrosoftCalendarEntry>> ReadCalendarsAsync()
        {
            List<MicrosoftCalendarEntry> result = new List<MicrosoftCalendarEntry>();
            HashSet<string> seen = new HashSet<string>();
            string url = Graph + "/me/calendars?$top=100&$select=id,name,color,hexColor,isDefaultCalendar,canEdit";
            while (!string.IsNullOrWhiteSpace(url))
            {
                // A next link that was already followed means the paging is going in circles. That
                // is reported instead of reading forever.
                if (!seen.Add(url))
                {
                    throw new InvalidOperationException(Branded("google.calendarPageLoop"));
                }
                MicrosoftCalendarPage page = await Send<MicrosoftCalendarPage>(HttpMethod.Get, url, null, false);
                if (page != null && page.Value != null)
                {
                    result.AddRange(page.Value);
                }
                url = page == null ? null : page.NextLink;
            }
            return result;
        }

        internal static string CalendarViewUrl(string calendarId, DateTime fromUtc, DateTime toUtc)
        {
            return CalendarViewUrl(calendarId, fromUtc, toUtc, true);
        }

        internal static string CalendarViewUrl(string calendarId, DateTime fromUtc, DateTime toUtc, bool withMarks)
        {
            // calendarView returns recurring series as single occurrences within the window, 500
            // per page. The marks expansion is the part that can be refused.
            return Graph + "/me/calendars/" + E(calendarId) + "/calendarView?startDateTime="
                   + E(fromUtc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture))
                   + "&endDateTime=" + E(toUtc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture))
                   + "&$top=500&$select=id,subject,body,start,end,isAllDay,isCancelled,type,seriesMasterId,isReminderOn,reminderMinutesBeforeStart,categories"
                   + (withMarks ? "&$expand=singleValueExtendedProperties($filter=id%20eq%20'" + E(MarksPropertyId) + "')" : "");
        }

        private static async Task<List<MicrosoftEvent>> ReadEventsAsync(string calendarId, DateTime fromUtc, DateTime toUtc)
        {
            InvalidOperationException marksError;
            try
            {
                return await ReadEventsAsync(CalendarViewUrl(calendarId, fromUtc, toUtc, true));
            }
            catch (InvalidOperationException error)
            {
                // Only an "HTTP 400" message, the prefix Send's error format gives, triggers the
                // fallback. The calendar is then read again without marks and the pass is flagged
                // in LastSyncMissedMarks.
                if (error.Message == null || !error.Message.StartsWith("HTTP 400", StringComparison.Ordinal))
                {
                    throw;
                }
                marksError = error;
            }
            ErrorLog.Write("Microsoft calendar marks unavailable", marksError, "calendar " + ErrorLog.Tag(calendarId));
            LastSyncMissedMarks = true;
            return await ReadEventsAsync(CalendarViewUrl(calendarId, fromUtc, toUtc, false));
        }

        private static async Task<List<MicrosoftEvent>> ReadEventsAsync(string firstUrl)
        {
            List<MicrosoftEvent> result = new List<MicrosoftEvent>();
            HashSet<string> seen = new HashSet<string>();
            string url = firstUrl;
            while (!string.IsNullOrWhiteSpace(url))
            {
                if (!seen.Add(url))
                {
                    throw new InvalidOperationException(Branded("google.eventPageLoop"));
                }
                // Pages are asked for with text bodies, which TrimBody and ApplyRemote rely on.
                MicrosoftEventPage page = await Send<MicrosoftEventPage>(HttpMethod.Get, url, null, true);
                if (page != null && page.Value != null)
                {
                    result.AddRange(page.Value);
                }
                url = page == null ? null : page.NextLink;
            }
            return result;
        }

        private static bool InSyncRange(DateTime value)
        {
            return OAuthLoopback.InSyncRange(value);
        }

        private static void SetAccessToken(MicrosoftToken token)
        {
            accessToken = token.AccessToken;
            // At least 60 seconds of life is assumed, even for a missing or tiny expires_in. With
            // EnsureToken's one-minute margin, such a token is refreshed on the very next call.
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
            // The app data folder may not exist yet on first sign-in, so it is created before
            // writing.
            Directory.CreateDirectory(Path.GetDirectoryName(TokenPath));
            File.WriteAllBytes(TokenPath, Protect(value));
        }

        private static string LoadRefreshToken()
        {
            // Throws if the file is missing or cannot be unprotected. EnsureToken checks
            // IsConnected before calling this.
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
