/*
 * Works out date windows for a named range mode and keeps the planner items whose Start falls
 * inside a window and whose title or notes contain a search text. The result is sorted by start,
 * then by title. RangeBounds returns a two-element [from, to) pair that Filter takes as its from
 * and to: the lower bound is inclusive and the upper exclusive. Upper bounds therefore add one day
 * so that the whole last date is included.
 */
using System;
using System.Linq;

namespace FamilyPlanner
{
    internal static class MinenixItemQuery
    {
        internal static DateTime[] RangeBounds(string mode, DateTime today, DateTime customStart, DateTime customEnd)
        {
            today = today.Date;
            if (mode == "all") return new[] { DateTime.MinValue, DateTime.MaxValue };
            if (mode == "past") return new[] { today.AddYears(-1), today.AddDays(1) };
            if (mode == "future") return new[] { today, today.AddYears(1).AddDays(1) };
            if (mode == "custom")
            {
                // Reversed custom dates are swapped, so 10 March to 5 March becomes 5 to 10 March
                // and returns [5 March, 11 March).
                var start = customStart.Date <= customEnd.Date ? customStart.Date : customEnd.Date;
                var end = customStart.Date <= customEnd.Date ? customEnd.Date : customStart.Date;
                // Adding a day to the last representable date would throw, so DateTime.MaxValue is
                // used as the exclusive end instead.
                return new[] { start, end == DateTime.MaxValue.Date ? DateTime.MaxValue : end.AddDays(1) };
            }
            // Unknown or null modes fall back to one year back through one year ahead.
            return new[] { today.AddYears(-1), today.AddYears(1).AddDays(1) };
        }

        internal static bool MatchesText(PlannerItem item, string text)
        {
            if (item == null) return false;
            // Null or empty text matches every non-null item, so Filter then applies only the date
            // window.
            if (string.IsNullOrEmpty(text)) return true;
            return (item.Title ?? "").IndexOf(text, StringComparison.CurrentCultureIgnoreCase) >= 0
                || (item.Notes ?? "").IndexOf(text, StringComparison.CurrentCultureIgnoreCase) >= 0;
        }

        internal static System.Collections.Generic.List<PlannerItem> Filter(
            System.Collections.Generic.IEnumerable<PlannerItem> items, string text, DateTime from, DateTime to)
        {
            if (items == null) return new System.Collections.Generic.List<PlannerItem>();
            return items.Where(x => x != null && x.Start >= from && x.Start < to && MatchesText(x, text))
                .OrderBy(x => x.Start).ThenBy(x => x.Title ?? "").ToList();
        }
    }
}
