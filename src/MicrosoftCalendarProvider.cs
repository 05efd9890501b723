/*
 * Adapts the static MicrosoftCalendar to ICalendarProvider, so code that holds providers through
 * the interface can treat Outlook like the other services. It keeps no state of its own: the
 * connection, the account and the sync work all live in MicrosoftCalendar, so any two instances
 * behave the same. Almost every member forwards its arguments unchanged. The exceptions are
 * EventExistsAsync, which drops the calendar id; StoreAccountId, which prefixes Id; AccountIdFor,
 * which ignores its argument; and Brand, which rewrites Google wording.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace FamilyPlanner
{
    /// <summary>Outlook as an ICalendarProvider: an adapter over the static MicrosoftCalendar.</summary>
    internal sealed class MicrosoftCalendarProvider : ICalendarProvider
    {
        public string Id
        {
            // The same value becomes the prefix of the keys built by StoreAccountId.
            get { return ExternalCalendar.Microsoft; }
        }

        public bool IsConnected
        {
            get { return MicrosoftCalendar.IsConnected; }
        }

        public string ConnectedAccountId
        {
            get { return MicrosoftCalendar.ConnectedAccountId; }
        }

        public void RememberAccount(string accountId)
        {
            MicrosoftCalendar.RememberAccount(accountId);
        }

        public Task ConnectAsync()
        {
            return MicrosoftCalendar.ConnectAsync();
        }

        public void CancelConnect()
        {
            MicrosoftCalendar.CancelConnect();
        }

        public void Disconnect()
        {
            MicrosoftCalendar.Disconnect();
        }

        public Task<List<GoogleCalendarSetting>> SyncAsync(List<PlannerItem> local, List<GoogleCalendarSetting> saved, bool forceSeriesRules)
        {
            return MicrosoftCalendar.SyncAsync(local, saved, forceSeriesRules);
        }

        public Task UpsertAsync(PlannerItem item)
        {
            return MicrosoftCalendar.UpsertAsync(item);
        }

        public Task UpsertSeriesAsync(PlannerItem item)
        {
            return MicrosoftCalendar.UpsertSeriesAsync(item);
        }

        public Task DeleteAsync(PlannerItem item, bool wholeSeries)
        {
            return MicrosoftCalendar.DeleteAsync(item, wholeSeries);
        }

        public Task TrimSeriesBeforeAsync(PlannerItem item)
        {
            return MicrosoftCalendar.TrimSeriesBeforeAsync(item);
        }

        public bool IsAlreadyDeleted(Exception error)
        {
            return MicrosoftCalendar.IsAlreadyDeleted(error);
        }

        /// <summary>Graph event ids are unique per mailbox, so the calendar id is not needed.</summary>
        public Task<bool?> EventExistsAsync(string calendarId, string eventId)
        {
            return MicrosoftCalendar.EventExistsAsync(eventId);
        }

        /// <summary>The key of the anniversary state, "microsoft:account" like CalDAV's "kind:account".</summary>
        public string StoreAccountId(string accountId)
        {
            // If Id is "X" and the account is "a1", the key is "X:a1". Changing Id therefore
            // changes every stored key built here.
            return Id + ":" + accountId;
        }

        /// <summary>The account comes from /me at sign-in, not from a calendar.</summary>
        public string AccountIdFor(GoogleCalendarSetting primary)
        {
            // The primary argument is never read, so every calendar maps to the one signed-in
            // account, including a null account when ConnectedAccountId is null.
            return ConnectedAccountId;
        }

        public string Brand(string text)
        {
            // A null text stays null instead of throwing in Replace.
            if (text == null) return null;
            // The full phrases are turned into "Outlook" first, so the later generic replacement
            // with "Microsoft" does not turn them into "Microsoft Calendar".
            return ExternalCalendar.ReplaceGoogle(text.Replace("Google Calendar", "Outlook").Replace("Google 캘린더", "Outlook"), "Microsoft");
        }
    }
}
