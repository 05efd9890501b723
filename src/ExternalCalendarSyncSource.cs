/*
 * Adapts the connected external calendar providers to ICalendarSyncSource. Services are synced one
 * provider at a time, and if one provider fails, the others still run. Tasks sync is passed to
 * GoogleTasks and anniversary sync to AnniversarySync. Remote deletion treats an event that is
 * already gone as success.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace FamilyPlanner
{
    internal sealed class ExternalCalendarSyncSource : ICalendarSyncSource
    {
        /// <summary>
        /// When set, only the provider with this id (compared case-insensitively) is synced. Every
        /// other provider's saved settings pass through unchanged.
        /// </summary>
        public string Only;
        public List<string> ConnectedServices { get { return ExternalCalendar.Connected.Select(x => x.Id).ToList(); } }
        public async Task<List<GoogleCalendarSetting>> SyncServicesAsync(List<PlannerItem> items, List<GoogleCalendarSetting> saved, bool forceSeriesRules, Dictionary<string, Exception> failures)
        {
            var result = new List<GoogleCalendarSetting>();
            // ToList takes a snapshot, so the loop is not affected if the connected set changes
            // during the awaits.
            foreach (var provider in ExternalCalendar.Connected.ToList())
            {
                // These are the saved settings that belong to this provider. They are kept
                // whenever the provider is skipped or fails, so its settings are not lost.
                var mine = saved.Where(x => ExternalCalendar.ServiceOf(x) == provider.Id).ToList();
                if (Only != null && !string.Equals(provider.Id, Only, System.StringComparison.OrdinalIgnoreCase)) { result.AddRange(mine); continue; }
                try
                {
                    var synced = await provider.SyncAsync(items, mine, forceSeriesRules);
                    result.AddRange(synced);
                    // Only account-based providers remember an account, taken from the first
                    // primary calendar returned. An error there is logged and does not undo the
                    // sync.
                    var first = ExternalCalendar.IsAccountProvider(provider.Id) ? synced.FirstOrDefault(x => x.Primary) : null;
                    try { if (first != null) provider.RememberAccount(provider.AccountIdFor(first)); }
                    catch (Exception ex) { ErrorLog.Write("Remember calendar account", ex, null); }
                }
                catch (Exception ex)
                {
                    ErrorLog.Write("Synchronize calendar " + provider.Id, ex, null);
                    // The exception is recorded under the provider id, and an earlier entry for
                    // the same id is overwritten.
                    result.AddRange(mine); failures[provider.Id] = ex;
                }
            }
            return result;
        }
        public bool HasTasksPermission { get { return GoogleCalendar.HasTasksPermission; } }
        public System.Threading.Tasks.Task<List<GoogleCalendarSetting>> SyncTasksAsync(List<PlannerItem> items, List<GoogleCalendarSetting> previous) { return GoogleTasks.SyncAsync(items, previous); }
        public bool MarksMissing(string service) { return ExternalCalendar.MarksMissing(service); }
        public string AnniversaryAccount(string service, GoogleCalendarSetting main)
        {
            var provider = ExternalCalendar.ById(service);
            // The account id comes from the main calendar setting, and the provider's
            // StoreAccountId converts it before it is returned.
            return provider.StoreAccountId(provider.AccountIdFor(main));
        }
        public Task<AnniversarySync.Result> SyncAnniversariesAsync(List<PlannerItem> items, List<AnniversarySync.Mirror> mirrors, List<string> state, string color, string account, string calendarId, string service)
        {
            return AnniversarySync.SyncAsync(items, mirrors, state, color, account, calendarId, service);
        }
        public string AccountOf(string service)
        {
            if (!ExternalCalendar.IsService(service)) return null;
            var provider = ExternalCalendar.ById(service);
            if (!provider.IsConnected) return null;
            // 계정 식별을 얻지 못했을 때는 ""를 돌려준다.
            return provider.ConnectedAccountId ?? "";
        }
        public async Task DeleteRemoteAsync(string calendarId, string eventId, string provider)
        {
            try
            {
                // A temporary item carrying only the calendar id, event id and provider is built
                // so that the existing item-based delete can be reused.
                await ExternalCalendar.DeleteAsync(new PlannerItem { GoogleCalendarId = calendarId, GoogleEventId = eventId, ExternalProvider = provider }, false);
            }
            catch (Exception ex) { if (!ExternalCalendar.IsAlreadyDeleted(ex)) throw; }
        }
    }
}
