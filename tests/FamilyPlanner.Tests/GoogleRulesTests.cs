/*
 * Checks the Google mapping rules without a network. Sent turns a PlannerItem into the event body
 * and passes it through the same JSON write and read the wire uses. Received maps an event back
 * onto a new item through ApplyRemote, so most tests are round trips: item to JSON to item.
 * Further tests cover recurrence rules, cut-off rules, colour tokens, birthday events, Google
 * Tasks rows and the mapping of the calendar list. The shared collection keeps static switches
 * such as ReceiveMoonCalendar from being changed by a parallel test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace FamilyPlanner.Tests
{
    /// <summary>The Google mapping rules under the sync: event JSON, recurrence, colours, birthdays, tasks, calendars.</summary>
    [Collection(SharedState.Name)]
    public class GoogleRulesTests
    {
        /// <summary>
        /// The default target calendar for Received is editable and has its own colour, so nothing
        /// read from it is read-only.
        /// </summary>
        private static readonly GoogleCalendarSetting Mine = new GoogleCalendarSetting { Id = "me@example.com", Name = "me@example.com", Color = "#123456", Editable = true };

        private static GoogleEvent Sent(PlannerItem item)
        {
            // Through the same JSON the wire carries.
            GoogleEvent body = OAuthLoopback.Read<GoogleEvent>(OAuthLoopback.Write(GoogleCalendar.EventFor(item, true, true)));
            // The body gets the id ev1 before it is read back.
            body.Id = "ev1";
            return body;
        }

        /// <summary>
        /// A default reminder of -1 means that, unless a test passes one, the calendar adds no
        /// default reminder.
        /// </summary>
        private static PlannerItem Received(GoogleEvent e, GoogleCalendarSetting calendar = null, int defaultReminder = -1)
        {
            PlannerItem item = new PlannerItem { Id = "new" };
            GoogleCalendar.ApplyRemote(item, e, calendar ?? Mine, defaultReminder);
            return item;
        }

        [Fact]
        public void TimedItemTravelsWithZoneMarksAndReminder()
        {
            DateTime start = new DateTime(2026, 3, 5, 9, 30, 0);
            PlannerItem item = new PlannerItem { Title = "Standup", Notes = "room 2", Start = start, End = start.AddMinutes(15), IsTodo = false, Important = true, Category = "user1", ReminderMinutes = 10, RolloverMode = "next_day" };

            GoogleEvent sent = Sent(item);
            PlannerItem back = Received(sent);

            // The start is written with a +09:00 offset and the Asia/Seoul zone name. A set
            // reminder turns UseDefault off, and a single item carries an empty recurrence list.
            Assert.Equal("2026-03-05T09:30:00+09:00", sent.Start.DateTime);
            Assert.Equal("Asia/Seoul", sent.Start.TimeZone);
            Assert.False(sent.Reminders.UseDefault);
            Assert.Empty(sent.Recurrence);
            // Every mark survives the trip: all-day and to-do stay false, importance, category,
            // the 10-minute reminder and rollover come back, and MinenixManaged is set on the item
            // read back.
            Assert.Equal(new object[] { "Standup", "room 2", start, start.AddMinutes(15), false, false, true, "user1", 10, "next_day", true },
                new object[] { back.Title, back.Notes, back.Start, back.End, back.AllDay, back.IsTodo, back.Important, back.Category, back.ReminderMinutes, back.RolloverMode, back.MinenixManaged });
        }

        [Fact]
        public void AllDayItemEndsTheNextDayAndCarriesNoReminder()
        {
            DateTime day = new DateTime(2026, 3, 5);
            // End equals Start here. Google's all-day end is exclusive, so the end sent is the
            // next day, 2026-03-06, and the End read back is day plus one. A reminder of -1 sends
            // no overrides and stays -1 even though the calendar default is 30.
            PlannerItem item = new PlannerItem { Title = "Trip", Start = day, End = day, AllDay = true, ReminderMinutes = -1 };

            GoogleEvent sent = Sent(item);
            PlannerItem back = Received(sent, null, 30);

            Assert.Equal("2026-03-05", sent.Start.Date);
            Assert.Equal("2026-03-06", sent.End.Date);
            Assert.Empty(sent.Reminders.Overrides);
            Assert.Equal(-1, back.ReminderMinutes);
            Assert.Equal(day.AddDays(1), back.End);
        }

        // Events made in Google carry no marks: timed ones become to-dos, the calendar's default reminder applies.
        [Theory]
        [InlineData(null, "2026-03-05T09:00:00Z", true, 30, "personal")]
        [InlineData("2026-03-05", null, false, 30, "personal")]
        [InlineData("2026-03-05", null, false, 30, "holiday")]
        public void EventsMadeInGoogleAreRead(string date, string dateTime, bool todo, int reminder, string category)
        {
            // The holiday calendar's id is what makes the event land in the "holiday" category and
            // be read-only.
            GoogleCalendarSetting calendar = category == "holiday"
                ? new GoogleCalendarSetting { Id = "ko.south_korea#holiday@group.v.calendar.google.com", Name = "대한민국의 휴일" }
                : Mine;
            // A blank summary reads back as the localized "google.untitled" title. UseDefault true
            // takes the calendar's default of 30 minutes.
            GoogleEvent e = new GoogleEvent
            {
                Id = "g1", Summary = " ", Reminders = new GoogleReminders { UseDefault = true },
                Start = new GoogleEventTime { Date = date, DateTime = dateTime },
                End = new GoogleEventTime { Date = date == null ? null : "2026-03-06", DateTime = dateTime == null ? null : "2026-03-05T10:00:00Z" }
            };

            PlannerItem item = Received(e, calendar, 30);

            Assert.Equal(todo, item.IsTodo);
            Assert.Equal(reminder, item.ReminderMinutes);
            Assert.Equal(category, item.Category);
            Assert.Equal(MinenixLocalization.T("google.untitled"), item.Title);
            // 09:00Z reads back as 18:00, nine hours later, in line with the +09:00 offset used
            // when writing.
            Assert.Equal(dateTime == null ? new DateTime(2026, 3, 5) : new DateTime(2026, 3, 5, 18, 0, 0), item.Start);
            Assert.Equal(category == "holiday", item.GoogleReadOnly);
        }

        [Fact]
        public void CancelledOrTimelessEventsAreNotLive()
        {
            GoogleEventTime time = new GoogleEventTime { Date = "2026-03-05" };
            // A cancelled status makes an event not live, and so does an event with no end time.
            Assert.True(GoogleCalendar.IsLive(new GoogleEvent { Id = "a", Status = "confirmed", Start = time, End = time }));
            Assert.False(GoogleCalendar.IsLive(new GoogleEvent { Id = "a", Status = "cancelled", Start = time, End = time }));
            Assert.False(GoogleCalendar.IsLive(new GoogleEvent { Id = "a", Start = time }));
        }

        // Each repeat the planner writes reads back the same; weekdays only at interval 1.
        [Theory]
        [InlineData("daily", "daily", null, 3, 0)]
        [InlineData("daily", "weekdays", null, 1, 0)]
        [InlineData("weekly", "weekly", "MO,WE", 2, 0)]
        [InlineData("weekly", "weekly", "MO,TU,WE,TH,FR", 2, 0)]
        [InlineData("monthly", "monthly_date", null, 1, 6)]
        [InlineData("monthly", "monthly_nth", "-1FR", 1, 0)]
        [InlineData("yearly", "yearly_date", null, 1, 5)]
        [InlineData("yearly", "yearly_nth", "2MO", 1, 0)]
        public void RepeatRulesRoundTrip(string frequency, string mode, string days, int interval, int count)
        {
            // 2026-03-09 is a Monday. "weekdays" reads back only at interval 1; at interval 2, MO
            // to FR stays a weekly rule with five days. "-1FR" is the last Friday of the month and
            // "2MO" the second Monday of the year's month.
            DateTime start = new DateTime(2026, 3, 9, 8, 0, 0);
            PlannerItem item = new PlannerItem { Start = start, RecurrenceFrequency = frequency, RecurrenceMode = mode, RecurrenceDays = days, RecurrenceInterval = interval, RecurrenceCount = count };
            PlannerItem back = new PlannerItem { Start = start };

            // RuleOf picks the rule out of the sent recurrence list. ApplyRecurrence returns true
            // only when the item can hold that rule.
            Assert.True(GoogleCalendar.ApplyRecurrence(GoogleCalendar.RuleOf(Sent(item).Recurrence), back));

            Assert.Equal(new object[] { frequency, mode, days, interval, count },
                new object[] { back.RecurrenceFrequency, back.RecurrenceMode, back.RecurrenceDays, back.RecurrenceInterval, back.RecurrenceCount });
        }

        /// <summary>
        /// UNTIL=20260310T145959Z is 23:59:59 on the 10th at +09:00, so the end date reads as
        /// 2026-03-10. Monthly BYDAY without a number, BYMONTHDAY=-1, BYSETPOS, HOURLY and a bare
        /// EXDATE are all refused.
        /// </summary>
        [Theory]
        [InlineData("RRULE:FREQ=DAILY;UNTIL=20260310T145959Z", true, "2026-03-10")]
        [InlineData("RRULE:FREQ=WEEKLY;UNTIL=20260331", true, "2026-03-31")]
        [InlineData("RRULE:FREQ=MONTHLY;BYDAY=MO", false, null)]
        [InlineData("RRULE:FREQ=MONTHLY;BYMONTHDAY=-1", false, null)]
        [InlineData("RRULE:FREQ=MONTHLY;BYDAY=1MO;BYSETPOS=1", false, null)]
        [InlineData("RRULE:FREQ=HOURLY", false, null)]
        [InlineData("EXDATE:20260310", false, null)]
        public void RulesThePlannerCannotWriteBackAreRefused(string rule, bool read, string until)
        {
            PlannerItem item = new PlannerItem { Start = new DateTime(2026, 3, 9) };

            Assert.Equal(read, GoogleCalendar.ApplyRecurrence(rule, item));
            // The ISO form "yyyy-MM-dd" parses the same whatever the current culture is.
            if (until != null) Assert.Equal(DateTime.Parse(until), item.RecurrenceUntil);
        }

        [Fact]
        public void ThisAndFollowingEndsTheSeriesBeforeTheItem()
        {
            PlannerItem timed = new PlannerItem { Start = new DateTime(2026, 3, 9, 8, 0, 0) };
            PlannerItem allDay = new PlannerItem { Start = new DateTime(2026, 3, 9), AllDay = true };

            // 08:00 on 2026-03-09 at +09:00 is 23:00Z on the 8th. UNTIL is set one second earlier,
            // at 22:59:59Z, and COUNT is removed, since RFC 5545 does not allow COUNT and UNTIL
            // together. For the all-day item the old UNTIL is replaced by the day before its
            // start, 20260308.
            Assert.Equal("RRULE:FREQ=WEEKLY;BYDAY=MO;UNTIL=20260308T225959Z", GoogleCalendar.RuleEndingBefore("RRULE:FREQ=WEEKLY;COUNT=9;BYDAY=MO", timed));
            Assert.Equal("RRULE:FREQ=DAILY;UNTIL=20260308", GoogleCalendar.RuleEndingBefore("RRULE:FREQ=DAILY;UNTIL=20270101", allDay));
        }

        // Anniversary copies are painted with the nearest Google colour, and read back as the same token.
        [Fact]
        public void AnniversaryCopyColourComesBackAsItsToken()
        {
            DateTime day = new DateTime(2026, 5, 1);
            PlannerItem copy = new PlannerItem { Id = "anniv", Title = "Wedding", Start = day, End = day.AddDays(1), AllDay = true, Category = "anniversary", AnniversaryRemoteCopy = true, AnniversaryRemoteColor = "#D81B60", ReminderMinutes = -1 };
            PlannerItem plain = new PlannerItem { Title = "Plain", Start = day, End = day.AddDays(1), AllDay = true, ReminderMinutes = -1 };

            // The token read back must equal the one ExternalAnniversaryRemote("google") picks for
            // #D81B60. The copy's planner id comes back in the private mark minenixAnniversaryId.
            // A plain item sends no ColorId and reads back an empty token, not null.
            Assert.Equal(new ExternalAnniversaryRemote("google").ColorToken("#D81B60"), Received(Sent(copy)).RemoteColorToken);
            Assert.Equal("anniv", Received(Sent(copy)).RemoteMarks["minenixAnniversaryId"]);
            Assert.Null(Sent(plain).ColorId);
            Assert.Equal("", Received(Sent(plain)).RemoteColorToken);
        }

        [Fact]
        public void BirthdaysAreSpecialAndNeverToDos()
        {
            // Its private marks claim a planner-made to-do, yet the birthday event type wins: the
            // item becomes a special day in google_birthday and is not a to-do.
            GoogleEvent birthday = new GoogleEvent
            {
                Id = "b1", Summary = "Mina", EventType = "birthday",
                Start = new GoogleEventTime { Date = "2026-07-01" }, End = new GoogleEventTime { Date = "2026-07-02" },
                ExtendedProperties = new GoogleExtendedProperties { Private = new Dictionary<string, string> { { "minenix", "1" }, { "minenixTodo", "1" } } }
            };

            PlannerItem item = Received(birthday);

            Assert.True(GoogleSpecialDays.IsSpecialEvent(item));
            Assert.Equal("google_birthday", item.Category);
            Assert.False(item.IsTodo);
        }

        [Theory]
        [InlineData("2026-03-05T00:00:00.000Z", "completed", "2026-03-05", true)]
        [InlineData(null, "needsAction", "2026-02-01", false)]
        public void TasksAreAllDayToDosOnTheirDueDay(string due, string status, string day, bool completed)
        {
            // The row starts out timed and repeating, with a reminder and rollover, so the test
            // can show that ApplyTask clears all of these.
            PlannerItem row = new PlannerItem { Start = new DateTime(2026, 2, 1, 13, 0, 0), RecurrenceFrequency = "daily", ReminderMinutes = 5, RolloverMode = "next_day" };
            GoogleCalendarSetting list = new GoogleCalendarSetting { Id = GoogleTasks.SourcePrefix + "L1", Name = "My Tasks" };

            GoogleTasks.ApplyTask(row, new GoogleTask { Id = "t1", Title = "Rent", Due = due, Status = status }, list);

            // A due time of midnight UTC reads as that date and is not moved by the +09:00 zone.
            // With no due, the row keeps the date of its old start, 2026-02-01, and drops the
            // time.
            Assert.Equal(DateTime.Parse(day), row.Start);
            Assert.Equal(completed, row.Completed);
            Assert.True(row.AllDay && row.IsTodo && row.GoogleTaskEvent);
            // The list id, which carries SourcePrefix, becomes GoogleCalendarId, and the task id
            // becomes GoogleEventId.
            Assert.Equal(new object[] { null, -1, null, list.Id, "t1" }, new object[] { row.RecurrenceFrequency, row.ReminderMinutes, row.RolloverMode, row.GoogleCalendarId, row.GoogleEventId });
        }

        // Only completion goes back for a task made in Google; a task made here sends its title and day too.
        [Fact]
        public void TaskWritesSendEditsOnlyForTasksMadeHere()
        {
            PlannerItem fromGoogle = new PlannerItem { Title = "Renamed", Start = new DateTime(2026, 3, 5), Completed = true, GoogleEventId = "t1" };
            PlannerItem madeHere = new PlannerItem { Title = "Rent", Start = new DateTime(2026, 3, 5), GoogleEventId = "t2", CreatedInMinenix = true };

            // The task from Google sends only its status and a completion time; its renamed title
            // stays local. The task made here sends its title and a due of midnight UTC with
            // milliseconds, and no completion time while it is open.
            GoogleTaskWrite completion = GoogleTasks.TaskWrite(fromGoogle);
            GoogleTaskWrite edit = GoogleTasks.TaskWrite(madeHere);

            Assert.Equal(new object[] { "completed", null, null }, new object[] { completion.Status, completion.Title, completion.Due });
            Assert.NotNull(completion.Completed);
            Assert.Equal(new object[] { "needsAction", "Rent", "2026-03-05T00:00:00.000Z", null }, new object[] { edit.Status, edit.Title, edit.Due, edit.Completed });
        }

        [Fact]
        public void CalendarsKeepTheUsersChoicesAndSkipTheMoonUnlessAsked()
        {
            List<GoogleCalendarEntry> entries = new List<GoogleCalendarEntry>
            {
                new GoogleCalendarEntry { Id = "me@example.com", Summary = "Me", AccessRole = "owner", Primary = true, BackgroundColor = "#9fe1e7" },
                new GoogleCalendarEntry { Id = "team@group.calendar.google.com", Summary = "Team", AccessRole = "writer" },
                new GoogleCalendarEntry { Id = "ko.south_korea#holiday@group.v.calendar.google.com", Summary = "Holidays", AccessRole = "reader" },
                new GoogleCalendarEntry { Id = "ht3jlfaac5lfd6263ulfh4tql8@group.calendar.google.com", Summary = "Phases of the Moon", AccessRole = "reader" }
            };
            List<GoogleCalendarSetting> saved = new List<GoogleCalendarSetting> { new GoogleCalendarSetting { Id = "team@group.calendar.google.com", Color = "#000000", Editable = true, Visible = false } };
            // ReceiveMoonCalendar is static, so its value is saved here and restored in finally,
            // leaving other tests with the value they expect.
            bool receive = GoogleCalendar.ReceiveMoonCalendar;
            try
            {
                GoogleCalendar.ReceiveMoonCalendar = false;
                // With the switch off, the reader calendar named "Phases of the Moon" is left out,
                // giving three entries; with it on, all four come through.
                List<GoogleCalendarSetting> calendars = GoogleCalendar.MapCalendars(entries, saved);
                GoogleCalendar.ReceiveMoonCalendar = true;
                Assert.Equal(4, GoogleCalendar.MapCalendars(entries, saved).Count);

                Assert.Equal(new[] { "me@example.com", "team@group.calendar.google.com", "ko.south_korea#holiday@group.v.calendar.google.com" }, calendars.Select(x => x.Id));
                // Owner and writer access are editable, reader access is not. The primary calendar
                // takes its background colour, while the saved team calendar keeps its saved
                // #000000 and its hidden state.
                Assert.Equal(new[] { true, true, false }, calendars.Select(x => x.Editable));
                Assert.Equal(new[] { "#9fe1e7", "#000000" }, calendars.Take(2).Select(x => x.Color));
                Assert.False(calendars[1].Visible);
                Assert.All(calendars, x => Assert.Equal("google", ExternalCalendar.ServiceOf(x)));
            }
            finally
            {
                GoogleCalendar.ReceiveMoonCalendar = receive;
            }
        }
    }
}
