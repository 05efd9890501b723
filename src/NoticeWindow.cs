/*
 * Shows a borderless message dialog with a heading, the message text and one OK button, coloured
 * either as a warning or as an ordinary notice. The chrome, buttons, text and localized strings
 * all come from shared helpers.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace FamilyPlanner {
    // A native styled dialog -- the app's own words instead of the generic OS
    // dialog. Warnings use the danger ink; ordinary messages use the accent ink.
    public class NoticeWindow : Window {
        public NoticeWindow(string message, bool warning, string heading = null) {
            Title = MinenixLocalization.T("notice.title");
            Width = 400;
            SizeToContent = SizeToContent.Height;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // WPF requires WindowStyle.None when AllowsTransparency is set. The transparent
            // background leaves only the content built by Shell visible.
            WindowStyle = WindowStyle.None; AllowsTransparency = true; Background = Brushes.Transparent;
            ResizeMode = ResizeMode.NoResize;
            StackPanel body = new StackPanel { Margin = MinenixPopupChrome.HeaderBodyMargin };
            // A blank or missing heading falls back to the localized default for this kind of
            // notice. Either way, the heading is passed through the warning or info prefix format.
            body.Children.Add(MinenixPopupChrome.Header(this,
                MinenixLocalization.F(warning ? "notice.warningPrefix" : "notice.infoPrefix",
                    string.IsNullOrWhiteSpace(heading)
                        ? MinenixLocalization.T(warning ? "notice.warningHeading" : "notice.infoHeading")
                        : heading),
                warning ? MinenixPopupChrome.DangerInkColor : MinenixPopupChrome.AccentInkColor));
            body.Children.Add(new TextBlock { Text = MinenixText.Words(message), TextWrapping = TextWrapping.Wrap,
                Foreground = Brush(MinenixPopupChrome.InkBodyColor), FontSize = 13, Margin = new Thickness(0, 11, 0, 14) });
            Button ok = MinenixPopupChrome.RoleButton(MinenixLocalization.T("notice.ok"),
                warning ? ButtonRole.Danger : ButtonRole.Ghost, double.NaN, 40);
            // Setting DialogResult closes a window opened with ShowDialog, and that call then
            // returns true.
            ok.Click += (a, e) => { DialogResult = true; };
            body.Children.Add(ok);
            Content = MinenixPopupChrome.Shell(body);
        }
        /// <summary>
        /// A new brush is parsed from the hex string on each call.
        /// </summary>
        static System.Windows.Media.Brush Brush(string hex) {
            return new SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));
        }
    }
}
