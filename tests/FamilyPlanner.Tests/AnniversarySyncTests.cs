/*
 * Checks that AnniversarySync.SyncAsync rebuilds a planner anniversary from a mirror record when
 * the planner list holds nothing for it. A fake remote accepts every call and reports every event
 * as present, so the mirror list is the only thing that decides the outcome. The restored item
 * must keep the mirror's title and come back as a yearly series repeating on the same date.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xunit;

namespace FamilyPlanner.Tests
{
    public class AnniversarySyncTests
    {
        /// <summary>A calendar that accepts everything and knows every event.</summary>
        private sealed class AcceptingRemote : IAnniversaryRemote
        {
            public string ColorToken(string color) { return null; }
            public Task PrepareColorAsync(string color) { return Task.CompletedTask; }
            /// <summary>
            /// Upsert hands out a new id only to an item that has none, so an item that is already
            /// linked keeps its id however often it is upserted.
            /// </summary>
            public Task UpsertAsync(PlannerItem item) { if (item.GoogleEventId == null) item.GoogleEventId = Guid.NewGuid().ToString(); return Task.CompletedTask; }
            public Task DeleteAsync(PlannerItem item) { return Task.CompletedTask; }
            /// <summary>
            /// Always answers true, so the mirror's remote event counts as still present on the
            /// calendar and never as deleted.
            /// </summary>
            public Task<bool?> ExistsAsync(string calendarId, string eventId) { return Task.FromResult<bool?>(true); }
        }

        [Fact]
        public async Task CopyFromElsewhereIsRestoredAsYearlyByDate()
        {
            DateTime basis = new DateTime(1990, 7, 14);
            AnniversarySync.Mirror copy = new AnniversarySync.Mirror
            {
                Key = "wedding", RemoteId = "remote-1", CalendarId = "cal", Title = "Wedding", Type = "wedding",
                Series = true, Basis = basis, Date = basis
            };
            List<PlannerItem> items = new List<PlannerItem>();

            // The planner list starts empty and the one mirror is a series copy based on
            // 1990-07-14. The test expects that copy to come back as exactly one local item.
            await AnniversarySync.SyncAsync(items, new List<AnniversarySync.Mirror> { copy }, new List<string>(), "#FF0000", "me", "cal", new DateTime(2026, 1, 1), new AcceptingRemote(), null);

            PlannerItem restored = Assert.Single(items);
            Assert.Equal("Wedding", restored.Title);
            Assert.Equal("yearly", restored.RecurrenceFrequency);
            Assert.Equal("yearly_date", restored.RecurrenceMode);
        }
    }
}
