/*
 * Writes recurrence rules with RecurrenceService.GoogleRecurrenceRule and expands them again with
 * SubscriptionRecurrence.Occurrences, so each rule is checked both as text and as dates from the
 * fixed start. Also covers when a series rule must be read again, what ClearFields keeps, and the
 * GoogleCalendar normalisers for recurrence marks, rollover modes and reminder minutes.
 */
using System;
using System.Globalization;
using System.Linq;
using Xunit;

namespace FamilyPlanner.Tests
{
    /// <summary>RecurrenceService and the Google mark normalisers that feed it.</summary>
    public class RecurrenceTests
    {
        // Tuesday 2026-03-10, 09:00 local.
        private static readonly DateTime Start = new DateTime(2026, 3, 10, 9, 0, 0);

        /// <summary>
        /// Rows, worked from Tuesday the 10th: weekdays mode becomes a weekly Monday-to-Friday rule
        /// giving the 10th, 11th and 12th. Interval 2 with count 3 gives the 10th, 12th and 14th.
        /// An unknown day "xx" is dropped, and "5FR" becomes the last Friday, -1FR. Interval 1000
        /// is written as 999, so the yearly rows expand to a single date before year end. A timed
        /// until of 2026-05-10 ends at 23:59:59 local, which in a zone nine hours east of UTC is
        /// 14:59:59Z.
        /// </summary>
        [Theory]
        [InlineData("daily", "weekdays", null, 3, 0, null, "RRULE:FREQ=WEEKLY;BYDAY=MO,TU,WE,TH,FR", "03-10,03-11,03-12")]
        [InlineData("daily", "daily", null, 2, 3, null, "RRULE:FREQ=DAILY;INTERVAL=2;COUNT=3", "03-10,03-12,03-14")]
        [InlineData("weekly", "weekly", "th,TU,xx", 0, 0, null, "RRULE:FREQ=WEEKLY;BYDAY=TH,TU", "03-10,03-12,03-17")]
        [InlineData("weekly", "weekly", "", 0, 0, null, "RRULE:FREQ=WEEKLY;BYDAY=TU", "03-10,03-17,03-24")]
        [InlineData("monthly", "monthly_nth", "2TU", 0, 0, null, "RRULE:FREQ=MONTHLY;BYDAY=2TU", "03-10,04-14,05-12")]
        [InlineData("monthly", "monthly_nth", "5FR", 0, 0, null, "RRULE:FREQ=MONTHLY;BYDAY=-1FR", "03-10,03-27,04-24")]
        [InlineData("monthly", "monthly_date", null, 0, 0, "2026-05-10", "RRULE:FREQ=MONTHLY;BYMONTHDAY=10;UNTIL=20260510T145959Z", "03-10,04-10,05-10")]
        [InlineData("yearly", "date", null, 1000, 2, null, "RRULE:FREQ=YEARLY;BYMONTH=3;BYMONTHDAY=10;INTERVAL=999;COUNT=2", "03-10")]
        [InlineData("yearly", "yearly_nth", "2TU", 0, 0, null, "RRULE:FREQ=YEARLY;BYMONTH=3;BYDAY=2TU", "03-10")]
        public void RuleIsWrittenSoTheExpanderRepeatsIt(string frequency, string mode, string days, int interval, int count, string until, string rule, string first)
        {
            PlannerItem item = new PlannerItem
            {
                Start = Start, End = Start.AddHours(1), RecurrenceFrequency = frequency, RecurrenceMode = mode, RecurrenceDays = days,
                RecurrenceInterval = interval, RecurrenceCount = count,
                RecurrenceUntil = until == null ? Start : DateTime.ParseExact(until, "yyyy-MM-dd", CultureInfo.InvariantCulture)
            };

            string written = RecurrenceService.GoogleRecurrenceRule(item);

            Assert.Equal(rule, written);
            // Strips the "RRULE:" prefix, expands from Start to the end of 2026, and keeps at most
            // the first three dates.
            string[] dates = SubscriptionRecurrence.Occurrences(Start, false, written.Substring("RRULE:".Length), Start, new DateTime(2026, 12, 31))
                .Take(3).Select(x => x.ToString("MM-dd", CultureInfo.InvariantCulture)).ToArray();
            Assert.Equal(first, string.Join(",", dates));
        }

        [Fact]
        public void AllDayUntilIsADate()
        {
            PlannerItem item = new PlannerItem { Start = Start.Date, AllDay = true, RecurrenceFrequency = "daily", RecurrenceUntil = Start.Date.AddDays(2) };

            // All-day items end with a date-only UNTIL, here March 12, with no time or zone.
            Assert.Equal("RRULE:FREQ=DAILY;UNTIL=20260312", RecurrenceService.GoogleRecurrenceRule(item));
        }

        [Fact]
        public void SeriesRulesAreReadAgainOnlyWhenStaleUnknownOrForced()
        {
            // A rule read an hour ago needs no new read unless forced. A rule read two days ago, a
            // rule never read, or an item with no rule text all need a read.
            PlannerItem fresh = new PlannerItem { RemoteRecurrenceRule = "RRULE:FREQ=DAILY", SeriesRuleReadAt = DateTime.UtcNow.AddHours(-1) };
            Assert.False(RecurrenceService.NeedsSeriesRule(fresh, false));
            Assert.True(RecurrenceService.NeedsSeriesRule(fresh, true));
            Assert.True(RecurrenceService.NeedsSeriesRule(new PlannerItem { RemoteRecurrenceRule = "RRULE:FREQ=DAILY", SeriesRuleReadAt = DateTime.UtcNow.AddDays(-2) }, false));
            Assert.True(RecurrenceService.NeedsSeriesRule(new PlannerItem { RemoteRecurrenceRule = "RRULE:FREQ=DAILY" }, false));
            Assert.True(RecurrenceService.NeedsSeriesRule(new PlannerItem { SeriesRuleReadAt = DateTime.UtcNow }, false));

            // A null previous rule is not a change, so the first read of a series never counts as
            // the rule changing.
            Assert.False(RecurrenceService.RemoteRuleChanged(null, "RRULE:FREQ=DAILY"));
            Assert.False(RecurrenceService.RemoteRuleChanged("RRULE:FREQ=DAILY", "RRULE:FREQ=DAILY"));
            Assert.True(RecurrenceService.RemoteRuleChanged("RRULE:FREQ=DAILY", "RRULE:FREQ=WEEKLY"));
        }

        [Fact]
        public void UnrepresentableRuleLeavesTheTextButNoRepeat()
        {
            PlannerItem item = new PlannerItem { Start = Start, RecurrenceFrequency = "weekly", RecurrenceMode = "weekly", RecurrenceDays = "MO", RecurrenceCount = 4, RecurrenceInterval = 2, RemoteRecurrenceRule = "RRULE:FREQ=WEEKLY;BYSETPOS=2" };

            // BYSETPOS cannot be written back. After clearing, no rule is produced, the count
            // drops to 0 and until resets to Start, yet the remote rule text is kept.
            RecurrenceService.ClearFields(item);

            Assert.Null(RecurrenceService.GoogleRecurrenceRule(item));
            Assert.Equal(0, item.RecurrenceCount);
            Assert.Equal(Start, item.RecurrenceUntil);
            Assert.Equal("RRULE:FREQ=WEEKLY;BYSETPOS=2", item.RemoteRecurrenceRule);
        }

        /// <summary>
        /// Rows: the frequency is trimmed and lower-cased, and an unknown or empty one nulls the
        /// mode and days too. Weekly forces weekly mode and filters, dedupes and upper-cases the
        /// days, with empty days falling back to the start's Tuesday. An impossible "9MO" falls
        /// back to the start's own position, 2TU. An unknown monthly mode becomes monthly_date with
        /// no days, yearly "date" becomes yearly_date, and daily weekdays drops its days.
        /// </summary>
        [Theory]
        [InlineData(" Weekly ", "monthly_nth", "mo,SA,MO,zz", "weekly", "weekly", "MO,SA")]
        [InlineData("weekly", null, "", "weekly", "weekly", "TU")]
        [InlineData("monthly", "MONTHLY_NTH", "9MO", "monthly", "monthly_nth", "2TU")]
        [InlineData("monthly", "bogus", "2MO", "monthly", "monthly_date", null)]
        [InlineData("yearly", "date", null, "yearly", "yearly_date", null)]
        [InlineData("daily", "weekdays", "MO", "daily", "weekdays", null)]
        [InlineData("", "weekly", "MO", null, null, null)]
        [InlineData("hourly", "daily", null, null, null, null)]
        public void RemoteMarksAreNormalised(string frequency, string mode, string days, string expectedFrequency, string expectedMode, string expectedDays)
        {
            string f = GoogleCalendar.NormalizeRecurrenceFrequency(frequency);
            string m = GoogleCalendar.NormalizeRecurrenceMode(f, mode);

            Assert.Equal(expectedFrequency, f);
            Assert.Equal(expectedMode, m);
            Assert.Equal(expectedDays, GoogleCalendar.NormalizeRecurrenceDays(f, m, days, Start));
            // Feeding the normalised days back in must return them unchanged.
            Assert.Equal(expectedDays, GoogleCalendar.NormalizeRecurrenceDays(f, m, expectedDays, Start));
        }

        /// <summary>
        /// Recognised modes come back trimmed and lower-cased, while "none", empty and unknown
        /// words all give null.
        /// </summary>
        [Theory]
        [InlineData("next_day", "next_day")]
        [InlineData(" Next_Weekday ", "next_weekday")]
        [InlineData("none", null)]
        [InlineData("", null)]
        [InlineData("tomorrow", null)]
        public void RolloverModeIsOneOfThreeOrNone(string mode, string expected)
        {
            Assert.Equal(expected, GoogleCalendar.NormalizeRolloverMode(mode));
        }

        [Theory]
        [InlineData(-1, 0)]
        [InlineData(30, 30)]
        [InlineData(100000, 40320)]
        public void ReminderMinutesStayWithinFourWeeks(int minutes, int expected)
        {
            Assert.Equal(expected, GoogleCalendar.NormalizeReminderMinutes(minutes, false));
            Assert.Equal(expected, GoogleCalendar.NormalizeReminderMinutes(GoogleCalendar.NormalizeReminderMinutes(minutes, true), true));
        }
    }
}
