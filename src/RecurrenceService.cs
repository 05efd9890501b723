using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace FamilyPlanner
{
    /// <summary>Repeat rules of planner items as the calendar services read and write them.</summary>
    internal static class RecurrenceService
    {
        internal static readonly string[] DayCodes = { "SU", "MO", "TU", "WE", "TH", "FR", "SA" };
        private static readonly TimeSpan SeriesRuleAge = TimeSpan.FromHours(24);

        /// <summary>Set when a series upload left its rule out because the remote rule had changed.</summary>
        internal static bool LastUploadSkippedRecurrence;

        /// <summary>1 to 999; rows that never set an interval (0) repeat every period.</summary>
        internal static int IntervalOf(PlannerItem item)
        {
            return Math.Min(999, Math.Max(1, item.RecurrenceInterval));
        }

        internal static string DayCode(DayOfWeek day)
        {
            return DayCodes[(int)day];
        }

        /// <summary>
        /// Whether a series rule has to be read from the server again: when asked to, when none
        /// is known, after a conflict reset the read time, or once the last read is a day old.
        /// </summary>
        internal static bool NeedsSeriesRule(PlannerItem item, bool force)
        {
            if (force || string.IsNullOrWhiteSpace(item.RemoteRecurrenceRule) || item.SeriesRuleReadAt == default(DateTime)) return true;
            DateTime readAt = item.SeriesRuleReadAt.Kind == DateTimeKind.Local ? item.SeriesRuleReadAt.ToUniversalTime() : item.SeriesRuleReadAt;
            return DateTime.UtcNow - readAt > SeriesRuleAge;
        }

        /// <summary>
        /// For a remote rule the planner cannot show: the row keeps the rule text (shown as
        /// locked) but no repeat of its own.
        /// </summary>
        internal static void ClearFields(PlannerItem item)
        {
            item.RecurrenceFrequency = null;
            item.RecurrenceMode = null;
            item.RecurrenceDays = null;
            item.RecurrenceCount = 0;
            item.RecurrenceInterval = 0;
            item.RecurrenceUntil = item.Start;
        }

        /// <summary>False on the first read (nothing known yet), else whether the rule text differs.</summary>
        internal static bool RemoteRuleChanged(string known, string current)
        {
            if (string.IsNullOrWhiteSpace(known)) return false;
            return !string.Equals(known, current, StringComparison.Ordinal);
        }

        /// <summary>
        /// The item's repeat as one "RRULE:" line (RFC 5545), using only the parts the planner's
        /// own expander reads. Null when the item has no known frequency.
        /// </summary>
        internal static string GoogleRecurrenceRule(PlannerItem item)
        {
            string frequency = (item.RecurrenceFrequency ?? "").Trim().ToLowerInvariant();
            string mode = item.RecurrenceMode == "date" ? "yearly_date" : item.RecurrenceMode;
            List<string> parts = new List<string>();
            bool weekdays = frequency == "daily" && mode == "weekdays";
            string nth = NthCode(item.RecurrenceDays);
            if (weekdays)
            {
                parts.Add("FREQ=WEEKLY");
                parts.Add("BYDAY=MO,TU,WE,TH,FR");
            }
            else if (frequency == "daily")
            {
                parts.Add("FREQ=DAILY");
            }
            else if (frequency == "weekly")
            {
                List<string> days = (item.RecurrenceDays ?? "").Split(',').Select(x => x.Trim().ToUpperInvariant()).Where(x => DayCodes.Contains(x)).Distinct().ToList();
                if (days.Count == 0) days.Add(DayCode(item.Start.DayOfWeek));
                parts.Add("FREQ=WEEKLY");
                parts.Add("BYDAY=" + string.Join(",", days));
            }
            else if (frequency == "monthly")
            {
                parts.Add("FREQ=MONTHLY");
                parts.Add(mode == "monthly_nth" && nth != null ? "BYDAY=" + nth : "BYMONTHDAY=" + item.Start.Day.ToString(CultureInfo.InvariantCulture));
            }
            else if (frequency == "yearly")
            {
                parts.Add("FREQ=YEARLY");
                parts.Add("BYMONTH=" + item.Start.Month.ToString(CultureInfo.InvariantCulture));
                parts.Add(mode == "yearly_nth" && nth != null ? "BYDAY=" + nth : "BYMONTHDAY=" + item.Start.Day.ToString(CultureInfo.InvariantCulture));
            }
            else
            {
                return null;
            }
            int interval = weekdays ? 1 : IntervalOf(item);
            if (interval > 1) parts.Add("INTERVAL=" + interval.ToString(CultureInfo.InvariantCulture));
            if (item.RecurrenceCount > 0)
            {
                parts.Add("COUNT=" + item.RecurrenceCount.ToString(CultureInfo.InvariantCulture));
            }
            else if (item.RecurrenceUntil.Date > item.Start.Date)
            {
                // The until day is inclusive: a timed series runs to the end of that local day.
                parts.Add("UNTIL=" + (item.AllDay
                    ? item.RecurrenceUntil.ToString("yyyyMMdd", CultureInfo.InvariantCulture)
                    : DateTime.SpecifyKind(item.RecurrenceUntil.Date.AddDays(1).AddSeconds(-1), DateTimeKind.Local).ToUniversalTime().ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture)));
            }
            return "RRULE:" + string.Join(";", parts);
        }

        // "2MO", "-1FR": an ordinal from 1 to 4, or -1 (5 means the last), and a day code.
        internal static string NthCode(string value)
        {
            string text = (value ?? "").Trim().ToUpperInvariant();
            if (text.Length < 3 || !DayCodes.Contains(text.Substring(text.Length - 2))) return null;
            int number;
            if (!int.TryParse(text.Substring(0, text.Length - 2), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out number)) return null;
            if (number == 5) number = -1;
            if (number == 0 || number < -1 || number > 4) return null;
            return number.ToString(CultureInfo.InvariantCulture) + text.Substring(text.Length - 2);
        }
    }
}
