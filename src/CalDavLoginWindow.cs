/*
 * Builds, in code, a borderless modal dialog that asks for a user name and an app password for one
 * account kind, then connects that account through CalDavSync.ConnectAsync. The server address is
 * never typed: it comes from CalDavAccounts.PresetServer for the kind passed to the constructor.
 * On success the dialog closes with DialogResult true, and CalendarCount holds the number
 * ConnectAsync returned. On failure it stays open, shows a localized message chosen from the kind
 * of error, and re-enables the connect button.
 */
using System;
using System.ComponentModel;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Interop;

namespace FamilyPlanner {
    // A dialog for one account card: the server comes with the account kind,
    // the user gives only the login.
    public sealed class CalDavLoginWindow : Window {
        /// <summary>
        /// Selects the preset server, the title, the note and, for "icloud", the user label and the
        /// login and forbidden messages.
        /// </summary>
        private readonly string kind;
        /// <summary>
        /// Kept as a field so Connect can disable it and change its caption while the request runs.
        /// </summary>
        private readonly Button connect;

        /// <summary>
        /// Stays zero unless a connect attempt succeeds.
        /// </summary>
        public int CalendarCount { get; private set; }

        private readonly TextBox user = new TextBox { Height = 28, FontSize = 12.5 };
        private readonly PasswordBox password = new PasswordBox {
            Height = 28, FontSize = 12.5, Padding = new Thickness(7, 0, 7, 0),
            VerticalContentAlignment = VerticalAlignment.Center
        };
        /// <summary>
        /// Hidden until Show puts a message in it. Each new attempt hides it again.
        /// </summary>
        private readonly TextBlock error = new TextBlock {
            TextWrapping = TextWrapping.Wrap, FontSize = 11.5, Visibility = Visibility.Collapsed,
            Margin = new Thickness(1, 2, 0, 8)
        };

        /// <summary>
        /// Builds the whole layout in code. The title doubles as the header text, so the title must
        /// be set before the header is created.
        /// </summary>
        public CalDavLoginWindow(string kind) {
            this.kind = kind;
            string name = CalDavAccounts.DisplayName(kind);
            Title = MinenixLocalization.F("caldav.loginTitle", new object[] { name });
            Width = 400;
            SizeToContent = SizeToContent.Height;
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            var body = new StackPanel { Margin = MinenixPopupChrome.HeaderBodyMargin };
            body.Children.Add(MinenixPopupChrome.Header(this, Title, MinenixPopupChrome.AccentInkColor));
            body.Children.Add(new TextBlock {
                Text = MinenixText.Words(CalDavAccounts.LoginNote(kind)),
                TextWrapping = TextWrapping.Wrap,
                FontSize = 12,
                Foreground = MinenixPopupChrome.Brush(MinenixPopupChrome.InkMutedColor),
                Margin = new Thickness(1, 0, 0, 12)
            });

            // The same TextBox gets a different label for the "icloud" kind.
            AddField(body, kind == "icloud" ? "caldav.appleId" : "caldav.user", user);
            UiRound.StyleTextBox(user, 8);

            // The PasswordBox is styled by hand, since UiRound.StyleTextBox takes a TextBox.
            password.Background = MinenixPopupChrome.Brush(MinenixPopupChrome.FieldSurfaceColor);
            password.Foreground = MinenixPopupChrome.Brush(MinenixPopupChrome.InkBodyColor);
            password.BorderBrush = MinenixPopupChrome.Brush(MinenixPopupChrome.AccentBorderColor);
            // Uses the text color for the caret so it stays visible on the field surface.
            password.CaretBrush = password.Foreground;
            AddField(body, "caldav.appPassword", password);

            error.Foreground = MinenixPopupChrome.Brush(MinenixPopupChrome.DangerInkColor);
            body.Children.Add(error);

            var buttons = new Grid();
            buttons.ColumnDefinitions.Add(new ColumnDefinition());
            buttons.ColumnDefinitions.Add(new ColumnDefinition());

            Button cancel = MinenixPopupChrome.RoleButton(MinenixLocalization.T("gaccount.cancel"), ButtonRole.Secondary, 173, 40);
            cancel.Margin = new Thickness(0, 0, 5, 0);
            // Setting DialogResult closes a dialog shown modally and reports false to the caller.
            cancel.Click += (s, e) => { DialogResult = false; };
            buttons.Children.Add(cancel);

            connect = MinenixPopupChrome.RoleButton(MinenixLocalization.T("caldav.connect"), ButtonRole.Confirm, 173, 40);
            connect.Margin = new Thickness(5, 0, 0, 0);
            connect.Click += (s, e) => { Connect(); };
            Grid.SetColumn(connect, 1);
            buttons.Children.Add(connect);

            body.Children.Add(buttons);
            Content = MinenixPopupChrome.Shell(body, null);
            // Puts the focus in the user field once the window opens.
            MinenixPopupChrome.FocusOnOpen(this, () => { user.Focus(); });
        }

        /// <summary>
        /// Adds a bold localized label and then the input, with spacing before the next field.
        /// </summary>
        private static void AddField(Panel root, string labelKey, Control input) {
            root.Children.Add(new TextBlock {
                Text = MinenixLocalization.T(labelKey),
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = MinenixPopupChrome.Brush(MinenixPopupChrome.InkBodyColor),
                Margin = new Thickness(1, 0, 0, 4)
            });
            input.Margin = new Thickness(0, 0, 0, 10);
            root.Children.Add(input);
        }

        /// <summary>
        /// This is async void because it runs as a click handler, so every failure has to be caught
        /// inside the method.
        /// </summary>
        private async void Connect() {
            string server = CalDavAccounts.PresetServer(kind);
            // The user name must have non-space text, but the password only needs to be non-empty.
            // A password made only of spaces is therefore passed through.
            if (string.IsNullOrWhiteSpace(user.Text) || string.IsNullOrEmpty(password.Password)) {
                Show("caldav.needBoth", null);
                return;
            }
            // Disabling the button keeps a second click from starting a parallel connect while
            // this one is awaited.
            connect.IsEnabled = false;
            error.Visibility = Visibility.Collapsed;
            connect.Content = MinenixLocalization.T("caldav.connecting");
            try {
                // On success, setting DialogResult closes the window, so the button is never
                // re-enabled on this path.
                CalendarCount = await CalDavSync.ConnectAsync(kind, server, user.Text, password.Password);
                DialogResult = true;
            } catch (Exception failure) {
                ErrorLog.Write("Connect CalDAV account", failure, null);
                // The message of an InvalidOperationException is shown as it is. Every other
                // failure is mapped to a localized key through FailureKind.
                if (failure is InvalidOperationException) {
                    Show(null, failure.Message);
                } else {
                    // For example, a 401 from a non-"icloud" kind gives "login", and so the
                    // message key "caldav.badLogin".
                    string failureKind = CalDavClient.FailureKind(failure);
                    bool icloud = kind == "icloud";
                    string key;
                    if (failureKind == "login") key = icloud ? "caldav.badLoginICloud" : "caldav.badLogin";
                    else if (failureKind == "forbidden") key = icloud ? "caldav.forbiddenICloud" : "caldav.forbidden";
                    else if (failureKind == "proxy") key = "caldav.proxyBlocked";
                    else if (failureKind == "tls") key = "caldav.tlsBlocked";
                    else if (failureKind == "unreachable") key = "caldav.unreachable";
                    else key = "caldav.connectFailed";
                    Show(key, null);
                }
                // Restores the button so the user can correct the input and try again.
                connect.IsEnabled = true;
                connect.Content = MinenixLocalization.T("caldav.connect");
            }
        }

        /// <summary>
        /// Given text wins over the key. Otherwise the key is looked up through
        /// MinenixLocalization.
        /// </summary>
        private void Show(string key, string text = null) {
            error.Text = text ?? MinenixLocalization.T(key);
            error.Visibility = Visibility.Visible;
        }
    }
}
