/*
 * Builds a borderless, transparent dialog that offers five ways to recover planner data: restore a
 * backup, import local data, or import a JSON, ICS or CSV file. Each option is a two-line button
 * made by Choice. Clicking a button stores that option's action key in SelectedAction and sets
 * DialogResult to true. The backup and local options are dimmed and disabled when their counts are
 * zero, and the caller reads SelectedAction once the dialog has closed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace FamilyPlanner {
    public sealed class RecoveryChoiceWindow : Window {
        /// <summary>
        /// Holds one of "backup", "local", "json", "ics" or "csv" after a click. It stays null if
        /// the window closes without a choice.
        /// </summary>
        public string SelectedAction { get; private set; }

        /// <summary>
        /// The counts only choose the detail text and whether the first two buttons are enabled.
        /// For example, backupCount 0 shows the "none" text and a disabled backup button, while 3
        /// passes 3 into the formatted count text.
        /// </summary>
        public RecoveryChoiceWindow(int backupCount, int localCount) {
            Title = MinenixLocalization.T("choice.title");
            Width = 430; SizeToContent = SizeToContent.Height;
            WindowStyle = WindowStyle.None; AllowsTransparency = true;
            Background = Brushes.Transparent; ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            var panel = new StackPanel { Margin = MinenixPopupChrome.HeaderBodyMargin };
            panel.Children.Add(MinenixPopupChrome.Header(this, MinenixLocalization.T("choice.header"), MinenixPopupChrome.AccentInkColor));
            panel.Children.Add(new TextBlock { Text = MinenixLocalization.T("choice.pick"), Foreground = Brush(MinenixPopupChrome.InkMutedColor), Margin = new Thickness(1, 0, 0, 9) });
            panel.Children.Add(Choice(MinenixLocalization.T("choice.restoreBackup"), backupCount > 0 ? MinenixLocalization.F("choice.restoreBackupCount", backupCount) : MinenixLocalization.T("choice.restoreBackupNone"), "backup", backupCount > 0, MinenixPopupChrome.ImportantSurfaceColor, MinenixPopupChrome.ImportantInkColor));
            panel.Children.Add(Choice(MinenixLocalization.T("choice.importLocal"), localCount > 0 ? MinenixLocalization.F("choice.importLocalCount", localCount) : MinenixLocalization.T("choice.importLocalNone"), "local", localCount > 0, MinenixPopupChrome.AccentSurfaceColor, MinenixPopupChrome.AccentInkColor));
            // The file-import options ignore both counts and are always enabled.
            panel.Children.Add(Choice(MinenixLocalization.T("choice.json"), MinenixLocalization.T("choice.jsonDetail"), "json", true, MinenixPopupChrome.SelectionSurfaceColor, MinenixPopupChrome.SelectionTextColor));
            panel.Children.Add(Choice(MinenixLocalization.T("choice.ics"), MinenixLocalization.T("choice.icsDetail"), "ics", true, MinenixPopupChrome.AccentSurfaceColor, MinenixPopupChrome.SuccessInkColor));
            panel.Children.Add(Choice(MinenixLocalization.T("choice.csv"), MinenixLocalization.T("choice.csvDetail"), "csv", true, MinenixPopupChrome.SuccessSurfaceColor, MinenixPopupChrome.SuccessInkColor));
            // The panel is wrapped in the shared popup shell, because with WindowStyle.None and a
            // transparent background the window has no frame of its own.
            Content = MinenixPopupChrome.Shell(panel, null);
        }

        /// <summary>
        /// background and foreground are color strings that are passed straight to the shared
        /// button factory. The button's text content is replaced by a centered title and detail
        /// stack.
        /// </summary>
        Button Choice(string title, string detail, string action, bool enabled, string background, string foreground) {
            var content = new StackPanel { Margin = new Thickness(3, 0, 3, 0) };
            content.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold, FontSize = 13, HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center });
            content.Children.Add(new TextBlock { Text = detail, FontSize = 11, Foreground = Brush(MinenixPopupChrome.InkMutedColor), Margin = new Thickness(0, 2, 0, 0), HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center });
            var button = MinenixPopupChrome.Button("", 350, background, foreground);
            button.Content = content; button.Height = 52; button.Margin = new Thickness(0, 4, 0, 0);
            // Disabled buttons also drop to 45% opacity, so they look unavailable and not just
            // inert.
            button.HorizontalContentAlignment = HorizontalAlignment.Center; button.IsEnabled = enabled; button.Opacity = enabled ? 1 : .45;
            // SelectedAction is set before DialogResult because setting DialogResult closes a
            // window opened with ShowDialog, and the caller then reads the action.
            button.Click += delegate { SelectedAction = action; DialogResult = true; };
            return button;
        }

        /// <summary>
        /// ConvertFromString parses a color string such as "#RRGGBB". It throws on text it cannot
        /// parse.
        /// </summary>
        static Brush Brush(string hex) { return new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex)); }
    }
}
