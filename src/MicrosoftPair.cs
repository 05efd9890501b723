/*
 * Builds a sign-in button with a four-square logo in light or dark colours, and turns a one-line
 * Korean schedule note into an event. Create assembles the button, installs a bare border template
 * and then calls Apply. Apply can be rerun on the same button to switch theme because it finds the
 * label by its position. Parse works on a padded copy of the line and matches repeat, date and
 * time phrases in that order, cutting each matched span out so the leftover words become the
 * title. The date helpers return null or fall back rather than build impossible dates.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Automation;

namespace FamilyPlanner {
    internal static class MicrosoftSignInButton {
        /// <summary>
        /// The logo comes first and the label second in the panel, and Apply relies on that order
        /// to find the label at index 1.
        /// </summary>
        internal static Button Create(string text, RoutedEventHandler click, bool dark) {
            Canvas logo = Logo();
            logo.Margin = new Thickness(0, 0, 12, 0);
            TextBlock label = new TextBlock { Text = text,
                FontFamily = new System.Windows.Media.FontFamily("Segoe UI"), FontSize = 15,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center };
            StackPanel content = new StackPanel { Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center };
            content.Children.Add(logo); content.Children.Add(label);
            Button button = new Button { Content = content, Height = 34,
                Padding = new Thickness(12, 0, 12, 0),
                Cursor = Cursors.Hand,
                HorizontalAlignment = HorizontalAlignment.Stretch, Tag = "google_sync" };
            // The replacement template is just a border around a centred presenter. It draws the
            // button's own Background and BorderBrush through template bindings, so brushes set
            // later by Apply show up, and the button's Padding becomes the presenter's margin.
            FrameworkElementFactory border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.BackgroundProperty,
                new TemplateBindingExtension(Button.BackgroundProperty));
            border.SetValue(Border.BorderBrushProperty,
                new TemplateBindingExtension(Button.BorderBrushProperty));
            border.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            FrameworkElementFactory presenter =
                new FrameworkElementFactory(typeof(ContentPresenter));
            presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty,
                HorizontalAlignment.Center);
            presenter.SetValue(FrameworkElement.VerticalAlignmentProperty,
                VerticalAlignment.Center);
            presenter.SetValue(FrameworkElement.MarginProperty,
                new TemplateBindingExtension(Button.PaddingProperty));
            border.AppendChild(presenter);
            button.Template = new ControlTemplate(typeof(Button)) { VisualTree = border };
            AutomationProperties.SetAutomationId(button, "MinenixButton:microsoft-sign-in"); AutomationProperties.SetName(button, text);
            // Apply runs last, after Content is set, because it looks inside the content panel.
            button.Click += click; Apply(button, dark); return button;
        }
        internal static void Apply(Button button, bool dark) {
            button.Background = Paint(dark ? "#2F2F2F" : "#FFFFFF");
            button.BorderBrush = Paint(dark ? "#2F2F2F" : "#8C8C8C");
            // A button not built by Create, or whose content was replaced, still gets the new
            // background and border but no label colour.
            StackPanel content = button.Content as StackPanel;
            if (content == null || content.Children.Count < 2) return;
            TextBlock label = content.Children[1] as TextBlock;
            if (label != null) label.Foreground = Paint(dark ? "#FFFFFF" : "#5E5E5E");
        }
        /// <summary>
        /// Four 9-unit squares sit at offsets 1 and 11 inside a 21-unit canvas. Since 1 + 9 = 10
        /// and 11 + 9 = 20, this leaves a 1-unit gap between squares and a 1-unit margin on every
        /// side.
        /// </summary>
        internal static Canvas Logo() {
            Canvas canvas = new Canvas { Width = 21, Height = 21,
                VerticalAlignment = VerticalAlignment.Center };
            AddSquare(canvas, 1, 1, "#F25022"); AddSquare(canvas, 11, 1, "#7FBA00");
            AddSquare(canvas, 1, 11, "#00A4EF"); AddSquare(canvas, 11, 11, "#FFB900");
            return canvas;
        }
        private static void AddSquare(Canvas canvas, double x, double y, string hex) {
            Rectangle rect = new Rectangle { Width = 9, Height = 9, Fill = Paint(hex) };
            Canvas.SetLeft(rect, x); Canvas.SetTop(rect, y); canvas.Children.Add(rect);
        }
        private static SolidColorBrush Paint(string hex) {
            SolidColorBrush brush =
                new SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));
            brush.Freeze(); return brush;
        }
    }
    internal static class NaturalEntry {
        // 한국어 관용구로 적은 한 줄을 일정으로 풀어낸다. 시각 표기(오후 3시 / 3시반 /
        // 15:00 / 정오)는 전부 24시간으로 바꾼다.
        const string Days = "일월화수목금토";
        /// <summary>
        /// Groups, counted from 1, are the prefix word, the hour, the minutes before 분, the 반
        /// marker and the minutes after a colon. 시 not followed by 간 keeps durations such as 3시간
        /// from being read as clock times. The range pattern joins two copies, so the end time's
        /// groups start at 6.
        /// </summary>
        const string TimePattern = @"(오전|오후|아침|낮|저녁|밤|새벽)?\s*(\d{1,2})(?:\s*시(?!간)\s*(?:(\d{1,2})\s*분|(반))?|:(\d{2}))";
        internal sealed class Result {
            public string Title;
            public DateTime Date;
            public bool HasTime;
            public int Hour;
            public int Minute;
            public bool HasEnd;
            public int EndHour;
            public int EndMinute;
            public string Repeat;   // null | daily | weekly | monthly | yearly
            public bool Understood; // 날짜·시각·반복 중 하나라도 잡혔는가
        }
        // cellDate — 적은 칸의 날짜를 기본 날짜로 삼는다.
        internal static Result Parse(string line, DateTime cellDate, DateTime today) {
            // Without a date phrase the event stays on the cell's date, though a repeat rule may
            // move it forward.
            Result r = new Result { Date = cellDate.Date };
            // Padding with spaces, and replacing every matched span with a space in Cut, keeps the
            // words on either side apart once phrases are removed.
            string text = " " + line + " ";
            Match m;

            // ── 반복: 매일 / 매주(월요일) / 매월(15일) / 매년 ──
            if ((m = Regex.Match(text, @"매주\s*([일월화수목금토])요일")).Success) {
                r.Repeat = "weekly";
                r.Date = OnOrAfter(cellDate.Date, DayOf(m.Groups[1].Value));
                text = Cut(text, m);
            } else if ((m = Regex.Match(text, @"매월\s*(\d{1,2})\s*일")).Success) {
                r.Repeat = "monthly";
                r.Date = MonthDayOnOrAfter(cellDate.Date, int.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture));
                text = Cut(text, m);
            } else if ((m = Regex.Match(text, @"매일")).Success) { r.Repeat = "daily"; text = Cut(text, m); }
            else if ((m = Regex.Match(text, @"매주")).Success) { r.Repeat = "weekly"; text = Cut(text, m); }
            else if ((m = Regex.Match(text, @"매월|매달")).Success) { r.Repeat = "monthly"; text = Cut(text, m); }
            else if ((m = Regex.Match(text, @"매년|해마다")).Success) { r.Repeat = "yearly"; text = Cut(text, m); }

            // ── 날짜 ──
            if ((m = Regex.Match(text, @"(오늘|내일|모레|글피)")).Success) {
                int add = (m.Value == "오늘") ? 0 : (m.Value == "내일") ? 1 : (m.Value == "모레") ? 2 : 3;
                r.Date = today.Date.AddDays(add); text = Cut(text, m); r.Understood = true;
            } else if ((m = Regex.Match(text, @"(다음\s*주|담주|이번\s*주)\s*([일월화수목금토])요일")).Success) {
                // 같은 주(월~일) 안에서 찾는다: '이번'은 이번 주, 그 외는 다음 주.
                DateTime weekStart = today.Date.AddDays(-(((int)today.DayOfWeek + 6) % 7));
                if (!m.Groups[1].Value.StartsWith("이번")) weekStart = weekStart.AddDays(7);
                r.Date = weekStart.AddDays(((DayOf(m.Groups[2].Value) + 6) % 7));
                text = Cut(text, m); r.Understood = true;
            } else if ((m = Regex.Match(text, @"(\d{1,2})\s*월\s*(\d{1,2})\s*일")).Success ||
                (m = Regex.Match(text, @"(?<![\d:])(\d{1,2})\s*/\s*(\d{1,2})(?![\d:])")).Success) {
                // The year is today's, and a date more than two months in the past moves to next
                // year, so 1월 5일 written on December 10 means January 5 of the next year. The
                // slash form refuses neighbouring digits and colons, so parts of 10:30 are not
                // read as a date. An impossible date such as 2/30 leaves the text alone, and the
                // later weekday and day-only branches are not tried.
                DateTime? d = SafeDate(today.Year, int.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture),
                    int.Parse(m.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture));
                if (d != null) {
                    r.Date = (d.Value < today.Date.AddMonths(-2)) ? d.Value.AddYears(1) : d.Value;
                    text = Cut(text, m); r.Understood = true;
                }
            } else if ((m = Regex.Match(text, @"([일월화수목금토])요일")).Success && r.Repeat == null) {
                // Today is chosen if it already is that weekday, else the next such day.
                r.Date = OnOrAfter(today.Date, DayOf(m.Groups[1].Value)); text = Cut(text, m); r.Understood = true;
            } else if ((m = Regex.Match(text, @"(?<!\d)(\d{1,2})\s*일(?!\s*(?:간|동안|째))")).Success && r.Repeat == null) {
                // A bare day number keeps the cell's year and month. The lookahead skips 일간, 일 동안
                // and 일째, which are counts rather than dates.
                DateTime? d = SafeDate(cellDate.Year, cellDate.Month, int.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture));
                if (d != null) { r.Date = d.Value; text = Cut(text, m); r.Understood = true; }
            }

            // ── 시각: 범위(12시~13시, 10:30 - 11:30) → 종료까지 / 단일(3시 반, 9시, 오후 2:15, 정오) ──
            m = Regex.Match(text, TimePattern + @"\s*(?:~|-|–|부터)\s*" + TimePattern + @"\s*(?:까지)?");
            if (m.Success) {
                int eh, em;
                ReadTime(m, 1, out r.Hour, out r.Minute);
                ReadTime(m, 6, out eh, out em);
                // With no prefix on the end time, an end earlier than the start moves 12 hours
                // later. For 6시~9시 the start reads as 18, since a bare 1–6 means afternoon, and
                // the end reads as 9. Because 9 < 18 and 21 < 24, the end becomes 21.
                if (string.IsNullOrEmpty(m.Groups[6].Value) && eh < r.Hour && eh + 12 < 24) eh += 12; // "6시~9시" → 오후 9시
                r.HasTime = true; r.HasEnd = true; r.EndHour = eh; r.EndMinute = em;
                text = Cut(text, m);
            } else if ((m = Regex.Match(text, TimePattern + @"\s*(?:에)?")).Success) {
                ReadTime(m, 1, out r.Hour, out r.Minute); r.HasTime = true; text = Cut(text, m);
            } else if ((m = Regex.Match(text, "정오")).Success) {
                r.Hour = 12; r.Minute = 0; r.HasTime = true; text = Cut(text, m);
            }
            // 밤 12시 is the midnight that ends the named day: 0시 of the next day.
            if (r.HasTime && m.Groups[1].Value == "밤" && r.Hour == 0) r.Date = r.Date.AddDays(1);

            r.Understood = r.Understood || r.HasTime || r.Repeat != null;
            r.Title = Regex.Replace(text, @"\s+", " ").Trim();
            // If the whole line was consumed, as with 내일 3시, the original line becomes the title
            // rather than an empty string.
            if (r.Title.Length == 0) r.Title = (line ?? "").Trim();
            return r;
        }
        /// <summary>
        /// g is the first group of one TimePattern copy: 1 for a single time or a range start, 6
        /// for a range end. Minutes come from 분 first, then 반 as 30, then a colon value, else 0.
        /// </summary>
        static void ReadTime(Match m, int g, out int hour, out int minute) {
            // 그룹: 1 오전/오후… / 2 시 / 3 분 / 4 반 / 5 콜론(:MM)
            string ap = m.Groups[g].Value;
            hour = int.Parse(m.Groups[g + 1].Value, System.Globalization.CultureInfo.InvariantCulture);
            minute = m.Groups[g + 2].Value.Length > 0 ? int.Parse(m.Groups[g + 2].Value, System.Globalization.CultureInfo.InvariantCulture)
                : (m.Groups[g + 3].Value.Length > 0 ? 30 : (m.Groups[g + 4].Value.Length > 0 ? int.Parse(m.Groups[g + 4].Value, System.Globalization.CultureInfo.InvariantCulture) : 0));
            bool colon = m.Groups[g + 4].Value.Length > 0;
            // A bare hour from 1 to 6 with no colon counts as afternoon, so 3시 becomes 15 but 3:00
            // stays 3. 낮 adds 12 only up to 6, so 낮 12시 stays 12, and a morning prefix turns 12
            // into 0.
            if (ap == "오후" || ap == "저녁" || ap == "밤") { if (hour < 12) hour += 12; else if (ap == "밤" && hour == 12) hour = 0; } // 밤 12시 → 자정
            else if (ap == "낮") { if (hour <= 6) hour += 12; }
            else if (ap == "오전" || ap == "아침" || ap == "새벽") { if (hour == 12) hour = 0; }
            else if (!colon && hour >= 1 && hour <= 6) hour += 12; // 오전·오후·콜론 표기 없이 3시/3시반 → 오후 3시/3시 30분
            // Out-of-range values are clamped, not rejected: 25시 becomes 23, and 10시 75분 becomes
            // 10:59.
            hour = Math.Max(0, Math.Min(23, hour)); minute = Math.Max(0, Math.Min(59, minute));
        }
        static string Cut(string text, Match m) { return text.Substring(0, m.Index) + " " + text.Substring(m.Index + m.Length); }
        /// <summary>
        /// The position in the weekday string lines up with DayOfWeek, with Sunday at 0.
        /// </summary>
        static int DayOf(string name) { return Days.IndexOf(name, StringComparison.Ordinal); }
        /// <summary>
        /// For example, going from a Thursday (4) toward Monday (1) gives (1 - 4 + 7) % 7 = 4 days
        /// ahead.
        /// </summary>
        static DateTime OnOrAfter(DateTime from, int dayOfWeek) { return from.AddDays(((dayOfWeek - (int)from.DayOfWeek + 7) % 7)); } // 오늘 요일이면 오늘
        static DateTime MonthDayOnOrAfter(DateTime from, int day) {
            // This tries the starting month and the next twelve, skipping months too short for the
            // day. From January 31 with day 30, January 30 is already past and February has none,
            // so March 30 results. A day no month has, such as 0 or 32, fails every pass and
            // returns from unchanged.
            for (int k = 0; k < 13; k++) {
                DateTime month = new DateTime(from.Year, from.Month, 1).AddMonths(k);
                DateTime? candidate = SafeDate(month.Year, month.Month, day);
                if (candidate != null && candidate.Value >= from) return candidate.Value;
            }
            return from;
        }
        static DateTime? SafeDate(int year, int month, int day) {
            // The month is checked before DaysInMonth, which throws for a month outside 1 to 12.
            if (month < 1 || month > 12 || day < 1 || day > DateTime.DaysInMonth(year, month)) return null; // 2월 30일 → 버림
            return new DateTime(year, month, day);
        }
    }
}
