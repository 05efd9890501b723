/*
 * Builds a confirmation dialog for removing a subscription, and expands recurring calendar events
 * into individual planner items. The dialog offers one or two choice buttons. Clicking one stores
 * RemoveOnly or RemoveAndHideSlot in SelectedAction and closes with DialogResult true; Cancel
 * closes with false. SubscriptionRecurrence.Expand first gathers RECURRENCE-ID overrides per event
 * Id. It then sends each master RRULE through StartsFor, OccurrencesIn, Candidates and
 * DaysInMonth, and copies the item once per start. A null list from OccurrencesIn means the rule
 * is not understood; Expand then keeps the single original, and CountUnsupported counts such rules
 * with the same parser.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace FamilyPlanner {
    public sealed class SubscriptionDeleteWindow : Window {
        /// <summary>
        /// Action tokens that the caller reads back from SelectedAction after the dialog closes
        /// with DialogResult true.
        /// </summary>
        public const string RemoveOnly = "remove";
        public const string RemoveAndHideSlot = "hide";

        /// <summary>
        /// Set only by a choice button's click, so it stays null when the dialog is cancelled or
        /// closed any other way.
        /// </summary>
        public string SelectedAction { get; private set; }

        /// <summary>
        /// canHideSlot decides whether the second choice (remove and hide the slot) is shown at
        /// all; slotName is only used in the detail texts.
        /// </summary>
        public SubscriptionDeleteWindow(string subscriptionName, string slotName, bool canHideSlot) {
            Title = MinenixLocalization.T("subscription.deleteTitle");
            Width = 430;
            // The width is fixed and the height follows the content, so the dialog grows when the
            // optional second choice or long wrapped texts are present.
            SizeToContent = SizeToContent.Height;
            // WPF only allows AllowsTransparency when WindowStyle is None; together with the
            // transparent background, the window frame is left entirely to the chrome Shell built
            // below.
            WindowStyle = WindowStyle.None; AllowsTransparency = true; Background = Brushes.Transparent;
            ResizeMode = ResizeMode.NoResize; WindowStartupLocation = WindowStartupLocation.CenterOwner;
            var p = new StackPanel { Margin = MinenixPopupChrome.HeaderBodyMargin };
            p.Children.Add(MinenixPopupChrome.Header(this, MinenixLocalization.T("subscription.deleteTitle"), MinenixPopupChrome.DangerInkColor));
            var msg = new TextBlock { Text = MinenixText.Words(MinenixLocalization.F("subscription.deleteQuestion", subscriptionName)), FontSize = 14, FontWeight = FontWeights.Bold, Foreground = Brush(MinenixPopupChrome.DangerInkColor), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(1,0,0,4) };
            p.Children.Add(msg);
            p.Children.Add(new TextBlock { Text = MinenixText.Words(MinenixLocalization.T("subscription.deleteNote")), Foreground = Brush(MinenixPopupChrome.InkMutedColor), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(1,0,0,9) });
            p.Children.Add(Choice(MinenixLocalization.T("subscription.deleteOnly"), MinenixLocalization.F("subscription.deleteOnlyDetail", slotName), RemoveOnly, MinenixPopupChrome.DangerSurfaceColor, MinenixPopupChrome.DangerInkColor));
            if (canHideSlot) p.Children.Add(Choice(MinenixLocalization.T("subscription.deleteHide"), MinenixLocalization.F("subscription.deleteHideDetail", slotName), RemoveAndHideSlot, MinenixPopupChrome.ImportantSurfaceColor, MinenixPopupChrome.ImportantInkColor));
            var cancel = MinenixPopupChrome.RoleButton(MinenixLocalization.T("delete.cancel"), ButtonRole.Secondary, Double.NaN, 40); cancel.Margin = new Thickness(0,10,0,0);
            // Setting DialogResult closes a window opened with ShowDialog, which then returns
            // false; SelectedAction is left untouched on this path.
            cancel.Click += delegate { DialogResult = false; };
            p.Children.Add(cancel);
            Content = MinenixPopupChrome.Shell(p, null);
        }

        /// <summary>
        /// Builds one large choice button whose content is a centred title over a wrapped, muted
        /// detail line; the action token is captured by the click handler.
        /// </summary>
        private Button Choice(string title, string detail, string action, string background, string foreground) {
            var stack = new StackPanel { Margin = new Thickness(3,0,3,0) };
            stack.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold, FontSize = 13, HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center });
            stack.Children.Add(new TextBlock { Text = MinenixText.Words(detail), FontSize = 11, Foreground = Brush(MinenixPopupChrome.InkMutedColor), Margin = new Thickness(0,2,0,0), HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap });
            var b = MinenixPopupChrome.Button("", 350, background, foreground);
            // Height NaN means automatic height, so the button grows with wrapped detail text
            // while MinHeight keeps it at least 52 units tall.
            b.Content = stack; b.MinHeight = 52; b.Height = Double.NaN; b.Padding = new Thickness(6,6,6,6); b.Margin = new Thickness(0,4,0,0);
            b.HorizontalContentAlignment = HorizontalAlignment.Center;
            // SelectedAction is assigned before DialogResult because setting DialogResult closes
            // the dialog, and the caller reads the action afterwards.
            b.Click += delegate { SelectedAction = action; DialogResult = true; };
            return b;
        }
        /// <summary>
        /// Parses a colour string such as "#RRGGBB" into a new solid brush on each call; a string
        /// the converter cannot parse throws rather than falling back.
        /// </summary>
        private static Brush Brush(string hex) { return new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)); }
    }

    internal static class SubscriptionRecurrence {
        // DoS guard for a single event: a malformed RRULE must not spin the loader.
        private const int MaxOccurrences = 1500;
        /// <summary>
        /// Caps the number of repetition periods walked, separately from occurrences. For example,
        /// MONTHLY with BYMONTH=2 and BYMONTHDAY=31 never yields a candidate, so only this cap ends
        /// its loop.
        /// </summary>
        private const int MaxSteps = 40000;

        // Expands a folded VEVENT (which carries one optional RRULE, any number of
        // RECURRENCE-ID override instances and EXDATE exclusions) into zero or more
        // PlannerItems within the window. A rule we cannot interpret yields the
        // single original occurrence rather than hiding the event entirely; such
        // unsupported rules are counted separately by CountUnsupported.
        internal static List<PlannerItem> Expand(List<Tuple<PlannerItem, Dictionary<string, string>>> events,
                DateTime windowStart, DateTime windowEnd) {
            // Maps a master event Id to the start times its override instances replace, so the
            // generated occurrence at that time is skipped and not shown twice. A null Id is keyed
            // as "".
            var overridden = new Dictionary<string, HashSet<DateTime>>(StringComparer.Ordinal);
            foreach (var entry in events) {
                string id; DateTime replaced;
                if (entry.Item2.TryGetValue("RECURRENCE-ID", out id) &&
                        CalendarExchangeService.TryIcsDate(id, Value(entry.Item2, "RECURRENCE-ID;TZID"), out replaced)) {
                    string key = entry.Item1.Id ?? "";
                    if (!overridden.ContainsKey(key)) overridden[key] = new HashSet<DateTime>();
                    overridden[key].Add(replaced);
                }
            }
            var results = new List<PlannerItem>();
            foreach (var entry in events) {
                var item = entry.Item1;
                var values = entry.Item2;
                string rule;
                if (values.ContainsKey("RECURRENCE-ID")) {              // this IS an override instance
                    // Give the moved instance an id distinct from the master's
                    // occurrences so editing it cannot disturb its siblings.
                    item.Id = item.Id + "_" + item.Start.ToString("yyyyMMddHHmm", CultureInfo.InvariantCulture);
                    results.Add(item);
                    continue;
                }
                // An event without an RRULE, or with a blank one, is passed through unchanged as a
                // single item.
                if (!values.TryGetValue("RRULE", out rule) || String.IsNullOrWhiteSpace(rule)) {
                    results.Add(item);
                    continue;
                }
                HashSet<DateTime> skip;
                // When an override set exists, the EXDATE values are added into that same set
                // stored in overridden, so later entries sharing the Id also see them.
                if (!overridden.TryGetValue(item.Id ?? "", out skip)) skip = new HashSet<DateTime>();
                foreach (DateTime excluded in ExcludedDates(values)) skip.Add(excluded);

                List<DateTime> starts = StartsFor(item, values, rule, windowStart, windowEnd);
                if (starts == null) {                                    // rule we cannot expand
                    results.Add(item);
                    continue;
                }
                // Each copy keeps the master's length, so an event from 09:00 to 10:30 produces
                // copies that each last 90 minutes from their own start.
                TimeSpan duration = item.End - item.Start;
                foreach (DateTime occurrence in starts) {
                    // Checking the bare date as well lets an exclusion parsed as midnight remove
                    // any occurrence on that calendar day, not only one starting exactly at 00:00.
                    if (skip.Contains(occurrence) || skip.Contains(occurrence.Date)) continue;
                    var copy = new PlannerItem();
                    // Copies every public field by reflection; properties are not included. Start,
                    // End and Id are then replaced per occurrence.
                    foreach (var field in typeof(PlannerItem).GetFields())
                        field.SetValue(copy, field.GetValue(item));
                    copy.Start = occurrence;
                    copy.End = occurrence + duration;
                    // The suffix is derived from the occurrence start, so each copy gets a
                    // distinct Id that stays the same on every reload of the same feed.
                    copy.Id = item.Id + "_" + occurrence.ToString("yyyyMMddHHmm", CultureInfo.InvariantCulture);
                    results.Add(copy);
                }
            }
            return results;
        }

        // Number of distinct recurring events whose rule this expander cannot interpret.
        internal static int CountUnsupported(List<Tuple<PlannerItem, Dictionary<string, string>>> events) {
            // Distinct by Id; an entry with a null Id gets a fresh GUID, so each such entry counts
            // on its own.
            var ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (var entry in events) {
                string rule;
                if (entry.Item2.ContainsKey("RECURRENCE-ID") || !entry.Item2.TryGetValue("RRULE", out rule) ||
                        String.IsNullOrWhiteSpace(rule)) continue;
                // The window is a single instant just after year 1, so the walk stops at the first
                // candidate past it. Only the null-or-not answer is used, which makes this a cheap
                // parse check.
                DateTime probe = DateTime.MinValue.AddYears(1);
                if (Occurrences(entry.Item1.Start, entry.Item1.AllDay, rule, probe, probe) == null)
                    ids.Add(entry.Item1.Id ?? Guid.NewGuid().ToString());
            }
            return ids.Count;
        }

        // Occurrences are walked on wall time in the zone the event was written in,
        // so a 09:00 Tokyo class stays at 09:00 Tokyo across a DST change in the
        // user's own zone instead of drifting by the offset difference. The walked
        // values are then projected into the local zone as the planner's clock.
        private static List<DateTime> StartsFor(PlannerItem item, Dictionary<string, string> values,
                string rule, DateTime windowStart, DateTime windowEnd) {
            DateTime raw = DateTime.MinValue;
            // For all-day events, or when IcsStartClock yields no zone, the rule is walked
            // directly on item.Start; otherwise raw receives the start's wall time in the event's
            // own zone.
            TimeZoneInfo clock = item.AllDay ? null : CalendarExchangeService.IcsStartClock(
                Value(values, "DTSTART"), Value(values, "DTSTART;TZID"), out raw);
            if (clock == null) return Occurrences(item.Start, item.AllDay, rule, windowStart, windowEnd);
            TimeZoneInfo local = TimeZoneInfo.Local;
            // The window bounds are converted from local time into the event zone so they can be
            // compared with the walked wall times; allDay is false on this path.
            List<DateTime> walked = OccurrencesIn(raw, false, rule, ToClock(windowStart, local, clock),
                ToClock(windowEnd, local, clock), clock);
            if (walked == null) return null;
            // Each walked wall time is converted back into local time for the planner, so the
            // local hour can differ across the two zones' DST changes.
            return walked.Select(x => ToClock(x, clock, local)).ToList();
        }

        private static DateTime ToClock(DateTime time, TimeZoneInfo from, TimeZoneInfo to) {
            // Values within two days of the DateTime limits pass through unchanged, because
            // shifting them by a zone offset could leave the representable range; this also keeps
            // the MaxValue "no UNTIL" marker intact.
            if (time <= DateTime.MinValue.AddDays(2) || time >= DateTime.MaxValue.AddDays(-2)) return time;
            DateTime unspec = DateTime.SpecifyKind(time, DateTimeKind.Unspecified);
            // A wall time inside a spring-forward gap does not exist in that zone and would make
            // ConvertTime throw. Adding an hour moves it past a one-hour gap, so 02:30 becomes
            // 03:30.
            if (from.IsInvalidTime(unspec)) unspec = unspec.AddHours(1);
            // The result is marked Unspecified so later comparisons and conversions treat it as
            // plain wall time.
            return DateTime.SpecifyKind(TimeZoneInfo.ConvertTime(unspec, from, to), DateTimeKind.Unspecified);
        }

        /// <summary>
        /// EXDATE holds a comma-separated list read with one shared TZID; tokens that fail to parse
        /// are skipped silently.
        /// </summary>
        private static IEnumerable<DateTime> ExcludedDates(Dictionary<string, string> values) {
            string zone = Value(values, "EXDATE;TZID");
            foreach (string token in Value(values, "EXDATE").Split(
                    new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)) {
                DateTime date;
                if (CalendarExchangeService.TryIcsDate(token.Trim(), zone, out date)) yield return date;
            }
        }

        // Null means the rule uses a construct this expander does not implement.
        internal static List<DateTime> Occurrences(DateTime start, bool allDay, string rule,
                DateTime windowStart, DateTime windowEnd) {
            // With no clock, a UTC UNTIL is parsed by TryIcsDate without any zone conversion.
            return OccurrencesIn(start, allDay, rule, windowStart, windowEnd, null);
        }

        // Builds occurrences in wall time: each candidate date keeps the start's
        // time of day. When a clock is given, a UTC UNTIL is converted into that
        // zone's wall time before it bounds the walk.
        internal static List<DateTime> OccurrencesIn(DateTime start, bool allDay, string rule,
                DateTime windowStart, DateTime windowEnd, TimeZoneInfo clock) {
            // Splits the rule into KEY=value pairs at the first '='. Pieces without '=' are
            // dropped, keys are upper-cased, and a repeated key keeps its first value.
            // "FREQ=weekly;BYDAY=MO,WE" gives FREQ→"weekly" and BYDAY→"MO,WE".
            var parts = rule.Split(new[] { ';' }).Select(x => x.Split(new[] { '=' }, 2))
                .Where(x => x.Length == 2)
                .GroupBy(x => x[0].Trim().ToUpperInvariant())
                .ToDictionary(g => g.Key, g => g.First()[1].Trim(),
                    StringComparer.Ordinal);
            string frequency;
            if (!parts.TryGetValue("FREQ", out frequency)) return null;
            // Values are case-insensitive too; any frequency other than these four (such as
            // HOURLY) makes the whole rule unsupported.
            frequency = frequency.ToUpperInvariant();
            if (frequency != "DAILY" && frequency != "WEEKLY" && frequency != "MONTHLY" && frequency != "YEARLY")
                return null;
            // These parts have no implemented generator; returning null lets the
            // caller fall back to the literal occurrence rather than silently
            // expanding the rule to the wrong instances.
            foreach (string unsupported in new[] { "BYSETPOS", "BYWEEKNO", "BYYEARDAY", "BYHOUR", "BYMINUTE", "BYSECOND" })
                if (parts.ContainsKey(unsupported)) return null;

            // INTERVAL multiplies the period index, so INTERVAL=2 on WEEKLY walks periods 0, 2, 4
            // and so on from the start week.
            int interval = 1;
            string text;
            if (parts.TryGetValue("INTERVAL", out text))
                if (!Int32.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out interval) || interval < 1)
                    return null;
            // A count of 0 means no COUNT limit; an explicit COUNT below 1 or unparseable rejects
            // the rule.
            int count = 0;
            if (parts.TryGetValue("COUNT", out text))
                if (!Int32.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out count) || count < 1)
                    return null;
            DateTime until = DateTime.MaxValue;
            if (parts.TryGetValue("UNTIL", out text)) {
                DateTime parsedUntil;
                string value = text.Trim();
                if (clock != null && value.EndsWith("Z", StringComparison.OrdinalIgnoreCase)) {
                    if (!DateTime.TryParseExact(value, "yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture,
                            DateTimeStyles.None, out parsedUntil)) return null;
                    // A UTC UNTIL is moved into the recurrence's own zone so it can
                    // be compared with the walked wall times.
                    parsedUntil = ToClock(parsedUntil, TimeZoneInfo.Utc, clock);
                } else if (!CalendarExchangeService.TryIcsDate(text, null, out parsedUntil)) return null;
                // An eight-character date-only UNTIL (yyyyMMdd) is stretched to the last tick of
                // that day so occurrences on it are kept; the UTC branch never takes this path
                // because its text is longer.
                until = text.Trim().Length == 8 ? parsedUntil.Date.AddDays(1).AddTicks(-1) : parsedUntil;
            }

            // Each BYDAY entry becomes (ordinal, weekday), where 0 means every such weekday. "2MO"
            // is the second Monday and "-1FR" the last Friday; ordinals are limited to ±5 because
            // a month holds at most five of one weekday.
            List<Tuple<int, DayOfWeek>> byDay = null;
            if (parts.TryGetValue("BYDAY", out text)) {
                byDay = new List<Tuple<int, DayOfWeek>>();
                foreach (string part in text.Split(new[] { ',' })) {
                    string code = part.Trim().ToUpperInvariant();
                    if (code.Length < 2) return null;
                    DayOfWeek day;
                    // The weekday is always the last two characters; anything before them must be
                    // a signed ordinal.
                    if (!TryDay(code.Substring(code.Length - 2), out day)) return null;
                    int ordinal = 0, prefixLength = code.Length - 2;
                    if (prefixLength > 0) {
                        if (!Int32.TryParse(code.Substring(0, prefixLength), NumberStyles.AllowLeadingSign,
                                CultureInfo.InvariantCulture, out ordinal) || ordinal == 0 || Math.Abs(ordinal) > 5)
                            return null;
                    }
                    byDay.Add(Tuple.Create(ordinal, day));
                }
            }
            List<int> byMonthDay = null;
            // Negative values count from the month's end, so -1 is the last day; 0 and values
            // beyond ±31 reject the rule.
            if (parts.TryGetValue("BYMONTHDAY", out text)) {
                byMonthDay = new List<int>();
                foreach (string token in text.Split(new[] { ',' })) {
                    int number;
                    if (!Int32.TryParse(token.Trim(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out number) ||
                            number == 0 || Math.Abs(number) > 31) return null;
                    byMonthDay.Add(number);
                }
            }
            List<int> byMonth = null;
            if (parts.TryGetValue("BYMONTH", out text)) {
                byMonth = new List<int>();
                foreach (string token in text.Split(new[] { ',' })) {
                    int number;
                    if (!Int32.TryParse(token.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out number) ||
                            number < 1 || number > 12) return null;
                    byMonth.Add(number);
                }
            }
            // Defaults to Monday; it only changes where WEEKLY periods begin, which matters when
            // INTERVAL is above 1.
            DayOfWeek weekStart = DayOfWeek.Monday;
            if (parts.TryGetValue("WKST", out text) && !TryDay(text.Trim().ToUpperInvariant(), out weekStart)) return null;
            // Ordinal weekdays such as "1MO" have no meaning inside a single week, so a WEEKLY
            // rule using them is treated as unsupported.
            if (frequency == "WEEKLY" && byDay != null && byDay.Any(x => x.Item1 != 0)) return null;

            // Every candidate date is given the start's time of day.
            TimeSpan time = start.TimeOfDay;
            var result = new List<DateTime>();
            int emitted = 0;
            // Each step handles one period. Because candidates are ascending both within and
            // across periods, any bound that is hit ends the whole walk.
            for (int step = 0; step < MaxSteps; step++) {
                IEnumerable<DateTime> candidates = Candidates(frequency, start, step * interval, byDay, byMonthDay,
                    byMonth, weekStart);
                if (candidates == null) break;                            // date range overflow
                bool bounded = false;
                foreach (DateTime candidate in candidates) {
                    DateTime moment = candidate.Date + time;              // wall time preserved across DST
                    // Candidates earlier than the start (for example earlier days in the first
                    // week or month) are neither returned nor counted toward COUNT.
                    if (moment < start) continue;
                    if (moment > until || moment > windowEnd) { bounded = true; break; }
                    // emitted also counts occurrences before the window, so COUNT holds from the
                    // series start: with COUNT=10 and a window that begins after the sixth
                    // occurrence, only the seventh to tenth are returned.
                    emitted++;
                    if (moment >= windowStart) result.Add(moment);
                    if (count > 0 && emitted >= count) { bounded = true; break; }
                    if (result.Count >= MaxOccurrences) { bounded = true; break; }
                }
                if (bounded) break;
            }
            // The start is always listed as the first occurrence if it lies in the window and
            // before UNTIL, even when the rule itself would not match it, such as a WEEKLY
            // BYDAY=TU rule starting on a Monday.
            if (!result.Contains(start) && start >= windowStart && start <= windowEnd && start <= until)
                result.Insert(0, start);
            return result;
        }

        // Candidate dates for one repetition period; null when the period overflows
        // a representable date.
        private static IEnumerable<DateTime> Candidates(string frequency, DateTime start, int offset,
                List<Tuple<int, DayOfWeek>> byDay, List<int> byMonthDay, List<int> byMonth, DayOfWeek weekStart) {
            // DAILY yields at most one date per step, dropped when it fails any BYMONTH, BYDAY
            // weekday or BYMONTHDAY filter.
            if (frequency == "DAILY") {
                DateTime day;
                try { day = start.Date.AddDays(offset); } catch (ArgumentOutOfRangeException) { return null; }
                if (byMonth != null && !byMonth.Contains(day.Month)) return new DateTime[0];
                if (byDay != null && !byDay.Any(x => x.Item2 == day.DayOfWeek)) return new DateTime[0];
                if (byMonthDay != null && !MatchesMonthDay(day, byMonthDay)) return new DateTime[0];
                return new[] { day };
            }
            if (frequency == "WEEKLY") {
                // Days from the week start back to the start's weekday. A Wednesday start gives 2
                // with WKST=MO and 3 with WKST=SU.
                int startWeek = ((int)start.DayOfWeek - (int)weekStart + 7) % 7;
                DateTime weekBegin;
                // The 7L multiplier keeps the day offset from overflowing int on very large steps;
                // an out-of-range date ends the walk through the null result.
                try { weekBegin = start.Date.AddDays(-startWeek).AddDays(7L * offset); }
                catch (ArgumentOutOfRangeException) { return null; }
                List<DayOfWeek> days = byDay != null ? byDay.Select(x => x.Item2).ToList()
                    : new List<DayOfWeek> { start.DayOfWeek };
                // Without BYDAY, each week yields only the start's own weekday.
                return Enumerable.Range(0, 7).Select(i => weekBegin.AddDays(i))
                    .Where(d => days.Contains(d.DayOfWeek) && (byMonth == null || byMonth.Contains(d.Month)));
            }
            if (frequency == "MONTHLY") {
                DateTime month;
                // Anchoring on day 1 stops AddMonths from clamping the day; the actual days are
                // chosen in DaysInMonth.
                try { month = new DateTime(start.Year, start.Month, 1).AddMonths(offset); }
                catch (ArgumentOutOfRangeException) { return null; }
                if (byMonth != null && !byMonth.Contains(month.Month)) return new DateTime[0];
                return DaysInMonth(month, start, byDay, byMonthDay);
            }
            DateTime year; List<int> months;
            try { year = new DateTime(start.Year, 1, 1).AddYears(offset); }
            catch (ArgumentOutOfRangeException) { return null; }
            // YEARLY defaults to the start's month; with no BYDAY or BYMONTHDAY the start's day is
            // used and months too short for it are skipped, so a series starting on 29 February
            // appears only in leap years.
            months = byMonth ?? new List<int> { start.Month };
            var dates = new List<DateTime>();
            foreach (int month in months.OrderBy(x => x)) {
                DateTime first = new DateTime(year.Year, month, 1);
                if (byDay == null && byMonthDay == null) {
                    if (start.Day <= DateTime.DaysInMonth(first.Year, first.Month))
                        dates.Add(new DateTime(first.Year, first.Month, start.Day));
                } else dates.AddRange(DaysInMonth(first, start, byDay, byMonthDay));
            }
            return dates;
        }

        private static IEnumerable<DateTime> DaysInMonth(DateTime month, DateTime start,
                List<Tuple<int, DayOfWeek>> byDay, List<int> byMonthDay) {
            // With no BYDAY and no BYMONTHDAY, the start's day is used and months too short for it
            // yield nothing; a series starting on the 31st skips 30-day months. The SortedSet
            // keeps dates ascending and unique.
            int length = DateTime.DaysInMonth(month.Year, month.Month);
            var result = new SortedSet<DateTime>();
            if (byDay == null && byMonthDay == null) {
                if (start.Day <= length) result.Add(new DateTime(month.Year, month.Month, start.Day));
                return result;
            }
            if (byMonthDay != null)
                foreach (int number in byMonthDay) {
                    // Negative values count back from the end: -1 in a 30-day month gives 30, and
                    // -31 in a 30-day month gives 0, which is then dropped.
                    int day = number > 0 ? number : length + number + 1;
                    if (day >= 1 && day <= length) result.Add(new DateTime(month.Year, month.Month, day));
                }
            if (byDay != null) {
                var selected = new SortedSet<DateTime>();
                foreach (var rule in byDay) {
                    var matching = Enumerable.Range(1, length).Select(d => new DateTime(month.Year, month.Month, d))
                        .Where(x => x.DayOfWeek == rule.Item2).ToList();
                    if (rule.Item1 == 0) { foreach (DateTime day in matching) selected.Add(day); continue; }
                    // A positive ordinal n picks the nth match (index n-1); a negative one counts
                    // from the end, so -1 picks the last. Ordinals past the month's matches, such
                    // as a fifth Monday that does not exist, are skipped.
                    int index = rule.Item1 > 0 ? rule.Item1 - 1 : matching.Count + rule.Item1;
                    if (index >= 0 && index < matching.Count) selected.Add(matching[index]);
                }
                // When both lists are given, a day must satisfy both: BYDAY=FR with BYMONTHDAY=13
                // leaves only Friday the 13th.
                if (byMonthDay != null) result.IntersectWith(selected);
                else result = selected;
            }
            return result;
        }

        private static bool MatchesMonthDay(DateTime day, List<int> byMonthDay) {
            int length = DateTime.DaysInMonth(day.Year, day.Month);
            // Uses the same negative-day formula as DaysInMonth, so -1 matches the last day of the
            // given month.
            return byMonthDay.Any(number => (number > 0 ? number : length + number + 1) == day.Day);
        }

        /// <summary>
        /// Matches only exact upper-case two-letter codes, which is why callers upper-case first;
        /// on failure, day is set to Sunday and false is returned.
        /// </summary>
        private static bool TryDay(string code, out DayOfWeek day) {
            switch (code) {
                case "MO": day = DayOfWeek.Monday; return true;
                case "TU": day = DayOfWeek.Tuesday; return true;
                case "WE": day = DayOfWeek.Wednesday; return true;
                case "TH": day = DayOfWeek.Thursday; return true;
                case "FR": day = DayOfWeek.Friday; return true;
                case "SA": day = DayOfWeek.Saturday; return true;
                case "SU": day = DayOfWeek.Sunday; return true;
            }
            day = DayOfWeek.Sunday; return false;
        }

        private static string Value(Dictionary<string, string> values, string key) {
            // A missing key gives "", so callers can split or parse the result without null
            // checks.
            string v; return values.TryGetValue(key, out v) ? v : "";
        }
    }
}
