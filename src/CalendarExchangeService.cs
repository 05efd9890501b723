/*
 * Turns iCalendar text into planner items. Unfold first rejoins folded lines. TrySplit then cuts
 * each line into a name, parameters and a raw value. ReadIcsEvents gathers the top-level
 * properties of every VEVENT and hands them to ItemOf, which builds a PlannerItem. Date values go
 * through TryIcsDate: a TZID is resolved by Zone and FindZone, and ToLocal converts the wall time
 * into the machine's local time. IcsStartClock gives the unconverted start and its zone, for
 * callers that expand repeats in the event's own clock. No state is kept between calls apart from
 * the compiled duration pattern.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace FamilyPlanner
{
    /// <summary>
    /// Reads iCalendar (RFC 5545) text: the VEVENTs of a CalDAV resource or a subscribed feed,
    /// with their dates in local time. Repeat rules are kept as text; SubscriptionRecurrence
    /// expands them.
    /// </summary>
    internal static class CalendarExchangeService
    {
        /// <summary>
        /// Captures the sign (group 1), weeks (2), days (3), hours (4), minutes (5) and seconds
        /// (6). Every part is optional, so TryDuration has to reject the empty shapes itself;
        /// "-PT15M", for example, yields sign "-" and 15 minutes.
        /// </summary>
        private static readonly Regex DurationPattern = new Regex(@"^([+-])?P(?:(\d+)W)?(?:(\d+)D)?(?:T(?:(\d+)H)?(?:(\d+)M)?(?:(\d+)S)?)?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// One entry per VEVENT, masters and RECURRENCE-ID overrides alike: the item, and the
        /// event's own properties by upper-case name ("NAME" for the value, "NAME;PARAM" for a
        /// parameter). Repeated EXDATE lines are joined with commas into one value.
        /// </summary>
        internal static List<Tuple<PlannerItem, Dictionary<string, string>>> ReadIcsEvents(IEnumerable<string> lines)
        {
            List<Tuple<PlannerItem, Dictionary<string, string>>> result = new List<Tuple<PlannerItem, Dictionary<string, string>>>();
            // values is null outside an event and holds the current VEVENT's properties inside
            // one. nested counts components opened within the event, such as a VALARM, so their
            // END lines do not close the event.
            Dictionary<string, string> values = null;
            int nested = 0;
            foreach (string line in Unfold(lines))
            {
                string name;
                Dictionary<string, string> parameters;
                string value;
                if (!TrySplit(line, out name, out parameters, out value)) continue;
                if (name == "BEGIN")
                {
                    // A BEGIN of any kind, even another VEVENT, seen inside an event only deepens
                    // the nesting; a new event starts only from depth zero.
                    if (values == null && value.Equals("VEVENT", StringComparison.OrdinalIgnoreCase)) values = new Dictionary<string, string>(StringComparer.Ordinal);
                    else if (values != null) nested++;
                    continue;
                }
                if (name == "END")
                {
                    // While nested, an END closes the inner component whatever its name. Only an
                    // END:VEVENT at depth zero emits the item, and it hands out the same
                    // dictionary that was filled.
                    if (values != null && nested > 0) nested--;
                    else if (values != null && value.Equals("VEVENT", StringComparison.OrdinalIgnoreCase))
                    {
                        result.Add(Tuple.Create(ItemOf(values), values));
                        values = null;
                    }
                    continue;
                }
                // Only the event's own properties count: not those of a VALARM inside it, nor
                // of a VTIMEZONE or other component outside any event.
                if (values == null || nested > 0) continue;
                // Each further EXDATE line adds its dates to the first, giving the same comma list
                // as one line with several dates. Parameters of the later lines are not stored, so
                // only the first line's TZID is kept.
                if (name == "EXDATE" && values.ContainsKey(name))
                {
                    values[name] = values[name] + "," + value;
                    continue;
                }
                // Every other property keeps its first occurrence; a repeated line is ignored
                // together with its parameters.
                if (values.ContainsKey(name)) continue;
                values[name] = value;
                // For example, DTSTART;TZID=Europe/Berlin:20240301T090000 stores "DTSTART" as the
                // time text and "DTSTART;TZID" as "Europe/Berlin".
                foreach (KeyValuePair<string, string> parameter in parameters) values[name + ";" + parameter.Key] = parameter.Value;
            }
            return result;
        }

        /// <summary>
        /// A DATE (yyyyMMdd), floating (yyyyMMddTHHmmss), UTC (…Z) or zoned (with tzid) value
        /// as local time. A blank or unknown tzid reads as local. False for anything else.
        /// </summary>
        internal static bool TryIcsDate(string value, string tzid, out DateTime local)
        {
            local = DateTime.MinValue;
            string text = (value ?? "").Trim();
            DateTime parsed;
            // An eight-character value can only be a DATE. It is returned at midnight with no zone
            // conversion, so an all-day date never shifts to a neighbouring day.
            if (text.Length == 8)
            {
                if (!DateTime.TryParseExact(text, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed)) return false;
                local = parsed;
                return true;
            }
            // A trailing Z is cut off before parsing and forces UTC, whatever the tzid says.
            bool utc = text.EndsWith("Z", StringComparison.OrdinalIgnoreCase);
            if (utc) text = text.Substring(0, text.Length - 1);
            if (!DateTime.TryParseExact(text, "yyyyMMdd'T'HHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed)) return false;
            TimeZoneInfo zone = utc ? TimeZoneInfo.Utc : Zone(tzid);
            // When no zone resolves, from a blank or unknown tzid or a floating time, the parsed
            // wall time is taken as local unchanged.
            local = zone == null ? parsed : ToLocal(parsed, zone);
            return true;
        }

        /// <summary>
        /// The zone a start is written in (UTC for a trailing Z, else the tzid's zone) and its
        /// unconverted wall time; null for DATE, floating or unresolvable starts.
        /// </summary>
        internal static TimeZoneInfo IcsStartClock(string value, string tzid, out DateTime wallClock)
        {
            wallClock = DateTime.MinValue;
            string text = (value ?? "").Trim();
            bool utc = text.EndsWith("Z", StringComparison.OrdinalIgnoreCase);
            if (utc) text = text.Substring(0, text.Length - 1);
            DateTime parsed;
            // A DATE value or any text off this exact pattern returns null here.
            if (!DateTime.TryParseExact(text, "yyyyMMdd'T'HHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed)) return null;
            TimeZoneInfo zone = utc ? TimeZoneInfo.Utc : Zone(tzid);
            // wallClock stays MinValue whenever null is returned, so callers should test the
            // returned zone, not the time.
            if (zone != null) wallClock = parsed;
            return zone;
        }

        /// <summary>RFC 5545 durations: P1W, P1D, PT1H30M, P1DT2H, -PT15M.</summary>
        internal static bool TryDuration(string value, out TimeSpan duration)
        {
            duration = TimeSpan.Zero;
            string text = (value ?? "").Trim();
            Match match = DurationPattern.Match(text);
            // "P" alone and a "T" with nothing after it are not durations.
            if (!match.Success || text.TrimStart('+', '-').Length < 3 || text.EndsWith("T", StringComparison.OrdinalIgnoreCase)) return false;
            // A week counts as seven days, and hours past 23 simply add up. "P1DT2H", for example,
            // gives one day plus two hours, that is 26 hours.
            duration = TimeSpan.FromDays(7 * Number(match, 2) + Number(match, 3)) + new TimeSpan(Number(match, 4), Number(match, 5), Number(match, 6));
            if (match.Groups[1].Value == "-") duration = -duration;
            return true;
        }

        /// <summary>
        /// An optional group that did not match reads as zero.
        /// </summary>
        private static int Number(Match match, int group)
        {
            return match.Groups[group].Success ? int.Parse(match.Groups[group].Value, CultureInfo.InvariantCulture) : 0;
        }

        private static PlannerItem ItemOf(Dictionary<string, string> values)
        {
            // SUMMARY and DESCRIPTION are unescaped; the UID is taken as written.
            PlannerItem item = new PlannerItem { Id = Text(values, "UID"), Title = Unescape(Text(values, "SUMMARY")), Notes = Unescape(Text(values, "DESCRIPTION")) };
            string start = Text(values, "DTSTART") ?? "";
            // An event is all-day when DTSTART carries VALUE=DATE or its value is eight characters
            // long.
            item.AllDay = string.Equals(Text(values, "DTSTART;VALUE"), "DATE", StringComparison.OrdinalIgnoreCase) || start.Trim().Length == 8;
            DateTime when;
            // If DTSTART cannot be read, Start keeps the item's default value, and the End
            // fallbacks below are computed from it.
            if (TryIcsDate(start, Text(values, "DTSTART;TZID"), out when)) item.Start = item.AllDay ? when.Date : when;
            TimeSpan length;
            // The end comes from DTEND first, then from DURATION added to Start, and otherwise
            // from a default length of one day for all-day events or 30 minutes for timed ones.
            // For example, DTSTART 20240301 alone ends the next day at midnight.
            if (values.ContainsKey("DTEND") && TryIcsDate(values["DTEND"], Text(values, "DTEND;TZID"), out when)) item.End = item.AllDay ? when.Date : when;
            else if (values.ContainsKey("DURATION") && TryDuration(values["DURATION"], out length)) item.End = item.Start + length;
            else item.End = item.AllDay ? item.Start.AddDays(1) : item.Start.AddMinutes(30);
            // Each flag is true only when its value reads TRUE, ignoring case and surrounding
            // spaces; a missing or other value gives false.
            item.IsTodo = Flag(values, "X-MINENIX-TODO");
            item.Completed = Flag(values, "X-MINENIX-COMPLETED");
            item.Important = Flag(values, "X-MINENIX-IMPORTANT");
            item.ShowDday = Flag(values, "X-MINENIX-DDAY");
            int minutes;
            // ReminderConfigured is set only when the feed carried a whole number, so a missing or
            // malformed value leaves both reminder fields unchanged.
            if (int.TryParse(Text(values, "X-MINENIX-REMINDER-MINUTES"), NumberStyles.Integer, CultureInfo.InvariantCulture, out minutes))
            {
                item.ReminderMinutes = minutes;
                item.ReminderConfigured = true;
            }
            return item;
        }

        private static string Text(Dictionary<string, string> values, string key)
        {
            string value;
            return values.TryGetValue(key, out value) ? value : null;
        }

        private static bool Flag(Dictionary<string, string> values, string key)
        {
            return string.Equals((Text(values, key) ?? "").Trim(), "TRUE", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A folded continuation begins with one space or tab. That one character is removed and
        /// the rest is appended to the previous line. Blank lines are dropped, and line endings are
        /// trimmed so input split on LF alone still works.
        /// </summary>
        private static List<string> Unfold(IEnumerable<string> lines)
        {
            List<string> result = new List<string>();
            foreach (string raw in lines ?? Enumerable.Empty<string>())
            {
                string line = (raw ?? "").TrimEnd('\r', '\n');
                // A continuation that arrives before any line falls through and is kept as a line
                // of its own if it is not blank.
                if ((line.StartsWith(" ") || line.StartsWith("\t")) && result.Count > 0) result[result.Count - 1] += line.Substring(1);
                else if (line.Trim().Length > 0) result.Add(line);
            }
            return result;
        }

        // NAME;PARAM=a;PARAM="b:c":value — the value starts at the first colon outside quotes.
        private static bool TrySplit(string line, out string name, out Dictionary<string, string> parameters, out string value)
        {
            name = null;
            value = null;
            parameters = new Dictionary<string, string>(StringComparer.Ordinal);
            List<string> parts = new List<string>();
            StringBuilder part = new StringBuilder();
            bool quoted = false;
            int colon = -1;
            // The scan stops at the first colon outside quotes. Quote characters only toggle
            // quoting and are not kept, so PARAM="b:c" becomes b:c.
            for (int i = 0; i < line.Length && colon < 0; i++)
            {
                char c = line[i];
                if (c == '"') quoted = !quoted;
                else if (c == ':' && !quoted) colon = i;
                else if (c == ';' && !quoted) { parts.Add(part.ToString()); part.Clear(); }
                else part.Append(c);
            }
            // A line with no unquoted colon is not a property; the caller skips it.
            if (colon < 0) return false;
            parts.Add(part.ToString());
            name = parts[0].Trim().ToUpperInvariant();
            // The value is cut from the original line, so colons, quotes and semicolons inside it
            // survive unchanged.
            value = line.Substring(colon + 1);
            foreach (string parameter in parts.Skip(1))
            {
                int equals = parameter.IndexOf('=');
                // A parameter with no '=' or an empty name is dropped; a repeated parameter keeps
                // its last value.
                if (equals > 0) parameters[parameter.Substring(0, equals).Trim().ToUpperInvariant()] = parameter.Substring(equals + 1).Trim();
            }
            // A line such as ":value" has an empty name and is rejected.
            return name.Length > 0;
        }

        private static string Unescape(string text)
        {
            if (text == null) return null;
            StringBuilder result = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                // A lone backslash at the very end is kept as it is.
                if (c != '\\' || i + 1 == text.Length) { result.Append(c); continue; }
                char next = text[++i];
                // \n or \N becomes a newline; any other escaped character, such as a comma,
                // semicolon or backslash, is kept without its backslash.
                result.Append(next == 'n' || next == 'N' ? '\n' : next);
            }
            return result.ToString();
        }

        // IANA ids, Windows ids, and prefixed forms such as "/mozilla.org/20050126_1/Europe/Berlin".
        private static TimeZoneInfo Zone(string tzid)
        {
            // Each failed lookup drops everything up to the first slash and tries again.
            // "/x/Europe/Berlin" tries the full text, then "x/Europe/Berlin", then
            // "Europe/Berlin", and finally "Berlin".
            string id = (tzid ?? "").Trim().Trim('"');
            while (id.Length > 0)
            {
                TimeZoneInfo zone = FindZone(id);
                if (zone != null) return zone;
                int slash = id.IndexOf('/');
                if (slash < 0) break;
                id = id.Substring(slash + 1);
            }
            return null;
        }

        /// <summary>
        /// Tries the id as the system knows it, then its IANA or Windows counterpart, so either
        /// form resolves on either platform. Any failure gives null, never an exception.
        /// </summary>
        private static TimeZoneInfo FindZone(string id)
        {
            string other;
            try { return TimeZoneInfo.FindSystemTimeZoneById(id); }
            catch (TimeZoneNotFoundException) { }
            catch (InvalidTimeZoneException) { }
            if (!TimeZoneInfo.TryConvertIanaIdToWindowsId(id, out other) && !TimeZoneInfo.TryConvertWindowsIdToIanaId(id, out other)) return null;
            try { return TimeZoneInfo.FindSystemTimeZoneById(other); }
            catch (TimeZoneNotFoundException) { return null; }
            catch (InvalidTimeZoneException) { return null; }
        }

        private static DateTime ToLocal(DateTime wallClock, TimeZoneInfo zone)
        {
            // Kind Unspecified makes ConvertTime read the value as a time in the source zone, not
            // as the machine's local or UTC time.
            DateTime unspecified = DateTime.SpecifyKind(wallClock, DateTimeKind.Unspecified);
            // A wall time in a spring-forward gap does not exist; it is read an hour later.
            if (zone.IsInvalidTime(unspecified)) unspecified = unspecified.AddHours(1);
            // The result is marked Unspecified again so later code treats it as plain local wall
            // time.
            return DateTime.SpecifyKind(TimeZoneInfo.ConvertTime(unspecified, zone, TimeZoneInfo.Local), DateTimeKind.Unspecified);
        }
    }
}
