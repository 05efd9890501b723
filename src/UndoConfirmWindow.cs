/*
 * Builds three borderless dialogs in code, each a vertical stack of text above buttons wrapped by
 * MinenixPopupChrome.Shell. The buttons set DialogResult: false for cancel, and true for confirm
 * or close. In WPF this ends a dialog opened with ShowDialog, so callers read the choice from its
 * return value. All three size their height to the content at a fixed width and open centred on
 * their owner.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace FamilyPlanner
{
    /// <summary>
    /// Asks for confirmation before a restore, showing the given message between a header and a
    /// cancel/restore pair; the restore button sets DialogResult to true and cancel sets it to
    /// false.
    /// </summary>
    internal sealed class UndoConfirmWindow : Window
    {
        public UndoConfirmWindow(string message)
        {
            Title = MinenixLocalization.T("undo.confirmTitle");
            Width = 410;
            SizeToContent = SizeToContent.Height;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // WPF allows AllowsTransparency = true only with WindowStyle.None and throws
            // otherwise; the transparent background leaves all visible drawing to the content
            // built below.
            WindowStyle = WindowStyle.None; AllowsTransparency = true; Background = Brushes.Transparent;
            ResizeMode = ResizeMode.NoResize;
            StackPanel root = new StackPanel { Margin = MinenixPopupChrome.HeaderBodyMargin };
            root.Children.Add(MinenixPopupChrome.Header(this, MinenixLocalization.T("undo.header"), "#4338CA"));
            root.Children.Add(new TextBlock { Text = MinenixText.Words(message), TextWrapping = TextWrapping.Wrap,
                Foreground = MinenixPopupChrome.Brush("#475569"), FontSize = 13, Margin = new Thickness(0, 11, 0, 14) });
            // Two star columns split the width evenly; each button's 5-unit inner margin leaves a
            // 10-unit gap between them.
            Grid buttons = new Grid();
            buttons.ColumnDefinitions.Add(new ColumnDefinition());
            buttons.ColumnDefinitions.Add(new ColumnDefinition());
            var cancelButton = MinenixPopupChrome.RoleButton(MinenixLocalization.T("undo.cancel"), ButtonRole.Secondary, double.NaN, 40);
            cancelButton.Margin = new Thickness(0, 0, 5, 0);
            cancelButton.Click += (a, b) => DialogResult = false; buttons.Children.Add(cancelButton);
            var okButton = MinenixPopupChrome.RoleButton(MinenixLocalization.T("undo.restore"), ButtonRole.Confirm, double.NaN, 40);
            okButton.Margin = new Thickness(5, 0, 0, 0);
            okButton.Click += (a, b) => DialogResult = true; Grid.SetColumn(okButton, 1); buttons.Children.Add(okButton);
            root.Children.Add(buttons);
            Content = MinenixPopupChrome.Shell(root, null);
        }
    }
    /// <summary>
    /// Confirms deleting count items. googleCount and services matter only when googleCount is
    /// above zero; then they fill an extra warning line.
    /// </summary>
    public sealed class ManageDeleteConfirmWindow : Window
    {
        public ManageDeleteConfirmWindow(int count, int googleCount, string services)
        {
            Title = MinenixLocalization.T("manage.confirmTitle");
            Width = 430;
            SizeToContent = SizeToContent.Height;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            ResizeMode = ResizeMode.NoResize;
            StackPanel root = new StackPanel { Margin = new Thickness(26, 20, 26, 18) };
            root.Children.Add(new TextBlock { Text = MinenixLocalization.T("manage.confirmHeading"), FontSize = 20,
                FontWeight = FontWeights.Bold, Foreground = Brush(MinenixPopupChrome.DangerInkColor) });
            // The bottom margin keeps a 14-unit gap above the buttons either way. With googleCount
            // 0 the body takes the 14 itself; with googleCount 3 the body takes 6 and the warning
            // line below adds the 14.
            root.Children.Add(new TextBlock { Text = MinenixText.Words(MinenixLocalization.F("manage.confirmBody", count)),
                TextWrapping = TextWrapping.Wrap, Foreground = Brush(MinenixPopupChrome.InkBodyColor),
                FontSize = 13, Margin = new Thickness(0, 11, 0, googleCount > 0 ? 6 : 14) });
            if (googleCount > 0) root.Children.Add(new TextBlock { Text = MinenixText.Words(MinenixLocalization.F("manage.confirmGoogle", googleCount, services)),
                TextWrapping = TextWrapping.Wrap, Foreground = Brush(MinenixPopupChrome.WarningInkColor),
                FontSize = 12, Margin = new Thickness(0, 0, 0, 14) });
            Grid buttons = new Grid();
            buttons.ColumnDefinitions.Add(new ColumnDefinition()); buttons.ColumnDefinitions.Add(new ColumnDefinition());
            var cancelButton = MinenixPopupChrome.RoleButton(MinenixLocalization.T("manage.confirmCancel"), ButtonRole.Secondary, double.NaN, 40);
            cancelButton.Margin = new Thickness(0, 0, 5, 0);
            var deleteButton = MinenixPopupChrome.RoleButton(MinenixLocalization.T("manage.confirmRun"), ButtonRole.DangerConfirm, double.NaN, 40);
            deleteButton.Margin = new Thickness(5, 0, 0, 0);
            // Cancel sets false and delete sets true, so a caller proceeds only on a true result.
            cancelButton.Click += (a, b) => DialogResult = false;
            deleteButton.Click += (a, b) => DialogResult = true;
            buttons.Children.Add(cancelButton); Grid.SetColumn(deleteButton, 1); buttons.Children.Add(deleteButton); root.Children.Add(buttons);
            Content = MinenixPopupChrome.Shell(root, null);
        }
        /// <summary>
        /// Parses a colour string such as "#475569" through ColorConverter; a string it cannot
        /// parse throws, and the exception surfaces from the constructor.
        /// </summary>
        static Brush Brush(string hex)
        {
            return new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));
        }
    }
    /// <summary>
    /// Reports an outcome with a single close button. failed switches the heading from the accent
    /// colour to the danger colour. The warning line appears only when warning has non-whitespace
    /// text.
    /// </summary>
    public sealed class ManageResultWindow : Window
    {
        public ManageResultWindow(string heading, string body, string warning, bool failed)
        {
            Title = heading; Width = 430; SizeToContent = SizeToContent.Height;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            WindowStyle = WindowStyle.None; AllowsTransparency = true; Background = Brushes.Transparent; ResizeMode = ResizeMode.NoResize;
            StackPanel root = new StackPanel { Margin = new Thickness(26, 20, 26, 18) };
            root.Children.Add(new TextBlock { Text = heading, FontSize = 19, FontWeight = FontWeights.Bold,
                Foreground = Brush(failed ? MinenixPopupChrome.DangerInkColor : MinenixPopupChrome.AccentInkColor) });
            root.Children.Add(new TextBlock { Text = MinenixText.Words(body), TextWrapping = TextWrapping.Wrap,
                Foreground = Brush(MinenixPopupChrome.InkBodyColor), FontSize = 13, Margin = new Thickness(0, 11, 0, 0) });
            if (!string.IsNullOrWhiteSpace(warning)) root.Children.Add(new TextBlock { Text = MinenixText.Words(warning), TextWrapping = TextWrapping.Wrap,
                Foreground = Brush(MinenixPopupChrome.InkMutedColor), FontSize = 12, Margin = new Thickness(0, 7, 0, 0) });
            var ok = MinenixPopupChrome.RoleButton(MinenixLocalization.T("manage.resultClose"), ButtonRole.Confirm, double.NaN, 40);
            ok.Margin = new Thickness(0, 15, 0, 0);
            // The close button sets true whether failed or not, so the result value carries no
            // success information.
            ok.Click += (a, b) => DialogResult = true; root.Children.Add(ok);
            Content = MinenixPopupChrome.Shell(root, null);
            // Focus is deferred to Loaded because the button is not yet shown while the
            // constructor runs. Once loaded, keyboard input goes to it without a click.
            Loaded += (a, b) => ok.Focus();
        }
        static Brush Brush(string hex)
        {
            return new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));
        }
    }
}
