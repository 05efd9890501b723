/*
 * Edits one time range as a grid row with a start picker and an end picker. Each picker lists
 * every 15-minute slot, and a double click swaps it for a typing box. The range is held only as
 * StartMinutes plus DurationMinutes. Picking an item or committing typed text goes through Apply,
 * which updates that state and then calls Refresh. Refresh reselects both combos, shows the
 * next-day hint and raises Changed, while the updating flag stops those programmatic selections
 * from feeding back into Apply. Parse turns typed text into minutes after midnight, and Text
 * formats minutes the same way the lists do.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace FamilyPlanner
{
    // One connected time range: a start · end row of two editable dropdowns.
    // Each side can also be typed (a double click opens an inline box).
    //
    // The range is stored as a start plus a positive duration. The end wraps mod 1440;
    // end-after-start means a later time the same day, and a later time on the next day is an
    // overnight event.
    internal sealed class MinenixTimeRange
    {
        /// <summary>
        /// 1440 / 15 gives 96 stock items per combo; values off this grid are added on demand by
        /// Show.
        /// </summary>
        internal const int StepMinutes = 15;

        public MinenixTimeRange(bool use24Hour, int startMinutes, int durationMinutes)
        {
            use24 = use24Hour;
            // Start is clamped to 0..1439 and duration to at least 1, so the end never equals the
            // start; no upper bound is put on the duration.
            StartMinutes = Math.Max(0, Math.Min(1439, startMinutes));
            DurationMinutes = Math.Max(1, durationMinutes);
            Row.Margin = new Thickness(0, 6, 0, 4);
            // Six columns: label, picker, dash, label, picker, and an Auto-sized last column
            // (marked by NaN) for the trailing hints.
            double[] widths = { 34, 132, 26, 34, 132, double.NaN };
            foreach (double w in widths)
                Row.ColumnDefinitions.Add(new ColumnDefinition {
                    Width = double.IsNaN(w) ? GridLength.Auto : new GridLength(w) });

            // The typing boxes are built first because Box captures them in its double-click
            // handler.
            startText = TypeBox();
            endText = TypeBox();
            start = Box(startText, true);
            end = Box(endText, false);

            nextDay = new TextBlock {
                Text = MinenixLocalization.T("add.nextDay"),
                FontSize = 11.5,
                Foreground = MinenixPopupChrome.Brush(MinenixPopupChrome.WarningInkColor),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0), Visibility = Visibility.Collapsed,
            };
            // A quiet inline hint, not a popup.
            typeHint = new TextBlock {
                Text = MinenixLocalization.T("add.timeTypeHint"),
                FontSize = 11,
                Foreground = MinenixPopupChrome.Brush(MinenixPopupChrome.DescriptionColor),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0),
            };
            StackPanel trailing = new StackPanel { Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center };
            trailing.Children.Add(nextDay);
            trailing.Children.Add(typeHint);

            TextBlock startLbl = Label(MinenixLocalization.T("add.timeStart"));
            TextBlock endLbl = Label(MinenixLocalization.T("add.timeEnd"));
            TextBlock dash = new TextBlock { Text = "~", FontSize = 13,
                Foreground = MinenixPopupChrome.Brush(MinenixPopupChrome.InkMutedColor),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center };
            Put(startLbl, 0); Put(Stack(start, startText), 1); Put(dash, 2);
            Put(endLbl, 3); Put(Stack(end, endText), 4); Put(trailing, 5);
            // Labels and marks are dimmed together with the pickers when disabled.
            dimmed.AddRange(new FrameworkElement[] { startLbl, endLbl, dash, typeHint, nextDay, start, end });

            // Refresh runs after the handlers are hooked, but updating keeps its selections from
            // calling Apply; Changed has no subscribers yet at this point.
            Hook(start, startText, true);
            Hook(end, endText, false);
            Refresh();
        }

        private readonly ComboBox start;
        private readonly ComboBox end;
        private readonly TextBox startText;
        private readonly TextBox endText;
        private readonly TextBlock nextDay;
        private readonly TextBlock typeHint;
        private readonly bool use24;
        /// <summary>
        /// True while Refresh sets SelectedItem, so the resulting SelectionChanged events are
        /// ignored.
        /// </summary>
        private bool updating;
        /// <summary>
        /// The element callers place in their layout; every control of the range lives inside it.
        /// </summary>
        public readonly Grid Row = new Grid();
        /// <summary>
        /// The typing boxes are left out; SetEnabled hides them instead of dimming them.
        /// </summary>
        private readonly List<FrameworkElement> dimmed = new List<FrameworkElement>();

        public event Action Changed;
        public int StartMinutes { get; private set; }
        public int DurationMinutes { get; private set; }

        /// <summary>
        /// Same clamps as the constructor; Refresh then updates both pickers and raises Changed.
        /// </summary>
        public void Set(int startMinutes, int durationMinutes)
        {
            StartMinutes = Math.Max(0, Math.Min(1439, startMinutes));
            DurationMinutes = Math.Max(1, durationMinutes);
            Refresh();
        }

        private void Put(UIElement element, int column)
        {
            Grid.SetColumn(element, column);
            Row.Children.Add(element);
        }

        // The combo and its typing box share one cell: the box simply covers the combo while
        // it is being edited, so nothing else in the row moves.
        private static Grid Stack(ComboBox box, TextBox typing)
        {
            Grid grid = new Grid();
            grid.Children.Add(box);
            grid.Children.Add(typing);
            return grid;
        }

        public void SetEnabled(bool enabled)
        {
            foreach (FrameworkElement control in dimmed) {
                control.IsEnabled = enabled;
                control.Opacity = enabled ? 1 : 0.45;
            }
            // Text being typed is dropped, not committed, because commit returns early once the
            // box is not visible.
            if (!enabled) {
                startText.Visibility = Visibility.Collapsed;
                endText.Visibility = Visibility.Collapsed;
            }
        }

        private static TextBox TypeBox()
        {
            TextBox box = new TextBox {
                Height = 30, Visibility = Visibility.Collapsed, FontSize = 13,
                VerticalContentAlignment = VerticalAlignment.Center,
                Padding = new Thickness(8, 0, 8, 0),
                BorderBrush = MinenixPopupChrome.Brush(MinenixPopupChrome.AccentColor),
                BorderThickness = new Thickness(1.4),
            };
            UiRound.StyleTextBox(box, 9);
            return box;
        }

        private static TextBlock Label(string text)
        {
            return new TextBlock {
                Text = text, FontSize = 11,
                Foreground = MinenixPopupChrome.Brush(MinenixPopupChrome.InkMutedColor),
                VerticalAlignment = VerticalAlignment.Center,
            };
        }

        private ComboBox Box(TextBox typing, bool isStart)
        {
            ComboBox box = new ComboBox {
                Height = 30, VerticalContentAlignment = VerticalAlignment.Center,
                Background = MinenixPopupChrome.Brush(MinenixPopupChrome.FieldSurfaceColor),
                BorderBrush = MinenixPopupChrome.Brush(MinenixPopupChrome.AccentBorderColor),
                Cursor = Cursors.Hand,
            };
            // Each item's Tag holds its minute value, which Show, Hook and the dropdown scroll all
            // read back.
            for (int minute = 0; minute < 1440; minute += StepMinutes)
                box.Items.Add(new ComboBoxItem { Content = Text(minute, use24), Tag = minute });
            // The house combo look.
            SettingsWindow.StyleComboBox(box, 260, false, null);
            // A long list starts at the top; the current time should be what you see.
            box.DropDownOpened += (s, e) => {
                // Scrolls to the item closest to the current value; since Show inserts exact
                // off-grid values, this is normally the selected item itself.
                ComboBoxItem nearest = box.Items.OfType<ComboBoxItem>()
                    .OrderBy(x => Math.Abs((int)x.Tag - ValueOf(box))).FirstOrDefault();
                if (nearest != null) nearest.BringIntoView();
            };
            // A double click becomes typing; the matching mouse-up is swallowed so the
            // combo does not act on it under the new box.
            bool swallowUp = false;
            // The final true also delivers events the combo has already handled, so the double
            // click is seen even when the combo consumes it.
            box.AddHandler(UIElement.PreviewMouseLeftButtonDownEvent,
                new MouseButtonEventHandler((sender, e) => {
                    // Single clicks fall through, so the dropdown still opens normally.
                    if (!box.IsEnabled || e.ClickCount < 2) return;
                    BeginTyping(box, typing);
                    swallowUp = true;
                    e.Handled = true;
                }), true);
            box.AddHandler(UIElement.PreviewMouseLeftButtonUpEvent,
                new MouseButtonEventHandler((sender, e) => {
                    if (!swallowUp) return;
                    swallowUp = false;
                    e.Handled = true;
                }), true);
            return box;
        }

        private void BeginTyping(ComboBox box, TextBox typing)
        {
            // The dropdown is closed and any mouse capture released before focus moves, so later
            // input reaches the typing box.
            box.IsDropDownOpen = false;
            if (Mouse.Captured != null) Mouse.Capture(null);
            // Prefilled in the same format as the list and fully selected, so typing replaces it
            // at once.
            typing.Text = Text(ValueOf(box), use24);
            typing.Visibility = Visibility.Visible;
            typing.Focus();
            typing.SelectAll();
        }

        /// <summary>
        /// Lets tests open the typing box without a real double click.
        /// </summary>
        internal void BeginTypingForTest(bool isStart)
        {
            if (isStart) BeginTyping(start, startText);
            else BeginTyping(end, endText);
        }

        private int ValueOf(ComboBox box)
        {
            // The end is derived rather than stored: start 1380 (23:00) with duration 120 gives
            // 1500 % 1440 = 60, shown as 01:00.
            return box == start ? StartMinutes : (StartMinutes + DurationMinutes) % 1440;
        }

        private void Hook(ComboBox box, TextBox typing, bool isStart)
        {
            box.SelectionChanged += (s, e) => {
                // Only user selections reach Apply; selections made during Refresh are skipped by
                // the updating flag.
                if (!updating && box.SelectedItem is ComboBoxItem chosen)
                    Apply(isStart, (int)chosen.Tag);
            };
            Action commit = () => {
                // The visibility check makes commit run once: Return commits and then moves focus,
                // and the LostKeyboardFocus that follows finds the box already hidden.
                if (typing.Visibility != Visibility.Visible) return;
                int? value = Parse(typing.Text);
                typing.Visibility = Visibility.Collapsed;
                // Unparseable text commits nothing; Refresh restores the pickers and still raises
                // Changed.
                if (value.HasValue) Apply(isStart, value.Value); else Refresh();
            };
            typing.LostKeyboardFocus += (s, e) => commit();
            typing.PreviewKeyDown += (sender, e) => {
                if (e.Key == Key.Return) { commit(); box.Focus(); e.Handled = true; }
                else if (e.Key == Key.Escape) {
                    // Escape hides the box before focus leaves, so the LostKeyboardFocus commit
                    // does nothing and the typed text is discarded.
                    typing.Visibility = Visibility.Collapsed; box.Focus(); e.Handled = true;
                }
            };
        }

        // "9:30", "0930", "9" and, in English, "9:30 am". Null for nonsense, which simply
        // reverts the box rather than guessing. "am" and "pm" are read off the original
        // string first and stripped before anything else looks at it.
        internal static int? Parse(string text)
        {
            // Worked case: "오후 3시 반" sets pm, the marker strip and the 반 rule leave "3:30", hour 3
            // becomes 15, and the result is 930.
            string t = (text ?? "").Trim().ToLowerInvariant();
            if (t.Length == 0) return null;
            bool pm = Regex.IsMatch(t, "오후|저녁|밤|pm|p\\.m\\.");
            bool am = Regex.IsMatch(t, "오전|아침|새벽|am|a\\.m\\.");
            bool night = t.Contains("밤");
            // The markers become spaces here and all spaces are removed at the end, so text on
            // either side of a marker closes up.
            t = Regex.Replace(t, "오전|오후|아침|저녁|밤|새벽|a\\.m\\.|p\\.m\\.|am|pm", " ");
            // Korean forms people naturally type: 3시 30분, 3시30분, 3시 반, 3시, bare 3.
            t = Regex.Replace(t, "(\\d)\\s*시\\s*반", "$1:30");
            // Handles "3시 30분" and "3시30"; the trailing 분 is optional.
            t = Regex.Replace(t, "(\\d)\\s*시\\s*(\\d{1,2})\\s*분?", "$1:$2");
            // Runs after the 반 and minute rules, so it only catches a bare "3시", which it turns
            // into "3:00".
            t = Regex.Replace(t, "(\\d)\\s*시", "$1:00");
            t = t.Replace(" ", "");
            // Deciding which cleaned strings are valid is left to MinenixTimeInput.TryParse; a
            // failure returns null.
            if (!MinenixTimeInput.TryParse(t, out TimeSpan wall)) return null;
            // TimeSpan.Hours is the hour component only, so any whole days in the parsed value are
            // ignored.
            int hour = wall.Hours;
            // "3:30 pm" becomes 15:30 (930), "12 am" and "밤 12시" become 0 and "12 pm" stays 12.
            // Hours of 12 or more are kept as typed, so "15:00 pm" reads 15:00.
            if (pm && hour < 12) hour += 12;
            if ((am || night) && hour == 12) hour = 0;
            // The result need not fall on a 15-minute step, for example 9:07 gives 547; Show
            // inserts such values into the list.
            return hour * 60 + wall.Minutes;
        }

        private void Apply(bool isStart, int minutes)
        {
            if (isStart) {
                // The duration is kept, so moving the start moves the end with it: a 9:00 start
                // with a 60-minute duration moved to 10:00 ends at 11:00.
                StartMinutes = minutes;
            } else {
                // An end earlier than the start means the next day: start 1320 (22:00) and end 60
                // give (60 - 1320 + 1440) % 1440 = 180.
                int duration = (minutes - StartMinutes + 1440) % 1440;
                if (duration > 0) DurationMinutes = duration; // equal endpoints keep the duration
            }
            Refresh();
        }

        private void Refresh()
        {
            updating = true;
            try {
                // For example, 1320 + 180 = 1500 reaches past 1440, so the end shows 01:00 and the
                // next-day hint appears.
                int rawEnd = StartMinutes + DurationMinutes;
                Show(start, StartMinutes);
                Show(end, rawEnd % 1440);
                nextDay.Visibility = rawEnd >= 1440 ? Visibility.Visible : Visibility.Collapsed;
            } finally { updating = false; }
            // The event is copied to a local before the null check, so a handler removed in
            // between cannot cause a null call.
            Action changed = Changed;
            if (changed != null) changed();
        }

        private void Show(ComboBox box, int minutes)
        {
            ComboBoxItem exact = box.Items.OfType<ComboBoxItem>()
                .FirstOrDefault(x => (int)x.Tag == minutes);
            if (exact == null) {
                exact = new ComboBoxItem { Content = Text(minutes, use24), Tag = minutes };
                // The count of smaller tags is the insertion index in the sorted list. For 547
                // that is 37 (items 0 through 540), so the new item lands right after 9:00.
                // Inserted items stay in the list.
                int other = box.Items.OfType<ComboBoxItem>().Count(x => (int)x.Tag < minutes);
                box.Items.Insert(other, exact); // keep the list in clock order
            }
            // This raises SelectionChanged, which is ignored because Refresh has set updating.
            box.SelectedItem = exact;
        }

        internal static string Text(int minutes, bool use24Hour)
        {
            // Any input is folded into 0..1439 first: -15 gives 1425, shown as 23:45.
            // DateTime.Today only supplies a base date for formatting.
            DateTime wall = DateTime.Today.AddMinutes(((minutes % 1440) + 1440) % 1440);
            if (use24Hour) return wall.ToString("HH:mm", CultureInfo.InvariantCulture);
            // In Korean cultures the hour is written 1 to 12 after a morning or afternoon marker,
            // so 0 gives "오전 12:00" and 780 gives "오후 1:00".
            if (CultureInfo.CurrentCulture.Name.StartsWith("ko",
                StringComparison.OrdinalIgnoreCase))
                return (wall.Hour < 12 ? "오전 " : "오후 ")
                    + (wall.Hour % 12 == 0 ? 12 : wall.Hour % 12)
                    + ":" + wall.ToString("mm", CultureInfo.InvariantCulture);
            // With the invariant culture, tt yields AM or PM, so 930 gives "3:30 PM".
            return wall.ToString("h:mm tt", CultureInfo.InvariantCulture);
        }
    }
}
