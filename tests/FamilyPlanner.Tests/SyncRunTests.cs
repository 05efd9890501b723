/*
 * Runs CalendarSyncRun.RunAsync against a fake ICalendarSyncSource, so no network is touched. It
 * checks per-service rollback when one service fails, and cleanup of rows whose CalDAV account was
 * removed. Two plain tests check ExternalCalendar's service lookup and wording, and GoogleTasks
 * removing event copies of tasks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace FamilyPlanner.Tests
{
    /// <summary>CalendarSyncRun's own rules, driven through its internal source seam.</summary>
    [Collection(SharedState.Name)]
    public class SyncRunTests
    {
        /// <summary>
        /// ConnectedServices reports Services, and SyncServicesAsync calls the Sync delegate at
        /// once. The other members throw or return fixed values, so none of these tests may reach
        /// them.
        /// </summary>
        private sealed class Source : ICalendarSyncSource
        {
            internal List<string> Services = new List<string>();
            /// <summary>
            /// By default the sync touches no items and returns no calendars.
            /// </summary>
            internal Func<List<PlannerItem>, List<GoogleCalendarSetting>, Dictionary<string, Exception>, List<GoogleCalendarSetting>> Sync = (items, saved, failures) => new List<GoogleCalendarSetting>();

            /// <summary>
            /// Returns a new list on every call, so changes made by the caller never reach
            /// Services.
            /// </summary>
            public List<string> ConnectedServices { get { return new List<string>(Services); } }
            public Task<List<GoogleCalendarSetting>> SyncServicesAsync(List<PlannerItem> items, List<GoogleCalendarSetting> saved, bool forceSeriesRules, Dictionary<string, Exception> failures) { return Task.FromResult(Sync(items, saved, failures)); }
            public bool HasTasksPermission { get { return false; } }
            public Task<List<GoogleCalendarSetting>> SyncTasksAsync(List<PlannerItem> items, List<GoogleCalendarSetting> previous) { throw new NotSupportedException(); }
            public bool MarksMissing(string service) { return false; }
            public string AnniversaryAccount(string service, GoogleCalendarSetting main) { throw new NotSupportedException(); }
            public Task<AnniversarySync.Result> SyncAnniversariesAsync(List<PlannerItem> items, List<AnniversarySync.Mirror> mirrors, List<string> state, string color, string account, string calendarId, string service) { throw new NotSupportedException(); }
            public string AccountOf(string service) { return null; }
            public Task DeleteRemoteAsync(string calendarId, string eventId, string provider) { throw new NotSupportedException(); }
        }

        private static Task<CalendarSyncRun> Run(List<PlannerItem> items, PlannerSettings settings, Source source)
        {
            // The callback passed here does nothing and completes at once.
            return CalendarSyncRun.RunAsync(items, settings, () => Task.CompletedTask, source);
        }

        [Fact]
        public async Task FailedServiceRollsBackWhileTheOtherKeepsItsResult()
        {
            PlannerSettings settings = CalDavSyncTests.Settings();
            settings.GoogleCalendars = new List<GoogleCalendarSetting> { new GoogleCalendarSetting { Id = "g-cal" }, new GoogleCalendarSetting { Id = "m-cal", Provider = "microsoft" } };
            List<PlannerItem> items = new List<PlannerItem>
            {
                new PlannerItem { Id = "g1", Title = "Google row", GoogleCalendarId = "g-cal", GoogleEventId = "g-ev" },
                new PlannerItem { Id = "m1", Title = "Outlook row", GoogleCalendarId = "m-cal", GoogleEventId = "m-ev", ExternalProvider = "microsoft" }
            };
            Source source = new Source { Services = new List<string> { "google", "microsoft" } };
            // Changes rows of both services, then records a failure only for microsoft, so
            // google's part succeeds.
            source.Sync = (list, saved, failures) =>
            {
                list.Single(x => x.Id == "g1").Title = "Google row renamed";
                // Outlook half-reads, a row is typed meanwhile, then Outlook fails.
                list.Single(x => x.Id == "m1").Title = "half read";
                list.Add(new PlannerItem { Id = "m2", Title = "fetched", GoogleCalendarId = "m-cal", GoogleEventId = "m-ev2", ExternalProvider = "microsoft" });
                list.Add(new PlannerItem { Id = "m3", Title = "typed during the sync", GoogleCalendarId = "m-cal", ExternalProvider = "microsoft" });
                failures["microsoft"] = new HttpRequestException("offline");
                return saved;
            };

            CalendarSyncRun run = await Run(items, settings, source);

            // Google's rename stays. Microsoft's changes are undone: the title reverts and the
            // fetched m2 goes. The row typed locally (m3, no event id) survives, and the warning
            // names the failed service.
            Assert.Equal(new[] { "g1", "m1", "m3" }, items.Select(x => x.Id).OrderBy(x => x).ToArray());
            Assert.Equal("Google row renamed", items.Single(x => x.Id == "g1").Title);
            Assert.Equal("Outlook row", items.Single(x => x.Id == "m1").Title);
            Assert.Equal(MinenixLocalization.F("caldav.syncFailed", ExternalCalendar.ServiceName("microsoft")), run.Warning);
        }

        [Fact]
        public async Task UnsentRowsOfARemovedAccountStayAsPlannerItems()
        {
            // Removing the account first means its calendar is still in settings but no account
            // backs it.
            CalDavAccounts.Remove(CalDavAccounts.ICloud);
            string calendar = CalDavSync.CalendarKey(CalDavAccounts.ICloud, "http://127.0.0.1:9/calendars/home/");
            PlannerSettings settings = CalDavSyncTests.Settings();
            settings.GoogleCalendars = new List<GoogleCalendarSetting> { new GoogleCalendarSetting { Id = calendar, Provider = CalDavAccounts.ICloud } };
            List<PlannerItem> items = new List<PlannerItem>
            {
                new PlannerItem { Id = "new", Title = "never sent", Category = "work", GoogleCalendarId = calendar },
                new PlannerItem { Id = "edited", Title = "edit not sent", GoogleCalendarId = calendar, GoogleEventId = "http://127.0.0.1:9/calendars/home/e.ics", PendingGoogleSync = true, ExternalProvider = CalDavAccounts.ICloud },
                new PlannerItem { Id = "synced", Title = "on the server", GoogleCalendarId = calendar, GoogleEventId = "http://127.0.0.1:9/calendars/home/s.ics", ExternalProvider = CalDavAccounts.ICloud },
                new PlannerItem { Id = "local", Title = "planner only" }
            };

            await Run(items, settings, new Source());

            // The row already on the server is dropped. The new and edited rows that were never
            // sent stay as plain planner items with no service and no pending flag. The new row
            // keeps its category, and the account's calendar leaves settings.
            Assert.Equal(new[] { "edited", "local", "new" }, items.Select(x => x.Id).OrderBy(x => x).ToArray());
            Assert.All(items, x => Assert.Null(ExternalCalendar.ServiceOf(x)));
            Assert.All(items, x => Assert.False(x.PendingGoogleSync));
            Assert.Equal("work", items.Single(x => x.Id == "new").Category);
            Assert.Empty(settings.GoogleCalendars);
        }

        [Fact]
        public void RegistryFilesRowsAndNamesServices()
        {
            GoogleCalendarSetting outlook = new GoogleCalendarSetting { Id = "AAMk-outlook", Provider = "Microsoft", Editable = true };
            GoogleCalendarSetting naver = new GoogleCalendarSetting { Id = CalDavSync.CalendarKey("naver", "http://127.0.0.1:9/cal/"), Editable = true };
            GoogleCalendarSetting holiday = new GoogleCalendarSetting { Id = CalDavSync.CalendarKey("naver", "http://127.0.0.1:9/holidays/"), Name = "대한민국 공휴일", Editable = true };
            // Registering the calendars lets ServiceOf resolve a row from its calendar id alone.
            // The "Microsoft" provider is matched as "microsoft".
            ExternalCalendar.RememberCalendars(new[] { outlook, naver, holiday });

            // A new Outlook row carries only its calendar id; a row with no link is local.
            Assert.Equal("microsoft", ExternalCalendar.ServiceOf(new PlannerItem { GoogleCalendarId = "AAMk-outlook" }));
            Assert.Equal("naver", ExternalCalendar.ServiceOf(new PlannerItem { GoogleCalendarId = naver.Id }));
            // A row with only an event id counts as google; a subscription row belongs to no
            // service.
            Assert.Equal("google", ExternalCalendar.ServiceOf(new PlannerItem { GoogleEventId = "abc" }));
            Assert.Null(ExternalCalendar.ServiceOf(new PlannerItem { SubscriptionId = "sub" }));

            // CalDAV providers leave catalog text alone, so the registry rewords Google for them.
            Assert.DoesNotContain("Google", ExternalCalendar.BrandFor("naver", MinenixLocalization.T("google.notConnected")));
            Assert.Contains(CalDavAccounts.DisplayName("icloud"), ExternalCalendar.BrandFor("icloud", MinenixLocalization.T("google.notConnected")));
            Assert.DoesNotContain("Google", ExternalCalendar.BrandFor("microsoft", MinenixLocalization.T("google.notConnected")));

            // CalDAV marks no calendar primary: anniversaries go to the first editable, non-holiday one.
            Assert.Same(naver, ExternalCalendar.AnniversaryCalendarOf(new List<GoogleCalendarSetting> { outlook, holiday, naver }, "naver"));
            // With only the other service's calendar and the holiday calendar left, no anniversary
            // calendar is chosen.
            Assert.Null(ExternalCalendar.AnniversaryCalendarOf(new List<GoogleCalendarSetting> { outlook, holiday }, "naver"));
        }

        [Fact]
        public void TaskCopiesOfGoogleEventsGoButUnsentRowsStay()
        {
            DateTime day = DateTime.Today.AddDays(1);
            List<PlannerItem> items = new List<PlannerItem>
            {
                new PlannerItem { Id = "task", Title = "Pay rent", Start = day, AllDay = true, GoogleTaskEvent = true, GoogleCalendarId = GoogleTasks.SourcePrefix + "list", GoogleEventId = "t1" },
                new PlannerItem { Id = "mirror", Title = "Pay rent ", Start = day, AllDay = true, GoogleCalendarId = "me@example.com", GoogleEventId = "e1" },
                new PlannerItem { Id = "pending", Title = "Pay rent", Start = day, AllDay = true, GoogleCalendarId = "me@example.com", GoogleEventId = "e2", PendingGoogleSync = true },
                new PlannerItem { Id = "naver", Title = "Pay rent", Start = day, AllDay = true, ExternalProvider = "naver", GoogleCalendarId = "naver|http://127.0.0.1:9/cal/", GoogleEventId = "n1" },
                new PlannerItem { Id = "other day", Title = "Pay rent", Start = day.AddDays(1), AllDay = true, GoogleCalendarId = "me@example.com", GoogleEventId = "e3" }
            };

            // Only "mirror" goes: it is a non-pending event on the task's day whose title differs
            // only by a trailing space. The pending row, the other service's row, the other-day
            // row and the task itself stay, so the count is 1.
            Assert.Equal(1, GoogleTasks.RemoveMirroredTaskEvents(items));
            Assert.DoesNotContain(items, x => x.Id == "mirror");
        }
    }
}
