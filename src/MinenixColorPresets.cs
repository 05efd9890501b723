using System;
using System.Collections.Generic;

namespace FamilyPlanner
{
    /// <summary>
    /// The colour presets (preset.1 calm, preset.2 bright, preset.3 vivid) and the soft workspace
    /// palette (color.1 to color.12). A palette index past the presets stands for the user's own
    /// colours.
    /// </summary>
    internal static class MinenixColorPresets
    {
        private static readonly string[] Roles = { "business", "personal", "user1", "user2", "dday", "anniversary" };

        private static readonly string[][] Presets =
        {
            new[] { "#4F7CAC", "#C9739B", "#5E9E7E", "#B8964A", "#8A6FB5", "#C46F5E" },
            new[] { "#3B82F6", "#EC4899", "#22C55E", "#EAB308", "#8B5CF6", "#F97316" },
            new[] { "#1D4ED8", "#DB2777", "#15803D", "#CA8A04", "#7C3AED", "#DC2626" }
        };

        // Public holidays stay in the red family for every preset (settings.holidayNote).
        private static readonly string[] Holidays = { "#D9534F", "#EF4444", "#B91C1C" };

        internal static List<string[]> Palettes()
        {
            List<string[]> copies = new List<string[]>();
            foreach (string[] preset in Presets) copies.Add((string[])preset.Clone());
            return copies;
        }

        internal static int RoleColumn(string roleId)
        {
            int column = Array.IndexOf(Roles, roleId);
            if (column < 0) throw new ArgumentException("Unknown colour role: " + roleId, "roleId");
            return column;
        }

        internal static string HolidayColor(int presetIndex)
        {
            return Holidays[presetIndex >= 0 && presetIndex < Holidays.Length ? presetIndex : 0];
        }

        internal static List<string> SoftWorkspacePalette()
        {
            return new List<string>
            {
                "#6B9BD8", "#E8A0BF", "#7BC8A4", "#E6C36A", "#A99BD9", "#E88B8B",
                "#6CC3C1", "#7F8CD9", "#F2A38A", "#72C7E0", "#A8D672", "#D98AD6"
            };
        }

        /// <summary>
        /// True when the saved role colours are those of preset paletteIndex. An index past the
        /// presets is the custom palette, which any colours match.
        /// </summary>
        internal static bool UsesPresetColors(PlannerSettings settings, int paletteIndex)
        {
            if (paletteIndex < 0) return false;
            if (paletteIndex >= Presets.Length) return true;
            string[] preset = Presets[paletteIndex];
            string[] saved = { settings.BusinessColor, settings.PersonalColor, settings.User1Color, settings.User2Color, settings.DdayColor, settings.AnniversaryColor };
            for (int index = 0; index < saved.Length; index++)
                if (!string.Equals(saved[index], preset[index], StringComparison.OrdinalIgnoreCase)) return false;
            return string.Equals(settings.HolidayColor, HolidayColor(paletteIndex), StringComparison.OrdinalIgnoreCase);
        }
    }
}
