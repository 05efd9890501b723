/*
 * Builds a small borderless sign-out confirmation dialog for the service it is given: a header, a
 * question, a muted note and a row with Cancel and Sign out buttons. Every text is taken from the
 * catalog and passed through ExternalCalendar.BrandFor with the service, so one set of keys serves
 * each service. The buttons only set DialogResult, which closes a window opened with ShowDialog
 * and becomes its return value. The caller must therefore open it with ShowDialog and act on the
 * result itself.
 */
using System.Windows;
using System.Windows.Controls;

namespace FamilyPlanner
{
    /// <summary>
    /// Confirms signing out of Google or Microsoft (the wording is rebranded per service). It only
    /// confirms: the opener signs out when ShowDialog returns true.
    /// </summary>
    public sealed class GoogleLogoutConfirmWindow : Window
    {
        public GoogleLogoutConfirmWindow(string service)
        {
            // The same catalog key is rebranded per service, so the title matches whichever
            // account is being signed out.
            Title = ExternalCalendar.BrandFor(service, MinenixLocalization.T("gaccount.signOutTitle"));
            Width = 390;
            // The width is fixed at 390 and only the height follows the content, so longer
            // translated text wraps rather than widening the dialog.
            SizeToContent = SizeToContent.Height;
            WindowStyle = WindowStyle.None;
            // In WPF, AllowsTransparency requires WindowStyle None, so these two settings go
            // together; the visible frame comes from MinenixPopupChrome.Shell.
            AllowsTransparency = true;
            Background = System.Windows.Media.Brushes.Transparent;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            var body = new StackPanel { Margin = MinenixPopupChrome.HeaderBodyMargin };
            body.Children.Add(MinenixPopupChrome.Header(this, ExternalCalendar.BrandFor(service, MinenixLocalization.T("gaccount.signOutHeader")), MinenixPopupChrome.AccentInkColor));
            body.Children.Add(new TextBlock
            {
                Text = MinenixText.Words(ExternalCalendar.BrandFor(service, MinenixLocalization.T("gaccount.signOutAsk"))),
                TextWrapping = TextWrapping.Wrap,
                Foreground = MinenixPopupChrome.Brush(MinenixPopupChrome.InkBodyColor)
            });
            body.Children.Add(new TextBlock
            {
                Text = MinenixText.Words(ExternalCalendar.BrandFor(service, MinenixLocalization.T("gaccount.signOutNote"))),
                TextWrapping = TextWrapping.Wrap,
                Foreground = MinenixPopupChrome.Brush(MinenixPopupChrome.InkMutedColor),
                Margin = new Thickness(1, 4, 0, 14)
            });

            // The two default columns share the width equally, and the 5-unit inner margins on
            // each button leave a 10-unit gap between them.
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition());
            var cancel = MinenixPopupChrome.RoleButton(MinenixLocalization.T("gaccount.cancel"),
                ButtonRole.Secondary, 158, 40);
            cancel.Margin = new Thickness(0, 0, 5, 0);
            // False and true both close the dialog; only true tells the opener to sign out.
            cancel.Click += delegate { DialogResult = false; };
            row.Children.Add(cancel);

            var signOut = MinenixPopupChrome.RoleButton(MinenixLocalization.T("gaccount.signOut"),
                ButtonRole.DangerConfirm, 158, 40);
            signOut.Margin = new Thickness(5, 0, 0, 0);
            signOut.Click += delegate { DialogResult = true; };
            // Cancel stays in the default column 0, so Sign out sits on the right.
            Grid.SetColumn(signOut, 1);
            row.Children.Add(signOut);
            body.Children.Add(row);

            Content = MinenixPopupChrome.Shell(body);
        }
    }
}
