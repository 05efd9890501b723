using System.Collections.Generic;

namespace FamilyPlanner
{
    // Display names for an external calendar source. A picker or review chip only has
    // room for a short label; resolving it in one place keeps the same source reading
    // identically everywhere.
    internal static class GoogleCalendarLabel
    {
        // The shortest name a source has. A task list is abbreviated only when it is the
        // only one; a holiday calendar takes the holiday category's short name.
        public static string Short(GoogleCalendarSetting calendar, IEnumerable<GoogleCalendarSetting> sources)
        {
            // A null calendar yields an empty string rather than null.
            return calendar == null ? "" : Short(calendar.Id, calendar.Name, sources);
        }

        public static string Short(string id, string name, IEnumerable<GoogleCalendarSetting> sources)
        {
            // A task source keeps its own name when several task lists exist, because one shared
            // short label would make them indistinguishable.
            if (GoogleTasks.IsSource(id))
                return SingleTaskList(sources) ? MinenixLocalization.T("transfer.tasksShort") : (name ?? "");
            if (IsHoliday(id, name))
                return CategoryIds.ShortName("holiday");
            return name ?? "";
        }

        private static bool SingleTaskList(IEnumerable<GoogleCalendarSetting> sources)
        {
            if (sources == null) return false;
            var n = 0;
            foreach (var c in sources)
                if (c != null && GoogleTasks.IsSource(c.Id) && ++n > 1) return false;
            // Zero task lists gives false as well, so the name is kept.
            return n == 1;
        }

        // Recognised by id, and by name.
        private static bool IsHoliday(string id, string name)
        {
            return ExternalCalendar.IsHolidayCalendar(id, name);
        }
    }
}
