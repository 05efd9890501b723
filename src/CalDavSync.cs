/*
 * Keeps local planner items and the CalDAV calendars of one account kind in step, both ways.
 * SyncWithAsync first uploads pending local items through UpsertWithAsync. It then lists every
 * remote calendar, skips those whose saved sync tag still matches, and fetches changed resources
 * in batches that Merge turns into local items. Edits to a resource that already exists go through
 * EditAsync, which reads the resource, unfolds its iCalendar lines, lets PatchOccurrence,
 * DeleteOccurrence, TrimFrom or PatchBlock rewrite them, and writes the result back conditioned on
 * the ETag. Occurrence ids are the series href, then '#', then the local start in OccurrenceStamp
 * form; ResourceOf and OriginalOf split them back apart. AnniversaryKind and LastUploadFailures
 * are static state shared by every caller.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace FamilyPlanner {
    static class CalDavSync {
        /// <summary>
        /// Calendar keys are kind + '|' + href. TryParseKey splits at the first separator, so an
        /// href that itself contains '|' still round-trips.
        /// </summary>
        const char KeySeparator = '|';
        /// <summary>
        /// These properties are replaced only when PatchBlock rewrites times; otherwise the
        /// server's own lines stay.
        /// </summary>
        static readonly string[] TimeNames = new string[] { "DTSTART", "DTEND", "DURATION" };
        /// <summary>
        /// PatchBlock always drops these properties, plus any line named X-MINENIX-*, and writes
        /// fresh values from the item; every other property is kept as the server sent it.
        /// </summary>
        static readonly string[] OwnedNames = new string[] { "DTSTAMP", "SUMMARY", "DESCRIPTION", "LAST-MODIFIED" };
        /// <summary>
        /// When the synced kind equals this value, the sync-tag shortcut is skipped, so that kind's
        /// calendars are listed and compared on every sync.
        /// </summary>
        internal static string AnniversaryKind = null;
        /// <summary>
        /// Number of hrefs per FetchEventsAsync call; for example, 120 changed hrefs are fetched as
        /// 50, 50 and 20.
        /// </summary>
        const int FetchBatch = 50;
        /// <summary>
        /// Increased once per failed upload in SyncWithAsync and never reset inside this class.
        /// </summary>
        internal static int LastUploadFailures = 0;
        /// <summary>
        /// Minute precision, so occurrence ids carry no seconds; OriginalIn adds them back from the
        /// master DTSTART.
        /// </summary>
        const string OccurrenceStamp = "yyyyMMdd'T'HHmm";

        /// <summary>
        /// For example, kind "x" and href "/cal/" give "x|/cal/".
        /// </summary>
        internal static string CalendarKey(string kind, string href) { return kind + KeySeparator + href; }

        /// <summary>
        /// Returns false for an empty key, a key with no separator or one at position 0, an unknown
        /// kind prefix, or an empty href. For "x|", kind and href are still assigned before the
        /// false result.
        /// </summary>
        internal static bool TryParseKey(string key, out string kind, out string href) {
            kind = null; href = null;
            if (string.IsNullOrEmpty(key)) { return false; }
            int i = key.IndexOf(KeySeparator);
            if (i <= 0 || !CalDavAccounts.IsKind(key.Substring(0, i))) { return false; }
            kind = key.Substring(0, i); href = key.Substring(i + 1);
            return href.Length > 0;
        }

        /// <summary>
        /// An ExternalProvider that is a known kind wins, lower-cased. Any other non-blank provider
        /// means the item is not CalDAV (null). A blank provider falls back to the kind prefix of
        /// the calendar key.
        /// </summary>
        internal static string KindOf(PlannerItem item) {
            if (item == null) { return null; }
            if (CalDavAccounts.IsKind(item.ExternalProvider)) { return item.ExternalProvider.ToLowerInvariant(); }
            if (!string.IsNullOrWhiteSpace(item.ExternalProvider)) { return null; }
            string k, h;
            return TryParseKey(item.GoogleCalendarId, out k, out h) ? k : null;
        }

        /// <summary>
        /// Same rule as the item overload, applied to Provider and Id.
        /// </summary>
        internal static string KindOf(GoogleCalendarSetting source) {
            if (source == null) { return null; }
            if (CalDavAccounts.IsKind(source.Provider)) { return source.Provider.ToLowerInvariant(); }
            if (!string.IsNullOrWhiteSpace(source.Provider)) { return null; }
            string k, h;
            return TryParseKey(source.Id, out k, out h) ? k : null;
        }

        /// <summary>
        /// The caller owns and disposes the client. This throws with a localized message when no
        /// account is stored for the kind.
        /// </summary>
        static CalDavClient Open(string kind) {
            CalDavAccount account = CalDavAccounts.Get(kind);
            if (account == null) { throw new InvalidOperationException(ExternalCalendar.BrandFor(kind, MinenixLocalization.T("google.notConnected"))); }
            return new CalDavClient(account.Server, account.User, account.Password);
        }

        /// <summary>
        /// Credentials are checked by listing calendars before anything is saved, so a failed or
        /// empty listing stores nothing. For "icloud" every whitespace character is removed from
        /// the password ("abcd efgh" becomes "abcdefgh"); other kinds only trim. Returns the number
        /// of calendars found.
        /// </summary>
        internal static async Task<int> ConnectAsync(string kind, string server, string user, string password) {
            string serverUrl = CalDavClient.Normalize(server);
            string name = (user ?? "").Trim();
            string code = kind == "icloud" ? new string((password ?? "").Where(x => !char.IsWhiteSpace(x)).ToArray()) : (password ?? "").Trim();
            List<CalDavCalendar> list;
            using (CalDavClient client = new CalDavClient(serverUrl, name, code)) {
                list = await client.ListCalendarsAsync();
            }
            if (list.Count == 0) { throw new InvalidOperationException(MinenixLocalization.T("caldav.noCalendars")); }
            CalDavAccounts.Save(new CalDavAccount { Kind = kind, Server = serverUrl, User = name, Password = code });
            return list.Count;
        }

        internal static async Task<List<GoogleCalendarSetting>> SyncAsync(string kind, List<PlannerItem> local, List<GoogleCalendarSetting> saved) {
            using (CalDavClient client = Open(kind)) {
                return await SyncWithAsync(client, kind, local, saved, DateTime.Today);
            }
        }

        /// <summary>
        /// Changes local in place (adding, updating and removing items) and returns one new setting
        /// per remote calendar, in server order. Upload runs first so that the download pass sees
        /// the server state after local changes. today is a parameter so the window and the sync
        /// tag depend only on it.
        /// </summary>
        internal static async Task<List<GoogleCalendarSetting>> SyncWithAsync(CalDavClient client, string kind, List<PlannerItem> local, List<GoogleCalendarSetting> saved, DateTime today) {
            // Pending means an item of this kind with a calendar key that was either never
            // uploaded or is flagged for upload.
            IEnumerable<PlannerItem> pending = local.Where(x => KindOf(x) == kind && !string.IsNullOrWhiteSpace(x.GoogleCalendarId) && (string.IsNullOrWhiteSpace(x.GoogleEventId) || x.PendingGoogleSync)).ToList();
            // Calendar keys whose saved sync tag must not be trusted this run, which forces a full
            // listing for them.
            HashSet<string> refreshed = new HashSet<string>(StringComparer.Ordinal);
            foreach (PlannerItem item in pending) {
                // Uploaded items on a holiday calendar are not sent. Their flag is cleared and
                // their ETag dropped, so the listing below refetches them and the server copy
                // replaces the local edit.
                if (ExternalCalendar.IsHolidayCalendar(saved == null ? null : saved.FirstOrDefault(x => x.Id == item.GoogleCalendarId)) && !string.IsNullOrWhiteSpace(item.GoogleEventId)) {
                    item.PendingGoogleSync = false;
                    item.RemoteETag = null;
                    refreshed.Add(item.GoogleCalendarId);
                    continue;
                }
                try {
                    await UpsertWithAsync(client, kind, item);
                    item.PendingGoogleSync = false;
                } catch (CalDavRangeException e) {
                    ErrorLog.Write("Upload CalDAV event (range override)", e);
                    item.PendingGoogleSync = false;
                    string resource = ResourceOf(item);
                    foreach (PlannerItem other in local.Where(x => x.GoogleCalendarId == item.GoogleCalendarId && ResourceOf(x) == resource)) {
                        other.RemoteETag = null;
                    }
                    refreshed.Add(item.GoogleCalendarId);
                } catch (Exception e) {
                    // A rejected login aborts the whole sync. Any other error keeps the item
                    // pending, counts a failure and moves on to the next item.
                    if (CalDavClient.IsLoginRejected(e)) { throw; }
                    ErrorLog.Write("Upload CalDAV event", e);
                    item.PendingGoogleSync = true;
                    LastUploadFailures++;
                }
            }
            // The window runs from one year back to two years ahead. Recurring series are expanded
            // only inside it, and deletions below are limited to it.
            DateTime from = today.AddYears(-1), to = today.AddYears(2);
            List<GoogleCalendarSetting> result = new List<GoogleCalendarSetting>();
            List<CalDavCalendar> calendars = await client.ListCalendarsAsync();
            // An account that lists no calendars is an error rather than a sync that would remove
            // every calendar setting.
            if (calendars.Count == 0) { throw new InvalidOperationException(MinenixLocalization.T("caldav.noCalendars")); }
            foreach (CalDavCalendar calendar in calendars) {
                string key = CalDavSync.CalendarKey(kind, calendar.Href);
                GoogleCalendarSetting known = saved == null ? null : saved.FirstOrDefault(x => x.Id == key);
                string color = CalDavSync.HexColor(calendar.Color);
                bool holiday = ExternalCalendar.IsHolidayCalendar(key, calendar.DisplayName);
                // Color, Visible, Listed and Editable keep the saved choices. New calendars are
                // visible and listed, coloured from the server or the fallback. Editable needs a
                // writable server calendar that is not a holiday calendar and that the user has
                // not turned off.
                GoogleCalendarSetting source = new GoogleCalendarSetting { Id = key, Name = calendar.DisplayName, Provider = kind, Primary = false, Color = known != null ? known.Color : (color ?? "#2563EB"), OriginalColor = color, AccessRole = calendar.ReadOnly ? "reader" : "owner", Visible = known == null || known.Visible, Listed = known == null || known.Listed, Editable = !calendar.ReadOnly && !holiday && (known == null || known.Editable) };
                result.Add(source);
                // The tag joins the CTag with today's yyyyMMdd (CTag "42" gives "42@" plus the
                // date), so even an unchanged calendar is listed again once a day while the window
                // moves.
                string tag = string.IsNullOrWhiteSpace(calendar.CTag) ? null : calendar.CTag + "@" + today.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
                // The shortcut needs a tag equal to the saved one, a kind other than
                // AnniversaryKind, no forced refresh, and no pending item on this calendar; it
                // then only refreshes display fields.
                if (tag != null && known != null && known.SyncTag == tag && kind != AnniversaryKind && !refreshed.Contains(key) && !local.Any(x => x.GoogleCalendarId == key && x.PendingGoogleSync)) {
                    source.SyncTag = tag;
                    foreach (PlannerItem item in local.Where(x => x.GoogleCalendarId == key)) {
                        item.GoogleCalendarName = source.Name;
                        item.GoogleCalendarColor = source.Color;
                        // RemoteRangeLocked, set by an earlier Merge, keeps items after a RANGE
                        // override read-only.
                        if (!source.Editable || item.RemoteRangeLocked) { item.GoogleReadOnly = true; }
                        if (holiday) { item.Category = "holiday"; }
                    }
                    continue;
                }
                // The listing gives hrefs and ETags; bodies are fetched only for changed entries.
                List<CalDavEntry> entries = await client.ListEventsAsync(calendar.Href, from.ToUniversalTime(), to.ToUniversalTime());
                // Every href the server lists in the window, used below to find items deleted on
                // the server.
                HashSet<string> present = new HashSet<string>(entries.Select(x => x.Href), StringComparer.Ordinal);
                List<PlannerItem> mine = local.Where(x => x.GoogleCalendarId == key).ToList();
                if (holiday) {
                    foreach (PlannerItem item in mine) { item.Category = "holiday"; item.GoogleReadOnly = true; }
                }
                Dictionary<string, string> knownETags = new Dictionary<string, string>(StringComparer.Ordinal);
                // Keyed by resource, so all occurrences of one series share one entry. Items with
                // no ETag (after EditAsync or a recurring upload) are missing, so their resource
                // is always refetched.
                foreach (PlannerItem item in mine.Where(x => !string.IsNullOrEmpty(x.RemoteETag))) { knownETags[ResourceOf(item)] = item.RemoteETag; }
                // Changed means the server gave no ETag, the href is unknown locally, or the ETag
                // differs.
                IEnumerable<CalDavEntry> changed = entries.Where(x => string.IsNullOrEmpty(x.ETag) || !knownETags.TryGetValue(x.Href, out string seen) || seen != x.ETag);
                List<string> hrefs = changed.Select(x => x.Href).ToList();
                HashSet<string> merged = new HashSet<string>(StringComparer.Ordinal);
                for (int i = 0; i < hrefs.Count; i += FetchBatch) {
                    foreach (CalDavEntry body in await client.FetchEventsAsync(calendar.Href, hrefs.Skip(i).Take(FetchBatch))) {
                        // Merge returns false for an empty body or one with no readable events;
                        // such hrefs leave the calendar incomplete.
                        if (CalDavSync.Merge(local, kind, source, body, from, to)) { merged.Add(body.Href); }
                    }
                }
                // The tag is saved only when every changed href was merged; otherwise it is
                // cleared and the next sync lists the calendar again.
                bool complete = hrefs.All(merged.Contains);
                // Removes items that are uploaded, not pending, start inside the window, and whose
                // resource the server no longer lists. Pending items and items outside the window
                // survive.
                local.RemoveAll(x => x.GoogleCalendarId == key && !x.PendingGoogleSync && !string.IsNullOrWhiteSpace(x.GoogleEventId) && x.Start >= from && x.Start < to && !present.Contains(ResourceOf(x)));
                foreach (PlannerItem item in local.Where(x => x.GoogleCalendarId == key)) {
                    item.GoogleCalendarName = source.Name;
                    item.GoogleCalendarColor = source.Color;
                    if (!source.Editable) { item.GoogleReadOnly = true; }
                    if (holiday) { item.Category = "holiday"; item.GoogleReadOnly = true; }
                }
                // A missing CTag leaves the tag null, which also keeps the shortcut from applying
                // next time.
                source.SyncTag = complete ? tag : null;
            }
            return result;
        }

        /// <summary>
        /// Turns one iCalendar resource into local items. Returns true when the resource is
        /// handled, including when it is left alone because a local item is pending, and false when
        /// nothing can be read.
        /// </summary>
        static bool Merge(List<PlannerItem> local, string kind, GoogleCalendarSetting calendar, CalDavEntry body, DateTime from, DateTime to) {
            if (body == null || string.IsNullOrWhiteSpace(body.Ics)) { return false; }
            string[] lines = body.Ics.Replace("\r\n", "\n").Split('\n');
            List<PlannerItem> mine = local.Where(x => x.GoogleCalendarId == calendar.Id && ResourceOf(x) == body.Href).ToList();
            // Pending local edits win: nothing is overwritten and the resource still counts as
            // merged.
            if (mine.Any(x => x.PendingGoogleSync)) { return true; }
            List<Tuple<PlannerItem, Dictionary<string, string>>> events = CalendarExchangeService.ReadIcsEvents(lines);
            if (events.Count == 0) { return false; }
            // The resource is treated as a series when any component has RRULE or RECURRENCE-ID.
            bool recurring = events.Any(x => x.Item2.ContainsKey("RRULE") || x.Item2.ContainsKey("RECURRENCE-ID"));
            // The master is the first component without RECURRENCE-ID; a resource holding only
            // overrides uses its first component.
            Tuple<PlannerItem, Dictionary<string, string>> master = events.FirstOrDefault(x => !x.Item2.ContainsKey("RECURRENCE-ID")) ?? events[0];
            // Maps each override to its original start, so a moved occurrence keeps the id of its
            // original slot.
            Dictionary<PlannerItem, DateTime> recurrenceIdFor = new Dictionary<PlannerItem, DateTime>();
            foreach (Tuple<PlannerItem, Dictionary<string, string>> part in events) {
                string recurrenceId;
                if (part.Item2.TryGetValue("RECURRENCE-ID", out recurrenceId)) {
                    string recurrenceTimeZone;
                    part.Item2.TryGetValue("RECURRENCE-ID;TZID", out recurrenceTimeZone);
                    DateTime id;
                    if (CalendarExchangeService.TryIcsDate(recurrenceId, recurrenceTimeZone, out id)) { recurrenceIdFor[part.Item1] = id; }
                }
            }
            // Cancelled overrides are left out of the expansion.
            HashSet<PlannerItem> cancelled = new HashSet<PlannerItem>(events.Where(x => x.Item2.ContainsKey("RECURRENCE-ID") && string.Equals((x.Item2.ContainsKey("STATUS") ? x.Item2["STATUS"] : "").Trim(), "CANCELLED", StringComparison.OrdinalIgnoreCase)).Select(x => x.Item1));
            List<PlannerItem> occurrences;
            // A cancelled master yields no occurrences, so every local item of the resource is
            // removed below.
            if (!string.Equals((master.Item2.ContainsKey("STATUS") ? master.Item2["STATUS"] : "").Trim(), "CANCELLED", StringComparison.OrdinalIgnoreCase)) {
                occurrences = !recurring ? new List<PlannerItem> { master.Item1 } : SubscriptionRecurrence.Expand(events, from, to).Where(x => !cancelled.Contains(x)).ToList();
            } else {
                occurrences = new List<PlannerItem>();
            }
            string rule;
            if (!master.Item2.TryGetValue("RRULE", out rule)) { rule = null; }
            HashSet<PlannerItem> keep = new HashSet<PlannerItem>();
            // The earliest RANGE override start; occurrences from one minute before it onward
            // become read-only.
            DateTime? rangeLocked = recurring ? RangeStart(body.Ics) : null;
            // Occurrences outside years 1900–9998 are skipped.
            foreach (PlannerItem remote in occurrences.Where(x => x != null && x.Start.Year >= 1900 && x.Start.Year <= 9998)) {
                DateTime original;
                DateTime at = recurrenceIdFor.TryGetValue(remote, out original) ? original : remote.Start;
                // For example, an occurrence originally at 09:30 gets href + "#" + its yyyyMMdd +
                // "T0930". A single event uses the bare href.
                string eventId = recurring ? body.Href + "#" + at.ToString(OccurrenceStamp, CultureInfo.InvariantCulture) : body.Href;
                PlannerItem item = mine.FirstOrDefault(x => x.GoogleEventId == eventId);
                // Unmatched occurrences become new local items with a fresh Guid id.
                if (item == null) { item = new PlannerItem { Id = Guid.NewGuid().ToString(), SnoozeUntil = new DateTime(2000, 1, 1) }; local.Add(item); }
                keep.Add(item);
                Apply(item, remote, master.Item2, kind, calendar, body, eventId, recurring, rule);
                item.RemoteRangeLocked = rangeLocked.HasValue && at >= rangeLocked.Value.AddMinutes(-1);
                if (item.RemoteRangeLocked) { item.GoogleReadOnly = true; }
            }
            // Local items of this resource that no current occurrence matched are removed,
            // including those the expansion no longer reaches.
            foreach (PlannerItem extra in mine.Where(x => !keep.Contains(x))) { local.Remove(extra); }
            return true;
        }

        /// <summary>
        /// Overwrites the local item from one remote occurrence. A category is taken from
        /// X-MINENIX-CATEGORY-ID only when IsSlot accepts it, else "personal". A configured remote
        /// reminder wins; otherwise a local configured reminder stays and an unconfigured one
        /// becomes -1. Local recurrence fields are cleared because the series lives on the server;
        /// RemoteRecurrenceRule keeps the master RRULE with an "RRULE:" prefix.
        /// </summary>
        static void Apply(PlannerItem item, PlannerItem remote, Dictionary<string, string> marks, string kind, GoogleCalendarSetting calendar, CalDavEntry body, string eventId, bool recurring, string rule) {
            item.ExternalProvider = kind;
            item.GoogleCalendarId = calendar.Id;
            item.GoogleCalendarName = calendar.Name;
            item.GoogleCalendarColor = calendar.Color;
            item.GoogleEventId = eventId;
            item.GoogleRecurringEventId = recurring ? body.Href : null;
            item.RemoteETag = body.ETag;
            item.GoogleReadOnly = !calendar.Editable;
            item.CreatedInMinenix = false;
            item.PendingGoogleSync = false;
            item.Title = string.IsNullOrWhiteSpace(remote.Title) ? MinenixLocalization.T("google.untitled") : remote.Title;
            item.Notes = remote.Notes;
            item.Start = remote.Start;
            item.End = remote.End;
            item.AllDay = remote.AllDay;
            string category;
            item.Category = marks != null && marks.TryGetValue("X-MINENIX-CATEGORY-ID", out category) && CategoryIds.IsSlot(category) ? category : "personal";
            item.IsTodo = remote.IsTodo;
            item.Completed = remote.Completed;
            item.Important = remote.Important;
            item.ShowDday = remote.ShowDday;
            if (remote.ReminderConfigured) { item.ReminderMinutes = remote.ReminderMinutes; item.ReminderConfigured = true; }
            else if (!item.ReminderConfigured) { item.ReminderMinutes = -1; }
            item.AnniversaryType = null;
            item.AnniversaryLunar = false;
            ApplyAnniversaryMarks(item, marks);
            item.RecurrenceFrequency = null; item.RecurrenceMode = null; item.RecurrenceDays = null;
            item.RemoteRecurrenceRule = recurring && rule != null ? "RRULE:" + rule : null;
            item.RecurrenceUntil = item.Start; item.RecurrenceCount = 0; item.SeriesId = null;
        }

        static string HashedName(string id) {
            using (SHA256 sha = SHA256.Create()) {
                // The value is the first 32 hex characters of the SHA-256 of the id, with a
                // "minenix-" prefix, which gives a stable name for any id.
                return "minenix-" + BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(id ?? ""))).Replace("-", "").Substring(0, 32).ToLowerInvariant();
            }
        }

        /// <summary>
        /// Returns the UID value of the first VEVENT, or null when there is none or the lines
        /// cannot be split into events (Events throws InvalidOperationException, caught here).
        /// </summary>
        static string UidOf(string ics) {
            try {
                List<string> lines = Unfold(ics ?? "");
                List<Tuple<int, int>> events = Events(lines);
                if (events.Count == 0) { return null; }
                string line = Prop(lines, events[0], "UID");
                return line == null ? null : ValueOf(line);
            } catch (InvalidOperationException) { return null; }
        }

        /// <summary>
        /// Keeps letters, digits and '-', up to 64 characters; for example, "a1_b2" gives "a1b2".
        /// When nothing remains, the hashed name is used.
        /// </summary>
        static string ResourceName(string id) {
            string name = new string((id ?? "").Where(c => char.IsLetterOrDigit(c) || c == '-').Take(64).ToArray());
            return name.Length > 0 ? name : HashedName(id);
        }

        /// <summary>
        /// The series href when known, else the event id up to its first '#'; "/cal/a.ics#…T0930"
        /// gives "/cal/a.ics".
        /// </summary>
        static string ResourceOf(PlannerItem item) {
            if (!string.IsNullOrWhiteSpace(item.GoogleRecurringEventId)) { return item.GoogleRecurringEventId; }
            string eventId = item.GoogleEventId ?? "";
            int i = eventId.IndexOf('#');
            return i < 0 ? eventId : eventId.Substring(0, i);
        }

        internal static async Task UpsertAsync(string kind, PlannerItem item) {
            using (CalDavClient client = Open(kind)) {
                await UpsertWithAsync(client, kind, item);
            }
        }

        /// <summary>
        /// Three paths: an occurrence of a server series is patched inside its series resource; an
        /// item with no event id is created first; every item then ends in a GET, patch and
        /// conditional PUT of its own resource.
        /// </summary>
        internal static async Task UpsertWithAsync(CalDavClient client, string kind, PlannerItem item) {
            string calendarHref;
            string givenKind;
            // The item's calendar key must parse and name this same kind.
            if (!TryParseKey(item.GoogleCalendarId, out givenKind, out calendarHref) || givenKind != kind) { throw new InvalidOperationException("CalDAV calendar key expected: " + ErrorLog.Tag(item.GoogleCalendarId)); }
            item.ExternalProvider = kind;
            if (!string.IsNullOrWhiteSpace(item.GoogleRecurringEventId)) {
                await EditAsync(client, item, delegate(List<string> lines) { PatchOccurrence(lines, item); });
                return;
            }
            if (string.IsNullOrWhiteSpace(item.GoogleEventId)) {
                bool recurring = !string.IsNullOrWhiteSpace(item.RecurrenceFrequency);
                // The UID is always the hashed form. The resource name tries the readable id
                // first, then the hash; Distinct drops the second try when both are equal.
                string uid = HashedName(item.Id) + "@minenix.example";
                string firstName = ResourceName(item.Id);
                string legacyUid = firstName + "@minenix.example";
                foreach (string name in new string[] { firstName, HashedName(item.Id) }.Distinct()) {
                    // The name is resolved against the calendar href, so ".../cal/" plus "abc.ics"
                    // gives ".../cal/abc.ics"; new Uri requires the calendar href to be absolute.
                    string href = new Uri(new Uri(calendarHref), name + ".ics").AbsoluteUri;
                    // A skeleton with only UID and, for a series, the RRULE; Patch adds stamps,
                    // times, summary and the X-MINENIX-* lines.
                    string fresh = "BEGIN:VCALENDAR\r\nVERSION:2.0\r\nPRODID:-//MINENIX//Calendar 2.2//KO\r\nBEGIN:VEVENT\r\nUID:" + uid + "\r\n" + (recurring ? RecurrenceService.GoogleRecurrenceRule(item) + "\r\n" : "") + "END:VEVENT\r\nEND:VCALENDAR\r\n";
                    try {
                        // A recurring item keeps no ETag, so the next sync refetches the resource
                        // and expands its occurrences.
                        string etag = await client.PutAsync(href, Patch(fresh, item), null);
                        item.RemoteETag = recurring ? null : etag;
                        item.GoogleEventId = href;
                        return;
                    } catch (Exception e) when (CalDavClient.IsConflict(e)) {
                        CalDavEntry taken = await client.GetAsync(href);
                        string other = UidOf(taken.Ics);
                        if (other == uid || (name == firstName && other == legacyUid)) { item.GoogleEventId = href; break; }
                    }
                }
                // Both names are held by other events.
                if (string.IsNullOrWhiteSpace(item.GoogleEventId)) { throw new InvalidOperationException("CalDAV resource name taken by another event: " + ErrorLog.Tag(item.Id)); }
            }
            // Also reached right after adopting a conflicting href. A server copy without an ETag
            // is written with ReplaceAsync instead of a conditional PUT.
            CalDavEntry current = await client.GetAsync(item.GoogleEventId);
            string body = Patch(current.Ics, item);
            item.RemoteETag = string.IsNullOrEmpty(current.ETag) ? await client.ReplaceAsync(item.GoogleEventId, body) : await client.PutAsync(item.GoogleEventId, body, current.ETag);
        }

        internal static async Task UpsertSeriesAsync(string kind, PlannerItem item) {
            using (CalDavClient client = Open(kind)) {
                await UpsertSeriesWithAsync(client, kind, item);
            }
        }

        /// <summary>
        /// Items without a series id use the plain upsert. Otherwise the master block is patched
        /// with withTimes false, so the series keeps its times and only text and flags change.
        /// </summary>
        internal static async Task UpsertSeriesWithAsync(CalDavClient client, string kind, PlannerItem item) {
            if (string.IsNullOrWhiteSpace(item.GoogleRecurringEventId)) {
                await UpsertWithAsync(client, kind, item);
                return;
            }
            item.ExternalProvider = kind;
            await EditAsync(client, item, delegate(List<string> lines) { PatchBlock(lines, Master(lines), item, false); });
        }

        internal static async Task DeleteAsync(string kind, PlannerItem item, bool wholeSeries) {
            using (CalDavClient client = Open(kind)) {
                await DeleteWithAsync(client, item, wholeSeries);
            }
        }

        /// <summary>
        /// A single event is deleted with its known ETag. A whole series is deleted by series href
        /// without an ETag. One occurrence becomes an EXDATE through EditAsync.
        /// </summary>
        internal static async Task DeleteWithAsync(CalDavClient client, PlannerItem item, bool wholeSeries) {
            if (string.IsNullOrWhiteSpace(item.GoogleEventId)) { return; }
            string etag = string.IsNullOrWhiteSpace(item.RemoteETag) ? null : item.RemoteETag;
            // An occurrence id names its series before the '#', also when the item does not carry
            // the series id (a journal record keeps only the event id).
            int hash = item.GoogleEventId.IndexOf('#');
            if (hash > 0 && string.IsNullOrWhiteSpace(item.GoogleRecurringEventId)) { item.GoogleRecurringEventId = item.GoogleEventId.Substring(0, hash); }
            if (string.IsNullOrWhiteSpace(item.GoogleRecurringEventId)) { await client.DeleteAsync(item.GoogleEventId, etag); return; }
            if (wholeSeries) { await client.DeleteAsync(item.GoogleRecurringEventId, null); return; }
            await EditAsync(client, item, delegate(List<string> lines) { DeleteOccurrence(lines, item); });
        }

        internal static async Task TrimSeriesBeforeAsync(string kind, PlannerItem item) {
            using (CalDavClient client = Open(kind)) {
                await TrimWithAsync(client, item);
            }
        }

        /// <summary>
        /// Ends the series before this occurrence; an item that is not part of a series is simply
        /// deleted.
        /// </summary>
        internal static async Task TrimWithAsync(CalDavClient client, PlannerItem item) {
            if (string.IsNullOrWhiteSpace(item.GoogleRecurringEventId)) { await DeleteWithAsync(client, item, false); return; }
            await EditAsync(client, item, delegate(List<string> lines) { TrimFrom(lines, item); });
        }

        /// <summary>
        /// Read-modify-write of the series resource, with a conditional PUT when the server sent an
        /// ETag. The item's ETag is cleared because the whole series changed and the next sync must
        /// refetch every occurrence.
        /// </summary>
        static async Task EditAsync(CalDavClient client, PlannerItem item, Action<List<string>> change) {
            string href = item.GoogleRecurringEventId;
            CalDavEntry current = await client.GetAsync(href);
            List<string> lines = Unfold(current.Ics);
            change(lines);
            string body = Join(lines);
            if (string.IsNullOrEmpty(current.ETag)) { await client.ReplaceAsync(href, body); }
            else { await client.PutAsync(href, body, current.ETag); }
            item.RemoteETag = null;
        }

        /// <summary>
        /// Returns true when found, false when the server reports the event deleted, and null for a
        /// blank id or any other error, which is logged. Occurrence ids are checked through their
        /// series href.
        /// </summary>
        internal static async Task<bool?> ExistsAsync(string kind, string eventId) {
            if (string.IsNullOrWhiteSpace(eventId)) { return null; }
            int hash = eventId.IndexOf('#');
            try { using (CalDavClient client = Open(kind)) { await client.GetAsync(hash < 0 ? eventId : eventId.Substring(0, hash)); } return true; }
            catch (Exception e) { if (CalDavClient.IsAlreadyDeleted(e)) { return false; } ErrorLog.Write("Check CalDAV event", e); return null; }
        }

        /// <summary>
        /// "#RRGGBBAA" is cut to "#RRGGBB", so "#ff0000ff" gives "#FF0000"; any other form gives
        /// null.
        /// </summary>
        static string HexColor(string value) {
            string hex = (value ?? "").Trim();
            if (hex.Length == 9 && hex[0] == '#') { hex = hex.Substring(0, 7); }
            return hex.Length == 7 && hex[0] == '#' && hex.Skip(1).All(Uri.IsHexDigit) ? hex.ToUpperInvariant() : null;
        }

        /// <summary>
        /// Parses the stamp after the last '#'; throws when there is none or it does not parse.
        /// </summary>
        static DateTime OriginalOf(PlannerItem item) {
            string eventId = item.GoogleEventId ?? "";
            int hash = eventId.LastIndexOf('#');
            DateTime date;
            if (hash < 0 || !DateTime.TryParseExact(eventId.Substring(hash + 1), OccurrenceStamp, CultureInfo.InvariantCulture, DateTimeStyles.None, out date)) { throw new InvalidOperationException("CalDAV occurrence id expected: " + ErrorLog.Tag(eventId)); }
            return date;
        }

        /// <summary>
        /// Adds the seconds of a timed master DTSTART, which the id stamp lacks; a master at
        /// 09:30:15 turns an id of 09:30 into 09:30:15. Date-only masters are left as they are.
        /// </summary>
        static DateTime OriginalIn(List<string> lines, PlannerItem item) {
            DateTime original = OriginalOf(item);
            string masterStart = Prop(lines, Master(lines), "DTSTART");
            DateTime seconds;
            if (masterStart != null && ValueOf(masterStart).Length > 8 && CalendarExchangeService.TryIcsDate(ValueOf(masterStart), ParamOf(masterStart, "TZID"), out seconds)) { original = original.AddSeconds(seconds.Second); }
            return original;
        }

        /// <summary>
        /// Returns the (BEGIN, END) line indexes of each VEVENT. Throws when one is unterminated or
        /// there are none, so callers never see an empty list.
        /// </summary>
        static List<Tuple<int, int>> Events(List<string> lines) {
            List<Tuple<int, int>> result = new List<Tuple<int, int>>();
            for (int i = 0; i < lines.Count; i++) {
                if (!lines[i].Equals("BEGIN:VEVENT", StringComparison.OrdinalIgnoreCase)) { continue; }
                int end = lines.FindIndex(i, x => x.Equals("END:VEVENT", StringComparison.OrdinalIgnoreCase));
                if (end < 0) { throw new InvalidOperationException("END:VEVENT expected"); }
                result.Add(Tuple.Create(i, end)); i = end;
            }
            if (result.Count == 0) { throw new InvalidOperationException("VEVENT expected"); }
            return result;
        }

        static Tuple<int, int> Master(List<string> lines) {
            List<Tuple<int, int>> events = Events(lines);
            return events.FirstOrDefault(x => Prop(lines, x, "RECURRENCE-ID") == null) ?? events[0];
        }

        /// <summary>
        /// Returns the whole first matching line at the top level of the block, skipping nested
        /// components such as alarms; names compare case-insensitively.
        /// </summary>
        static string Prop(List<string> lines, Tuple<int, int> block, string name) {
            int nested = 0;
            for (int i = block.Item1 + 1; i < block.Item2; i++) {
                string line = lines[i];
                if (line.StartsWith("BEGIN:", StringComparison.OrdinalIgnoreCase)) { nested++; continue; }
                if (line.StartsWith("END:", StringComparison.OrdinalIgnoreCase)) { nested--; continue; }
                if (nested == 0 && NameOf(line).Equals(name, StringComparison.OrdinalIgnoreCase)) { return line; }
            }
            return null;
        }

        /// <summary>
        /// The property name is the text before the first ':' or ';'.
        /// </summary>
        static string NameOf(string line) { return line.Split(new char[] { ':', ';' })[0].Trim(); }

        static string ValueOf(string line) { int colon = line.IndexOf(':'); return colon < 0 ? "" : line.Substring(colon + 1).Trim(); }

        /// <summary>
        /// Reads a parameter from between the name and the first ':', stripping quotes;
        /// "DTSTART;TZID=\"Asia/Seoul\":..." gives Asia/Seoul.
        /// </summary>
        static string ParamOf(string line, string name) {
            int colon = line.IndexOf(':');
            foreach (string part in (colon < 0 ? line : line.Substring(0, colon)).Split(';').Skip(1)) {
                if (part.StartsWith(name + "=", StringComparison.OrdinalIgnoreCase)) { return part.Substring(name.Length + 1).Trim('"'); }
            }
            return null;
        }

        /// <summary>
        /// Writes a local time in the same form as the master DTSTART: a date for a date-only
        /// master, UTC for a 'Z' master, a bare local stamp for a floating master, and for a TZID
        /// master the time converted from the local zone into that zone.
        /// </summary>
        static string OccurrenceLine(string name, string masterStart, DateTime original) {
            string value = ValueOf(masterStart);
            if (value.Length == 8) { return name + ";VALUE=DATE:" + original.ToString("yyyyMMdd", CultureInfo.InvariantCulture); }
            if (value.EndsWith("Z", StringComparison.OrdinalIgnoreCase)) { return name + ":" + Utc(original); }
            string tz = ParamOf(masterStart, "TZID");
            if (tz == null) { return name + ":" + original.ToString("yyyyMMdd'T'HHmmss", CultureInfo.InvariantCulture); }
            DateTime local;
            TimeZoneInfo zone = CalendarExchangeService.IcsStartClock(value, tz, out local);
            // When IcsStartClock finds no zone, the local time is written unchanged under the
            // TZID.
            DateTime displayed = zone == null ? original : TimeZoneInfo.ConvertTime(DateTime.SpecifyKind(original, DateTimeKind.Unspecified), TimeZoneInfo.Local, zone);
            return name + ";TZID=" + tz + ":" + displayed.ToString("yyyyMMdd'T'HHmmss", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Date-only values match on the day; timed values match when less than one minute apart.
        /// </summary>
        static bool SameOccurrence(string line, DateTime original) {
            DateTime value;
            if (!CalendarExchangeService.TryIcsDate(ValueOf(line), ParamOf(line, "TZID"), out value)) { return false; }
            return ValueOf(line).Length == 8 ? value.Date == original.Date : Math.Abs((value - original).TotalMinutes) < 1;
        }

        static Tuple<int, int> OccurrenceBlock(List<string> lines, DateTime original) {
            foreach (Tuple<int, int> block in Events(lines)) {
                string id = Prop(lines, block, "RECURRENCE-ID");
                if (id != null && SameOccurrence(id, original)) { return block; }
            }
            return null;
        }

        /// <summary>
        /// The exception reaches the range-override handler in SyncWithAsync.
        /// </summary>
        static void RefuseRangeOverride(List<string> lines, Tuple<int, int> block) {
            string id = block == null ? null : Prop(lines, block, "RECURRENCE-ID");
            if (id != null && !string.IsNullOrEmpty(ParamOf(id, "RANGE"))) { throw new CalDavRangeException(); }
        }

        /// <summary>
        /// Finds the override for the original start or creates one right after the master with the
        /// master UID, a RECURRENCE-ID and the original times, then writes the item's fields, times
        /// included, into it.
        /// </summary>
        static void PatchOccurrence(List<string> lines, PlannerItem item) {
            DateTime original = OriginalIn(lines, item);
            Tuple<int, int> existing = OccurrenceBlock(lines, original);
            RefuseRangeOverride(lines, existing);
            if (existing == null) {
                Tuple<int, int> master = Master(lines);
                string uid = Prop(lines, master, "UID");
                List<string> inserted = new List<string> { "BEGIN:VEVENT" };
                if (uid != null) { inserted.Add(uid); }
                string masterStart = Prop(lines, master, "DTSTART") ?? "";
                inserted.Add(OccurrenceLine("RECURRENCE-ID", masterStart, original));
                inserted.AddRange(OriginalTimeLines(lines, master, masterStart, original));
                inserted.Add("END:VEVENT");
                // The new block starts on the line after the master END. With the master ending at
                // 10 and 5 lines inserted, the block is (11, 15).
                lines.InsertRange(master.Item2 + 1, inserted);
                existing = Tuple.Create(master.Item2 + 1, master.Item2 + inserted.Count);
            }
            PatchBlock(lines, existing, item, true);
        }

        /// <summary>
        /// Yields DTSTART at the original start and DTEND shifted by the master's length; when the
        /// master's end cannot be read, its DURATION line is copied instead. Yields nothing for a
        /// master without DTSTART.
        /// </summary>
        static IEnumerable<string> OriginalTimeLines(List<string> lines, Tuple<int, int> master, string masterStart, DateTime original) {
            if (string.IsNullOrEmpty(masterStart)) { yield break; }
            yield return OccurrenceLine("DTSTART", masterStart, original);
            string end = Prop(lines, master, "DTEND");
            string duration = Prop(lines, master, "DURATION");
            DateTime start, finish;
            if (end != null && CalendarExchangeService.TryIcsDate(ValueOf(masterStart), ParamOf(masterStart, "TZID"), out start) && CalendarExchangeService.TryIcsDate(ValueOf(end), ParamOf(end, "TZID"), out finish)) { yield return OccurrenceLine("DTEND", masterStart, original + (finish - start)); }
            else if (duration != null) { yield return duration; }
        }

        /// <summary>
        /// The earliest RECURRENCE-ID with a RANGE parameter in the whole resource, or null when
        /// there is none.
        /// </summary>
        internal static DateTime? RangeStart(string ics) {
            DateTime? earliest = null;
            foreach (string line in Unfold(ics ?? "")) {
                DateTime date;
                if (!NameOf(line).Equals("RECURRENCE-ID", StringComparison.OrdinalIgnoreCase) || string.IsNullOrEmpty(ParamOf(line, "RANGE")) || !CalendarExchangeService.TryIcsDate(ValueOf(line), ParamOf(line, "TZID"), out date)) { continue; }
                if (!earliest.HasValue || date < earliest.Value) { earliest = date; }
            }
            return earliest;
        }

        /// <summary>
        /// Removes any override for the occurrence and adds an EXDATE in the master's DTSTART form,
        /// placed before the master's first nested component.
        /// </summary>
        static void DeleteOccurrence(List<string> lines, PlannerItem item) {
            DateTime original = OriginalIn(lines, item);
            Tuple<int, int> existing = OccurrenceBlock(lines, original);
            RefuseRangeOverride(lines, existing);
            if (existing != null) { lines.RemoveRange(existing.Item1, existing.Item2 - existing.Item1 + 1); }
            Tuple<int, int> master = Master(lines);
            // The master is looked up again because the removal shifts line indexes.
            lines.Insert(PropertyEnd(lines, master), OccurrenceLine("EXDATE", Prop(lines, master, "DTSTART") ?? "", original));
        }

        /// <summary>
        /// Overrides from one minute before the original onward are removed, in reverse so earlier
        /// indexes stay valid. Each master RRULE then loses COUNT and UNTIL and gets UNTIL just
        /// before the original: the day before for date-only masters, one second before for timed
        /// ones, written floating or else in UTC. For example, "FREQ=DAILY;COUNT=10" becomes
        /// "FREQ=DAILY;UNTIL=...".
        /// </summary>
        static void TrimFrom(List<string> lines, PlannerItem item) {
            DateTime original = OriginalIn(lines, item);
            foreach (Tuple<int, int> block in Events(lines).AsEnumerable().Reverse()) {
                string id = Prop(lines, block, "RECURRENCE-ID");
                DateTime date;
                if (id != null && CalendarExchangeService.TryIcsDate(ValueOf(id), ParamOf(id, "TZID"), out date) && date >= original.AddMinutes(-1)) { lines.RemoveRange(block.Item1, block.Item2 - block.Item1 + 1); }
            }
            Tuple<int, int> master = Master(lines);
            string start = Prop(lines, master, "DTSTART") ?? "";
            string value = ValueOf(start);
            bool dated = value.Length == 8, utc = !dated && value.EndsWith("Z", StringComparison.OrdinalIgnoreCase), floating = !dated && !utc && string.IsNullOrEmpty(ParamOf(start, "TZID"));
            string cut = dated ? original.Date.AddDays(-1).ToString("yyyyMMdd", CultureInfo.InvariantCulture) : (floating ? original.AddSeconds(-1).ToString("yyyyMMdd'T'HHmmss", CultureInfo.InvariantCulture) : Utc(original.AddSeconds(-1)));
            int nested = 0;
            for (int i = master.Item1 + 1; i < master.Item2; i++) {
                if (lines[i].StartsWith("BEGIN:", StringComparison.OrdinalIgnoreCase)) { nested++; continue; }
                if (lines[i].StartsWith("END:", StringComparison.OrdinalIgnoreCase)) { nested--; continue; }
                if (nested != 0 || !NameOf(lines[i]).Equals("RRULE", StringComparison.OrdinalIgnoreCase)) { continue; }
                List<string> parts = ValueOf(lines[i]).Split(';').Where(x => x.Length > 0 && !x.StartsWith("UNTIL=", StringComparison.OrdinalIgnoreCase) && !x.StartsWith("COUNT=", StringComparison.OrdinalIgnoreCase)).ToList();
                parts.Add("UNTIL=" + cut);
                lines[i] = "RRULE:" + string.Join(";", parts);
            }
        }

        /// <summary>
        /// The first nested BEGIN, or the block's END line, so inserted properties stay ahead of
        /// subcomponents.
        /// </summary>
        static int PropertyEnd(List<string> lines, Tuple<int, int> block) {
            for (int i = block.Item1 + 1; i < block.Item2; i++) { if (lines[i].StartsWith("BEGIN:", StringComparison.OrdinalIgnoreCase)) { return i; } }
            return block.Item2;
        }

        internal static string Patch(string ics, PlannerItem item) { List<string> lines = Unfold(ics); PatchBlock(lines, Master(lines), item, true); return Join(lines); }

        /// <summary>
        /// Folds each line, joins with CRLF and ends with a CRLF.
        /// </summary>
        static string Join(List<string> lines) { return string.Join("\r\n", lines.SelectMany(Fold)) + "\r\n"; }

        /// <summary>
        /// Rebuilds the block: owned top-level lines are dropped, all other lines and nested
        /// components stay, and fresh owned lines go before the first nested component or at the
        /// end. Times are not rewritten when they already match, so the server's time form and zone
        /// survive.
        /// </summary>
        static void PatchBlock(List<string> lines, Tuple<int, int> block, PlannerItem item, bool withTimes) {
            if (withTimes && TimesUnchanged(lines, block, item)) { withTimes = false; }
            List<string> result = new List<string>();
            int nested = 0, nameAt = -1;
            foreach (string line in lines.GetRange(block.Item1 + 1, block.Item2 - block.Item1 - 1)) {
                bool open = line.StartsWith("BEGIN:", StringComparison.OrdinalIgnoreCase);
                if (open && nested == 0 && nameAt < 0) { nameAt = result.Count; }
                if (open) { nested++; }
                if (nested > 0 || !Owned(line, withTimes)) { result.Add(line); }
                if (line.StartsWith("END:", StringComparison.OrdinalIgnoreCase) && nested > 0) { nested--; }
            }
            // The block's DTSTART, else the master's, decides the form of rewritten times.
            result.InsertRange(nameAt < 0 ? result.Count : nameAt, OwnedLines(item, withTimes, Prop(lines, block, "DTSTART") ?? Prop(lines, Master(lines), "DTSTART")));
            lines.RemoveRange(block.Item1 + 1, block.Item2 - block.Item1 - 1);
            lines.InsertRange(block.Item1 + 1, result);
        }

        /// <summary>
        /// The server end comes from DTEND, else DURATION, else the start. A zero or negative
        /// length becomes one day or 30 minutes, the same defaults OwnedLines writes, so an item it
        /// wrote compares as unchanged.
        /// </summary>
        static bool TimesUnchanged(List<string> lines, Tuple<int, int> block, PlannerItem item) {
            string startLine = Prop(lines, block, "DTSTART");
            DateTime start, end;
            if (startLine == null || !CalendarExchangeService.TryIcsDate(ValueOf(startLine), ParamOf(startLine, "TZID"), out start)) { return false; }
            string endLine = Prop(lines, block, "DTEND"), duration = Prop(lines, block, "DURATION");
            if (endLine != null) { if (!CalendarExchangeService.TryIcsDate(ValueOf(endLine), ParamOf(endLine, "TZID"), out end)) { return false; } }
            else if (duration != null && CalendarExchangeService.TryDuration(ValueOf(duration), out TimeSpan amount)) { end = start + amount; }
            else { end = start; }
            bool dated = ValueOf(startLine).Length == 8;
            if (end <= start) { end = dated ? start.AddDays(1) : start.AddMinutes(30); }
            if (dated != item.AllDay) { return false; }
            if (!dated) { return start == item.Start && end == item.End; }
            return start.Date == item.Start.Date && end.Date == (item.End.Date > item.Start.Date ? item.End.Date : item.Start.Date.AddDays(1));
        }

        static bool Owned(string line, bool withTimes) {
            string name = NameOf(line);
            return OwnedNames.Contains(name, StringComparer.OrdinalIgnoreCase) || name.StartsWith("X-MINENIX-", StringComparison.OrdinalIgnoreCase) || (withTimes && TimeNames.Contains(name, StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>
        /// All-day items get dates with an exclusive end at least a day later. Floating or TZID
        /// templates go through OccurrenceLine, and any other template, or none, gets UTC. A
        /// non-positive timed end becomes start + 30 minutes.
        /// </summary>
        static IEnumerable<string> OwnedLines(PlannerItem item, bool withTimes, string template) {
            string now = DateTime.UtcNow.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);
            yield return "DTSTAMP:" + now;
            yield return "LAST-MODIFIED:" + now;
            if (withTimes) {
                if (item.AllDay) { yield return "DTSTART;VALUE=DATE:" + item.Start.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
                    yield return "DTEND;VALUE=DATE:" + (item.End.Date > item.Start.Date ? item.End.Date : item.Start.Date.AddDays(1)).ToString("yyyyMMdd", CultureInfo.InvariantCulture); }
                else if (template != null && ValueOf(template).Length > 8 && !ValueOf(template).EndsWith("Z", StringComparison.OrdinalIgnoreCase)) {
                    yield return OccurrenceLine("DTSTART", template, item.Start);
                    yield return OccurrenceLine("DTEND", template, item.End > item.Start ? item.End : item.Start.AddMinutes(30)); }
                else { yield return "DTSTART:" + Utc(item.Start); yield return "DTEND:" + Utc(item.End > item.Start ? item.End : item.Start.AddMinutes(30)); }
            }
            yield return "SUMMARY:" + Escape(item.Title);
            if (!string.IsNullOrWhiteSpace(item.Notes)) { yield return "DESCRIPTION:" + Escape(item.Notes); }
            yield return "X-MINENIX-CATEGORY-ID:" + Escape(item.Category);
            yield return "X-MINENIX-TODO:" + (item.IsTodo ? "TRUE" : "FALSE");
            yield return "X-MINENIX-COMPLETED:" + (item.Completed ? "TRUE" : "FALSE");
            yield return "X-MINENIX-IMPORTANT:" + (item.Important ? "TRUE" : "FALSE");
            yield return "X-MINENIX-DDAY:" + (item.ShowDday ? "TRUE" : "FALSE");
            if (item.ReminderConfigured && item.ReminderMinutes >= 0) { yield return "X-MINENIX-REMINDER-MINUTES:" + item.ReminderMinutes.ToString(CultureInfo.InvariantCulture); }
            // Anniversary marks are written only for items flagged as remote copies.
            if (item.AnniversaryRemoteCopy) { yield return "X-MINENIX-ANNIVERSARY:" + MinenixEventMarks.Encode(AnniversaryMarks(item)); }
        }

        /// <summary>
        /// A date before year 1900 is written as an empty string, and missing colours as empty
        /// strings.
        /// </summary>
        internal static Dictionary<string, string> AnniversaryMarks(PlannerItem item) {
            Dictionary<string, string> values = MinenixEventMarks.Anniversary(item);
            values["minenixAnniversaryDate"] = item.AnniversaryDate.Year >= 1900 ? item.AnniversaryDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : "";
            values["minenixImportantBackground"] = item.ImportantBackgroundColor ?? "";
            values["minenixImportantText"] = item.ImportantTextColor ?? "";
            return values;
        }

        /// <summary>
        /// RemoteMarks becomes the decoded marks or null. The date changes only when it parses, and
        /// the colours become null when they are missing or blank.
        /// </summary>
        internal static void ApplyAnniversaryMarks(PlannerItem item, Dictionary<string, string> values) {
            string encoded;
            Dictionary<string, string> marks = values != null && values.TryGetValue("X-MINENIX-ANNIVERSARY", out encoded) ? MinenixEventMarks.Decode(encoded) : null;
            item.RemoteMarks = marks;
            if (marks == null) { return; }
            string seed, color;
            DateTime date;
            if (marks.TryGetValue("minenixAnniversaryDate", out seed) && DateTime.TryParseExact(seed, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date)) { item.AnniversaryDate = date.Date; }
            item.ImportantBackgroundColor = marks.TryGetValue("minenixImportantBackground", out color) && !string.IsNullOrWhiteSpace(color) ? color : null;
            item.ImportantTextColor = marks.TryGetValue("minenixImportantText", out color) && !string.IsNullOrWhiteSpace(color) ? color : null;
        }

        /// <summary>
        /// Unspecified times are treated as local before conversion.
        /// </summary>
        static string Utc(DateTime local) { return (local.Kind == DateTimeKind.Utc ? local : DateTime.SpecifyKind(local, DateTimeKind.Local).ToUniversalTime()).ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture); }
        /// <summary>
        /// A line starting with a space or tab is appended to the previous one minus that
        /// character; empty lines are dropped.
        /// </summary>
        static List<string> Unfold(string ics) {
            List<string> result = new List<string>();
            foreach (string raw in (ics ?? "").Replace("\r\n", "\n").Split('\n')) {
                if ((raw.StartsWith(" ") || raw.StartsWith("\t")) && result.Count > 0) { result[result.Count - 1] += raw.Substring(1); }
                else if (raw.Length > 0) { result.Add(raw); }
            }
            return result;
        }
        /// <summary>
        /// Splits at 75 UTF-8 bytes on the first line and 74 after that, plus the leading space,
        /// without splitting a surrogate pair; 100 ASCII characters give 75 characters, then a
        /// space and 25.
        /// </summary>
        static IEnumerable<string> Fold(string line) { int limit = 75, used = 0, start = 0; bool first = true; for (int i = 0; i < line.Length; i++) {
            int size = Encoding.UTF8.GetByteCount(line.Substring(i, char.IsHighSurrogate(line[i]) && i + 1 < line.Length ? 2 : 1));
            if (used + size > (first ? limit : limit - 1)) { yield return (first ? "" : " ") + line.Substring(start, i - start); start = i; used = 0; first = false; }
            used += size; if (char.IsHighSurrogate(line[i])) { i++; }
        } yield return (first ? "" : " ") + line.Substring(start); }
        /// <summary>
        /// Backslashes are escaped first, so the escapes added afterwards are not doubled; newlines
        /// become \n, and commas and semicolons get a backslash.
        /// </summary>
        static string Escape(string value) { return (value ?? "").Replace("\\", "\\\\").Replace("\r\n", "\\n").Replace("\n", "\\n").Replace(",", "\\,").Replace(";", "\\;"); }
    }
}
