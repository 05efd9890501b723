/*
 * Adapts one CalDAV provider kind to ICalendarProvider by forwarding sync, upsert, delete and
 * existence calls to CalDavSync with that kind, and account questions to the stored entry in
 * CalDavAccounts. No connection state is held here: connected just means a stored account of this
 * kind exists, and disconnecting removes it.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace FamilyPlanner
{
    // CalDAV 공급자 — 네이버·iCloud 등 표준 DAV
    internal sealed class CalDavCalendarProvider : ICalendarProvider
    {
        private readonly string kind;

        internal CalDavCalendarProvider(string kind)
        {
            this.kind = kind;
        }

        public string Id { get { return kind; } }
        public bool IsConnected { get { return CalDavAccounts.Get(kind) != null; } }
        public string ConnectedAccountId
        {
            // The account id is the stored user name, or null when no account of this kind is
            // saved.
            get { var account = CalDavAccounts.Get(kind); return account == null ? null : account.User; }
        }
        public void RememberAccount(string accountId)
        {
        }
        public Task ConnectAsync()
        {
            throw new System.NotSupportedException("CalDAV accounts connect through CalDavSync.ConnectAsync.");
        }
        public void CancelConnect()
        {
        }
        public void Disconnect()
        {
            CalDavAccounts.Remove(kind);
        }

        public Task<List<GoogleCalendarSetting>> SyncAsync(List<PlannerItem> local, List<GoogleCalendarSetting> saved, bool forceSeriesRules)
        {
            return CalDavSync.SyncAsync(kind, local, saved);
        }
        public Task UpsertAsync(PlannerItem item)
        {
            return CalDavSync.UpsertAsync(kind, item);
        }
        public Task UpsertSeriesAsync(PlannerItem item)
        {
            return CalDavSync.UpsertSeriesAsync(kind, item);
        }
        public Task DeleteAsync(PlannerItem item, bool wholeSeries)
        {
            return CalDavSync.DeleteAsync(kind, item, wholeSeries);
        }
        public Task TrimSeriesBeforeAsync(PlannerItem item)
        {
            return CalDavSync.TrimSeriesBeforeAsync(kind, item);
        }
        public bool IsAlreadyDeleted(System.Exception error)
        {
            // Whether an error means the event is already gone is decided by CalDavClient.
            return CalDavClient.IsAlreadyDeleted(error);
        }
        public Task<bool?> EventExistsAsync(string calendarId, string eventId)
        {
            return CalDavSync.ExistsAsync(kind, eventId);
        }
        public string StoreAccountId(string accountId)
        {
            // Prefixes the kind, so account a under naver is stored as naver:a.
            return kind + ":" + accountId;
        }
        public string AccountIdFor(GoogleCalendarSetting primary)
        {
            return ConnectedAccountId;
        }
        public string Brand(string text)
        {
            // Text is returned unchanged; no brand wording is added for CalDAV kinds.
            return text;
        }
    }
}
