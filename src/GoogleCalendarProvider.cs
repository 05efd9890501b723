/*
 * Exposes the Google calendar connection through ICalendarProvider, so callers can treat it like
 * any other provider. Nearly every member forwards straight to the static GoogleCalendar.
 * Connection state, the account and sync behaviour therefore live there and are shared by every
 * instance of this class. Only the last three members have logic of their own: the account id is
 * stored unchanged, the account id is read from the primary calendar setting, and catalog text
 * passes through without rebranding.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace FamilyPlanner
{
    /// <summary>Google as an ICalendarProvider: an adapter over the static GoogleCalendar.</summary>
    internal sealed class GoogleCalendarProvider : ICalendarProvider
    {
        public string Id
        {
            // This is the same ExternalCalendar.Google constant that GoogleTasks stamps on task
            // rows and task-list settings as their provider.
            get { return ExternalCalendar.Google; }
        }

        public bool IsConnected
        {
            get { return GoogleCalendar.IsConnected; }
        }

        public string ConnectedAccountId
        {
            get { return GoogleCalendar.ConnectedAccountId; }
        }

        public void RememberAccount(string accountId)
        {
            GoogleCalendar.RememberAccount(accountId);
        }

        public Task ConnectAsync()
        {
            return GoogleCalendar.ConnectAsync();
        }

        public void CancelConnect()
        {
            GoogleCalendar.CancelConnect();
        }

        public void Disconnect()
        {
            GoogleCalendar.Disconnect();
        }

        public Task<List<GoogleCalendarSetting>> SyncAsync(List<PlannerItem> local, List<GoogleCalendarSetting> saved, bool forceSeriesRules)
        {
            return GoogleCalendar.SyncAsync(local, saved, forceSeriesRules);
        }

        public Task UpsertAsync(PlannerItem item)
        {
            return GoogleCalendar.UpsertAsync(item);
        }

        public Task UpsertSeriesAsync(PlannerItem item)
        {
            return GoogleCalendar.UpsertSeriesAsync(item);
        }

        public Task DeleteAsync(PlannerItem item, bool wholeSeries)
        {
            return GoogleCalendar.DeleteAsync(item, wholeSeries);
        }

        public Task TrimSeriesBeforeAsync(PlannerItem item)
        {
            return GoogleCalendar.TrimSeriesBeforeAsync(item);
        }

        public bool IsAlreadyDeleted(Exception error)
        {
            return GoogleCalendar.IsAlreadyDeleted(error);
        }

        public Task<bool?> EventExistsAsync(string calendarId, string eventId)
        {
            return GoogleCalendar.EventExistsAsync(calendarId, eventId);
        }

        /// <summary>Bare: older SyncedAnniversaries lines carry the bare account.</summary>
        public string StoreAccountId(string accountId)
        {
            // The id is returned exactly as given, so the value written to storage always equals
            // the value passed in.
            return accountId;
        }

        /// <summary>The primary calendar's id is the account's address.</summary>
        public string AccountIdFor(GoogleCalendarSetting primary)
        {
            // When no primary setting is given, this falls back to the connected account id;
            // otherwise it uses the primary setting's Id.
            return primary == null ? ConnectedAccountId : primary.Id;
        }

        /// <summary>Catalog text is already worded for Google.</summary>
        public string Brand(string text)
        {
            return text;
        }
    }
}
