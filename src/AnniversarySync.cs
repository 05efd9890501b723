/*
 * Keeps local anniversaries in agreement with their copies on an external calendar by comparing
 * three sources: local master items, remote mirrors, and per-account state lines that record the
 * last agreed shape and remote references. TakeMirrors moves the service's copies out of the item
 * list into Mirror records. SyncAsync groups those mirrors by key, then for each master decides to
 * push, pull, tidy or remove it, turns unmatched groups into deletions or restored masters, and
 * rewrites the account's state lines. Solar anniversaries are kept as one yearly series and lunar
 * ones as single events per year. A local master is removed only when every recorded copy is
 * reported missing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace FamilyPlanner
{
    internal static class AnniversarySync
    {
        /// <summary>
        /// Points to one remote event by calendar id and event id, and round-trips through the
        /// state text as "calendar|event". Both halves are percent-escaped, so a '|' or ';' inside
        /// an id cannot be mistaken for a separator.
        /// </summary>
        internal sealed class RemoteRef
        {
            public string CalendarId;
            public string EventId;
            public override string ToString()
            {
                return (Uri.EscapeDataString(CalendarId ?? "")) + "|" + (Uri.EscapeDataString(EventId ?? ""));
            }
            /// <summary>
            /// Splits at the first '|' and unescapes both sides. Null text, text without '|', or a
            /// blank event id yields null, and ReadState filters those out.
            /// </summary>
            public static RemoteRef Parse(string text)
            {
                int index = (text ?? "").IndexOf('|');
                if (index < 0) return null;
                string eventId = Uri.UnescapeDataString(text.Substring(index + 1));
                if (string.IsNullOrWhiteSpace(eventId)) return null;
                return new RemoteRef { CalendarId = Uri.UnescapeDataString(text.Substring(0, index)), EventId = eventId };
            }
        }

        /// <summary>
        /// What both sides last agreed on for one anniversary id: its shape string and the remote
        /// copies that were written or kept at that time.
        /// </summary>
        private sealed class Agreement
        {
            public string Shape;
            public List<RemoteRef> Refs = new List<RemoteRef>();
        }

        /// <summary>
        /// One remote copy of an anniversary, rebuilt from a calendar item and its marks. Key is
        /// the local master id the copy belongs to. RemoteId is the recurring id for a series and
        /// the event id otherwise.
        /// </summary>
        internal sealed class Mirror
        {
            public string Key;
            public string RemoteId;
            public string CalendarId;
            public string Title;
            public string Type;
            public bool Lunar;
            public bool Dday;
            public bool Series;
            public bool Important;
            public DateTime Basis;
            public DateTime Date;
            public int Year;
            public string ColorToken;
            public string ImportantBackground;
            public string ImportantText;
            /// <summary>
            /// Compared against the master's shape and the agreed shape to find which side changed.
            /// </summary>
            public string Shape
            {
                get { return ShapeOf(Title, Type, Lunar, Basis, Dday, Important, ImportantBackground, ImportantText); }
            }
        }

        /// <summary>
        /// Changed means local items were edited, added or removed. Failures counts logged errors.
        /// Removed counts masters deleted because their copies were gone.
        /// </summary>
        internal sealed class Result
        {
            public bool Changed;
            public int Failures;
            public int Removed;
        }
        /// <summary>
        /// The configured color and the remote's token for it. A null token turns off both color
        /// preparation and recoloring of existing copies.
        /// </summary>
        private sealed class Paint
        {
            public string Color;
            public string Token;
        }

        /// <summary>
        /// Keys read from an item's RemoteMarks to recognise anniversary copies and their type,
        /// lunar flag and year.
        /// </summary>
        internal const string KeyMark = "minenixAnniversaryId";
        internal const string TypeMark = "minenixAnniversaryType";
        internal const string LunarMark = "minenixAnniversaryLunar";
        internal const string YearMark = "minenixAnniversaryYear";
        /// <summary>
        /// Lunar copies are kept from the current year through this many years ahead.
        /// </summary>
        internal const int LunarYearsAhead = 2;

        /// <summary>
        /// Removes every item of the given service that carries a non-blank anniversary key from
        /// the list and returns them as mirrors. With a null service nothing is taken.
        /// </summary>
        internal static List<Mirror> TakeMirrors(List<PlannerItem> items, string service)
        {
            var mirrors = new List<Mirror>();
            var taken = new HashSet<PlannerItem>();
            foreach (var item in items)
            {
                if (!Store.IsGoogleItem(item) || item.RemoteMarks == null) continue;
                string key;
                // Copies from other services stay in the list untouched.
                if (!item.RemoteMarks.TryGetValue(KeyMark, out key) || string.IsNullOrWhiteSpace(key) || service == null || ExternalCalendar.ServiceOf(item) != service) continue;
                taken.Add(item);
                bool series = !string.IsNullOrWhiteSpace(item.GoogleRecurringEventId);
                var marks = item.RemoteMarks;
                string type; bool hasType = marks.TryGetValue(TypeMark, out type) && !string.IsNullOrWhiteSpace(type);
                string value; bool lunar = marks.TryGetValue(LunarMark, out value) && value == "1";
                // A missing or unparsable year mark leaves Year at 0. Tidy then treats that copy
                // as belonging to a past year.
                int year = 0; bool hasYear = marks.TryGetValue(YearMark, out value) && int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out year);
                mirrors.Add(new Mirror
                {
                    Key = key,
                    RemoteId = series ? item.GoogleRecurringEventId : item.GoogleEventId,
                    CalendarId = item.GoogleCalendarId,
                    Title = item.Title ?? "",
                    Type = hasType ? type : "other",
                    Lunar = lunar,
                    Dday = item.ShowDday,
                    Series = series,
                    Important = item.Important,
                    Basis = BasisFromRemote(item, marks, series),
                    Year = hasYear ? year : 0,
                    Date = item.Start.Date,
                    ColorToken = item.RemoteColorToken ?? "",
                    ImportantBackground = item.ImportantBackgroundColor,
                    ImportantText = item.ImportantTextColor
                });
            }
            // Removal happens after the loop so the list is not changed while it is being
            // enumerated.
            items.RemoveAll(taken.Contains);
            // Copies without a remote id are dropped. When the same key and remote id appear more
            // than once, only the first is kept; for example, every instance of one series shares
            // its recurring id and collapses to a single mirror.
            return mirrors.Where(x => !string.IsNullOrWhiteSpace(x.RemoteId)).GroupBy(x => x.Key + "\n" + x.RemoteId).Select(g => g.First()).ToList();
        }

        // The remote copy carries the original basis, except a solar yearly series whose start day
        // was moved off it: that one keeps the basis year but takes the start's month and day.
        private static DateTime BasisFromRemote(PlannerItem item, System.Collections.Generic.IDictionary<string, string> marks, bool series)
        {
            // The basis comes from the stored anniversary date only when the date mark exists and
            // the year is at least 1900. Otherwise the event's start is used.
            var basis = marks.ContainsKey("minenixAnniversaryDate") && item.AnniversaryDate.Year >= 1900 ? item.AnniversaryDate.Date : item.Start.Date;
            string lunar;
            // Single events and lunar series return the stored basis unchanged.
            if (!series || (marks.TryGetValue(LunarMark, out lunar) && lunar == "1")) return basis;
            var start = item.Start.Date;
            if (start.Month == basis.Month && start.Day == basis.Day) return basis;
            // Example: basis 1990-03-15 with a series now starting 2024-04-02 gives 1990-04-02.
            // The day is clamped to the basis year's month length, so a start of Feb 29 with basis
            // year 1991 gives 1991-02-28.
            return new DateTime(basis.Year, start.Month, Math.Min(start.Day, DateTime.DaysInMonth(basis.Year, start.Month)));
        }

        /// <summary>
        /// Builds the comparison key from the trimmed title, lunar flag, basis as yyyyMMdd and
        /// D-day flag, plus the upper-cased colors only when important. Example:
        /// "Mom\n0\n19600315\n1". The type argument does not take part in the string.
        /// </summary>
        internal static string ShapeOf(string title, string type, bool lunar, DateTime basis, bool dday, bool important, string importantBackground, string importantText)
        {
            return (title ?? "").Trim() + "\n" + (lunar ? "1" : "0") + "\n" + basis.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + "\n" + (dday ? "1" : "0") + (important ? "\n!" + (importantBackground ?? "").ToUpperInvariant() + "/" + (importantText ?? "").ToUpperInvariant() : "");
        }

        /// <summary>
        /// A stored anniversary date with a year before 1900 counts as unset, and the start date is
        /// used instead.
        /// </summary>
        internal static DateTime BasisOf(PlannerItem master)
        {
            return master.AnniversaryDate.Year >= 1900 ? master.AnniversaryDate.Date : master.Start.Date;
        }

        private static string ShapeOf(PlannerItem master)
        {
            return ShapeOf(master.Title, master.AnniversaryType, master.AnniversaryLunar, BasisOf(master), master.ShowDday, master.Important, master.ImportantBackgroundColor, master.ImportantTextColor);
        }

        /// <summary>
        /// A master is a local anniversary: it has a type, is not a calendar-service item and has
        /// no subscription.
        /// </summary>
        private static bool IsMaster(PlannerItem item)
        {
            return item != null && !string.IsNullOrWhiteSpace(item.AnniversaryType) && !Store.IsGoogleItem(item) && string.IsNullOrWhiteSpace(item.SubscriptionId);
        }

        /// <summary>
        /// Builds the remote form of a master: a one-day all-day event carrying the master's id, a
        /// reminder value of -1, and a yearly recurrence when series is set. A null remoteId is
        /// used when a new copy is to be created.
        /// </summary>
        internal static PlannerItem RemoteItem(PlannerItem master, DateTime date, bool series, int year, string calendarId, string remoteId, string color)
        {
            DateTime basis = BasisOf(master);
            return new PlannerItem
            {
                Id = master.Id,
                Title = master.Title,
                Start = date.Date,
                End = date.Date.AddDays(1),
                AllDay = true,
                IsTodo = false,
                Category = "anniversary",
                ShowDday = master.ShowDday,
                Important = master.Important,
                AnniversaryDate = basis,
                ImportantBackgroundColor = master.Important ? master.ImportantBackgroundColor : null,
                ImportantTextColor = master.Important ? master.ImportantTextColor : null,
                AnniversaryType = master.AnniversaryType,
                AnniversaryLunar = master.AnniversaryLunar,
                ReminderMinutes = -1,
                ReminderConfigured = true,
                SnoozeUntil = new DateTime(2000, 1, 1),
                RecurrenceFrequency = series ? "yearly" : null,
                RecurrenceMode = series ? "yearly_date" : null,
                RecurrenceUntil = date.Date,
                GoogleCalendarId = calendarId,
                GoogleEventId = remoteId,
                AnniversaryRemoteCopy = true,
                AnniversaryRemoteYear = year,
                AnniversaryRemoteColor = color
            };
        }

        /// <summary>
        /// Example: today in 2025 and basis 1980 yield 2025, 2026 and 2027. A basis year after
        /// today plus two yields nothing.
        /// </summary>
        internal static IEnumerable<int> LunarYears(DateTime basis, DateTime today)
        {
            for (int year = Math.Max(basis.Year, today.Year); year <= today.Year + LunarYearsAhead; year++) yield return year;
        }

        /// <summary>
        /// Reads tab-separated lines of the form account, id, shape, refs. Lines for other accounts
        /// or with fewer than three fields are skipped. A later line with the same id replaces an
        /// earlier one, and a missing refs field leaves the list empty.
        /// </summary>
        private static Dictionary<string, Agreement> ReadState(List<string> state, string account)
        {
            var known = new Dictionary<string, Agreement>(StringComparer.Ordinal);
            foreach (var line in state ?? new List<string>())
            {
                var parts = (line ?? "").Split('\t');
                if (parts.Length < 3 || parts[0] != account) continue;
                var item = new Agreement { Shape = parts[2].Replace('\x1f', '\n') };
                if (parts.Length > 3) item.Refs = parts[3].Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(RemoteRef.Parse).Where(x => x != null).ToList();
                known[parts[1]] = item;
            }
            return known;
        }

        /// <summary>
        /// Replaces all of this account's lines and leaves other accounts' lines in place. Newlines
        /// inside shapes are stored as '\x1f' so that one agreement always stays on one line.
        /// </summary>
        private static void WriteState(List<string> state, string account, Dictionary<string, Agreement> known)
        {
            state.RemoveAll(x => (x ?? "").Split('\t')[0] == account);
            state.AddRange(known.OrderBy(x => x.Key, StringComparer.Ordinal).Select(x => account + "\t" + x.Key + "\t" + x.Value.Shape.Replace('\n', '\x1f') + "\t" + string.Join(";", x.Value.Refs.Select(r => r.ToString()))));
        }

        private static List<RemoteRef> RefsOf(IEnumerable<Mirror> mirrors)
        {
            return mirrors.Select(x => new RemoteRef { CalendarId = x.CalendarId, EventId = x.RemoteId }).ToList();
        }

        /// <summary>
        /// Entry point that supplies today's date, the service's remote and the store's backup
        /// hook.
        /// </summary>
        public static Task<Result> SyncAsync(List<PlannerItem> items, List<Mirror> mirrors, List<string> state, string color, string account, string primaryCalendarId, string service)
        {
            return SyncAsync(items, mirrors, state, color, account, primaryCalendarId, DateTime.Today, new ExternalAnniversaryRemote(service), Store.BackupBeforeDestructiveChange);
        }

        internal static async Task<Result> SyncAsync(List<PlannerItem> items, List<Mirror> mirrors, List<string> state, string color, string account, string primaryCalendarId, DateTime today, IAnniversaryRemote remote, Action<List<PlannerItem>> backupBeforeRemoval)
        {
            var result = new Result();
            // Without an account, primary calendar or state list nothing is read or written.
            if (string.IsNullOrWhiteSpace(account) || string.IsNullOrWhiteSpace(primaryCalendarId) || state == null) return result;
            var known = ReadState(state, account);
            var paint = new Paint { Color = color, Token = remote.ColorToken(color) };
            // Mirrors are grouped by master id so that each master sees all of its copies at once.
            var groups = (mirrors ?? new List<Mirror>()).GroupBy(x => x.Key, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.ToList(), StringComparer.Ordinal);
            var masters = items.Where(IsMaster).ToList();
            // The color is prepared only when there is something to write or tidy. A failure here
            // is counted and the sync goes on.
            if (paint.Token != null && (masters.Count > 0 || groups.Count > 0))
            {
                try { await remote.PrepareColorAsync(paint.Color); }
                catch (Exception ex) { result.Failures++; ErrorLog.Write("Prepare anniversary color", ex); }
            }
            // Masters whose basis lies more than a year ahead are left alone in both the push and
            // the removal paths.
            var horizon = today.AddYears(1);
            foreach (var master in masters.Where(x => !known.ContainsKey(x.Id) && !groups.ContainsKey(x.Id)))
            {
                // A new master that matches an unclaimed remote group of the same shape takes over
                // that group's id instead of pushing a duplicate.
                var shape = ShapeOf(master);
                // A group qualifies only if no agreement and no master already owns its id. Once
                // it is adopted, known holds its id, so a second master with the same shape cannot
                // take it too.
                var victim = groups.Where(g => !known.ContainsKey(g.Key) && !masters.Any(m => m.Id == g.Key) && Representative(g.Value).Shape == shape).Select(g => g.Key).FirstOrDefault();
                if (victim != null)
                {
                    master.Id = victim;
                    known[victim] = new Agreement { Shape = shape, Refs = RefsOf(groups[victim]) };
                    result.Changed = true;
                }
            }
            // These are agreed masters that should have copies on the calendar.
            var visible = masters.Where(x => known.ContainsKey(x.Id) && BasisOf(x) <= horizon).ToList();
            // At least two are needed before an empty read is treated as suspect. With a single
            // agreed master, a missing group is still handled as a deletion.
            var noneVisible = visible.Count >= 2 && visible.All(x => !groups.ContainsKey(x.Id));
            if (noneVisible)
            {
                // Agreed anniversaries should be on the calendar. If none are, the read is likely
                // wrong and treating it as "the user deleted these" would be destructive.
                result.Failures++;
                ErrorLog.Write("Synchronize anniversary", new InvalidOperationException("맞춘 기념일이 달력에서 하나도 보이지 않아 지우지 않았다"), visible.Count + "건");
            }
            var removals = new List<PlannerItem>();
            foreach (var master in masters)
            {
                if (BasisOf(master) > horizon) continue;
                // During a suspect read, agreed masters are neither pushed nor removed. Masters
                // that were never agreed still go through.
                if (noneVisible && known.ContainsKey(master.Id)) continue;
                List<Mirror> group; groups.TryGetValue(master.Id, out group); Agreement agreed; known.TryGetValue(master.Id, out agreed);
                try
                {
                    if (group == null)
                    {
                        if (agreed != null)
                        {
                            // Gone from the calendar: the master is removed only when every recorded
                            // copy is confirmed missing; any doubt keeps it.
                            if (await ConfirmedGone(agreed, remote)) removals.Add(master);
                            continue;
                        }
                        // A never-agreed master with no copies is new locally, so its copies are
                        // created and their refs recorded.
                        var made = await Push(master, new List<Mirror>(), primaryCalendarId, today, remote, paint);
                        known[master.Id] = new Agreement { Shape = ShapeOf(master), Refs = made };
                        continue;
                    }
                    var local = ShapeOf(master);
                    var theirs = Representative(group);
                    var knownShape = agreed == null ? null : agreed.Shape;
                    // The master changed since the agreement, so local wins and the copies are
                    // rewritten. The exception is a first meeting where the local and remote
                    // shapes already match. Example: agreed "A", local "C" means push even if the
                    // remote shows "B".
                    if (local != knownShape && !(knownShape == null && local == theirs.Shape))
                    {
                        var updated = await Push(master, group, primaryCalendarId, today, remote, paint);
                        known[master.Id] = new Agreement { Shape = local, Refs = updated };
                        continue;
                    }
                    // Local is unchanged since the agreement, so a differing remote shape is a
                    // remote edit and is copied in. Example: agreed "A", local "A", remote "B"
                    // means pull.
                    if (theirs.Shape != local) { Pull(master, theirs); result.Changed = true; }
                    var refs = await Tidy(master, group, primaryCalendarId, today, remote, paint);
                    known[master.Id] = new Agreement { Shape = theirs.Shape, Refs = refs };
                }
                catch (Exception ex) { result.Failures++; ErrorLog.Write("Synchronize anniversary", ex, "anniversary " + ErrorLog.Tag(master.Id)); }
            }
            if (removals.Count > 0)
            {
                // The backup gets the full item list before any master is taken out of it.
                if (backupBeforeRemoval != null) backupBeforeRemoval(items);
                foreach (var master in removals) { items.Remove(master); known.Remove(master.Id); }
                result.Changed = true;
                result.Removed = removals.Count;
            }
            // These groups have no local master: either it was deleted here or the copies were
            // made elsewhere.
            foreach (var pair in groups.Where(g => !masters.Any(m => m.Id == g.Key)))
            {
                var theirs = Representative(pair.Value);
                try
                {
                    // A group once agreed on whose master is gone locally was deleted here, so its
                    // copies go; an unknown group came from elsewhere and becomes a master.
                    if (known.ContainsKey(pair.Key))
                    {
                        foreach (var mirror in pair.Value) await remote.DeleteAsync(Target(mirror));
                        known.Remove(pair.Key);
                        continue;
                    }
                    // A restored master is created with the same defaults a remote copy uses, then
                    // filled from the representative copy.
                    var restored = new PlannerItem { Id = pair.Key, AllDay = true, IsTodo = false, Category = "anniversary", CreatedInMinenix = true, ReminderMinutes = -1, ReminderConfigured = true, RecurrenceFrequency = "yearly", RecurrenceMode = "yearly_date", SnoozeUntil = new DateTime(2000, 1, 1) };
                    Pull(restored, theirs);
                    items.Add(restored);
                    result.Changed = true;
                    var refs = await Tidy(restored, pair.Value, primaryCalendarId, today, remote, paint);
                    known[pair.Key] = new Agreement { Shape = theirs.Shape, Refs = refs };
                }
                catch (Exception ex) { result.Failures++; ErrorLog.Write("Synchronize anniversary", ex, "anniversary " + ErrorLog.Tag(pair.Key)); }
            }
            WriteState(state, account, known);
            return result;
        }

        /// <summary>
        /// Only an explicit false from ExistsAsync counts as gone. A null answer, an exception or
        /// an empty ref list all keep the master.
        /// </summary>
        private static async Task<bool> ConfirmedGone(Agreement agreed, IAnniversaryRemote remote)
        {
            if (agreed.Refs.Count == 0) return false;
            foreach (var reference in agreed.Refs)
            {
                bool? exists;
                try { exists = await remote.ExistsAsync(reference.CalendarId, reference.EventId); }
                catch (Exception ex) { ErrorLog.Write("Check anniversary copy", ex); return false; }
                if (exists != false) return false;
            }
            return true;
        }

        // The shape most copies share wins; a tie goes to the shape with the lowest remote id.
        private static Mirror Representative(List<Mirror> group)
        {
            // Example: shapes A, A, B pick A. For a tie between A and B, the shape whose lowest
            // remote id sorts first wins. The copy returned is the lowest remote id within that
            // shape.
            return group.GroupBy(x => x.Shape).OrderByDescending(g => g.Count()).ThenBy(g => g.Min(x => x.RemoteId), StringComparer.Ordinal).First().OrderBy(x => x.RemoteId, StringComparer.Ordinal).First();
        }

        /// <summary>
        /// Copies every field that takes part in the shape back to the master, and keeps important
        /// colors only when the copy is important and the color is non-blank.
        /// </summary>
        private static void Pull(PlannerItem master, Mirror theirs)
        {
            master.Title = theirs.Title;
            master.AnniversaryType = theirs.Type;
            master.AnniversaryLunar = theirs.Lunar;
            master.ShowDday = theirs.Dday;
            master.Important = theirs.Important;
            master.ImportantBackgroundColor = theirs.Important && !string.IsNullOrWhiteSpace(theirs.ImportantBackground) ? theirs.ImportantBackground : null;
            master.ImportantTextColor = theirs.Important && !string.IsNullOrWhiteSpace(theirs.ImportantText) ? theirs.ImportantText : null;
            master.AnniversaryDate = theirs.Basis;
            // Start, end and recurrence end are all reset from the basis, so the master describes
            // the first occurrence.
            master.Start = theirs.Basis;
            master.End = theirs.Basis.AddDays(1);
            master.RecurrenceUntil = theirs.Basis;
        }

        /// <summary>
        /// Builds the minimal item that DeleteAsync needs to identify a copy.
        /// </summary>
        private static PlannerItem Target(Mirror mirror)
        {
            return new PlannerItem { Id = mirror.Key, GoogleEventId = mirror.RemoteId, GoogleCalendarId = mirror.CalendarId, AllDay = true };
        }

        /// <summary>
        /// Rewrites all copies from the master and returns the refs of what was written. Any copy
        /// of the group that was not reused is deleted afterwards.
        /// </summary>
        private static async Task<List<RemoteRef>> Push(PlannerItem master, List<Mirror> group, string calendarId, DateTime today, IAnniversaryRemote remote, Paint paint)
        {
            DateTime basis = BasisOf(master);
            var kept = new List<Mirror>();
            var refs = new List<RemoteRef>();
            if (!master.AnniversaryLunar)
            {
                // A solar master reuses the series with the lowest remote id in its own calendar,
                // or creates one in the primary calendar.
                var keep = group.Where(x => x.Series).OrderBy(x => x.RemoteId, StringComparer.Ordinal).FirstOrDefault();
                var write = RemoteItem(master, basis, true, 0, keep == null ? calendarId : keep.CalendarId, keep == null ? null : keep.RemoteId, paint.Color);
                await remote.UpsertAsync(write);
                refs.Add(new RemoteRef { CalendarId = write.GoogleCalendarId, EventId = write.GoogleEventId });
                if (keep != null) kept.Add(keep);
            }
            else
            {
                // For a lunar master, each year reuses its lowest-id single copy. Series copies
                // and copies of years outside the window are not reused, so they get deleted.
                var byYear = group.Where(x => !x.Series).GroupBy(x => x.Year).ToDictionary(g => g.Key, g => g.OrderBy(x => x.RemoteId, StringComparer.Ordinal).First());
                foreach (int year in LunarYears(basis, today))
                {
                    DateTime date;
                    // Years where the lunar date has no solar occurrence are skipped, so they get
                    // no copy.
                    if (!MinenixLunarDate.TryOccurrence(basis, year, out date)) continue;
                    Mirror keep;
                    byYear.TryGetValue(year, out keep);
                    var write = RemoteItem(master, date, false, year, keep == null ? calendarId : keep.CalendarId, keep == null ? null : keep.RemoteId, paint.Color);
                    await remote.UpsertAsync(write);
                    refs.Add(new RemoteRef { CalendarId = write.GoogleCalendarId, EventId = write.GoogleEventId });
                    if (keep != null) kept.Add(keep);
                }
            }
            // The delete step runs only after every upsert has gone through, so an upsert failure
            // deletes nothing.
            foreach (var mirror in group.Where(x => !kept.Contains(x))) await remote.DeleteAsync(Target(mirror));
            return refs;
        }

        /// <summary>
        /// Brings the copies in line with the master without a full rewrite when they already have
        /// the right form. A form mismatch, such as a solar master without a series or a lunar
        /// master with one, falls back to Push.
        /// </summary>
        private static async Task<List<RemoteRef>> Tidy(PlannerItem master, List<Mirror> group, string calendarId, DateTime today, IAnniversaryRemote remote, Paint paint)
        {
            if (!master.AnniversaryLunar)
            {
                var series = group.Where(x => x.Series).OrderBy(x => x.RemoteId, StringComparer.Ordinal).ToList();
                if (series.Count == 0) return await Push(master, group, calendarId, today, remote, paint);
                // The kept series is rewritten when its color or its shape differs from the current one.
                if ((paint.Token != null && series[0].ColorToken != paint.Token) || series[0].Shape != ShapeOf(master)) await remote.UpsertAsync(RemoteItem(master, BasisOf(master), true, 0, series[0].CalendarId, series[0].RemoteId, paint.Color));
                // Every copy other than the kept series is deleted, including single events and
                // extra series.
                foreach (var mirror in group.Where(x => x != series[0])) await remote.DeleteAsync(Target(mirror));
                return RefsOf(new[] { series[0] });
            }
            if (group.Any(x => x.Series)) return await Push(master, group, calendarId, today, remote, paint);
            // Copies are bucketed by year and ordered by remote id. The first copy in each bucket
            // is kept and the rest are extras.
            var byYear = group.GroupBy(x => x.Year).ToDictionary(g => g.Key, g => g.OrderBy(x => x.RemoteId, StringComparer.Ordinal).ToList());
            var basis = BasisOf(master);
            var refs = new List<RemoteRef>();
            // Existing lunar copies are only recolored and never moved to a new date.
            foreach (var kept in byYear.Values.Select(x => x[0]))
            {
                if (paint.Token != null && kept.ColorToken != paint.Token) await remote.UpsertAsync(RemoteItem(master, kept.Date, false, kept.Year, kept.CalendarId, kept.RemoteId, paint.Color));
                // Copies of past years stay but are not recorded, so they never count in a removal check.
                if (kept.Year >= today.Year) refs.Add(new RemoteRef { CalendarId = kept.CalendarId, EventId = kept.RemoteId });
            }
            DateTime occurrence;
            // Only years in the window that have no copy yet are created, always in the primary
            // calendar.
            foreach (int year in LunarYears(basis, today).Where(y => !byYear.ContainsKey(y)))
            {
                if (!MinenixLunarDate.TryOccurrence(basis, year, out occurrence)) continue;
                var write = RemoteItem(master, occurrence, false, year, calendarId, null, paint.Color);
                await remote.UpsertAsync(write);
                refs.Add(new RemoteRef { CalendarId = write.GoogleCalendarId, EventId = write.GoogleEventId });
            }
            // Duplicate copies for the same year are deleted after the missing years have been
            // filled in.
            foreach (var extra in byYear.Values.SelectMany(x => x.Skip(1))) await remote.DeleteAsync(Target(extra));
            return refs;
        }
    }
}
