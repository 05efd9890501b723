/*
 * Runs the CalDAV sync end to end against a Radicale server. Each test makes a fresh account,
 * connects it as the Naver provider, puts iCalendar files on the server and runs CalendarSyncRun
 * over a planner list, just as the program does. The assertions look at both sides: the planner
 * item list and the raw event bodies stored on the server. Together the tests cover download,
 * upload, edits and deletes in both directions, replay of the remote change journal and
 * anniversary mirroring. The xUnit collection keeps these tests from running in parallel with the
 * others that share the static account registry, settings and journal used here.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace FamilyPlanner.Tests
{
    /// <summary>A CalDAV account on Radicale, synced through CalendarSyncRun as the program runs it.</summary>
    [Collection(SharedState.Name)]
    public class CalDavSyncTests
    {
        /// <summary>
        /// xUnit passes the running server in through the constructor, so every test in the class
        /// uses one server and is kept apart from the others only by its own account.
        /// </summary>
        private readonly RadicaleServer server;

        public CalDavSyncTests(RadicaleServer server)
        {
            this.server = server;
        }

        /// <summary>
        /// Builds one VCALENDAR holding a single one-hour VEVENT, with CRLF line endings as
        /// iCalendar requires. The extra text is placed just before END:VEVENT and must end with
        /// its own CRLF, as the RRULE passed in the series test does.
        /// </summary>
        internal static string Ics(string uid, DateTime start, string summary, string extra = "")
        {
            return "BEGIN:VCALENDAR\r\nVERSION:2.0\r\nPRODID:-//tests//EN\r\nBEGIN:VEVENT\r\nUID:" + uid + "\r\nDTSTAMP:20260101T000000Z\r\n"
                + "DTSTART:" + Utc(start) + "\r\nDTEND:" + Utc(start.AddHours(1)) + "\r\nSUMMARY:" + summary + "\r\n" + extra + "END:VEVENT\r\nEND:VCALENDAR\r\n";
        }

        /// <summary>
        /// Reads the time as local and writes it in UTC basic form. For example, 10:00 on
        /// 2026-03-05 in a UTC+9 zone becomes "20260305T010000Z".
        /// </summary>
        private static string Utc(DateTime local)
        {
            return DateTime.SpecifyKind(local, DateTimeKind.Local).ToUniversalTime().ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);
        }

        internal static PlannerSettings Settings()
        {
            PlannerSettings settings = new PlannerSettings();
            // Starts from the program's defaults, so the run sees the same settings a new install
            // would.
            MinenixDefaults.Apply(settings);
            settings.ShowGoogleTasks = false;
            return settings;
        }

        private async Task<string> Connect()
        {
            string user = server.NewAccount();
            // The test expects ConnectAsync to return 1 for a fresh account. The wrong-password
            // test further down shows that a password other than "pw-" + user makes the login
            // fail.
            Assert.Equal(1, await CalDavSync.ConnectAsync(CalDavAccounts.Naver, server.Url, user, "pw-" + user));
            return user;
        }

        private static async Task Sync(List<PlannerItem> items, PlannerSettings settings)
        {
            // Passes a do-nothing async callback. Any warning from the run fails the test, so a
            // sync that only partly worked cannot pass unnoticed.
            CalendarSyncRun run = await CalendarSyncRun.RunAsync(items, settings, () => Task.CompletedTask);
            Assert.Null(run.Warning);
        }

        [Fact]
        public async Task ServerEventArrivesAsItem()
        {
            string user = await Connect();
            // Placing the date relative to today keeps the event a few days in the future whatever
            // day the tests run.
            DateTime start = DateTime.Today.AddDays(3).AddHours(10);
            server.Put(user, "dentist.ics", Ics("dentist", start, "Dentist"));
            List<PlannerItem> items = new List<PlannerItem>();
            PlannerSettings settings = Settings();

            await Sync(items, settings);

            PlannerItem item = Assert.Single(items);
            Assert.Equal("Dentist", item.Title);
            // The start makes a full round trip: local time, written as UTC by Ics, then read back
            // as local time.
            Assert.Equal(start, item.Start);
            Assert.Equal(start.AddHours(1), item.End);
            Assert.Equal("naver", ExternalCalendar.ServiceOf(item));
            // Connecting adds the CalDAV calendar to settings.GoogleCalendars, the same list that
            // Google's calendars use, and the test expects it to be editable.
            GoogleCalendarSetting calendar = Assert.Single(settings.GoogleCalendars);
            Assert.Equal(item.GoogleCalendarId, calendar.Id);
            Assert.True(calendar.Editable);
        }

        [Fact]
        public async Task LocalItemIsUploadedAndShowsOnServer()
        {
            string user = await Connect();
            List<PlannerItem> items = new List<PlannerItem>();
            PlannerSettings settings = Settings();
            await Sync(items, settings);
            DateTime start = DateTime.Today.AddDays(5).AddHours(15);
            // The semicolon in the title must be escaped as "\;" in iCalendar text, which is
            // checked on the server copy below. GoogleCalendarId points at the CalDAV calendar
            // that the first sync registered.
            PlannerItem lesson = new PlannerItem { Id = Guid.NewGuid().ToString(), Title = "Piano; lesson", Start = start, End = start.AddMinutes(45), IsTodo = true, GoogleCalendarId = settings.GoogleCalendars[0].Id };
            items.Add(lesson);

            await Sync(items, settings);

            string body = Assert.Single(server.Events(user));
            Assert.Contains("SUMMARY:Piano\\; lesson", body);
            Assert.Contains("X-MINENIX-TODO:TRUE", body);
            Assert.False(string.IsNullOrWhiteSpace(lesson.GoogleEventId));
            Assert.False(lesson.PendingGoogleSync);
            PlannerItem back = Assert.Single(items);
            Assert.Equal("Piano; lesson", back.Title);
            Assert.Equal(start.AddMinutes(45), back.End);
        }

        [Fact]
        public async Task EditsAndDeletesTravelBothWays()
        {
            string user = await Connect();
            DateTime start = DateTime.Today.AddDays(2).AddHours(9);
            server.Put(user, "a.ics", Ics("a", start, "Standup"));
            server.Put(user, "b.ics", Ics("b", start.AddDays(1), "Review"));
            List<PlannerItem> items = new List<PlannerItem>();
            PlannerSettings settings = Settings();
            await Sync(items, settings);
            Assert.Equal(2, items.Count);

            // Server edit and server delete arrive.
            server.Put(user, "a.ics", Ics("a", start.AddHours(1), "Standup moved"));
            // Delete takes a path that includes the calendar, while Put takes only a file name.
            server.Delete(user, server.CalendarOf(user) + "b.ics");
            await Sync(items, settings);
            PlannerItem standup = Assert.Single(items);
            Assert.Equal("Standup moved", standup.Title);
            Assert.Equal(start.AddHours(1), standup.Start);

            // A local edit goes up with the next sync.
            standup.Title = "Standup (room 2)";
            // The pending flag queues the edited item for upload on the next sync.
            standup.PendingGoogleSync = true;
            await Sync(items, settings);
            Assert.Contains("SUMMARY:Standup (room 2)", Assert.Single(server.Events(user)));

            // A local delete goes through the item's provider, as the planner deletes.
            await ExternalCalendar.DeleteAsync(standup, false);
            items.Remove(standup);
            await Sync(items, settings);
            Assert.Empty(server.Events(user));
            Assert.Empty(items);
        }

        [Fact]
        public async Task WrongPasswordFailsAsLoginError()
        {
            string user = server.NewAccount();
            // Removing iCloud first lets the Get at the end show that a failed login leaves no
            // account registered. iCloud is used here because the other tests connect as Naver.
            CalDavAccounts.Remove(CalDavAccounts.ICloud);

            Exception error = await Assert.ThrowsAnyAsync<Exception>(() => CalDavSync.ConnectAsync(CalDavAccounts.ICloud, server.Url, user, "not-the-password"));

            Assert.Equal("login", CalDavClient.FailureKind(error));
            Assert.Null(CalDavAccounts.Get(CalDavAccounts.ICloud));
        }

        [Fact]
        public async Task RecordedDeleteIsReplayedOnTheNextSync()
        {
            string user = await Connect();
            server.Put(user, "gym.ics", Ics("gym", DateTime.Today.AddDays(1).AddHours(7), "Gym"));
            List<PlannerItem> items = new List<PlannerItem>();
            PlannerSettings settings = Settings();
            await Sync(items, settings);

            // The delete was recorded, then the planner stopped before the server or the file heard of it.
            RemoteChange change = RemoteChangeJournal.Begin(Assert.Single(items), null, false);
            Assert.Equal(CalDavAccounts.Naver, change.Provider);
            Assert.Equal(user, change.Account);
            await Sync(items, settings);

            Assert.Empty(items);
            Assert.Empty(server.Events(user));
            Assert.Empty(Store.LoadRemoteChanges());
        }

        [Fact]
        public async Task RecordedOccurrenceDeleteKeepsTheSeries()
        {
            string user = await Connect();
            DateTime start = DateTime.Today.AddDays(1).AddHours(8);
            // COUNT=3 gives three daily occurrences, each of which becomes its own planner item.
            server.Put(user, "walk.ics", Ics("walk", start, "Walk", "RRULE:FREQ=DAILY;COUNT=3\r\n"));
            List<PlannerItem> items = new List<PlannerItem>();
            PlannerSettings settings = Settings();
            await Sync(items, settings);
            Assert.Equal(3, items.Count);

            // The record keeps only the occurrence's own id, "walk.ics#stamp".
            PlannerItem second = items.OrderBy(x => x.Start).ElementAt(1);
            RemoteChangeJournal.Begin(second, null, false);
            await Sync(items, settings);

            string series = Assert.Single(server.Events(user));
            Assert.Contains("EXDATE", series);
            Assert.Equal(new[] { start, start.AddDays(2) }, items.Select(x => x.Start).OrderBy(x => x));
        }

        [Fact]
        public async Task AnniversaryIsMirroredOntoTheCalendarOnce()
        {
            string user = await Connect();
            PlannerSettings settings = Settings();
            // Pointing AnniversaryCalendar at Naver makes the CalDAV account the target for
            // anniversary copies.
            settings.AnniversaryCalendar = CalDavAccounts.Naver;
            DateTime birthday = new DateTime(1960, 5, 2);
            PlannerItem master = new PlannerItem
            {
                Id = "mom-" + user, Title = "Mom's birthday", AnniversaryType = "birthday", AnniversaryDate = birthday, Category = "anniversary",
                AllDay = true, Start = birthday, End = birthday.AddDays(1), ShowDday = true, ReminderMinutes = -1, ReminderConfigured = true,
                RecurrenceFrequency = "yearly", RecurrenceMode = "yearly_date", RecurrenceUntil = birthday
            };
            List<PlannerItem> items = new List<PlannerItem> { master };

            await Sync(items, settings);
            string copy = Assert.Single(server.Events(user));
            // Birthday 1960-05-02 is written as an all-day date with a yearly rule for month 5,
            // day 2. X-MINENIX-ANNIVERSARY marks the event as a planner copy.
            Assert.Contains("DTSTART;VALUE=DATE:19600502", copy);
            Assert.Contains("RRULE:FREQ=YEARLY;BYMONTH=5;BYMONTHDAY=2", copy);
            Assert.Contains("X-MINENIX-ANNIVERSARY:", copy);

            // The next pass reads the copy back, recognises it and leaves both sides as they are.
            await Sync(items, settings);
            // After the second pass the server text is byte-for-byte the same and the list still
            // holds the very same master object. So the copy was neither rewritten nor imported as
            // a second item.
            Assert.Equal(copy, Assert.Single(server.Events(user)));
            Assert.Same(master, Assert.Single(items));
            Assert.Equal("Mom's birthday", master.Title);
        }
    }
}
