using System;
using System.Collections.Generic;
using System.Windows.Media;

namespace FamilyPlanner
{
    /// <summary>
    /// Rows + grading for the MinenixColorPicker popup (fills or text colours).
    /// </summary>
    internal sealed class MinenixColorPickerOptions
    {
        /// <summary>Each row: (row name, colours) — empty name hides the label.</summary>
        public List<Tuple<string, string[]>> Rows = new List<Tuple<string, string[]>>();
        /// <summary>Hex of the currently applied palette colour (for the ring highlight).</summary>
        public string Current;
        /// <summary>Where applied colours are used.</summary>
        public Func<string, string> UsageOf;
        /// <summary>Palette name of a colour.</summary>
        public Func<string, string> NameOf;
        /// <summary>Swatch fill colour.</summary>
        public Func<string, Color> Fill;
        /// <summary>Swatch edge colour.</summary>
        public Func<string, Color> Edge;
        /// <summary>Fired with the picked hex.</summary>
        public Action<string> Picked;
        public string Title;
        /// <summary>Whether the picker offers a custom colour.</summary>
        public bool AllowCustom = true;
        /// <summary>Dark-mode picker surface; defaults to the current popup skin.</summary>
        public bool Dark = MinenixPopupChrome.Skin.IsDark;
    }

    /// <summary>Variant-aware colours for the picker popup + grid — every text +
    /// border + surface property the picker binds to lives on a variant.</summary>
    internal sealed class MinenixPickerTone
    {
        /// <summary>
        /// Light and Dark each set every field, so a field added below must be given a value in
        /// both sets, or it stays null in the set that omits it.
        /// </summary>
        public static readonly MinenixPickerTone Light = new MinenixPickerTone
        {
            Surface = "#FFFFFF", Border = "#DDE3EC", Title = "#1E3A5F",
            Caption = "#64748B", Label = "#94A3B8", Divider = "#EEF2F7",
            Ring = "#475569", PlusFill = "#F1F5F9", PlusStroke = "#CBD5E1",
            PlusGlyph = "#475569", InputBack = "#FFFFFF", InputFore = "#1E293B",
            InputBorder = "#CBD5E1", ToolBack = "#F1F5F9",
            ToolBorder = "#CBD5E1", ToolGlyph = "#334155", Grip = "#94A3B8",
        };

        public static readonly MinenixPickerTone Dark = new MinenixPickerTone
        {
            Surface = "#1A1A1A", Border = "#3F3F46", Title = "#E2E8F0",
            Caption = "#CBD5E1", Label = "#94A3B8", Divider = "#3F3F46",
            Ring = "#E2E8F0", PlusFill = "#27272A", PlusStroke = "#52525B",
            PlusGlyph = "#E2E8F0", InputBack = "#27272A", InputFore = "#F8FAFC",
            InputBorder = "#52525B", ToolBack = "#27272A",
            ToolBorder = "#52525B", ToolGlyph = "#E2E8F0", Grip = "#71717A",
        };

        /// <summary>
        /// Every value is a six-digit "#RRGGBB" hex string. The fields are public and the sets are
        /// shared, so changing one at runtime changes it for every picker using that set.
        /// </summary>
        public string Surface, Border, Title, Caption, Label, Divider, Ring;
        public string PlusFill, PlusStroke, PlusGlyph;
        public string InputBack, InputFore, InputBorder;
        public string ToolBack, ToolBorder, ToolGlyph, Grip;

        /// <summary>
        /// Always returns one of the two shared static instances, never null and never a new copy.
        /// </summary>
        public static MinenixPickerTone For(MinenixColorPickerOptions options)
        {
            // A null options object yields Light, not the current popup skin that a new options
            // object takes as its Dark default.
            return options != null && options.Dark ? Dark : Light;
        }
    }
}
