/*
 * Checks how CalendarExchangeService.ReadIcsEvents turns iCalendar text into planner items, each
 * paired with a dictionary of raw properties. It also checks how SubscriptionRecurrence.Expand
 * turns those pairs into dated occurrences. Inputs are built with CRLF endings, then normalized
 * and split into lines before reading. Expected times assume a UTC+9 machine, so every zone
 * conversion is checked against Seoul wall-clock time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Xunit;

namespace FamilyPlanner.Tests
{
    /// <summary>CalendarExchangeService: the ICS the CalDAV sync and subscriptions read.</summary>
    public class IcsReaderTests
    {
        /// <summary>
        /// Strips CR so CRLF and LF input read the same, then hands the reader one string per
        /// physical line; joining folded continuation lines is left to the reader.
        /// </summary>
        private static List<Tuple<PlannerItem, Dictionary<string, string>>> Read(string ics)
        {
            return CalendarExchangeService.ReadIcsEvents(ics.Replace("\r\n", "\n").Split('\n'));
        }

        /// <summary>
        /// Wraps the given property lines in a single VEVENT with UID e inside a VCALENDAR, each
        /// line ended with CRLF.
        /// </summary>
        private static string Event(params string[] lines)
        {
            return "BEGIN:VCALENDAR\r\nBEGIN:VEVENT\r\nUID:e\r\n" + string.Join("\r\n", lines) + "\r\nEND:VEVENT\r\nEND:VCALENDAR\r\n";
        }

        // The test run is in Korea (UTC+9, no daylight saving).
        [Theory]
        [InlineData("DTSTART;VALUE=DATE:20260301", "2026-03-01 00:00", true, "2026-03-02 00:00")]
        [InlineData("DTSTART:20260301", "2026-03-01 00:00", true, "2026-03-02 00:00")]
        [InlineData("DTSTART:20260301T091500", "2026-03-01 09:15", false, "2026-03-01 09:45")]
        [InlineData("DTSTART:20260301T000000Z", "2026-03-01 09:00", false, "2026-03-01 09:30")]
        [InlineData("DTSTART;TZID=America/New_York:20260301T090000", "2026-03-01 23:00", false, "2026-03-01 23:30")]
        [InlineData("DTSTART;TZID=\"Tokyo Standard Time\":20260301T090000", "2026-03-01 09:00", false, "2026-03-01 09:30")]
        [InlineData("DTSTART;TZID=/mozilla.org/20050126_1/Europe/Berlin:20260301T090000", "2026-03-01 17:00", false, "2026-03-01 17:30")]
        [InlineData("DTSTART;TZID=Nowhere/Unknown:20260301T090000", "2026-03-01 09:00", false, "2026-03-01 09:30")]
        public void EachStartFormReadsAsLocalTime(string start, string expected, bool allDay, string end)
        {
            // A VALUE=DATE or bare date becomes all day with a one-day end, and a timed start with
            // no DTEND or DURATION ends 30 minutes later. A Z time adds nine hours. 09:00 New York
            // (UTC-5 then) is 14:00 UTC, so 23:00 here. A Windows zone name is accepted, the
            // Berlin id is found behind its path prefix, and an unknown zone is taken as local.
            PlannerItem item = Read(Event(start)).Single().Item1;

            Assert.Equal(expected, item.Start.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
            Assert.Equal(allDay, item.AllDay);
            Assert.Equal(end, item.End.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
        }

        [Theory]
        [InlineData("PT1H30M", 90)]
        [InlineData("P1D", 1440)]
        [InlineData("P1W", 10080)]
        [InlineData("P1DT2H", 1560)]
        [InlineData("-PT15M", -15)]
        [InlineData("PT45S", 0.75)]
        public void DurationSetsTheEnd(string duration, double minutes)
        {
            // DURATION is added to DTSTART: P1DT2H is 1440 + 120 = 1560 minutes and P1W is 10080.
            // A leading minus puts the end before the start, and PT45S keeps its seconds as 0.75
            // minutes.
            PlannerItem item = Read(Event("DTSTART:20260301T090000", "DURATION:" + duration)).Single().Item1;

            Assert.Equal(TimeSpan.FromMinutes(minutes), item.End - item.Start);
        }

        [Theory]
        [InlineData("P")]
        [InlineData("PT")]
        [InlineData("P1H")]
        [InlineData("1D")]
        [InlineData("")]
        public void MalformedDurationsAreRefused(string text)
        {
            TimeSpan duration;
            // Each row is refused: P with no amount, PT with no time part, hours before the T, no
            // leading P, and empty text; TryDuration reports false rather than throwing.
            Assert.False(CalendarExchangeService.TryDuration(text, out duration));
        }

        [Fact]
        public void SeriesWithExdatesAndAnOverrideExpandsWithoutTheRemovedDays()
        {
            // One master event with escapes, a folded DESCRIPTION line, a weekly COUNT=5 rule, two
            // EXDATEs and an alarm, followed by an override of the third occurrence under the same
            // UID.
            string ics = string.Join("\r\n",
                "BEGIN:VCALENDAR",
                "BEGIN:VTIMEZONE",
                "TZID:Asia/Seoul",
                "BEGIN:STANDARD",
                "DTSTART:19700101T000000",
                "TZOFFSETFROM:+0900",
                "TZOFFSETTO:+0900",
                "END:STANDARD",
                "END:VTIMEZONE",
                "BEGIN:VEVENT",
                "UID:class",
                "SUMMARY:Class\\, room 3",
                "DESCRIPTION:Bring the book\\nand a pen; page 1",
                "  2\\\\3",
                "DTSTART;TZID=Asia/Seoul:20260302T090000",
                "DTEND;TZID=Asia/Seoul:20260302T100000",
                "RRULE:FREQ=WEEKLY;COUNT=5",
                "EXDATE;TZID=Asia/Seoul:20260309T090000",
                "EXDATE;TZID=Asia/Seoul:20260323T090000",
                "X-MINENIX-TODO:TRUE",
                "X-MINENIX-REMINDER-MINUTES:10",
                "BEGIN:VALARM",
                "TRIGGER:-PT30M",
                "DESCRIPTION:alarm text",
                "END:VALARM",
                "END:VEVENT",
                "BEGIN:VEVENT",
                "UID:class",
                "RECURRENCE-ID;TZID=Asia/Seoul:20260316T090000",
                "DTSTART;TZID=Asia/Seoul:20260317T110000",
                "DTEND;TZID=Asia/Seoul:20260317T120000",
                "SUMMARY:Class (moved)",
                "END:VEVENT",
                "END:VCALENDAR", "");

            List<Tuple<PlannerItem, Dictionary<string, string>>> events = Read(ics);

            // The override is kept as a separate event, not merged into the master, so two pairs
            // come back in file order.
            Assert.Equal(2, events.Count);
            PlannerItem master = events[0].Item1;
            Assert.Equal("class", master.Id);
            // Escapes are undone: backslash-comma becomes a comma, backslash-n a newline and a
            // doubled backslash one backslash. The folded line is joined after dropping one
            // leading space, and the second space becomes the separator before 2.
            Assert.Equal("Class, room 3", master.Title);
            Assert.Equal("Bring the book\nand a pen; page 1 2\\3", master.Notes);
            Assert.Equal(new DateTime(2026, 3, 2, 9, 0, 0), master.Start);
            Assert.True(master.IsTodo);
            // The X- reminder property gives 10, and the VALARM trigger of 30 minutes does not
            // override it; the VALARM's own DESCRIPTION does not replace the event notes either.
            Assert.Equal(10, master.ReminderMinutes);
            Assert.True(master.ReminderConfigured);
            // The raw dictionary keeps RRULE as written and joins both EXDATE values with a comma,
            // without their TZID. A property parameter is stored under its name plus the
            // parameter, so RECURRENCE-ID;TZID holds the zone.
            Assert.Equal("FREQ=WEEKLY;COUNT=5", events[0].Item2["RRULE"]);
            Assert.Equal("20260309T090000,20260323T090000", events[0].Item2["EXDATE"]);
            Assert.Equal("Asia/Seoul", events[1].Item2["RECURRENCE-ID;TZID"]);

            // Weekly from Monday 03-02 gives 03-02, 03-09, 03-16, 03-23 and 03-30. The EXDATEs
            // remove 03-09 and 03-23, and the override moves 03-16 to Tuesday 03-17 at 11:00,
            // which leaves three.
            List<PlannerItem> shown = SubscriptionRecurrence.Expand(events, new DateTime(2026, 1, 1), new DateTime(2026, 12, 31));
            Assert.Equal(new[] { "03-02 09:00", "03-17 11:00", "03-30 09:00" },
                shown.Select(x => x.Start.ToString("MM-dd HH:mm", CultureInfo.InvariantCulture)).OrderBy(x => x).ToArray());
        }
    }
}
