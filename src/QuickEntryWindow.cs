/*
 * Builds a borderless dialog where the user picks a target calendar from a grouped list and types
 * one event per line. On every text change, each parsed line is run through NaturalEntry.Parse
 * against the cell's date and shown as a preview row with its title and a one-line summary of
 * repeat and time. Key handling puts a bullet at the start of each new line, also after an IME
 * commits an Enter. Save fills Titles and TargetKey, which the caller reads once the dialog has
 * closed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace FamilyPlanner
{
    // The combined cell-entry window. What you type here lands in the chosen calendar when Save
    // is pressed.

    // Each line is one event. Opening the window puts a bullet on the first line and Enter starts
    // every new line with one. Only "•" and a few plain list marks are stripped when the lines
    // are read back.
    internal sealed class QuickEntryWindow : Window
    {
        /// <summary>
        /// The trailing space is removed by the final Trim in ParseLines, so a line holding only
        /// the bullet reads back as empty.
        /// </summary>
        internal const string Bullet = "• ";
        private readonly TextBox box;
        private readonly ComboBox target;
        private readonly StackPanel preview;
        private readonly TextBlock previewTitle;
        /// <summary>
        /// Date part only; it is the base date handed to NaturalEntry.Parse for every preview line.
        /// </summary>
        private readonly DateTime cellDate;
        private readonly bool use24;

        /// <summary>
        /// Set only by Save, from the selected item's Tag; null when nothing is selected.
        /// </summary>
        public string TargetKey;

        /// <summary>
        /// Lines are normalised to LF, split, trimmed, stripped of a leading run of the four marks
        /// and trimmed again, and empty ones are dropped. For example "  • Dentist 3pm\r\n• " gives
        /// one entry, "Dentist 3pm". TrimStart stops at the first space, so "• - x" keeps "- x".
        /// </summary>
        internal static List<string> ParseLines(string text)
        {
            return (text ?? "").Replace("\r\n", "\n").Split('\n')
                .Select(x => x.Trim().TrimStart('•', '-', '*', '·').Trim())
                .Where(x => x.Length > 0).ToList();
        }

        /// <summary>
        /// Starts empty so a caller reading it after Cancel or Escape gets no titles rather than
        /// null.
        /// </summary>
        public List<string> Titles = new List<string>();

        /// <summary>
        /// Each target is (key, display name, group heading); the width never drops below 340.
        /// </summary>
        public QuickEntryWindow(DateTime date, string heading, IList<Tuple<string, string, string>> targets, string selectedKey, bool use24Hour, double width)
        {
            cellDate = date.Date;
            use24 = use24Hour;
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            SizeToContent = SizeToContent.Height;
            Width = Math.Max(340, width);

            StackPanel p = new StackPanel();
            DockPanel header = MinenixPopupChrome.FeatureHeader(this, "✎", heading);
            // The header's last element child is taken as its title and given a new margin; if
            // there is none, the header is left as built.
            FrameworkElement title = header.Children.OfType<FrameworkElement>().LastOrDefault();
            if (title != null) title.Margin = new Thickness(16, 6, 0, 6);
            p.Children.Add(header);

            StackPanel body = new StackPanel { Margin = new Thickness(18, 0, 18, 0) };
            body.Children.Add(new TextBlock { Text = MinenixLocalization.T("quick.calendar"), FontSize = 11.5, Foreground = Brush(MinenixPopupChrome.InkMutedColor), Margin = new Thickness(1, 0, 0, 4) });
            target = new ComboBox { Height = 30, Margin = new Thickness(0, 0, 0, 10), VerticalContentAlignment = VerticalAlignment.Center, Background = MinenixPopupChrome.Brush(MinenixPopupChrome.ContentSurfaceColor), BorderBrush = Brush(MinenixPopupChrome.AccentBorderColor), Cursor = Cursors.Hand };
            string group = null;
            foreach (Tuple<string, string, string> t in targets ?? new List<Tuple<string, string, string>>())
            {
                // A disabled bold heading is added each time the group differs from the previous
                // one, so targets must arrive sorted by group or headings repeat. A null group on
                // the first entries adds no heading.
                if (t.Item3 != group) { group = t.Item3; target.Items.Add(new ComboBoxItem { Content = group, IsEnabled = false, FontWeight = FontWeights.Bold, FontSize = 11 }); }
                ComboBoxItem item = new ComboBoxItem { Content = "   " + t.Item2, Tag = t.Item1 };
                target.Items.Add(item);
                // If several targets share the key, the last one becomes selected.
                if (t.Item1 == selectedKey) target.SelectedItem = item;
            }
            // Falls back to the first selectable calendar, skipping headings; it stays null when
            // there are no targets.
            if (target.SelectedItem == null) target.SelectedItem = target.Items.OfType<ComboBoxItem>().FirstOrDefault(x => x.IsEnabled);
            SettingsWindow.StyleComboBox(target, 220);
            body.Children.Add(target);
            box = new TextBox
            {
                AcceptsReturn = true,
                TextWrapping = TextWrapping.Wrap,
                MinHeight = 96,
                MaxHeight = 260,
                FontSize = 14,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Text = Bullet,
                Padding = new Thickness(5, 6, 10, 8),
                BorderBrush = Brush(MinenixPopupChrome.EdgeColor),
                Background = MinenixPopupChrome.Brush(MinenixPopupChrome.ContentSurfaceColor)
            };
            UiRound.StyleTextBox(box, 9);
            box.PreviewKeyDown += OnKey;
            body.Children.Add(new TextBlock { Text = MinenixLocalization.T("quick.description"), FontSize = 11, Foreground = Brush(MinenixPopupChrome.DescriptionColor), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(1, 0, 0, 6) });
            body.Children.Add(box);
            previewTitle = new TextBlock { FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = Brush(MinenixPopupChrome.InkMutedColor), Margin = new Thickness(2, 8, 0, 3) };
            preview = new StackPanel();
            preview.Children.Add(previewTitle);
            body.Children.Add(preview);
            // Hooked before the first call so the preview tracks every later edit; the call fills
            // it before the window is shown.
            box.TextChanged += (a, b) => UpdatePreview();
            UpdatePreview();
            body.Children.Add(new TextBlock { Text = MinenixLocalization.T("quick.hint"), FontSize = 11, Foreground = Brush(MinenixPopupChrome.DescriptionColor), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 8, 0, 0) });
            p.Children.Add(body);
            Grid footer = new Grid { Margin = new Thickness(18, 14, 18, 16) };
            footer.ColumnDefinitions.Add(new ColumnDefinition());
            footer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
            footer.ColumnDefinitions.Add(new ColumnDefinition());
            var cancel = MinenixPopupChrome.RoleButton(MinenixLocalization.T("quick.cancel"), ButtonRole.Secondary);
            var save = MinenixPopupChrome.RoleButton(MinenixLocalization.T("quick.save"), ButtonRole.Confirm);
            cancel.Click += (a, b) => { DialogResult = false; };
            save.Click += (a, b) => Save();
            footer.Children.Add(cancel);
            Grid.SetColumn(save, 2);
            footer.Children.Add(save);
            p.Children.Add(footer);
            Content = MinenixPopupChrome.Shell(p);
            // The caret goes to the end so the first keystroke lands after the initial bullet.
            MinenixPopupChrome.FocusOnOpen(this, () => { box.Focus(); box.CaretIndex = box.Text.Length; });
        }

        static SolidColorBrush Brush(string hex) { return MinenixPopupChrome.Brush(hex); }

        void UpdatePreview()
        {
            while (preview.Children.Count > 1) preview.Children.RemoveAt(1);
            List<string> lines = ParseLines(box.Text);
            // With no usable line, for example only the starting bullet, an example is shown in
            // place of a preview.
            if (lines.Count == 0)
            {
                previewTitle.Text = MinenixLocalization.T("quick.exampleTitle");
                preview.Children.Add(new TextBlock { Text = MinenixLocalization.T("quick.example"), FontSize = 11.5, Foreground = Brush(MinenixPopupChrome.DescriptionColor), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 0, 0, 0) });
                return;
            }
            previewTitle.Text = MinenixLocalization.T("quick.previewTitle");
            foreach (string line in lines)
            {
                // DateTime.Today is passed as the current day, and cellDate is the date the entry
                // belongs to.
                NaturalEntry.Result r = NaturalEntry.Parse(line, cellDate, DateTime.Today);
                var row = new StackPanel { Margin = new Thickness(2, 0, 0, 5) };
                row.Children.Add(new TextBlock { Text = r.Title, FontSize = 12.5, FontWeight = FontWeights.SemiBold, Foreground = Brush(MinenixPopupChrome.InkTitleColor), TextTrimming = TextTrimming.CharacterEllipsis });
                row.Children.Add(new TextBlock { Text = Describe(r, use24), FontSize = 11, Foreground = Brush(MinenixPopupChrome.InkMutedColor), TextWrapping = TextWrapping.Wrap });
                preview.Children.Add(row);
            }
        }

        // What will happen, in one line: what repeats, which days, the time.
        internal static string Describe(NaturalEntry.Result r, bool use24Hour)
        {
            List<string> parts = new List<string>();
            string[] dayNames = CultureInfo.CurrentCulture.DateTimeFormat.DayNames;
            // For weekly, the DayOfWeek value indexes DayNames directly; both start at Sunday = 0.
            if (r.Repeat == "daily") parts.Add(MinenixLocalization.T("add.recurrence.daily"));
            else if (r.Repeat == "weekly") parts.Add(MinenixLocalization.F("quick.everyWeekday", dayNames[(int)r.Date.DayOfWeek]));
            else if (r.Repeat == "monthly") parts.Add(MinenixLocalization.F("quick.everyMonthDay", r.Date.Day));
            else if (r.Repeat == "yearly") parts.Add(MinenixLocalization.T("add.recurrence.yearly") + " " + MinenixLocalization.DateText("format.monthDay", r.Date));
            else parts.Add(MinenixLocalization.DateText("format.monthDayWeekday", r.Date));

            // Times go in as minutes since midnight, e.g. 14:05 becomes 845. The end is appended
            // after "~" only when HasEnd is set, and no time at all gives the all-day text.
            parts.Add(r.HasTime ? MinenixTimeRange.Text(r.Hour * 60 + r.Minute, use24Hour) + (r.HasEnd ? "~" + MinenixTimeRange.Text(r.EndHour * 60 + r.EndMinute, use24Hour) : "") : MinenixLocalization.T("add.allDay"));
            return string.Join(" · ", parts.ToArray());
        }

        private void OnKey(object sender, KeyEventArgs e)
        {
            // Escape closes as cancelled and is marked handled so the text box never sees it.
            if (e.Key == Key.Escape) { DialogResult = false; e.Handled = true; return; }
            // An Enter the IME consumes is left to it; the bullet is added to the caret line once
            // the IME has finished.
            if (e.Key == Key.ImeProcessed && e.ImeProcessedKey == Key.Enter && (Keyboard.Modifiers & ModifierKeys.Control) == 0)
            {
                // Deferred at Input priority so it runs after the IME has committed its text and
                // line break.
                Dispatcher.BeginInvoke(new Action(BulletCaretLine), DispatcherPriority.Input);
                return;
            }
            // Every other key passes through to the text box unchanged.
            if (e.Key != Key.Return) return;
            e.Handled = true;
            // Ctrl+Enter saves and adds no line.
            if ((Keyboard.Modifiers & ModifierKeys.Control) != 0) { Save(); return; }
            // Plain Enter starts the next line with a bullet.
            int at = box.SelectionStart;
            // The new line is inserted by hand with the bullet already on it, in place of any
            // selected text, and the caret is placed after it. The key is marked handled above, so
            // the text box adds no second line break.
            string insert = Environment.NewLine + Bullet;
            // Removing the selection and inserting at the same index replaces it: at 5 with 3
            // selected, those 3 characters give way to the new line and bullet.
            box.Text = box.Text.Remove(at, box.SelectionLength).Insert(at, insert);
            box.CaretIndex = at + insert.Length;
        }

        void BulletCaretLine()
        {
            int at = box.CaretIndex;
            // LastIndexOf returns -1 when there is no earlier break, so start becomes 0. For "•
            // a\nb" with the caret at 5, the break is at 3 and the line starts at 4.
            int start = at == 0 ? 0 : box.Text.LastIndexOf('\n', at - 1) + 1;
            // A line that already starts with "•" is left alone, so a repeated call never doubles
            // the bullet.
            if (box.Text.Substring(start).StartsWith("•")) return;
            box.Text = box.Text.Insert(start, Bullet);
            // The caret moves right by the inserted length, e.g. from 5 to 7.
            box.CaretIndex = at + Bullet.Length;
        }

        void Save()
        {
            Titles = ParseLines(box.Text);
            ComboBoxItem selected = target.SelectedItem as ComboBoxItem;
            TargetKey = selected == null ? null : Convert.ToString(selected.Tag);
            // Setting DialogResult closes the dialog, so with no lines Save closes it as if
            // cancelled.
            DialogResult = Titles.Count > 0;
        }
    }
}
