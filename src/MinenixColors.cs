/*
 * Holds the colour tables for popup and dialog windows and turns colour strings into WPF colours
 * and brushes. Two fixed palettes, Light and Dark, are built once when the class is first used.
 * Some of their entries are copied from MinenixThemePalette through Theme, and For picks one of
 * them by theme id. PageBrush and Parse convert the palette's own strings and throw on bad input.
 * MinenixSafeColor handles colours that come from outside: it substitutes a grey fallback and logs
 * each bad value once per area.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;

namespace FamilyPlanner
{
    // 팝업·다이얼로그 창 공용 팔레트.
    internal sealed class MinenixPopupPalette
    {
        // 바탕: 테마의 ShellFrom/ShellMid/ShellTo 그라데이션.
        internal string PageFrom;
        internal string PageMid;
        internal string PageTo;
        // 카드와 헤더는 같은 바탕색이며 경계선으로만 구분한다.
        internal string Sheet;
        internal string SheetBorder;
        internal string Hairline;       // 카드 안으로만 접히는 머리줄·행 구분선
        internal string HeaderSurface;  // 바탕색 불투명 층(스크롤 침범 방지)
        internal string Edge;           // 테이블 표 선
        internal string Field;          // 입력칸 바닥
        internal string Chip;           // 접힌 트리거 바닥
        internal string FieldHover;
        internal string DropSurface;    // 펼침 목록
        internal string DropBorder;
        internal string WindowBorder;   // 창 윤곽선
        internal string PopupSurface;   // 팔레트 창 바탕
        /// <summary>
        /// In both palettes each role and chip array holds three colour strings. Nothing here
        /// checks their length, so code that indexes them relies on both initialisers keeping three
        /// entries in the same order.
        /// </summary>
        internal string[] SecondaryRole; // 보조
        internal string[] DangerRole;    // 파괴 (기본 상태의 파괴 버튼)
        internal string[] DangerConfirmRole; // 2단계 확인
        internal string[] ToolRole;      // 보조 도구
        internal string[] SelectionChip; // 행·셀의 선택 칩 — 웜 샌드
        internal string[] TodayChip;     // 행·셀의 오늘 칩 — 콜드 스카이

        internal string DangerInk;
        internal string DangerSurface;
        internal string SuccessInk;
        internal string SuccessSurface;
        internal string WarningInk;
        internal string WarningSurface;

        // --- 목록·일정형 다이얼로그 보강 ---
        internal string ImportantInk;
        internal string ImportantSurface;
        internal string RowAlternate;    // 약한 줄무늬
        internal string InkTitle, InkBody, InkMuted, GroupInk, InkFaint;
        internal string TodayRow;
        internal string NoteSurface;
        internal string NoteBorder;
        internal string Description;

        // --- 강조·내비게이션 역할 ---
        internal string Accent;
        internal string AccentInk;
        internal string AccentSurface;
        internal string AccentBorder;
        internal string NavSurface;
        internal string NavBorder;
        internal string NavSelected;
        internal string NavSelectedInk;
        internal string NavInk;
        internal string NavInkStrong;
        internal string NavFind;       // 찾기 칸 바닥
        internal string NavFindInk;    // 찾기 칸 잉크
        // 세그먼트 컨트롤
        internal string SegTrack;      // -트랙 안쪽 바닥
        internal string SegEdge;       // -프레임(얇은 외곽선)
        internal string SegSelected;   // -켜진 칩 바닥
        internal string SegSelectedInk; // -켜진 칩 문자
        internal string SegSelectedBorder; // -켜진 칩 윤곽선
        internal string SegInk;           // -꺼진 칩 문자
        internal string ChipSegTrack;
        internal string ChipSegInk;
        // 스위치의 켜짐/꺼짐
        internal string SwitchOn;
        internal string SwitchOff;
        internal string SwitchOffBorder;
        internal string SwitchKnob;

        /// <summary>
        /// Nearly every entry is a literal. Only the three page gradient stops come from the
        /// classic theme, so editing the classic shell colours changes the light page background
        /// and nothing else here.
        /// </summary>
        internal static readonly MinenixPopupPalette Light = new MinenixPopupPalette
        {
            PageFrom = Theme("classic", "ShellFrom"), PageMid = Theme("classic", "ShellMid"), PageTo = Theme("classic", "ShellTo"),
            Sheet = "#FFFFFF", SheetBorder = "#E6E8F2", Hairline = "#EEF0F6",
            HeaderSurface = "#FFFFFF", Edge = "#E0E4F2", Field = "#FFFFFF", Chip = "#F0F2F9",
            FieldHover = "#94A3B8", DropSurface = "#FFFFFF", DropBorder = "#D5D8DE",
            WindowBorder = "#C8CFE2", PopupSurface = "#FFF7F7FA",
            SecondaryRole = new[] { "#FFFFFF", "#334155", "#CBD5E1" },
            DangerRole = new[] { "#FFF1F2", "#BE123C", "#FECDD3" },
            DangerConfirmRole = new[] { "#BE123C", "#FFFFFF", "#BE123C" },
            ToolRole = new[] { "#F1F5F9", "#475569", "#E2E8F0" },
            SelectionChip = new[] { "#FBE8DE", "#9A3412", "#E4AA8D" },
            TodayChip = new[] { "#E0F2FE", "#0369A1", "#7DD3FC" },
            DangerInk = "#BE123C", DangerSurface = "#FFF1F2",
            SuccessInk = "#047857", SuccessSurface = "#ECFDF5", WarningInk = "#C2410C", WarningSurface = "#FFF7ED",
            ImportantInk = "#BE185D", ImportantSurface = "#FDF2F8", RowAlternate = "#FAFAFC",
            InkTitle = "#0F172A", InkBody = "#333B4D", InkMuted = "#6A7083",
            GroupInk = "#6A7083", InkFaint = "#C7CFDA",
            TodayRow = "#F0F9FF", NoteSurface = "#FFFDF3", NoteBorder = "#EDE4C8",
            Description = "#5B6B8A",
            Accent = "#7C4DEE", AccentInk = "#5B21B6", AccentSurface = "#EDE9FE", AccentBorder = "#D5CCF9",
            NavSurface = "#B8FFFFFF", NavBorder = "#E6FFFFFF",
            NavSelected = "#EDE9FE", NavSelectedInk = "#5B21B6",
            NavInk = "#3A4256", NavInkStrong = "#1B2237",
            NavFind = "#D9FFFFFF", NavFindInk = "#6E7687",
            SegTrack = "#E7E5EF", SegEdge = "#D6DCE8", SegSelected = "#FFFFFF",
            SegSelectedInk = "#0F172A", SegSelectedBorder = "#D6DCE8", SegInk = "#64748B",
            SwitchOn = "#7C4DEE", SwitchOff = "#D7DAE4", SwitchOffBorder = "#CBCFDB", SwitchKnob = "#FFFFFF",
            ChipSegTrack = "#F8FAFC", ChipSegInk = "#64748B"
        };

        /// <summary>
        /// Many surfaces follow roles of the dark theme: sheet, header and drop surfaces, grid
        /// lines, window border, title ink, accent surface and nav backgrounds. Editing those roles
        /// changes this palette too, while the remaining entries are literals.
        /// </summary>
        internal static readonly MinenixPopupPalette Dark = new MinenixPopupPalette
        {
            PageFrom = Theme("dark", "ShellFrom"), PageMid = Theme("dark", "ShellMid"), PageTo = Theme("dark", "ShellTo"),
            Sheet = Theme("dark", "Card"), SheetBorder = Theme("dark", "Grid"), Hairline = Theme("dark", "Grid"),
            HeaderSurface = Theme("dark", "Card"), Edge = Theme("dark", "Grid"), Field = "#1F1F23", Chip = "#3F3F46",
            FieldHover = "#71717A", DropSurface = Theme("dark", "Card"),
            DropBorder = Theme("dark", "CardBorder"), WindowBorder = Theme("dark", "Grid"),
            PopupSurface = "#17171A",
            SecondaryRole = new[] { "#27272A", "#E4E4E7", "#52525B" },
            DangerRole = new[] { "#3B1219", "#FDA4AF", "#7F1D29" },
            DangerConfirmRole = new[] { "#E11D48", "#FFFFFF", "#E11D48" },
            ToolRole = new[] { "#3F3F46", "#D4D4D8", "#52525B" },
            SelectionChip = new[] { "#3A2418", "#FDBA74", "#7C4A23" },
            TodayChip = new[] { "#0C2A3A", "#7DD3FC", "#1E5A7A" },
            DangerInk = "#FDA4AF", DangerSurface = "#3B1219",
            SuccessInk = "#6EE7B7", SuccessSurface = "#0C2A1E", WarningInk = "#FDBA74", WarningSurface = "#3A2418",
            ImportantInk = "#F9A8D4", ImportantSurface = "#3B1526", RowAlternate = "#232326",
            InkTitle = Theme("dark", "Text"), InkBody = "#CBD5E1", InkMuted = "#94A3B8",
            GroupInk = "#94A3B8", InkFaint = "#5B5B66",
            TodayRow = "#0F2531", NoteSurface = "#25231E", NoteBorder = "#4A4536",
            Description = "#A8B6D2",
            Accent = "#6366F1", AccentInk = "#C7D2FE", AccentSurface = Theme("dark", "AccentSoft"), AccentBorder = "#6366F1",
            NavSurface = Theme("dark", "Sidebar"), NavBorder = "#2A2A2E",
            NavSelected = Theme("dark", "AccentSoft"), NavSelectedInk = "#C7D2FE",
            NavInk = "#CBD5E1", NavInkStrong = "#F8FAFC",
            NavFind = "#1F1F23", NavFindInk = "#8E8E99",
            SegTrack = "#27272A", SegEdge = "#71717A", SegSelected = "#52525B",
            SegSelectedInk = "#FFFFFF", SegSelectedBorder = "#71717A", SegInk = "#A1A1AA",
            ChipSegTrack = "#3F3F46", ChipSegInk = "#94A3B8",
            SwitchOn = "#6366F1", SwitchOff = "#3F3F46", SwitchOffBorder = "#52525B", SwitchKnob = "#FFFFFF"
        };

        /// <summary>
        /// Runs while Light and Dark are being initialised, so if the theme lookup throws, the
        /// whole class fails to initialise.
        /// </summary>
        private static string Theme(string themeId, string role)
        {
            string value = MinenixThemePalette.For(themeId)[role];
            // A nine-character #AARRGGBB value loses its alpha byte, so "#80123456" becomes
            // "#123456" and is opaque. Any other length passes through unchanged, including an
            // alpha-bearing short form.
            return value.Length == 9 ? "#" + value.Substring(3) : value;
        }

        internal static MinenixPopupPalette For(string themeId)
        {
            // The comparison is ordinal, so only the exact lowercase "dark" selects Dark; null,
            // "Dark" or an unknown id all get Light. Both results are shared static instances, so
            // changing a field on one changes it for every caller.
            return themeId == "dark" ? Dark : Light;
        }

        /// <summary>
        /// Compares references, so this is true only for the shared Dark instance and not for
        /// another palette object holding the same colours.
        /// </summary>
        internal bool IsDark { get { return this == Dark; } }

        internal Brush PageBrush()
        {
            // StartPoint and EndPoint are relative to the painted area by default, so the gradient
            // runs diagonally from the top-left to the bottom-right corner.
            LinearGradientBrush brush = new LinearGradientBrush
            {
                StartPoint = new System.Windows.Point(0, 0),
                EndPoint = new System.Windows.Point(1, 1)
            };
            brush.GradientStops.Add(new GradientStop(Parse(PageFrom), 0));
            // The middle stop sits at 0.52, just past the centre, so PageMid occupies the diagonal
            // midpoint of the area.
            brush.GradientStops.Add(new GradientStop(Parse(PageMid), 0.52));
            brush.GradientStops.Add(new GradientStop(Parse(PageTo), 1));
            // Freezing makes the brush read-only and usable across threads. A new brush is built
            // on every call, so callers may keep the result.
            brush.Freeze();
            return brush;
        }

        internal static Color Parse(string value)
        {
            // Throws on a malformed string; meant for the palette's own constants, while user
            // input goes through MinenixSafeColor.
            return (Color)ColorConverter.ConvertFromString(value);
        }

    }

    // 사용자 입력 색상용 — 잘못된 값은 기본색으로, 보고는 한 번.
    internal static class MinenixSafeColor
    {
        /// <summary>
        /// Opaque grey used for blank or unparsable input. It is the same value as the light
        /// palette's FieldHover and the dark palette's InkMuted.
        /// </summary>
        private static readonly Color Fallback = Color.FromRgb(0x94, 0xA3, 0xB8);

        /// <summary>
        /// Null, empty or whitespace input returns the fallback without logging. Only a
        /// FormatException or NotSupportedException from the converter is reported, and any other
        /// exception propagates to the caller. The area string only groups the log entries.
        /// </summary>
        internal static Brush Brush(string hex, string area)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(hex))
                    return (Brush)new BrushConverter().ConvertFromString(hex);
            }
            catch (FormatException error)
            {
                Report(area, hex, error);
            }
            catch (NotSupportedException error)
            {
                Report(area, hex, error);
            }

            // Reached after a reported parse failure or blank input. A fresh, unfrozen brush is
            // built each time, so a caller changing it affects no one else.
            return new SolidColorBrush(Fallback);
        }

        // 같은 값은 한 번만(화면 재그림에 의한 로그 폭주 방지).
        private static readonly System.Collections.Generic.HashSet<string> Reported =
            new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
        private static readonly object ReportLock = new object();

        private static void Report(string area, string hex, Exception error)
        {
            bool first;
            // The lock guards the HashSet, which is not thread-safe for concurrent Add. Only the
            // Add runs inside it, and the log write happens after the lock is released. Entries
            // are never removed, so each area and value pair is logged at most once per run. For
            // example, "#GGG" that fails in two different areas is logged twice.
            lock (ReportLock) first = Reported.Add(area + "|" + hex);
            if (first) ErrorLog.Write(area, error, "value=" + hex);
        }
    }

    // 채움·글·윤곽선을 한 조각으로.
    internal sealed class MinenixStateColorSet
    {
        /// <summary>
        /// Color is a value type, so assigning these fields copies the colour. Any field left unset
        /// stays at default(Color).
        /// </summary>
        public Color Background;
        public Color Foreground;
        public Color Border;
    }
}
