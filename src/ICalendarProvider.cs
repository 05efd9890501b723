/*
 * Declares the contracts the calendar code works through: one per calendar service (connect, sync,
 * event writes and deletes, account identity), one for a sync pass across every connected service,
 * and one for the place anniversary copies are written. MainWindow gets a provider from
 * ExternalCalendar.ById and uses only its connect, cancel, disconnect and IsConnected members. It
 * asks the sync source for AccountOf to label the accounts window.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace FamilyPlanner
{
    /// <summary>One calendar service as the sync and the accounts window see it.</summary>
    internal interface ICalendarProvider
    {
        string Id { get; }
        bool IsConnected { get; }
        string ConnectedAccountId { get; }
        void RememberAccount(string accountId);
        Task ConnectAsync();
        void CancelConnect();
        void Disconnect();
        /// <summary>
        /// MicrosoftCalendar.SyncAsync has this same shape. It adds, updates and removes entries in
        /// the local list it is handed, and returns the calendar list to save back.
        /// </summary>
        Task<List<GoogleCalendarSetting>> SyncAsync(List<PlannerItem> local, List<GoogleCalendarSetting> saved, bool forceSeriesRules);
        Task UpsertAsync(PlannerItem item);
        Task UpsertSeriesAsync(PlannerItem item);
        Task DeleteAsync(PlannerItem item, bool wholeSeries);
        Task TrimSeriesBeforeAsync(PlannerItem item);
        bool IsAlreadyDeleted(Exception error);
        /// <summary>
        /// Null is a third answer beside true and false. MicrosoftCalendar.EventExistsAsync returns
        /// null when the check itself failed, and false only when the service reports the event
        /// gone or cancelled.
        /// </summary>
        Task<bool?> EventExistsAsync(string calendarId, string eventId);
        string StoreAccountId(string accountId);
        string AccountIdFor(GoogleCalendarSetting primary);
        string Brand(string text);
    }

    /// <summary>The services a sync pass runs through; ExternalCalendarSyncSource in the program.</summary>
    internal interface ICalendarSyncSource
    {
        List<string> ConnectedServices { get; }
        Task<List<GoogleCalendarSetting>> SyncServicesAsync(List<PlannerItem> items, List<GoogleCalendarSetting> saved, bool forceSeriesRules, Dictionary<string, Exception> failures);
        bool HasTasksPermission { get; }
        Task<List<GoogleCalendarSetting>> SyncTasksAsync(List<PlannerItem> items, List<GoogleCalendarSetting> previous);
        bool MarksMissing(string service);
        string AnniversaryAccount(string service, GoogleCalendarSetting main);
        Task<AnniversarySync.Result> SyncAnniversariesAsync(List<PlannerItem> items, List<AnniversarySync.Mirror> mirrors, List<string> state, string color, string account, string calendarId, string service);
        /// <summary>
        /// MainWindow reads an empty string from AccountOf as "no account known" and shows the
        /// service name in its place.
        /// </summary>
        string AccountOf(string service);
        Task DeleteRemoteAsync(string calendarId, string eventId, string provider);
    }

    /// <summary>Where AnniversarySync writes the remote copies of anniversaries.</summary>
    internal interface IAnniversaryRemote
    {
        string ColorToken(string color);
        Task PrepareColorAsync(string color);
        Task UpsertAsync(PlannerItem item);
        Task DeleteAsync(PlannerItem item);
        Task<bool?> ExistsAsync(string calendarId, string eventId);
    }
}
