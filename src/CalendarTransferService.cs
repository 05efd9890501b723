using System.Collections.Generic;
using System.Linq;

namespace FamilyPlanner
{
    /// <summary>Moves rows between a remote calendar and the planner's own items.</summary>
    internal static class CalendarTransferService
    {
        /// <summary>
        /// Candidates never sent to their server (no event id, or still pending) lose their
        /// remote link and stay as planner items; rows the server already has are left for the
        /// caller to remove. Returns how many were kept.
        /// </summary>
        internal static int KeepUnsentAsLocal(List<PlannerItem> items, List<PlannerItem> candidates)
        {
            int kept = 0;
            foreach (PlannerItem item in (candidates ?? new List<PlannerItem>()).Where(x => x != null && items.Contains(x)))
            {
                if (!string.IsNullOrWhiteSpace(item.GoogleEventId) && !item.PendingGoogleSync) continue;
                item.GoogleCalendarId = null;
                item.GoogleCalendarName = null;
                item.GoogleCalendarColor = null;
                item.GoogleEventId = null;
                item.GoogleRecurringEventId = null;
                item.RemoteETag = null;
                item.ExternalProvider = null;
                item.PendingGoogleSync = false;
                item.GoogleReadOnly = false;
                item.RemoteRangeLocked = false;
                kept++;
            }
            return kept;
        }
    }
}
