/*
 * Runs one sync pass of the planner items against the connected external calendar services and
 * persists the result, returning only a warning text. The public overloads all lead into the
 * internal RunAsync, with a default ExternalCalendarSyncSource that may be limited to one service.
 * The pass replays local changes on a full sync, snapshots each connected service's items, and
 * lets the source sync every service. It then rolls failed services back to their snapshot, or
 * throws when all of them failed. Next it prunes dropped services and calendars, syncs Google task
 * lists and anniversaries, and saves items, anniversary state and settings. Static state on
 * GoogleCalendar, CalDavSync and ExternalCalendar is set first and read by later calls, so the
 * order of steps matters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;

namespace FamilyPlanner
{
    // One calendar sync pass over the planner items, without any UI.
    internal sealed class CalendarSyncRun
    {
        public CalendarSyncRun()
        {
        }

        /// <summary>
        /// Null when nothing needs reporting; RunAsync sets it on its final line.
        /// </summary>
        public string Warning;

        /// <summary>
        /// Full sync of every connected service, without forcing series rules.
        /// </summary>
        public static Task<CalendarSyncRun> RunAsync(List<PlannerItem> items, PlannerSettings settings, Func<Task> afterRemoteFetch)
        {
            return RunAsync(items, settings, afterRemoteFetch, new ExternalCalendarSyncSource(), false);
        }

        /// <summary>
        /// Full sync of every connected service, passing forceSeriesRules through unchanged.
        /// </summary>
        public static Task<CalendarSyncRun> RunAsync(List<PlannerItem> items, PlannerSettings settings, Func<Task> afterRemoteFetch, bool forceSeriesRules)
        {
            return RunAsync(items, settings, afterRemoteFetch, new ExternalCalendarSyncSource(), forceSeriesRules);
        }

        // Which service a background tick is for.
        public static Task<CalendarSyncRun> RunAsync(List<PlannerItem> items, PlannerSettings settings, Func<Task> afterRemoteFetch, bool forceSeriesRules, string onlyService)
        {
            // The service id is stored on the source's Only. The internal RunAsync reads it back
            // to skip the journal replay, and to leave Google tasks and anniversaries alone when
            // they belong to another service.
            return RunAsync(items, settings, afterRemoteFetch,
                new ExternalCalendarSyncSource { Only = onlyService }, forceSeriesRules);
        }

        // A 401 ends the connection rather than being survived.
        internal static bool IsAuthenticationError(Exception ex)
        {
            // Walks the InnerException chain. At each level it checks for a 401 through
            // RemoteApiException.StatusOf or CalDavClient.IsUnauthorized, and for an
            // AggregateException it also checks the direct inner exceptions.
            for (Exception e = ex; e != null; e = e.InnerException)
            {
                if (RemoteApiException.StatusOf(e) == 401 || CalDavClient.IsUnauthorized(e)) return true;
                var aggregate = e as AggregateException;
                if (aggregate != null && aggregate.InnerExceptions.Any(x => RemoteApiException.StatusOf(x) == 401)) return true;
            }
            // Falls back to matching case-insensitively on the full ToString text, which includes
            // inner exceptions; a null exception gives an empty string and so false.
            var text = ex == null ? "" : ex.ToString();
            return text.IndexOf("invalid_grant", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("expired or revoked", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("Unauthorized", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("HTTP 401", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        internal static async Task<CalendarSyncRun> RunAsync(List<PlannerItem> items, PlannerSettings settings, Func<Task> afterRemoteFetch, ICalendarSyncSource source, bool forceSeriesRules = false)
        {
            GoogleCalendar.ReceiveMoonCalendar = GoogleCalendar.ReceivesMoonCalendar(settings);
            CalDavSync.AnniversaryKind = CalDavAccounts.IsKind(settings.AnniversaryCalendar) ? settings.AnniversaryCalendar : null;
            // Reset so that the upload-failure warning near the end counts only this pass.
            CalDavSync.LastUploadFailures = 0;
            // Remember every account before anything else can fail.
            var savedCalendars = settings.GoogleCalendars ?? new List<GoogleCalendarSetting>();
            ExternalCalendar.RememberCalendars(savedCalendars);
            // A background tick moves only the service it was asked about.
            string only = (source as ExternalCalendarSyncSource)?.Only;
            // Local changes are replayed to the servers before a full sync moves
            // anything; a single-service tick skips this.
            if (only == null) await RemoteChangeJournal.ReplayAsync(items, source);
            // Task-list entries are split from service calendars. Services sync only serviceSaved,
            // and task lists are handled later by SyncTasksAsync.
            var previousTaskSources = savedCalendars.Where(x => GoogleTasks.IsSource(x.Id)).ToList();
            var serviceSaved = savedCalendars.Where(x => !GoogleTasks.IsSource(x.Id)).ToList();
            // The connected services at the start, compared with the later set to find services
            // dropped during the sync.
            var before = source.ConnectedServices;
            // Restoring these requires exact item identity, not Id equality.
            var snapshots = before.ToDictionary(id => id, id => items.Where(x => ExternalCalendar.ServiceOf(x) == id).Select(x => x.Clone()).ToList(), StringComparer.OrdinalIgnoreCase);
            var originals = before.ToDictionary(id => id, id => new HashSet<PlannerItem>(items.Where(x => ExternalCalendar.ServiceOf(x) == id), ReferenceComparer.Instance), StringComparer.OrdinalIgnoreCase);
            var failures = new Dictionary<string, Exception>(StringComparer.OrdinalIgnoreCase);
            // The source fills failures keyed by service id and returns the calendar settings it
            // now knows.
            var sources = await source.SyncServicesAsync(items, serviceSaved, forceSeriesRules, failures);
            // Every service fetches independently. A failed account keeps its own last
            // known state; another account must not discard the source it just returned.
            if (failures.Count > 0)
            {
                // Items a failed service added during this sync that are not user-made
                // are not known server state and must not survive the restored snapshot.
                ExternalCalendar.RememberCalendars(serviceSaved.Concat(sources));
                // Only services that were connected at the start are restored; a failure keyed by
                // any other id is ignored here.
                foreach (var service in before.Where(failures.ContainsKey))
                {
                    // User-made items are those new to this pass with no event id or a pending
                    // upload. Example: a service had A and B, the sync re-created B as B2, and the
                    // user added C with no event id. B2, A and B are removed, C stays, and clones
                    // of A and B are added back unless their Id equals C's.
                    var userMade = items.Where(x => ExternalCalendar.ServiceOf(x) == service && !originals[service].Contains(x) && (string.IsNullOrWhiteSpace(x.GoogleEventId) || x.PendingGoogleSync)).ToList();
                    var userIds = new HashSet<string>(userMade.Select(x => x.Id), StringComparer.Ordinal);
                    items.RemoveAll(x => ExternalCalendar.ServiceOf(x) == service && !userMade.Contains(x));
                    items.AddRange(snapshots[service].Where(x => !userIds.Contains(x.Id)));
                }
            }

            // Authentication failures sort first; OrderBy is stable, so the rest keep the order of
            // before.
            var failedServices = before.Where(failures.ContainsKey)
                .OrderBy(x => IsAuthenticationError(failures[x]) ? 0 : 1).ToList();
            var firstFailure = failedServices.Select(x => failures[x]).FirstOrDefault();
            // When every connected service failed, stop here; an authentication
            // fault is reported first, because it needs action.
            if (before.Count > 0 && before.All(failures.ContainsKey))
            {
                // The service id is attached to the exception's Data only when exactly one service
                // failed. With no connected services nothing is thrown.
                if (failedServices.Count == 1) firstFailure.Data["MinenixFailedService"] = failedServices[0];
                throw firstFailure;
            }

            // Read again because the sync itself can disconnect a service.
            var after = source.ConnectedServices;
            var droppedDuringSync = before.Where(id => !after.Contains(id)).ToList();
            // Read once, so that every branch below uses the same answer.
            bool calDavUnreadable = CalDavAccounts.Unreadable;
            // Unsent items of a CalDAV account that is gone are kept as local items;
            // skipped while the accounts cannot be read.
            if (!calDavUnreadable)
            {
                // Items whose CalDAV kind no longer has an account.
                CalendarTransferService.KeepUnsentAsLocal(
                    items,
                    items.Where(x => { var k = CalDavSync.KindOf(x); return k != null && CalDavAccounts.Get(k) == null; }).ToList());
            }
            // Ids of the calendars whose service has just been dropped, used to remove
            // items that still name one of them under a different service id.
            var disconnectedCalendars = new HashSet<string>(serviceSaved.Concat(sources)
                .Where(x => droppedDuringSync.Contains(ExternalCalendar.ServiceOf(x)))
                .Select(x => x.Id));
            // Removes items of dropped services, and items whose calendar id belongs to a dropped
            // service even when they are filed under another service.
            items.RemoveAll(x => droppedDuringSync.Contains(ExternalCalendar.ServiceOf(x))
                                 || (!string.IsNullOrEmpty(x.GoogleCalendarId) && disconnectedCalendars.Contains(x.GoogleCalendarId)));
            // Calendars of missing CalDAV accounts are pruned only while the accounts are
            // readable; calendars of dropped services are always pruned.
            sources.RemoveAll(x =>
            {
                var y = ExternalCalendar.ServiceOf(x);
                return (CalDavAccounts.IsKind(y) && !calDavUnreadable && CalDavAccounts.Get(y) == null)
                    || droppedDuringSync.Contains(y);
            });
            if (calDavUnreadable)
            {
                // When the credentials could not be read at all, keep whatever CalDAV
                // calendars were saved until they can be read again.
                sources.AddRange(serviceSaved.Where(x => CalDavAccounts.IsKind(ExternalCalendar.ServiceOf(x)) && sources.All(s => s.Id != x.Id)));
            }
            // Known calendars become the current service calendars plus the previous task lists,
            // before the anniversary service is chosen.
            ExternalCalendar.RememberCalendars(sources.Concat(previousTaskSources));
            string anniversaryService = settings.AnniversaryCalendar;
            // A tick over a different service leaves the anniversaries alone.
            if (!ExternalCalendar.IsService(anniversaryService) || !after.Contains(anniversaryService)
                || failures.ContainsKey(anniversaryService)
                || (only != null && !string.Equals(only, anniversaryService, StringComparison.OrdinalIgnoreCase)))
                anniversaryService = null;
            // The mirrors taken here are handed to SyncAnniversariesAsync below; a null service
            // means another service, or a failed one, is not touched.
            var anniversaryMirrors = AnniversarySync.TakeMirrors(items, anniversaryService);
            // By default the previous task lists are kept, for example on a tick for another
            // service or when Google failed.
            var taskSources = previousTaskSources;
            List<string> anniversaryState = null;
            string anniversaryAccount = null;
            int anniversariesRemoved = 0;
            string taskWarning = null;
            if (after.Contains("google") && !failures.ContainsKey("google")
                && (only == null || string.Equals(only, "google", StringComparison.OrdinalIgnoreCase)))
            {
                // Without the tasks permission, the task lists are left unsynced and only a
                // reconnect warning is set.
                if (settings.ShowGoogleTasks && !source.HasTasksPermission)
                    taskWarning = MinenixLocalization.T("google.tasksNeedReconnect");
                else if (settings.ShowGoogleTasks)
                {
                    // A task failure is logged and turned into a warning rather than thrown, and
                    // the previous task lists stay.
                    try { taskSources = await source.SyncTasksAsync(items, previousTaskSources); }
                    catch (Exception ex) { ErrorLog.Write("Synchronize Google Tasks", ex); taskWarning = MinenixLocalization.T("google.tasksFailed"); }
                }
            }
            // If Google Calendar itself disconnected, its task lists went with it.
            else if (!after.Contains("google"))
                taskSources = new List<GoogleCalendarSetting>();
            // Settings calendars are replaced by the current service calendars plus the task
            // lists.
            settings.GoogleCalendars = sources.Concat(taskSources).ToList();
            ExternalCalendar.RememberCalendars(settings.GoogleCalendars);
            // Only after every readable service is persisted.
            if (firstFailure != null)
            {
                // If any failure is an authentication error, only those services are named, joined
                // with " · ". Example: Google failed with a 401 and a CalDAV account timed out, so
                // only Google is named with the auth message. This overwrites any task warning.
                var authFailures = failedServices.Where(x => IsAuthenticationError(failures[x])).ToList();
                var reported = authFailures.Count > 0 ? authFailures : failedServices;
                taskWarning = MinenixLocalization.F(authFailures.Count > 0 ? "caldav.syncAuthFailed" : "caldav.syncFailed", string.Join(" · ", reported.Select(ExternalCalendar.ServiceName)));
            }
            // Awaited after settings.GoogleCalendars is updated, and before the anniversaries are
            // synced and anything is saved.
            await afterRemoteFetch();
            var anniversaryCalendar = anniversaryService == null ? null : ExternalCalendar.AnniversaryCalendarOf(settings.GoogleCalendars, anniversaryService);
            if (anniversaryCalendar != null)
            {
                // The anniversary sync is skipped when stored items are unreadable, when the
                // source marks the service missing, or when the state cannot load. Each case sets
                // a warning only if none is set yet.
                if (Store.CurrentItemsUnreadable)
                {
                    if (taskWarning == null) taskWarning = MinenixLocalization.T("data.itemsUnreadableSync");
                }
                else if (source.MarksMissing(anniversaryService))
                {
                    if (taskWarning == null) taskWarning = MinenixLocalization.T("anniversary.syncFailed");
                }
                else
                {
                    anniversaryAccount = source.AnniversaryAccount(anniversaryService, anniversaryCalendar);
                    anniversaryState = Store.LoadAnniversaryState(settings, anniversaryAccount);
                    if (anniversaryState == null)
                    {
                        if (taskWarning == null) taskWarning = MinenixLocalization.T("anniversary.syncFailed");
                    }
                    else
                    {
                        var anniversaryResult = await source.SyncAnniversariesAsync(items, anniversaryMirrors, anniversaryState, settings.AnniversaryColor, anniversaryAccount, anniversaryCalendar.Id, anniversaryService);
                        // Kept for the remote-removal warning further down.
                        anniversariesRemoved = anniversaryResult.Removed;
                        if (anniversaryResult.Failures > 0 && taskWarning == null) taskWarning = MinenixLocalization.T("anniversary.syncFailed");
                    }
                }
            }
            // The allowed set is built from the final settings, so items of calendars that
            // vanished from every source are removed next.
            var allowedCalendars = new HashSet<string>(settings.GoogleCalendars.Select(x => x.Id));
            // Builds a per-calendar summary of the tagged calendar id, the item count and the
            // completed count, for the log only.
            var droppedCalendars = items.Where(x => !string.IsNullOrWhiteSpace(x.GoogleCalendarId)
                                                  && !allowedCalendars.Contains(x.GoogleCalendarId)
                                                  && !x.PendingGoogleSync)
                .GroupBy(x => "calendar " + ErrorLog.Tag(x.GoogleCalendarId))
                .Select(g => g.Key + " " + g.Count() + "건" + (g.Any(x => x.Completed) ? " · 완료 " + g.Count(x => x.Completed) + "건 포함" : "")).ToList();
            // Record what is about to disappear before removing it.
            if (droppedCalendars.Count > 0) ErrorLog.Write("Sync dropped calendar items", new InvalidOperationException("허용 목록에서 빠진 캘린더의 항목을 지운다"), string.Join(" / ", droppedCalendars));
            // Uses the same rule as the summary; items still waiting to upload are kept.
            items.RemoveAll(x => !string.IsNullOrWhiteSpace(x.GoogleCalendarId)
                                 && !allowedCalendars.Contains(x.GoogleCalendarId)
                                 && !x.PendingGoogleSync);
            // Services connected both before and after the sync.
            var successfulServices = after.Where(before.Contains).ToList();
            CategoryOrderPolicy.Reconcile(settings, allowedCalendars, successfulServices);
            // Restored completion marks are logged with their count, and the stored memory is
            // pruned after the restore.
            int completionRestored = GoogleCompletionMemory.Restore(settings, items);
            if (completionRestored > 0) ErrorLog.Write("Restore Google completion", new InvalidOperationException("동기화가 항목을 다시 만들어 완료 표시를 되살렸다"), completionRestored + "건");
            GoogleCompletionMemory.Prune(settings);
            // The count of removed mirror events goes to the placement trace only.
            int mirroredTaskEventsRemoved = GoogleTasks.RemoveMirroredTaskEvents(items);
            if (mirroredTaskEventsRemoved > 0) PlacementTrace.Write("SYNC mirrored-task-events removed=" + mirroredTaskEventsRemoved);
            bool itemSaveWasClean;
            // A throwing save counts as an unclean save, so the run still finishes and saves
            // settings.
            try { itemSaveWasClean = Store.Save(items); }
            catch (Exception ex) { ErrorLog.Write("Save synced items", ex); itemSaveWasClean = false; }
            // Anniversary state is saved only after a clean item save with loaded state. The old
            // settings entries of that account, keyed by the text before the first tab, are
            // cleared only after that.
            if (itemSaveWasClean && anniversaryState != null)
            {
                Store.SaveAnniversaryState(anniversaryAccount, anniversaryState);
                // The account's old entries are cleared only once its state was saved.
                if (settings.SyncedAnniversaries != null)
                    settings.SyncedAnniversaries.RemoveAll(x => (x ?? "").Split('\t')[0] == anniversaryAccount);
            }
            // These warnings fill only an empty slot, so the earlier warnings take priority.
            if (anniversariesRemoved > 0 && taskWarning == null) taskWarning = MinenixLocalization.F("anniversary.removedRemote", anniversariesRemoved);
            if (CalDavSync.LastUploadFailures > 0 && taskWarning == null) taskWarning = MinenixLocalization.F("caldav.uploadFailed", CalDavSync.LastUploadFailures);
            // A failed save that no unreadable data explains is reported right away.
            if (!itemSaveWasClean && !Store.CurrentItemsUnreadable && !Store.AnyItemsUnreadable) taskWarning = MinenixLocalization.T("sync.saveFailed");
            // Settings are saved even when the item save failed.
            Store.SaveSettings(settings);
            return new CalendarSyncRun { Warning = taskWarning };
        }

        // Identity by reference only.
        private sealed class ReferenceComparer : IEqualityComparer<PlannerItem>
        {
            /// <summary>
            /// One shared instance is enough, because the comparer holds no state.
            /// </summary>
            internal static readonly ReferenceComparer Instance = new ReferenceComparer();
            public bool Equals(PlannerItem x, PlannerItem y) { return ReferenceEquals(x, y); }
            /// <summary>
            /// RuntimeHelpers.GetHashCode gives the identity hash and ignores any overridden
            /// GetHashCode, matching ReferenceEquals.
            /// </summary>
            public int GetHashCode(PlannerItem item) { return RuntimeHelpers.GetHashCode(item); }
        }
    }
}
