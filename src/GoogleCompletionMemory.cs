/*
 * Keeps a list of "id|yyyyMMdd" strings in the settings to mark completed synced calendar rows, so
 * a completion survives a fresh agenda render. Remember adds or removes one entry keyed by event
 * id. Restore marks matching items completed. Prune discards dated entries older than one year.
 * KeyOf and DateOf split entries at the last separator. A separate pair of classes maps any hex
 * colour to the nearest colorId in a fixed palette using Redmean distance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace FamilyPlanner
{
    /// <summary>Remembers completions of synced Google rows that have no writable linked event.</summary>
    internal static class GoogleCompletionMemory
    {
        /// <summary>
        /// Joins event id and start day; an id may itself contain this character because parsing
        /// splits at the last occurrence.
        /// </summary>
        private const char Separator = '|';

        /// <summary>
        /// True for days no more than one year before today; Prune removes dated entries that fail
        /// this test.
        /// </summary>
        private static bool StillUseful(DateTime start)
        {
            return start >= DateTime.Today.AddYears(-1);
        }

        public static void Remember(PlannerSettings settings, PlannerItem item, bool completed)
        {
            if (settings == null || item == null) return;
            // Only rows with an event id that are not task events are remembered, and Restore
            // skips the same rows.
            if (string.IsNullOrWhiteSpace(item.GoogleEventId)) return;
            if (item.GoogleTaskEvent) return;
            // Creates the list lazily, so a settings object without one gets it on the first call.
            List<string> list = settings.CompletedGoogleEvents ?? (settings.CompletedGoogleEvents = new List<string>());
            // Removing by key first leaves at most one entry for this id, so toggling completion
            // twice never duplicates it, and completed=false simply forgets the event.
            list.RemoveAll(delegate(string x) { return KeyOf(x) == item.GoogleEventId; });
            // The start day is stored only for pruning; Restore matches on the id alone.
            if (completed)
                list.Add(item.GoogleEventId + Separator + item.Start.ToString("yyyyMMdd", CultureInfo.InvariantCulture));
        }

        /// <summary>Reapplies recorded completions to a freshly rendered Google agenda.</summary>
        public static int Restore(PlannerSettings settings, List<PlannerItem> items)
        {
            if (settings == null || items == null) return 0;
            List<string> list = settings.CompletedGoogleEvents;
            if (list == null || list.Count == 0) return 0;
            // Keys go into a set for constant-time lookup, and null keys from empty entries are
            // dropped. Entries without a separator count as bare ids.
            var done = new HashSet<string>(list.Select(KeyOf).Where(x => !string.IsNullOrEmpty(x)));
            int restored = 0;
            foreach (PlannerItem item in items)
            {
                // Rows already completed are skipped, so the return value counts only items this
                // call changed.
                if (item == null || item.Completed || item.GoogleTaskEvent || string.IsNullOrWhiteSpace(item.GoogleEventId)) continue;
                if (!done.Contains(item.GoogleEventId)) continue;
                item.Completed = true;
                restored++;
            }
            return restored;
        }

        /// <summary>Drops memories of days old enough that the agenda no longer renders them.</summary>
        public static void Prune(PlannerSettings settings)
        {
            if (settings == null || settings.CompletedGoogleEvents == null) return;
            settings.CompletedGoogleEvents.RemoveAll(delegate(string entry)
            {
                DateTime day;
                string value = DateOf(entry);
                if (string.IsNullOrEmpty(value)) return false; // legacy id-only entry
                // An unparseable date also keeps the entry.
                if (!DateTime.TryParseExact(value, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out day)) return false;
                // Removes only entries whose day is more than a year before today.
                return !StillUseful(day);
            });
        }

        private static string KeyOf(string entry)
        {
            if (string.IsNullOrEmpty(entry)) return null;
            // For example, "a|b|x" gives key "a|b"; an entry with no separator is its own key.
            int split = entry.LastIndexOf(Separator);
            return split >= 0 ? entry.Substring(0, split) : entry;
        }

        private static string DateOf(string entry)
        {
            if (string.IsNullOrEmpty(entry)) return null;
            int split = entry.LastIndexOf(Separator);
            // Returns null when there is no separator or it is the last character, as in "id|",
            // and Prune then keeps that entry.
            return (split >= 0 && split + 1 < entry.Length) ? entry.Substring(split + 1) : null;
        }
    }

    /// <summary>Google Calendar's documented colorId table for events and tasks.</summary>
    internal static class GoogleEventColors
    {
        // Order must follow the colorId numbering: index 0 is colorId 1 ("Lavender").
        private static readonly string[] Palette =
        {
            "#7986CB", "#33B679", "#8E24AA", "#E67C73", "#F6BF26",
            "#F4511E", "#039BE5", "#616161", "#3F51B5", "#0B8043", "#D50000"
        };

        /// <summary>
        /// Converts the zero-based palette index to a one-based colorId string: index 0 gives "1",
        /// and unreadable input gives null.
        /// </summary>
        internal static string Nearest(string hex)
        {
            int index = MinenixColorDistance.Nearest(hex, Palette);
            return index >= 0 ? (index + 1).ToString(CultureInfo.InvariantCulture) : null;
        }
    }

    /// <summary>Perceptual colour matching against a fixed palette.</summary>
    internal static class MinenixColorDistance
    {
        /// <summary>Index of the palette colour closest to <paramref name="hex"/> (Redmean distance); -1 if unreadable.</summary>
        internal static int Nearest(string hex, string[] palette)
        {
            int r, g, b;
            if (!TryRead(hex, out r, out g, out b)) return -1;
            // Ties keep the earlier index because the comparison below is strict.
            int best = 0;
            double bestDistance = double.MaxValue;
            for (int i = 0; i < palette.Length; i++)
            {
                int pr, pg, pb;
                TryRead(palette[i], out pr, out pg, out pb);
                // Red's weight rises from 2 toward about 3 as the mean red grows, while blue's
                // falls by the same amount; green is fixed at 4. For a mean of 0 the weights are
                // 2, 4 and about 2.996.
                double mean = (r + pr) / 2.0;
                double dr = r - pr, dg = g - pg, db = b - pb;
                // Redmean: cheap, and close enough to visually-uniform for ten-odd swatches.
                double d = (2 + mean / 256.0) * dr * dr + 4 * dg * dg + (2 + (255 - mean) / 256.0) * db * db;
                if (d < bestDistance) { bestDistance = d; best = i; }
            }
            return best;
        }

        private static bool TryRead(string hex, out int r, out int g, out int b)
        {
            // Outputs are zeroed first, so a failed read leaves 0, 0, 0.
            r = g = b = 0;
            string h = (hex ?? "").Trim().TrimStart('#');
            // Eight digits are read with alpha first: "#FF102030" becomes "102030", giving r=16,
            // g=32, b=48.
            if (h.Length == 8) h = h.Substring(2); // drop alpha
            if (h.Length != 6) return false;
            int value;
            // HexNumber rejects signs and prefixes, and six hex digits always fit in an int.
            if (!int.TryParse(h, System.Globalization.NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value)) return false;
            r = (value >> 16) & 0xFF;
            g = (value >> 8) & 0xFF;
            b = value & 0xFF;
            return true;
        }
    }
}
