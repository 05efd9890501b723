using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace FamilyPlanner
{
    // Briefly confirms removing a saved direct-calendar account before touching the window state.
    public sealed class CalDavDisconnectWindow : Window
    {
        public CalDavDisconnectWindow(string kind)
        {
            string label = CalDavAccounts.DisplayName(kind);
            Title = MinenixLocalization.F("caldav.disconnectTitle", label);
            Width = 390;
            SizeToContent = SizeToContent.Height;
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = System.Windows.Media.Brushes.Transparent;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            var body = new StackPanel { Margin = MinenixPopupChrome.HeaderBodyMargin };
            body.Children.Add(MinenixPopupChrome.Header(this, Title, MinenixPopupChrome.AccentInkColor));
            body.Children.Add(new TextBlock
            {
                Text = MinenixText.Words(MinenixLocalization.F("caldav.disconnectNote", label)),
                TextWrapping = TextWrapping.Wrap,
                Foreground = MinenixPopupChrome.Brush(MinenixPopupChrome.InkMutedColor),
                Margin = new Thickness(1, 4, 0, 14)
            });

            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition());
            var cancel = MinenixPopupChrome.RoleButton(MinenixLocalization.T("gaccount.cancel"),
                ButtonRole.Secondary, 158, 40);
            cancel.Margin = new Thickness(0, 0, 5, 0);
            cancel.Click += delegate { DialogResult = false; };
            row.Children.Add(cancel);

            var disconnect = MinenixPopupChrome.RoleButton(MinenixLocalization.T("caldav.disconnect"),
                ButtonRole.DangerConfirm, 158, 40);
            disconnect.Margin = new Thickness(5, 0, 0, 0);
            disconnect.Click += delegate { DialogResult = true; };
            Grid.SetColumn(disconnect, 1);
            row.Children.Add(disconnect);
            body.Children.Add(row);

            Content = MinenixPopupChrome.Shell(body);
        }
    }
}
