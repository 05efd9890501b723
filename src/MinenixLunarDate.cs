#nullable disable
using System;
using System.Globalization;

namespace FamilyPlanner {
    /// <summary>Korean lunar reads of solar days and the way back. The
    /// Korean Lunisolar calendar only covers a limited range, so solar dates
    /// outside MinYear..MaxYear are simply reported as not readable.
    /// Occurrence mapping for recurring dates: an occurrence is anchored by
    /// its own lunar month-day, never by the indexed event's year, since a
    /// lunar date falls on a different solar date each year. TryExact takes
    /// the lunar year+month+day (and leap flag) and returns the SOLAR date it
    /// falls on, or false when that lunar date never happens that year
    /// (a lunar 30 in a 29-day month, or a different leap month).</summary>
    internal static class MinenixLunarDate {
        internal const int MinYear = 919, MaxYear = 2050;
        static readonly KoreanLunisolarCalendar Calendar = new KoreanLunisolarCalendar();
        // A leap month is encoded as month+1 (the KoreanLunisolarCalendar
        // convention).
        internal static bool TryRead(DateTime solar, out int month, out int day, out bool leap) {
            month = 0; day = 0; leap = false;
            if (solar.Year < MinYear || solar.Year > MaxYear) return false;
            try {
                // GetMonth counts a leap month as its own month, so months after it come back one
                // higher.
                int m = Calendar.GetMonth(solar), year = Calendar.GetYear(solar);
                int leapMonth = Calendar.GetLeapMonth(year);
                leap = leapMonth > 0 && m == leapMonth;
                // Months from the leap month on are shifted back by one to give the plain 1..12
                // month; a leap month reads as the month it repeats.
                month = leapMonth > 0 && m >= leapMonth ? m - 1 : m;
                day = Calendar.GetDayOfMonth(solar);
                // Any month outside 1..12 after the shift counts as not readable.
                return month >= 1 && month <= 12;
            } catch (ArgumentException) { return false; }
        }
        /// <summary>
        /// Same read as above with the lunar year, which can differ from the solar year around the
        /// lunar new year.
        /// </summary>
        internal static bool TryRead(DateTime solar, out int year, out int month, out int day, out bool leap) {
            year = 0;
            if (!TryRead(solar, out month, out day, out leap)) return false;
            try { year = Calendar.GetYear(solar); return true; }
            catch (ArgumentException) { return false; }
        }
        internal static bool TryExact(int year, int month, int day, bool leap, out DateTime solar) {
            solar = DateTime.MinValue;
            if (year < MinYear || year > MaxYear || month < 1 || month > 12 || day < 1 || day > 30) return false;
            try {
                int leapMonth = Calendar.GetLeapMonth(year), encoded;
                if (leap) {
                    // A leap month is accepted only when that year's leap month repeats the
                    // requested month, encoded as month+1.
                    if (leapMonth == 0 || leapMonth != month + 1) return false;
                    encoded = leapMonth;
                } else encoded = leapMonth > 0 && month >= leapMonth ? month + 1 : month;
                // A 30th in a 29-day month is rejected here rather than moved.
                if (day > Calendar.GetDaysInMonth(year, encoded)) return false;
                solar = Calendar.ToDateTime(year, encoded, day, 0, 0, 0, 0).Date;
                return true;
            } catch (ArgumentException) { return false; }
        }
        internal static bool TryToSolar(int year, int month, int day, out DateTime solar) {
            solar = DateTime.MinValue;
            if (year < MinYear || year > MaxYear || month < 1 || month > 12 || day < 1 || day > 30) return false;
            try {
                int leapMonth = Calendar.GetLeapMonth(year);
                // Leap months are never chosen here; the plain month is always used.
                int encoded = leapMonth > 0 && month >= leapMonth ? month + 1 : month, days = Calendar.GetDaysInMonth(year, encoded);
                // The day is clamped, so a 30th lands on the 29th in a short month instead of
                // failing.
                solar = Calendar.ToDateTime(year, encoded, System.Math.Min(day, days), 0, 0, 0, 0).Date;
                return true;
            } catch (ArgumentException) { return false; }
        }
        /// <summary>
        /// Only the basis's lunar month and day are kept; its year is ignored, and a leap basis
        /// maps to the plain month of the target year.
        /// </summary>
        internal static bool TryOccurrence(DateTime basis, int year, out DateTime solar) {
            solar = DateTime.MinValue;
            int month, day; bool leap;
            return TryRead(basis, out month, out day, out leap) && TryToSolar(year, month, day, out solar);
        }
    }
}
