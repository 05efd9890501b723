using System.Collections.Generic;

namespace FamilyPlanner
{
    /// <summary>
    /// The main window's colour roles per theme: "classic" (the light pastel skin) and "dark".
    /// MinenixPopupPalette builds the popup skins from these, and the ad surface reads Card,
    /// CardBorder, Heading and Muted.
    /// </summary>
    internal static class MinenixThemePalette
    {
        private static readonly IReadOnlyDictionary<string, string> Classic = new Dictionary<string, string>
        {
            { "ShellFrom", "#F5F3FF" }, { "ShellMid", "#F8FAFC" }, { "ShellTo", "#ECFEFF" },
            { "Card", "#FFFFFF" }, { "Grid", "#E6E8F2" }, { "CardBorder", "#E0E4F2" },
            { "Text", "#0F172A" }, { "Heading", "#0F172A" }, { "Muted", "#6A7083" },
            { "AccentSoft", "#EDE9FE" }, { "Sidebar", "#F8F7FD" }
        };

        private static readonly IReadOnlyDictionary<string, string> Dark = new Dictionary<string, string>
        {
            { "ShellFrom", "#18181B" }, { "ShellMid", "#1C1C20" }, { "ShellTo", "#17171A" },
            { "Card", "#222226" }, { "Grid", "#33333A" }, { "CardBorder", "#3F3F46" },
            { "Text", "#F4F4F5" }, { "Heading", "#F4F4F5" }, { "Muted", "#A1A1AA" },
            { "AccentSoft", "#312E81" }, { "Sidebar", "#1B1B1F" }
        };

        /// <summary>Any id other than "dark" gets the classic roles.</summary>
        internal static IReadOnlyDictionary<string, string> For(string themeId)
        {
            return themeId == "dark" ? Dark : Classic;
        }
    }
}
