using System;
using System.Threading.Tasks;

namespace FamilyPlanner
{
    /// <summary>Where AnniversarySync keeps the remote copies: the calendar service the user chose.</summary>
    internal sealed class ExternalAnniversaryRemote : IAnniversaryRemote
    {
        private readonly string service;

        internal ExternalAnniversaryRemote(string service)
        {
            this.service = service;
        }

        private ICalendarProvider Provider
        {
            get
            {
                ICalendarProvider provider = ExternalCalendar.ById(service);
                if (provider == null) throw new InvalidOperationException(ExternalCalendar.BrandFor(service, MinenixLocalization.T("google.notConnected")));
                return provider;
            }
        }

        /// <summary>
        /// What the provider stores in RemoteColorToken for this colour, so copies are repainted
        /// only when it differs. Null (CalDAV) turns repainting off.
        /// </summary>
        public string ColorToken(string color)
        {
            if (service == ExternalCalendar.Google) return GoogleEventColors.Nearest(color);
            if (service == ExternalCalendar.Microsoft) return MicrosoftCalendar.HasCategoryPermission ? MicrosoftCalendar.AnniversaryCategory : null;
            return null;
        }

        public Task PrepareColorAsync(string color)
        {
            return service == ExternalCalendar.Microsoft ? MicrosoftCalendar.EnsureAnniversaryCategoryAsync(color) : Task.CompletedTask;
        }

        public Task UpsertAsync(PlannerItem item)
        {
            return Provider.UpsertAsync(item);
        }

        /// <summary>A copy already gone counts as deleted.</summary>
        public async Task DeleteAsync(PlannerItem item)
        {
            ICalendarProvider provider = Provider;
            try
            {
                await provider.DeleteAsync(item, false);
            }
            catch (Exception ex)
            {
                if (!provider.IsAlreadyDeleted(ex)) throw;
            }
        }

        public Task<bool?> ExistsAsync(string calendarId, string eventId)
        {
            return Provider.EventExistsAsync(calendarId, eventId);
        }
    }
}
