using System;
using System.Globalization;

namespace FamilyPlanner
{
    /// <summary>
    /// The strict reader behind the typed time boxes. It sees the text after am/pm and Korean
    /// words are gone: "9", "930", "0930", "9:30", "15:00", "3:5" (3:05).
    /// </summary>
    internal static class MinenixTimeInput
    {
        internal static bool TryParse(string text, out TimeSpan value)
        {
            value = TimeSpan.Zero;
            string t = text ?? "";
            int hour, minute;
            int colon = t.IndexOf(':');
            if (colon >= 0)
            {
                string hours = t.Substring(0, colon);
                string minutes = t.Substring(colon + 1);
                if (!Digits(hours, 2) || !Digits(minutes, 2)) return false;
                hour = int.Parse(hours, CultureInfo.InvariantCulture);
                minute = int.Parse(minutes, CultureInfo.InvariantCulture);
            }
            else
            {
                if (!Digits(t, 4)) return false;
                int number = int.Parse(t, CultureInfo.InvariantCulture);
                // One or two digits are an hour; three or four are hours then two minute digits.
                hour = t.Length <= 2 ? number : number / 100;
                minute = t.Length <= 2 ? 0 : number % 100;
            }
            if (hour > 23 || minute > 59) return false;
            value = new TimeSpan(hour, minute, 0);
            return true;
        }

        private static bool Digits(string text, int maxLength)
        {
            if (text.Length == 0 || text.Length > maxLength) return false;
            foreach (char c in text)
                if (c < '0' || c > '9') return false;
            return true;
        }
    }
}
