/*
 * Exercises the helpers behind the Outlook sync in MicrosoftCalendar, with no network. EventJson
 * builds an event body, which Body parses back into MicrosoftEventWrite so its fields can be
 * asserted. RecurrenceFor and RecurrenceText write a repeat rule, and ApplyRecurrence reads one
 * back into a PlannerItem. MapCalendars merges fetched calendars with saved choices, and ParseTime
 * converts remote times to local. The zone is Korea Standard Time, UTC+9 with no daylight saving.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Xunit;

namespace FamilyPlanner.Tests
{
    /// <summary>The rules under the Outlook sync: event bodies, recurrence both ways, calendars, times.</summary>
    public class MicrosoftRulesTests
    {
        // Tuesday 2026-03-10, 09:00 local (Seoul).
        private static readonly DateTime Start = new DateTime(2026, 3, 10, 9, 0, 0);

        /// <summary>
        /// Serializes with the given switches and reads the JSON back through OAuthLoopback.Read,
        /// so tests see exactly the fields that would be sent, including ones left null.
        /// </summary>
        private static MicrosoftEventWrite Body(PlannerItem item, bool includeTimes, bool includeRecurrence)
        {
            return OAuthLoopback.Read<MicrosoftEventWrite>(MicrosoftCalendar.EventJson(item, "Korea Standard Time", includeTimes, includeRecurrence));
        }

        [Fact]
        public void EventJsonCarriesTimesReminderRepeatAndMarks()
        {
            PlannerItem item = new PlannerItem
            {
                Title = "Dentist", Notes = "bring the card", Start = Start, End = Start.AddMinutes(90), ReminderMinutes = 15, IsTodo = true,
                Category = "business", RecurrenceFrequency = "weekly", RecurrenceDays = "TU"
            };

            string json = MicrosoftCalendar.EventJson(item, "Korea Standard Time", true, true);
            MicrosoftEventWrite body = Body(item, true, true);

            // Checked on the raw text because isAllDay false must be written out, not omitted the
            // way unset fields are.
            Assert.Contains("\"isAllDay\":false", json);
            Assert.Equal("Dentist", body.Subject);
            Assert.Equal("bring the card", body.Body.Content);
            // Times are sent as local wall-clock text with the zone name beside them, not
            // converted to UTC: 09:00 plus 90 minutes gives 10:30.
            Assert.Equal("2026-03-10T09:00:00", body.Start.DateTime);
            Assert.Equal("2026-03-10T10:30:00", body.End.DateTime);
            Assert.Equal("Korea Standard Time", body.End.TimeZone);
            Assert.True(body.IsReminderOn == true && body.ReminderMinutesBeforeStart == 15);
            Assert.Equal("weekly", body.Recurrence.Pattern.Type);
            Assert.Null(body.Categories);
            MicrosoftExtendedProperty marks = Assert.Single(body.ExtendedProperties);
            Assert.Equal(MinenixEventMarks.MicrosoftPropertyId, marks.Id);
            Dictionary<string, string> decoded = MinenixEventMarks.Decode(marks.Value);
            Assert.Equal("1", decoded["minenixTodo"]);
            Assert.Equal("business", decoded["minenixCategoryId"]);
        }

        [Theory]
        [InlineData(0, "2026-03-11")]
        [InlineData(3, "2026-03-13")]
        public void AllDayEndIsTheNextDayAtLeast(int endDays, string end)
        {
            // An all-day end at or before the start is pushed to the next day, while a later end
            // is kept: zero days gives 03-11 and three days 03-13. ReminderMinutes -1 sends the
            // reminder off with 0 minutes.
            PlannerItem item = new PlannerItem { Title = "Trip", AllDay = true, Start = Start.Date, End = Start.Date.AddDays(endDays), ReminderMinutes = -1 };

            MicrosoftEventWrite body = Body(item, true, false);

            Assert.True(body.IsAllDay == true);
            Assert.Equal("2026-03-10T00:00:00", body.Start.DateTime);
            Assert.Equal(end + "T00:00:00", body.End.DateTime);
            Assert.True(body.IsReminderOn == false && body.ReminderMinutesBeforeStart == 0);
        }

        [Fact]
        public void SeriesUpdateLeavesTimesOutAndOccurrenceUpdateTheRepeat()
        {
            PlannerItem item = new PlannerItem { Title = "Swim", Start = Start, End = Start.AddHours(1), RecurrenceFrequency = "daily" };

            // includeTimes false drops Start, End and IsAllDay so a series update does not move
            // the series; includeRecurrence false drops the pattern so an occurrence update cannot
            // change the repeat.
            MicrosoftEventWrite series = Body(item, false, true);
            MicrosoftEventWrite occurrence = Body(item, true, false);

            Assert.True(series.Start == null && series.End == null && series.IsAllDay == null);
            Assert.NotNull(series.Recurrence);
            Assert.Null(occurrence.Recurrence);
            Assert.NotNull(occurrence.Start);
        }

        // RecurrenceFor writes each pattern; ApplyRecurrence reads it back into the item's fields.
        [Theory]
        [InlineData("daily", "daily", null, 2, 0, null,
            "TYPE=daily;INTERVAL=2;DAYS=;FIRSTDAY=;INDEX=;DAYOFMONTH=;MONTH=;RANGE=noEnd;FROM=2026-03-10;UNTIL=;COUNT=", "daily/daily//2/0/")]
        [InlineData("daily", "weekdays", null, 3, 5, null,
            "TYPE=weekly;INTERVAL=1;DAYS=monday,tuesday,wednesday,thursday,friday;FIRSTDAY=sunday;INDEX=;DAYOFMONTH=;MONTH=;RANGE=numbered;FROM=2026-03-10;UNTIL=;COUNT=5", "daily/weekdays//1/5/")]
        [InlineData("weekly", "weekly", "TH,TU,xx,TU", 2, 0, "2026-06-30",
            "TYPE=weekly;INTERVAL=2;DAYS=thursday,tuesday;FIRSTDAY=sunday;INDEX=;DAYOFMONTH=;MONTH=;RANGE=endDate;FROM=2026-03-10;UNTIL=2026-06-30;COUNT=", "weekly/weekly/TH,TU/2/0/2026-06-30")]
        [InlineData("weekly", "weekly", "", 1, 0, null,
            "TYPE=weekly;INTERVAL=1;DAYS=tuesday;FIRSTDAY=sunday;INDEX=;DAYOFMONTH=;MONTH=;RANGE=noEnd;FROM=2026-03-10;UNTIL=;COUNT=", "weekly/weekly/TU/1/0/")]
        [InlineData("monthly", "monthly_nth", "2TU", 1, 0, null,
            "TYPE=relativeMonthly;INTERVAL=1;DAYS=tuesday;FIRSTDAY=;INDEX=second;DAYOFMONTH=;MONTH=;RANGE=noEnd;FROM=2026-03-10;UNTIL=;COUNT=", "monthly/monthly_nth/2TU/1/0/")]
        [InlineData("monthly", "monthly_nth", "5FR", 1, 0, null,
            "TYPE=relativeMonthly;INTERVAL=1;DAYS=friday;FIRSTDAY=;INDEX=last;DAYOFMONTH=;MONTH=;RANGE=noEnd;FROM=2026-03-10;UNTIL=;COUNT=", "monthly/monthly_nth/-1FR/1/0/")]
        [InlineData("monthly", "monthly_date", null, 3, 0, "2027-03-10",
            "TYPE=absoluteMonthly;INTERVAL=3;DAYS=;FIRSTDAY=;INDEX=;DAYOFMONTH=10;MONTH=;RANGE=endDate;FROM=2026-03-10;UNTIL=2027-03-10;COUNT=", "monthly/monthly_date//3/0/2027-03-10")]
        [InlineData("yearly", "yearly_nth", "-1SU", 1, 2, null,
            "TYPE=relativeYearly;INTERVAL=1;DAYS=sunday;FIRSTDAY=;INDEX=last;DAYOFMONTH=;MONTH=3;RANGE=numbered;FROM=2026-03-10;UNTIL=;COUNT=2", "yearly/yearly_nth/-1SU/1/2/")]
        [InlineData("yearly", "yearly_date", null, 1000, 0, null,
            "TYPE=absoluteYearly;INTERVAL=999;DAYS=;FIRSTDAY=;INDEX=;DAYOFMONTH=10;MONTH=3;RANGE=noEnd;FROM=2026-03-10;UNTIL=;COUNT=", "yearly/yearly_date//999/0/")]
        public void EachPatternIsWrittenAndReadBack(string frequency, string mode, string days, int interval, int count, string until, string written, string readBack)
        {
            // With no until in the row, RecurrenceUntil defaults to the start date; that value
            // still writes RANGE=noEnd, as does a zero count.
            PlannerItem item = new PlannerItem
            {
                Start = Start, End = Start.AddHours(1), RecurrenceFrequency = frequency, RecurrenceMode = mode, RecurrenceDays = days,
                RecurrenceInterval = interval, RecurrenceCount = count,
                RecurrenceUntil = until == null ? Start.Date : DateTime.ParseExact(until, "yyyy-MM-dd", CultureInfo.InvariantCulture)
            };

            // Weekdays becomes weekly Monday to Friday with interval forced to 1. Weekly days drop
            // unknown codes and repeats but keep their order, and with none the start's Tuesday is
            // used. 2TU is index second; 5FR is last and reads back as -1FR. Yearly rules take
            // month 3 from the start, an interval of 1000 is clamped to 999, and a count above
            // zero gives a numbered range.
            MicrosoftRecurrence recurrence = MicrosoftCalendar.RecurrenceFor(item, "KST");
            PlannerItem back = new PlannerItem { Start = Start };

            // RecurrenceText prefixes GRAPH:v2 and appends the zone passed to RecurrenceFor, so
            // the stored text changes with the pattern, the range or the zone.
            Assert.Equal("GRAPH:v2;" + written + ";TZ=KST", MicrosoftCalendar.RecurrenceText(recurrence));
            Assert.True(MicrosoftCalendar.ApplyRecurrence(recurrence, back));
            // An unset until reads back as DateTime.MinValue and is shown empty.
            Assert.Equal(readBack, back.RecurrenceFrequency + "/" + back.RecurrenceMode + "/" + back.RecurrenceDays + "/" + back.RecurrenceInterval + "/"
                + back.RecurrenceCount + "/" + (back.RecurrenceUntil == DateTime.MinValue ? "" : back.RecurrenceUntil.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));
        }

        [Theory]
        [InlineData(null, null, null)]
        [InlineData("hourly", null, null)]
        [InlineData("monthly", "monthly_nth", "absoluteMonthly")]
        [InlineData("yearly", "yearly_nth", "absoluteYearly")]
        public void UnknownFrequencyWritesNoRepeatAndBadNthFallsBackToTheDate(string frequency, string mode, string type)
        {
            // 9XX is not a valid weekday code, which is what sends the nth modes to the fallback.
            PlannerItem item = new PlannerItem { Start = Start, RecurrenceFrequency = frequency, RecurrenceMode = mode, RecurrenceDays = "9XX" };

            // A missing or unknown frequency yields null. An nth mode whose days cannot be read
            // falls back to the date pattern of the same frequency.
            MicrosoftRecurrence recurrence = MicrosoftCalendar.RecurrenceFor(item, "KST");

            Assert.Equal(type, recurrence == null ? null : recurrence.Pattern.Type);
        }

        [Theory]
        [InlineData("{\"type\":\"daily\",\"interval\":0}", "noEnd", null)]
        [InlineData("{\"type\":\"daily\",\"interval\":1000}", "noEnd", null)]
        [InlineData("{\"type\":\"weekly\",\"interval\":1}", "noEnd", null)]
        [InlineData("{\"type\":\"weekly\",\"daysOfWeek\":[\"monday\",\"funday\"]}", "noEnd", null)]
        [InlineData("{\"type\":\"relativeMonthly\",\"daysOfWeek\":[\"monday\",\"friday\"],\"index\":\"first\"}", "noEnd", null)]
        [InlineData("{\"type\":\"relativeYearly\",\"daysOfWeek\":[\"monday\"],\"index\":\"fifth\",\"month\":5}", "noEnd", null)]
        [InlineData("{\"type\":\"hourly\"}", "noEnd", null)]
        [InlineData("{\"type\":\"daily\"}", "endDate", "2026/05/10")]
        [InlineData("{\"type\":\"daily\"}", "forever", null)]
        public void UnreadableRemoteRuleLeavesTheItemAlone(string pattern, string rangeType, string endDate)
        {
            // Builds a MicrosoftRecurrence from JSON with the given range type and optional end
            // date; each row breaks one rule.
            MicrosoftRecurrence recurrence = OAuthLoopback.Read<MicrosoftRecurrence>("{\"pattern\":" + pattern + ",\"range\":{\"type\":\"" + rangeType + "\",\"startDate\":\"2026-03-10\""
                + (endDate == null ? "" : ",\"endDate\":\"" + endDate + "\"") + "}}");
            PlannerItem item = new PlannerItem { Start = Start, RecurrenceFrequency = "weekly", RecurrenceMode = "weekly", RecurrenceDays = "TU", RecurrenceInterval = 1 };

            // Refused are interval 0 or 1000, weekly with no days, an unknown day name, a relative
            // pattern with two days, index fifth, an unknown type, a slashed end date and an
            // unknown range type. The weekly TU fields stay as they were, so a refused rule never
            // half-applies; the writer clamps 1000 but the reader refuses it.
            Assert.False(MicrosoftCalendar.ApplyRecurrence(recurrence, item));
            Assert.Equal("weekly/weekly/TU/1", item.RecurrenceFrequency + "/" + item.RecurrenceMode + "/" + item.RecurrenceDays + "/" + item.RecurrenceInterval);
        }

        [Fact]
        public void CalendarsKeepTheUsersChoicesAndHolidaysAreReadOnly()
        {
            // The null entry and the blank id are skipped; the rest keep their fetched order.
            List<MicrosoftCalendarEntry> entries = new List<MicrosoftCalendarEntry>
            {
                new MicrosoftCalendarEntry { Id = "main", Name = "Calendar", Color = "lightBlue", IsDefaultCalendar = true, CanEdit = true },
                new MicrosoftCalendarEntry { Id = "family", Name = "Family", HexColor = "aabbcc", CanEdit = true },
                new MicrosoftCalendarEntry { Id = "work", Name = "Work", CanEdit = true },
                new MicrosoftCalendarEntry { Id = "kr", Name = "대한민국 공휴일", HexColor = "#00FF00", CanEdit = true },
                new MicrosoftCalendarEntry { Id = " ", Name = "no id" },
                null
            };
            // A saved choice for family whose color and hidden state must win over the fetched
            // values.
            List<GoogleCalendarSetting> saved = new List<GoogleCalendarSetting>
            {
                new GoogleCalendarSetting { Id = "family", Color = "#FF0000", Visible = false, Listed = true, Editable = true }
            };

            List<GoogleCalendarSetting> calendars = MicrosoftCalendar.MapCalendars(entries, saved);

            Assert.Equal(new[] { "main", "family", "work", "kr" }, calendars.Select(x => x.Id).ToArray());
            Assert.All(calendars, x => Assert.Equal("microsoft", x.Provider));
            // The named color lightBlue maps to #6FA8DC, and IsDefaultCalendar makes main the
            // primary calendar.
            Assert.Equal("#6FA8DC|writer|True|True|True", Describe(calendars[0]));
            // family keeps the saved color and Visible false, while OriginalColor holds the
            // fetched hex with # added.
            Assert.Equal("#FF0000|writer|False|False|True", Describe(calendars[1]));
            Assert.Equal("#aabbcc", calendars[1].OriginalColor);
            // work has no color and gets #5B8DEF; the holiday calendar gets #CF2B36 and is not
            // editable even though CanEdit is true.
            Assert.Equal("#5B8DEF|writer|False|True|False", Describe(calendars[2]));
            Assert.Equal("#CF2B36|writer|False|True|False", Describe(calendars[3]));
        }

        /// <summary>
        /// Packs color, role, primary, visible and editable into one string so each calendar is
        /// checked with a single assertion.
        /// </summary>
        private static string Describe(GoogleCalendarSetting c)
        {
            return c.Color + "|" + c.AccessRole + "|" + c.Primary + "|" + c.Visible + "|" + c.Editable;
        }

        [Theory]
        [InlineData("2026-03-10T00:30:00.0000000", "UTC", false, "2026-03-10 09:30")]
        [InlineData("2026-03-10T00:30:00", null, false, "2026-03-10 09:30")]
        [InlineData("2026-07-01T09:00:00", "Pacific Standard Time", false, "2026-07-02 01:00")]
        [InlineData("2026-01-15T09:00:00", "Pacific Standard Time", false, "2026-01-16 02:00")]
        [InlineData("2026-03-10T00:30:00", "Nowhere Standard Time", false, "2026-03-10 09:30")]
        [InlineData("2026-03-10T00:00:00.0000000", "UTC", true, "2026-03-10 00:00")]
        [InlineData("2026-03-10T23:00:00", "Pacific Standard Time", true, "2026-03-10 00:00")]
        public void TimesArriveInLocalTime(string text, string zone, bool allDay, string expected)
        {
            // UTC and a missing zone both add nine hours, a seven-digit fraction included. Pacific
            // time follows its daylight rule: 09:00 in July (UTC-7) is 16:00 UTC, so 01:00 next
            // day here, and in January (UTC-8) it is 02:00. An unknown zone is treated as UTC.
            // All-day values keep their date at midnight with no zone shift.
            DateTime time = MicrosoftCalendar.ParseTime(new MicrosoftDateTime { DateTime = text, TimeZone = zone }, allDay);

            Assert.Equal(expected, time.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
        }

        [Theory]
        [InlineData(null)]
        [InlineData("")]
        [InlineData("soon")]
        public void MissingTimeIsRefused(string text)
        {
            // A null MicrosoftDateTime, empty text or text that is not a date all throw
            // InvalidOperationException instead of returning a default time.
            Assert.Throws<InvalidOperationException>(() => MicrosoftCalendar.ParseTime(text == null ? null : new MicrosoftDateTime { DateTime = text }, false));
        }
    }
}
