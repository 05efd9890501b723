/*
 * Tests ReminderSchedule. Due picks the items whose reminder time has come and that have not yet
 * ended, Complete records a snooze or a dismissal, and Occurrence moves a repeating item to its
 * next occurrence. The shared settings turn reminders on, with quiet hours from 22 to 7, a default
 * reminder of 10 minutes before start, and all-day reminders at minute 540, which is 09:00. All
 * times are fixed around noon on 2026-12-14.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace FamilyPlanner.Tests
{
    public class ReminderScheduleTests
    {
        private static readonly DateTime Noon = new DateTime(2026, 12, 14, 12, 0, 0);

        private static PlannerSettings Settings()
        {
            // Minute 540 of the day is 09:00, so at noon an all-day item for today is already due.
            return new PlannerSettings { RemindersEnabled = true, QuietStartHour = 22, QuietEndHour = 7, DefaultReminderMinutes = 10, AllDayReminderMinuteOfDay = 540 };
        }

        private static PlannerItem Timed(int minutesFromNoon, int reminder = 0, bool configured = false)
        {
            DateTime start = Noon.AddMinutes(minutesFromNoon);
            // A SnoozeUntil far in the past means no snooze holds the item back.
            return new PlannerItem { Title = "t", Start = start, End = start.AddHours(1), ReminderMinutes = reminder, ReminderConfigured = configured, SnoozeUntil = new DateTime(2000, 1, 1) };
        }

        [Fact]
        public void DueFromItsReminderTimeUntilTheItemEnds()
        {
            PlannerSettings settings = Settings();
            PlannerItem soon = Timed(8);                       // default 10 minutes before: due
            PlannerItem later = Timed(30);                     // not yet
            PlannerItem chosen = Timed(25, 30, true);          // 30 minutes before: due
            PlannerItem none = Timed(5, -1, true);             // no reminder
            PlannerItem over = Timed(-90);                     // already ended
            PlannerItem allDay = new PlannerItem { AllDay = true, Start = Noon.Date, End = Noon.Date.AddDays(1), SnoozeUntil = new DateTime(2000, 1, 1) };
            PlannerItem done = Timed(5);
            done.Completed = true;

            // The done item is left out because it is Completed, and the expected list follows
            // start order: midnight, 12:08, then 12:25.
            List<PlannerItem> due = ReminderSchedule.Due(new[] { soon, later, chosen, none, over, allDay, done }, settings, Noon);

            Assert.Equal(new[] { allDay, soon, chosen }, due);
        }

        /// <summary>
        /// Rows: 23 and 6 fall inside a 22-to-7 window that wraps past midnight, while 7 is its end
        /// and is not quiet. A 12-to-14 window holds back 13, and equal start and end hours of 0
        /// and 0 mean no quiet time at all.
        /// </summary>
        [Theory]
        [InlineData(23, 22, 7, false)]
        [InlineData(6, 22, 7, false)]
        [InlineData(7, 22, 7, true)]
        [InlineData(13, 12, 14, false)]
        [InlineData(13, 0, 0, true)]
        public void QuietHoursHoldRemindersBack(int hour, int quietStart, int quietEnd, bool due)
        {
            PlannerSettings settings = Settings();
            settings.QuietStartHour = quietStart;
            settings.QuietEndHour = quietEnd;
            DateTime now = Noon.Date.AddHours(hour);
            // The item starts five minutes after now, so the default 10-minute reminder is already
            // due.
            PlannerItem item = new PlannerItem { Start = now.AddMinutes(5), End = now.AddHours(1), SnoozeUntil = new DateTime(2000, 1, 1) };
            Assert.Equal(due, ReminderSchedule.Due(new[] { item }, settings, now).Count == 1);
            // Once reminders are off, nothing is due whatever the hour.
            settings.RemindersEnabled = false;
            Assert.Empty(ReminderSchedule.Due(new[] { item }, settings, now));
        }

        [Fact]
        public void SnoozeComesBackAndDoneStaysQuiet()
        {
            PlannerSettings settings = Settings();
            PlannerItem item = Timed(5);
            // Snoozing for 10 minutes hides the item until exactly noon plus 10. A null snooze
            // then dismisses it, so it stays quiet at noon plus 20 even though it has not ended.
            ReminderSchedule.Complete(new[] { item }, 10, Noon, Noon);
            Assert.Empty(ReminderSchedule.Due(new[] { item }, settings, Noon.AddMinutes(9)));
            Assert.Single(ReminderSchedule.Due(new[] { item }, settings, Noon.AddMinutes(10)));
            ReminderSchedule.Complete(new[] { item }, null, Noon.AddMinutes(10), Noon.AddMinutes(10));
            Assert.Empty(ReminderSchedule.Due(new[] { item }, settings, Noon.AddMinutes(20)));
        }

        [Fact]
        public void WeeklyItemIsListedAndRemindedAtEachOccurrence()
        {
            PlannerSettings settings = Settings();
            DateTime wednesday = new DateTime(2026, 12, 16);
            // Entered on Wednesday the 16th, the weekly Monday line starts on Monday the 21st at
            // 10:00.
            PlannerItem weekly = QuickEntryItems.From("매주 월요일 오전 10시 주간보고", wednesday, "local:personal", settings, wednesday);
            DateTime first = new DateTime(2026, 12, 21, 10, 0, 0), second = first.AddDays(7);
            PlannerItem running = new PlannerItem { Title = "trip", Start = wednesday.AddDays(-1), End = wednesday.AddDays(1), AllDay = true };
            PlannerItem brought = new PlannerItem { Title = "occurrence", Start = wednesday.AddDays(-7), End = wednesday.AddDays(-7).AddHours(1), RecurrenceFrequency = "weekly", GoogleRecurringEventId = "series" };

            Assert.Equal(first, ReminderSchedule.Occurrence(weekly, wednesday).Start);
            // A running item with no repeat comes back as the same object. An occurrence that
            // belongs to a remote series gets null, because it is not projected.
            Assert.Same(running, ReminderSchedule.Occurrence(running, wednesday));
            Assert.Null(ReminderSchedule.Occurrence(brought, wednesday));
            // From Tuesday the 22nd, the next occurrence is a week later with the same duration.
            // The weekly item itself keeps its first start.
            PlannerItem next = ReminderSchedule.Occurrence(weekly, first.Date.AddDays(1));
            Assert.Equal(second, next.Start);
            Assert.Equal(weekly.End - weekly.Start, next.End - next.Start);
            Assert.Equal(first, weekly.Start);

            // Eleven minutes before is outside the default 10-minute window, and five minutes
            // before is inside it.
            Assert.Empty(ReminderSchedule.Due(new[] { weekly }, settings, first.AddMinutes(-11)));
            List<PlannerItem> due = ReminderSchedule.Due(new[] { weekly }, settings, first.AddMinutes(-5));
            Assert.Equal(new[] { weekly }, due);
            // Dismissing the first occurrence keeps it quiet for the rest of that occurrence, but
            // the second one is due again five minutes before its start.
            ReminderSchedule.Complete(due, null, first.AddMinutes(-5), first.AddHours(2));
            Assert.Empty(ReminderSchedule.Due(new[] { weekly }, settings, first.AddMinutes(30)));
            Assert.Empty(ReminderSchedule.Due(new[] { weekly }, settings, second.AddMinutes(-11)));
            Assert.Equal(new[] { weekly }, ReminderSchedule.Due(new[] { weekly }, settings, second.AddMinutes(-5)));
        }
    }
}
