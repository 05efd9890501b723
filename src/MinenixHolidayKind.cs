using System;

namespace FamilyPlanner
{
    // Holiday-category items whose notes begin with an observance label are observances,
    // not public holidays.
    internal static class MinenixHolidayKind
    {
        internal static bool IsPublicHoliday(PlannerItem item)
        {
            return item != null && item.Category == "holiday" && !IsObservance(item.Notes);
        }

        internal static bool IsObservance(string notes)
        {
            // Leading whitespace is ignored; a null or blank note is never an observance.
            string text = (notes ?? "").TrimStart();
            if (text.Length == 0) return false;
            // The Korean label matches only exactly, while the English one ignores case.
            return text.StartsWith("기념일", StringComparison.Ordinal)
                || text.StartsWith("Observance", StringComparison.OrdinalIgnoreCase);
        }
    }
}
