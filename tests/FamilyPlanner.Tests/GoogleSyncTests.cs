/*
 * Drives Google connection and calendar sync end to end against a GoogleStandIn server. Each test
 * connects through GoogleCalendar.ConnectAsync and seeds events or tasks with PutEvent or PutTask.
 * It then runs CalendarSyncRun over a planner item list and checks both that list and the JSON the
 * server now holds. The server is one static instance shared by every test, so the constructor
 * clears its sign-in denial flag and Dispose disconnects, and each test starts signed out. The
 * shared xUnit collection keeps these tests from running in parallel with others in that
 * collection that use the same static connection state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using ServiceStandIns;
using Xunit;

namespace FamilyPlanner.Tests
{
    /// <summary>Google sign-in and sync as the program runs them, against the Google stand-in.</summary>
    [Collection(SharedState.Name)]
    public class GoogleSyncTests : IDisposable
    {
        /// <summary>
        /// Created and added to TestEnvironment.StandIns once, when the class is first touched;
        /// every test then shares this server and any events still on it.
        /// </summary>
        private static readonly GoogleStandIn Server = Register();
        /// <summary>
        /// Events are put on the account's own calendar id, which is also the id the primary
        /// calendar is expected to carry in settings after sync.
        /// </summary>
        private const string Calendar = GoogleStandIn.Account;

        private static GoogleStandIn Register()
        {
            GoogleStandIn server = new GoogleStandIn();
            TestEnvironment.StandIns.Add(server);
            return server;
        }

        /// <summary>
        /// xUnit builds a new instance per test, so this runs before every test; clearing
        /// DenyNextSignIn keeps a denial set by one test from failing the next connect.
        /// </summary>
        public GoogleSyncTests()
        {
            // Starts the stand-in before any sign-in reaches for it.
            Server.DenyNextSignIn = false;
        }

        /// <summary>
        /// Runs after every test so the next one begins disconnected; the denied sign-in test
        /// relies on no connection being left over.
        /// </summary>
        public void Dispose()
        {
            GoogleCalendar.Disconnect();
        }

        /// <summary>
        /// Marking the kind Local makes zzz print the machine's offset whatever the input Kind was,
        /// so 09:00 on a UTC+9 machine is written as ...T09:00:00+09:00.
        /// </summary>
        internal static string Rfc(DateTime local)
        {
            return DateTime.SpecifyKind(local, DateTimeKind.Local).ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Date-only form for all-day events and task due days; the invariant culture keeps digits
        /// and separators fixed.
        /// </summary>
        private static string Day(DateTime day)
        {
            return day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Puts a one-hour timed event on the primary calendar and returns the id the server
        /// assigned; synced items are later matched on that id.
        /// </summary>
        private static string Timed(string title, DateTime start)
        {
            return Server.PutEvent(Calendar, new
            {
                summary = title,
                start = new { dateTime = Rfc(start), timeZone = "Asia/Seoul" },
                end = new { dateTime = Rfc(start.AddHours(1)), timeZone = "Asia/Seoul" },
                reminders = new { useDefault = true }
            });
        }

        /// <summary>
        /// Starts from the CalDAV test settings and turns on ShowGoogleTasks so task lists are read
        /// in during sync.
        /// </summary>
        private static PlannerSettings Settings()
        {
            PlannerSettings settings = CalDavSyncTests.Settings();
            settings.ShowGoogleTasks = true;
            return settings;
        }

        /// <summary>
        /// One full sync with a no-op callback; any warning fails the test, so a sync that partly
        /// failed is not mistaken for one that found nothing.
        /// </summary>
        private static async Task Sync(List<PlannerItem> items, PlannerSettings settings)
        {
            CalendarSyncRun run = await CalendarSyncRun.RunAsync(items, settings, () => Task.CompletedTask);
            Assert.Null(run.Warning);
        }

        [Fact]
        public async Task ConnectThenSyncBringsEventsAndTasksInAndSendsALocalItem()
        {
            // Connecting must come first: the sync and the assertions below rely on the connected
            // account, the tasks permission and google being listed in ExternalCalendar.Connected.
            await GoogleCalendar.ConnectAsync();
            Assert.Equal(GoogleStandIn.Account, GoogleCalendar.ConnectedAccountId);
            Assert.True(GoogleCalendar.HasTasksPermission);
            Assert.Contains("google", ExternalCalendar.Connected.Select(x => x.Id));

            DateTime start = DateTime.Today.AddDays(2).AddHours(9);
            string dentist = Timed("Dentist", start);
            // An all-day weekly series starting tomorrow with three occurrences; its end date is
            // the following day because all-day end dates are exclusive.
            DateTime first = DateTime.Today.AddDays(1);
            string piano = Server.PutEvent(Calendar, new
            {
                summary = "Piano",
                start = new { date = Day(first) },
                end = new { date = Day(first.AddDays(1)) },
                recurrence = new[] { "RRULE:FREQ=WEEKLY;COUNT=3" }
            });
            // The due value is midnight UTC on the due day, yet the task is expected to start on
            // that same local calendar day, so the due is taken as a date and not shifted by the
            // offset.
            string rent = Server.PutTask(new { title = "Pay rent", due = Day(DateTime.Today.AddDays(3)) + "T00:00:00.000Z" });
            DateTime picnic = DateTime.Today.AddDays(5);
            // A local all-day item with a GoogleCalendarId but no GoogleEventId is the one the
            // sync must create on the server.
            List<PlannerItem> items = new List<PlannerItem>
            {
                new PlannerItem { Id = "local", Title = "Picnic", Start = picnic, End = picnic.AddDays(1), AllDay = true, Category = "personal", ReminderMinutes = -1, GoogleCalendarId = Calendar }
            };
            PlannerSettings settings = Settings();

            await Sync(items, settings);

            PlannerItem visit = items.Single(x => x.GoogleEventId == dentist);
            Assert.Equal(start, visit.Start);
            Assert.Equal("Dentist", visit.Title);
            Assert.True(visit.IsTodo);
            // The event was seeded with reminders.useDefault, which is expected to arrive as 30
            // minutes.
            Assert.Equal(30, visit.ReminderMinutes);
            // Every occurrence carries the series id in GoogleRecurringEventId; ordered by Start
            // they are tomorrow, a week later and two weeks later, matching COUNT=3.
            List<PlannerItem> lessons = items.Where(x => x.GoogleRecurringEventId == piano).OrderBy(x => x.Start).ToList();
            Assert.Equal(new[] { first, first.AddDays(7), first.AddDays(14) }, lessons.Select(x => x.Start));
            Assert.All(lessons, x => Assert.Equal("RRULE:FREQ=WEEKLY;COUNT=3", x.RemoteRecurrenceRule));
            Assert.All(lessons, x => Assert.Equal("weekly", x.RecurrenceFrequency));
            PlannerItem task = items.Single(x => x.GoogleEventId == rent);
            Assert.True(task.GoogleTaskEvent && task.IsTodo && task.AllDay);
            Assert.Equal(DateTime.Today.AddDays(3), task.Start);
            // After sync the local item holds the new remote id, which is used to read the created
            // event back off the server.
            PlannerItem sent = items.Single(x => x.Id == "local");
            JsonObject remote = Server.Event(Calendar, sent.GoogleEventId);
            Assert.Equal("Picnic", (string)remote["summary"]);
            Assert.Equal(Day(picnic), (string)remote["start"]["date"]);
            Assert.Equal("0", (string)remote["extendedProperties"]["private"]["minenixTodo"]);
            // Sync also refills settings.GoogleCalendars with the account calendar as primary and
            // editable, and the task list under GoogleTasks.SourcePrefix plus its list id.
            Assert.Contains(settings.GoogleCalendars, x => x.Id == Calendar && x.Primary && x.Editable);
            Assert.Contains(settings.GoogleCalendars, x => x.Id == GoogleTasks.SourcePrefix + GoogleStandIn.TaskListId);
        }

        [Fact]
        public async Task DeletionsTravelBothWays()
        {
            await GoogleCalendar.ConnectAsync();
            string lunch = Timed("Lunch", DateTime.Today.AddDays(4).AddHours(12));
            string call = Timed("Call", DateTime.Today.AddDays(4).AddHours(15));
            List<PlannerItem> items = new List<PlannerItem>();
            PlannerSettings settings = Settings();
            await Sync(items, settings);

            // Lunch is deleted in Google; Call in the planner, which journals the remote delete.
            Server.RemoveEvent(Calendar, lunch);
            // Begin must return an entry; the second sync is then expected to carry the delete to
            // the server and clear the journal in Store.
            Assert.NotNull(RemoteChangeJournal.Begin(items.Single(x => x.GoogleEventId == call), null, false));
            await Sync(items, settings);

            // Both directions in one check: the server-side removal drops Lunch from the list, and
            // the journaled delete removes Call from the server and from the list.
            Assert.DoesNotContain(items, x => x.GoogleEventId == lunch || x.GoogleEventId == call);
            Assert.Null(Server.Event(Calendar, call));
            Assert.Empty(Store.LoadRemoteChanges());
        }

        [Fact]
        public async Task CompletedTasksTravelBothWays()
        {
            await GoogleCalendar.ConnectAsync();
            // Tasks without a due date are still imported, since the first sync must produce one
            // item for each id.
            string milk = Server.PutTask(new { title = "Buy milk" });
            string mom = Server.PutTask(new { title = "Call mom" });
            List<PlannerItem> items = new List<PlannerItem>();
            PlannerSettings settings = Settings();
            await Sync(items, settings);

            PlannerItem ticked = items.Single(x => x.GoogleEventId == milk);
            ticked.Completed = true;
            // PendingGoogleSync is set together with Completed so the next sync uploads the
            // change.
            ticked.PendingGoogleSync = true;
            // PutTask with an existing id updates that task, here completing it on the server.
            Server.PutTask(new { id = mom, status = "completed" });
            await Sync(items, settings);

            // The upload sets the status and keeps the title, so the write does not blank fields
            // it was not changing.
            Assert.Equal("completed", (string)Server.Task(milk)["status"]);
            Assert.Equal("Buy milk", (string)Server.Task(milk)["title"]);
            Assert.True(items.Single(x => x.GoogleEventId == milk).Completed);
            Assert.True(items.Single(x => x.GoogleEventId == mom).Completed);
        }

        [Fact]
        public async Task ARetriedCreateStaysOneEvent()
        {
            await GoogleCalendar.ConnectAsync();
            DateTime start = DateTime.Today.AddDays(6).AddHours(8);
            // A fresh RemoteCreateKey per create is what lets a repeated insert be recognised as
            // the same one.
            PlannerItem item = new PlannerItem { Id = "retry", Title = "Run", Start = start, End = start.AddHours(1), ReminderMinutes = -1, GoogleCalendarId = Calendar, RemoteCreateKey = Guid.NewGuid().ToString("N") };
            string key = item.RemoteCreateKey;
            await GoogleCalendar.UpsertAsync(item);
            string first = item.GoogleEventId;

            // The answer to the first insert was lost: the row still has its key and no id.
            item.GoogleEventId = null;
            // The key is put back because the first upsert may have changed it; the retry must
            // present the same key the insert used.
            item.RemoteCreateKey = key;
            await GoogleCalendar.UpsertAsync(item);

            // The retry adopts the id of the event made by the first insert instead of inserting
            // again, so the calendar still holds a single Run.
            Assert.Equal(first, item.GoogleEventId);
            Assert.Single(Server.Events(Calendar), x => (string)x["summary"] == "Run");
        }

        [Fact]
        public async Task DeniedSignInIsReportedAndLeavesGoogleDisconnected()
        {
            // Makes the next sign-in on the server fail; the constructor clears this again for
            // later tests.
            Server.DenyNextSignIn = true;

            // A refused sign-in surfaces from ConnectAsync as InvalidOperationException carrying
            // the localized google.loginDenied text, and IsConnected stays false.
            InvalidOperationException error = await Assert.ThrowsAsync<InvalidOperationException>(() => GoogleCalendar.ConnectAsync());

            Assert.Equal(MinenixLocalization.T("google.loginDenied"), error.Message);
            Assert.False(GoogleCalendar.IsConnected);
        }
    }
}
