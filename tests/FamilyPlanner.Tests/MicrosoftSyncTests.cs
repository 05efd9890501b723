using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using ServiceStandIns;
using Xunit;

namespace FamilyPlanner.Tests
{
    /// <summary>
    /// Outlook as the planner runs it: MicrosoftCalendar signs in through the stand-in browser and
    /// syncs through CalendarSyncRun against the Microsoft stand-in, as the only connected service.
    /// </summary>
    [Collection(SharedState.Name)]
    public class MicrosoftSyncTests : IDisposable
    {
        private const string Mail = "planner@example.com";
        private static readonly MicrosoftStandIn Server = Register();

        public MicrosoftSyncTests()
        {
            // Without these removals, ConnectRemembersTheAccountFromMe would see more than
            // "microsoft" among the connected services.
            CalDavAccounts.Remove(CalDavAccounts.Naver);
            CalDavAccounts.Remove(CalDavAccounts.ICloud);
            MicrosoftCalendar.Disconnect();
            Server.Clear();
            // Restores the lifetime that RejectedRefreshTokenEndsAsAuthenticationError shortens to
            // 60 seconds on this shared server.
            Server.AccessTokenSeconds = 3600;
        }

        public void Dispose()
        {
            // Leaves no signed-in account behind for whatever test runs next in the collection.
            MicrosoftCalendar.Disconnect();
        }

        private static MicrosoftStandIn Register()
        {
            MicrosoftStandIn server = new MicrosoftStandIn(Mail);
            TestEnvironment.StandIns.Add(server);
            return server;
        }

        /// <summary>
        /// Builds an event body from a subject, a start, an end and optional extra fields spliced
        /// in before the closing brace, such as the block Recurrence returns. The subject is
        /// inserted as is, with no escaping, so it must contain no quote marks.
        /// </summary>
        private static string Event(string subject, DateTime start, DateTime end, string extra = "")
        {
            return "{\"subject\":\"" + subject + "\",\"start\":" + Time(start) + ",\"end\":" + Time(end) + extra + "}";
        }

        private static string Time(DateTime local)
        {
            // Writes the wall-clock time with no offset, labelled with the Korea Standard Time
            // zone name; 18:00 on 2026-03-10 becomes "2026-03-10T18:00:00".
            return "{\"dateTime\":\"" + local.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture) + "\",\"timeZone\":\"Korea Standard Time\"}";
        }

        private static string Recurrence(string pattern, DateTime first, int count)
        {
            // Returns a field that starts with a comma. It holds the given pattern plus a numbered
            // range that starts on the first occurrence's date, so a count of 4 asks the server
            // for four occurrences.
            return ",\"recurrence\":{\"pattern\":" + pattern + ",\"range\":{\"type\":\"numbered\",\"startDate\":\""
                + first.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "\",\"numberOfOccurrences\":" + count + "}}";
        }

        private static MicrosoftEvent Remote(string id)
        {
            // A null reply means the server no longer has the event, which the delete test checks
            // for.
            string json = Server.Outlook("GET", "/me/events/" + id, null);
            return json == null ? null : OAuthLoopback.Read<MicrosoftEvent>(json);
        }

        private static async Task Sync(List<PlannerItem> items, PlannerSettings settings)
        {
            // Passes a callback that does nothing. Any warning on the run fails the test, so every
            // sync here must finish cleanly.
            CalendarSyncRun run = await CalendarSyncRun.RunAsync(items, settings, () => Task.CompletedTask);
            Assert.Null(run.Warning);
        }

        [Fact]
        public async Task ConnectRemembersTheAccountFromMe()
        {
            await MicrosoftCalendar.ConnectAsync();

            Assert.True(MicrosoftCalendar.IsConnected);
            Assert.Equal(Mail, MicrosoftCalendar.ConnectedAccountId);
            Assert.True(MicrosoftCalendar.HasCategoryPermission);
            Assert.Equal(new[] { "microsoft" }, new ExternalCalendarSyncSource().ConnectedServices);
        }

        [Fact]
        public async Task SyncBringsAServerEventInAndUploadsALocalOne()
        {
            await MicrosoftCalendar.ConnectAsync();
            DateTime start = DateTime.Today.AddDays(3).AddHours(10);
            Server.Outlook("POST", "/me/events", Event("Dentist", start, start.AddHours(1)));
            List<PlannerItem> items = new List<PlannerItem>();
            // These settings start with no Outlook calendar. The first sync must add exactly one
            // entry for it, marked primary and editable.
            PlannerSettings settings = CalDavSyncTests.Settings();

            await Sync(items, settings);

            PlannerItem dentist = Assert.Single(items);
            Assert.Equal("Dentist", dentist.Title);
            Assert.Equal(start, dentist.Start);
            Assert.Equal(start.AddHours(1), dentist.End);
            Assert.Equal("microsoft", ExternalCalendar.ServiceOf(dentist));
            GoogleCalendarSetting calendar = Assert.Single(settings.GoogleCalendars);
            Assert.True(calendar.Primary && calendar.Editable);

            DateTime lessonStart = DateTime.Today.AddDays(5).AddHours(15);
            PlannerItem lesson = new PlannerItem
            {
                Id = Guid.NewGuid().ToString(), Title = "Piano lesson", Start = lessonStart, End = lessonStart.AddMinutes(45),
                ReminderMinutes = 10, Important = true, GoogleCalendarId = calendar.Id
            };
            // Setting GoogleCalendarId to the synced calendar is what makes the next sync upload
            // the new item and fill in its GoogleEventId.
            items.Add(lesson);
            await Sync(items, settings);

            MicrosoftEvent uploaded = Remote(lesson.GoogleEventId);
            Assert.Equal("Piano lesson", uploaded.Subject);
            Assert.Equal(10, uploaded.ReminderMinutesBeforeStart);
            Assert.Equal(2, items.Count);
            // Another device reads the planner's marks back from the extended property.
            List<PlannerItem> elsewhere = new List<PlannerItem>();
            await Sync(elsewhere, CalDavSyncTests.Settings());
            PlannerItem copy = elsewhere.Single(x => x.GoogleEventId == lesson.GoogleEventId);
            Assert.Equal(lessonStart.AddMinutes(45), copy.End);
            Assert.False(copy.IsTodo);
            Assert.True(copy.Important);
        }

        [Fact]
        public async Task EditedOccurrenceTravelsBothWays()
        {
            await MicrosoftCalendar.ConnectAsync();
            DateTime first = DateTime.Today.AddDays(1).AddHours(18);
            // Seeds a daily series of four. The first sync must expand it into four items, each
            // carrying "daily/4".
            Server.Outlook("POST", "/me/events", Event("Swim", first, first.AddHours(1), Recurrence("{\"type\":\"daily\",\"interval\":1}", first, 4)));
            List<PlannerItem> items = new List<PlannerItem>();
            PlannerSettings settings = CalDavSyncTests.Settings();
            await Sync(items, settings);
            Assert.Equal(4, items.Count);
            Assert.All(items, x => Assert.Equal("daily/4", x.RecurrenceFrequency + "/" + x.RecurrenceCount));

            // Outlook moves the second swim an hour later.
            PlannerItem second = items.Single(x => x.Start == first.AddDays(1));
            // Patches one occurrence by its own id. The next sync must update that same item
            // object in place, because second is still held by reference.
            Server.Outlook("PATCH", "/me/events/" + second.GoogleEventId, Event("Swim (pool B)", first.AddDays(1).AddHours(1), first.AddDays(1).AddHours(2)));
            await Sync(items, settings);
            Assert.Equal("Swim (pool B)", second.Title);
            Assert.Equal(first.AddDays(1).AddHours(1), second.Start);

            // The planner renames the third one.
            PlannerItem third = items.Single(x => x.Start == first.AddDays(2));
            third.Title = "Swim with Mina";
            // PendingGoogleSync marks the local rename for upload. The server must then keep it as
            // an "exception" while the series master keeps the original subject.
            third.PendingGoogleSync = true;
            await Sync(items, settings);

            MicrosoftEvent remote = Remote(third.GoogleEventId);
            Assert.Equal("Swim with Mina", remote.Subject);
            Assert.Equal("exception", remote.Type);
            Assert.Equal("Swim", Remote(third.GoogleRecurringEventId).Subject);
            Assert.Equal(new[] { "Swim", "Swim (pool B)", "Swim with Mina", "Swim" }, items.OrderBy(x => x.Start).Select(x => x.Title).ToArray());
        }

        [Fact]
        public async Task DeletesTravelBothWays()
        {
            await MicrosoftCalendar.ConnectAsync();
            DateTime at = DateTime.Today.AddDays(2).AddHours(9);
            string gym = OAuthLoopback.Read<MicrosoftEvent>(Server.Outlook("POST", "/me/events", Event("Gym", at, at.AddHours(1)))).Id;
            Server.Outlook("POST", "/me/events", Event("Walk", at.AddDays(1), at.AddDays(1).AddHours(1)));
            // The weekly pattern uses the seed day's own weekday name. Yoga therefore falls at
            // at+3h, at+7d+3h and at+14d+3h, which together with Gym and Walk makes five items.
            string day = at.DayOfWeek.ToString().ToLowerInvariant();
            Server.Outlook("POST", "/me/events", Event("Yoga", at.AddHours(3), at.AddHours(4),
                Recurrence("{\"type\":\"weekly\",\"interval\":1,\"daysOfWeek\":[\"" + day + "\"],\"firstDayOfWeek\":\"sunday\"}", at, 3)));
            List<PlannerItem> items = new List<PlannerItem>();
            PlannerSettings settings = CalDavSyncTests.Settings();
            await Sync(items, settings);
            Assert.Equal(5, items.Count);

            // Outlook deletes Gym and the second yoga.
            Server.Outlook("DELETE", "/me/events/" + gym, null);
            // Deletes a single occurrence by its own id. After the sync, the remaining order is
            // the first yoga at noon, Walk the next morning, and the third yoga.
            Server.Outlook("DELETE", "/me/events/" + items.Single(x => x.Start == at.AddDays(7).AddHours(3)).GoogleEventId, null);
            await Sync(items, settings);
            Assert.Equal(new[] { "Yoga", "Walk", "Yoga" }, items.OrderBy(x => x.Start).Select(x => x.Title).ToArray());

            // The planner deletes Walk and the last yoga through the item's provider, as it deletes.
            PlannerItem walk = items.Single(x => x.Title == "Walk");
            PlannerItem lastYoga = items.Single(x => x.Start == at.AddDays(14).AddHours(3));
            foreach (PlannerItem gone in new[] { walk, lastYoga })
            {
                // The remote delete is made through the item's provider before the item leaves the
                // list, so the following sync must not bring either one back.
                await ExternalCalendar.DeleteAsync(gone, false);
                items.Remove(gone);
            }
            await Sync(items, settings);

            PlannerItem kept = Assert.Single(items);
            Assert.Equal(at.AddHours(3), kept.Start);
            Assert.Null(Remote(walk.GoogleEventId));
            Assert.Null(Remote(lastYoga.GoogleEventId));
            Assert.Equal("Yoga", Remote(kept.GoogleEventId).Subject);
        }

        [Fact]
        public async Task RejectedRefreshTokenEndsAsAuthenticationError()
        {
            // Tokens that live a minute are refreshed before the next request.
            Server.AccessTokenSeconds = 60;
            await MicrosoftCalendar.ConnectAsync();
            Server.RevokeGrants();

            // Calls RunAsync directly rather than Sync, because here the run must throw instead of
            // returning.
            Exception error = await Assert.ThrowsAnyAsync<Exception>(() => CalendarSyncRun.RunAsync(new List<PlannerItem>(), CalDavSyncTests.Settings(), () => Task.CompletedTask));

            // The error must carry the token endpoint's 400 status, start with its error code, and
            // be classed as an authentication error.
            Assert.Equal(400, RemoteApiException.StatusOf(error));
            Assert.StartsWith("invalid_grant", error.Message);
            Assert.True(CalendarSyncRun.IsAuthenticationError(error));
        }

        [Fact]
        public async Task RepeatedCreateWithTheSameKeyMakesOneEvent()
        {
            await MicrosoftCalendar.ConnectAsync();
            DateTime start = DateTime.Today.AddDays(4).AddHours(20);
            PlannerItem call = new PlannerItem { Id = Guid.NewGuid().ToString(), Title = "Call mom", Start = start, End = start.AddMinutes(30), RemoteCreateKey = "k-1" };
            // The clone keeps RemoteCreateKey "k-1", so the second upsert behaves like a retry of
            // the same create.
            PlannerItem retry = call.Clone();

            await MicrosoftCalendar.UpsertAsync(call);
            await MicrosoftCalendar.UpsertAsync(retry);

            // The retry must land on the event the first call made rather than create a second
            // one. The first call also clears its key once the event exists.
            Assert.Equal(call.GoogleEventId, retry.GoogleEventId);
            Assert.Null(call.RemoteCreateKey);
            Assert.Equal("Call mom", Remote(call.GoogleEventId).Subject);
        }

        [Fact]
        public async Task AnniversaryCategoryIsMadeOnceAndRecoloured()
        {
            await MicrosoftCalendar.ConnectAsync();

            // The repeated call with the same colour must not add a second category. The third
            // call changes the colour of the existing one.
            await MicrosoftCalendar.EnsureAnniversaryCategoryAsync("#E74856");
            await MicrosoftCalendar.EnsureAnniversaryCategoryAsync("#E74856");
            await MicrosoftCalendar.EnsureAnniversaryCategoryAsync("#107C10");

            MicrosoftCategory category = Assert.Single(OAuthLoopback.Read<MicrosoftCategoryPage>(Server.Outlook("GET", "/me/outlook/masterCategories", null)).Value);
            Assert.Equal(MicrosoftCalendar.AnniversaryCategory, category.DisplayName);
            Assert.Equal("preset19", category.Color);
        }
    }
}
