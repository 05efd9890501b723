using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace FamilyPlanner
{
    // Renders the fixed reference account list and moves provider buttons between connection and removal states.
    public sealed class CalendarAccountsWindow : Window
    {
        private static readonly string[] Services = new[]
        {
            "google", "microsoft",
            "naver", "icloud"
        };
        private readonly Dictionary<string, TextBlock> accountTexts = new Dictionary<string, TextBlock>();
        private readonly Dictionary<string, Button> buttons = new Dictionary<string, Button>();
        private readonly Dictionary<string, Button> brandButtons = new Dictionary<string, Button>();
        private readonly TextBlock status;
        private readonly Func<string, string> accountOf;
        private string busy;
        private bool cancelled;
        internal Func<string, bool, Task<bool>> Change;
        internal Action CancelConnect;

        public CalendarAccountsWindow(Func<string, string> accountOf)
        {
            this.accountOf = accountOf;
            Title = MinenixLocalization.T("accounts.title");
            Width = 540;
            SizeToContent = SizeToContent.Height;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = System.Windows.Media.Brushes.Transparent;
            ResizeMode = ResizeMode.NoResize;

            var body = new StackPanel();
            var header = MinenixPopupChrome.FeatureHeader(this, "card_cloud", MinenixLocalization.T("accounts.title"));
            header.Margin = new Thickness(22, 10, 10, 8);
            ((FrameworkElement)header.Children[header.Children.Count - 1]).Margin = new Thickness(11, 0, 0, 0);
            body.Children.Add(header);
            var content = new StackPanel { Margin = new Thickness(22, 8, 22, 18) };
            body.Children.Add(content);
            content.Children.Add(new TextBlock
            {
                Text = MinenixText.Words(MinenixLocalization.T("accounts.intro")), TextWrapping = TextWrapping.Wrap,
                Foreground = Brush(MinenixPopupChrome.InkMutedColor), Margin = new Thickness(0, 3, 0, 10)
            });

            var rows = new StackPanel();
            Grid.SetIsSharedSizeScope(rows, true);
            foreach (string service in Services)
            {
                rows.Children.Add(Row(service));
            }
            content.Children.Add(new Border
            {
                Background = Brush(MinenixPopupChrome.ContentSurfaceColor),
                BorderBrush = Brush(MinenixPopupChrome.EdgeColor),
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12),
                Padding = new Thickness(12, 4, 12, 4), Child = rows
            });
            status = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap, FontSize = 11.5, Margin = new Thickness(2, 8, 0, 0),
                Visibility = Visibility.Collapsed
            };
            content.Children.Add(status);

            var close = MinenixPopupChrome.RoleButton(MinenixLocalization.T("accounts.close"),
                ButtonRole.Secondary, double.NaN, 40);
            close.Margin = new Thickness(0, 12, 0, 0);
            close.Click += delegate { Close(); };
            content.Children.Add(close);
            Content = MinenixPopupChrome.Shell(body);
            Closing += delegate(object sender, System.ComponentModel.CancelEventArgs e)
            {
                if (busy != null && !CalDavAccounts.IsKind(busy) && CancelConnect != null)
                {
                    CancelConnect();
                }
            };
            Paint();
        }

        private FrameworkElement Row(string service)
        {
            var row = new Grid { MinHeight = 48 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, SharedSizeGroup = "accountButton" });

            var identity = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            var mark = ServiceMarks.Mark(service, MinenixPopupChrome.Skin.IsDark, 18);
            mark.Margin = new Thickness(0, 0, 9, 0);
            identity.Children.Add(mark);
            identity.Children.Add(new TextBlock
            {
                Text = RowName(service), FontSize = 13, FontWeight = FontWeights.SemiBold,
                Foreground = Brush(MinenixPopupChrome.InkTitleColor),
                VerticalAlignment = VerticalAlignment.Center
            });
            row.Children.Add(identity);

            var account = new TextBlock
            {
                FontSize = 12, Foreground = Brush(MinenixPopupChrome.InkMutedColor),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right,
                TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(12, 0, 10, 0)
            };
            Grid.SetColumn(account, 1);
            row.Children.Add(account);

            var button = MinenixPopupChrome.RoleButton("", ButtonRole.Secondary, double.NaN, 34);
            button.VerticalAlignment = VerticalAlignment.Center;
            button.HorizontalAlignment = HorizontalAlignment.Stretch;
            button.Click += async delegate { await Act(service); };
            Grid.SetColumn(button, 2);
            row.Children.Add(button);
            accountTexts[service] = account;
            buttons[service] = button;

            Button brand = null;
            if (service == "google")
            {
                brand = GoogleSignInButton.Create(MinenixLocalization.T("google.continue"),
                    async delegate { await Act(service); }, false);
            }
            else if (service == "microsoft")
            {
                brand = MicrosoftSignInButton.Create(MinenixLocalization.T("microsoft.signIn"),
                    async delegate { await Act(service); }, false);
            }
            else if (service == "naver")
            {
                brand = ServiceConnectButton.Create(service, MinenixLocalization.T("accounts.naverConnect"),
                    async delegate { await Act(service); });
            }
            else if (service == "icloud")
            {
                brand = ServiceConnectButton.Create(service, MinenixLocalization.T("accounts.icloudConnect"),
                    async delegate { await Act(service); });
            }
            if (brand != null)
            {
                brand.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetColumn(brand, 2);
                row.Children.Add(brand);
                brandButtons[service] = brand;
            }

            return new Border
            {
                Child = row, BorderBrush = Brush(MinenixPopupChrome.EdgeColor),
                BorderThickness = new Thickness(0, 0, 0, service == "icloud" ? 0 : 1)
            };
        }

        private static string RowName(string service)
        {
            return ExternalCalendar.ServiceName(service);
        }

        private async Task Act(string service)
        {
            if (busy == service && !CalDavAccounts.IsKind(service))
            {
                cancelled = true;
                if (CancelConnect != null) CancelConnect();
                return;
            }
            if (busy != null || Change == null) return;
            bool connect = string.IsNullOrWhiteSpace(accountOf(service));
            Window confirm = null;
            if (!connect) confirm = CalDavAccounts.IsKind(service)
                ? new CalDavDisconnectWindow(service) as Window : new GoogleLogoutConfirmWindow(service);
            else if (CalDavAccounts.IsKind(service)) confirm = new CalDavLoginWindow(service);
            if (confirm != null)
            {
                confirm.Owner = this;
                if (confirm.ShowDialog() != true) return;
            }
            busy = service; cancelled = false;
            Say(MinenixLocalization.T(connect ? (CalDavAccounts.IsKind(service) ? "accounts.syncing"
                : "accounts.waitBrowser") : "accounts.signingOut"), MinenixPopupChrome.InkMutedColor);
            Paint();
            bool ok;
            try { ok = await Change(service, connect); }
            catch (Exception error) { ErrorLog.Write("Change calendar account", error); ok = false; }
            finally { busy = null; }
            if (!IsLoaded) return;
            if (!ok && cancelled) Say(MinenixLocalization.T("accounts.cancelled"), MinenixPopupChrome.InkMutedColor);
            else if (ok) Say(MinenixLocalization.F(connect ? "accounts.connected" : "accounts.disconnected",
                RowName(service)), MinenixPopupChrome.SuccessInkColor);
            else Say(MinenixLocalization.F(connect ? "accounts.connectFailed" : "accounts.disconnectFailed",
                RowName(service)), MinenixPopupChrome.DangerInkColor);
            Paint();
        }

        private void Say(string text, string color)
        {
            status.Text = text; status.Foreground = Brush(color);
            status.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
        }

        private void Paint()
        {
            foreach (string service in Services)
            {
                string account = accountOf(service);
                bool connected = !string.IsNullOrWhiteSpace(account);
                accountTexts[service].Text = connected ? account : "";
                accountTexts[service].ToolTip = connected ? account : null;
                var button = buttons[service];
                bool cancel = busy == service && !CalDavAccounts.IsKind(service);
                button.Content = MinenixLocalization.T(cancel ? "accounts.cancel"
                    : connected ? "accounts.signOut" : "accounts.signIn");
                button.IsEnabled = busy == null || cancel;
                button.Opacity = button.IsEnabled ? 1 : 0.45;
                Button brand;
                if (brandButtons.TryGetValue(service, out brand))
                {
                    bool show = !connected && !cancel;
                    brand.Visibility = show ? Visibility.Visible : Visibility.Hidden;
                    button.Visibility = show ? Visibility.Hidden : Visibility.Visible;
                    brand.IsEnabled = busy == null;
                    brand.Opacity = brand.IsEnabled ? 1 : 0.45;
                }
            }
        }

        private static System.Windows.Media.Brush Brush(string hex)
        {
            return new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));
        }
    }
}
