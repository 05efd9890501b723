/*
 * Two borderless, transparent popups built entirely in code, each wrapping a StackPanel in
 * MinenixPopupChrome.Shell. RepeatScopeWindow picks its title, question and choice buttons from a
 * mode string. Each choice stores its scope string in Scope and sets DialogResult, so it must be
 * opened with ShowDialog; the caller reads Scope only after a true result. RestartConfirmWindow
 * sets RestartNow and then calls Close, so the caller reads RestartNow once the window has closed.
 */
using System.Windows;

namespace FamilyPlanner
{
    /// Asks whether to act on every occurrence of a repeating item.
    public class RepeatScopeWindow : Window
    {
        /// <summary>
        /// Stays "single" when the dialog is cancelled or closed, so check DialogResult before
        /// trusting it. A choice button sets it to "single" or "all", or "future" in delete mode.
        /// </summary>
        public string Scope = "single";
        /// <summary>
        /// With no mode given, the dialog asks about a deletion.
        /// </summary>
        public RepeatScopeWindow(PlannerItem item) : this(item, "delete") { }
        /// <summary>
        /// true maps to "move" and false to "delete"; this overload can never ask about an edit.
        /// </summary>
        public RepeatScopeWindow(PlannerItem item, bool moving) : this(item, moving ? "move" : "delete") { }
        /// <summary>
        /// Modes are compared exactly: only "move" and "edit" are recognised, and any other string,
        /// such as "Edit" or "remove", gets the delete layout.
        /// </summary>
        public RepeatScopeWindow(PlannerItem item, string mode)
        {
            // "move" asks where one dragged occurrence goes; "edit" asks the same question
            // about changes made from the edit dialog.
            bool moving = mode == "move";
            bool editing = mode == "edit";
            // The same key feeds both the window Title and the bold heading, so the two always
            // match.
            var titleKey = moving ? "repeat.moveTitle" : editing ? "repeat.editTitle" : "repeat.title";
            var askKey = moving ? "repeat.moveAsk" : editing ? "repeat.editAsk" : "repeat.ask";
            Title = MinenixLocalization.T(titleKey); Width = 390; SizeToContent = SizeToContent.Height;
            WindowStyle = WindowStyle.None; AllowsTransparency = true; Background = System.Windows.Media.Brushes.Transparent;
            ResizeMode = ResizeMode.NoResize; WindowStartupLocation = WindowStartupLocation.CenterOwner;
            var panel = new System.Windows.Controls.StackPanel { Margin = new Thickness(24, 21, 24, 22) };
            panel.Children.Add(new System.Windows.Controls.TextBlock { Text = MinenixLocalization.T(titleKey), FontSize = 20, FontWeight = FontWeights.Bold, Foreground = Brush(MinenixPopupChrome.InkTitleColor) });
            panel.Children.Add(new System.Windows.Controls.TextBlock { Text = MinenixText.Words(MinenixLocalization.F(askKey, item.Title)), FontSize = 12, Foreground = Brush(MinenixPopupChrome.InkMutedColor), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 7, 0, 17) });
            // Move and edit offer two choices, single and all. Only the delete layout adds
            // "future" between them, drawn in the warning colours, while "all" always uses the
            // danger colours.
            if (moving) { AddChoice(panel, MinenixLocalization.T("repeat.single"), MinenixLocalization.T("repeat.moveSingleDetail"), "single", MinenixPopupChrome.AccentSurfaceColor, MinenixPopupChrome.AccentInkColor); AddChoice(panel, MinenixLocalization.T("repeat.moveAll"), MinenixLocalization.T("repeat.moveAllDetail"), "all", MinenixPopupChrome.DangerSurfaceColor, MinenixPopupChrome.DangerInkColor); }
            else if (editing) { AddChoice(panel, MinenixLocalization.T("repeat.single"), MinenixLocalization.T("repeat.editSingleDetail"), "single", MinenixPopupChrome.AccentSurfaceColor, MinenixPopupChrome.AccentInkColor); AddChoice(panel, MinenixLocalization.T("repeat.editAll"), MinenixLocalization.T("repeat.editAllDetail"), "all", MinenixPopupChrome.DangerSurfaceColor, MinenixPopupChrome.DangerInkColor); }
            else { AddChoice(panel, MinenixLocalization.T("repeat.single"), MinenixLocalization.T("repeat.singleDetail"), "single", MinenixPopupChrome.AccentSurfaceColor, MinenixPopupChrome.AccentInkColor); AddChoice(panel, MinenixLocalization.T("repeat.future"), MinenixLocalization.T("repeat.futureDetail"), "future", MinenixPopupChrome.WarningSurfaceColor, MinenixPopupChrome.WarningInkColor); AddChoice(panel, MinenixLocalization.T("repeat.all"), MinenixLocalization.T("repeat.allDetail"), "all", MinenixPopupChrome.DangerSurfaceColor, MinenixPopupChrome.DangerInkColor); }
            var cancel = MinenixPopupChrome.RoleButton(MinenixLocalization.T("repeat.cancel"), ButtonRole.Secondary, double.NaN, 40); cancel.Margin = new Thickness(0, 8, 0, 0);
            // Setting DialogResult to false closes a dialog opened with ShowDialog and leaves
            // Scope unchanged.
            cancel.Click += (_, __) => DialogResult = false; panel.Children.Add(cancel); Content = MinenixPopupChrome.Shell(panel);
        }
        void AddChoice(System.Windows.Controls.Panel panel, string title, string description, string scope, string background, string foreground)
        {
            var content = new System.Windows.Controls.StackPanel();
            content.Children.Add(new System.Windows.Controls.TextBlock { Text = title, FontWeight = FontWeights.Bold, FontSize = 14, Foreground = Brush(foreground) });
            content.Children.Add(new System.Windows.Controls.TextBlock { Text = description, FontSize = 11, Foreground = Brush(MinenixPopupChrome.InkMutedColor), Margin = new Thickness(0, 3, 0, 0) });
            var b = new System.Windows.Controls.Button { Content = content, HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left, Padding = new Thickness(14, 10, 14, 10), Margin = new Thickness(0, 0, 0, 8), Background = Brush(background), BorderBrush = Brush(foreground), BorderThickness = new Thickness(1), Cursor = System.Windows.Input.Cursors.Hand };
            // Each button's lambda captures its own scope argument. Setting DialogResult to true
            // ends ShowDialog with a true result, and WPF throws InvalidOperationException if the
            // window was opened with Show instead.
            b.Click += (_, __) => { Scope = scope; DialogResult = true; };
            panel.Children.Add(b);
        }
        /// <summary>
        /// Parses the colour string on every call, so each element gets its own new brush; a string
        /// that ColorConverter cannot parse throws here while the window is being built.
        /// </summary>
        static System.Windows.Media.Brush Brush(string value) => new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(value));
    }
    /// Popup shown when settings change and the program must be restarted to apply them.
    /// RestartNow is true when the user asked to restart now; closing leaves it false.
    public class RestartConfirmWindow : Window
    {
        /// <summary>
        /// Stays false unless the restart button is clicked; any other way of closing leaves it
        /// false.
        /// </summary>
        public bool RestartNow = false;
        public RestartConfirmWindow()
        {
            Title = MinenixLocalization.T("restart.title"); Width = 440; SizeToContent = SizeToContent.Height;
            WindowStartupLocation = WindowStartupLocation.CenterOwner; WindowStyle = WindowStyle.None;
            AllowsTransparency = true; Background = System.Windows.Media.Brushes.Transparent; ResizeMode = ResizeMode.NoResize;
            var panel = new System.Windows.Controls.StackPanel { Margin = new Thickness(26, 22, 26, 22) };
            panel.Children.Add(new System.Windows.Controls.TextBlock { Text = MinenixText.Words(MinenixLocalization.T("restart.ask")), FontSize = 20, FontWeight = FontWeights.Bold, Foreground = Brush(MinenixPopupChrome.InkBodyColor), TextWrapping = TextWrapping.Wrap });
            panel.Children.Add(new System.Windows.Controls.TextBlock { Text = MinenixText.Words(MinenixLocalization.T("restart.note")), TextWrapping = TextWrapping.Wrap, Foreground = Brush(MinenixPopupChrome.InkMutedColor), FontSize = 12, Margin = new Thickness(0, 10, 0, 18) });
            var buttons = new System.Windows.Controls.Grid();
            buttons.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition());
            buttons.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition());
            var later = MinenixPopupChrome.RoleButton(MinenixLocalization.T("restart.later"), ButtonRole.Secondary, double.NaN, 40);
            later.Margin = new Thickness(0, 0, 5, 0);
            // Uses Close rather than DialogResult, so the window works whether it is opened with
            // Show or ShowDialog.
            later.Click += (_, __) => { RestartNow = false; Close(); };
            buttons.Children.Add(later);
            var restartButton = MinenixPopupChrome.RoleButton(MinenixLocalization.T("restart.now"), ButtonRole.Confirm, double.NaN, 40);
            restartButton.Margin = new Thickness(5, 0, 0, 0);
            restartButton.Click += (_, __) => { RestartNow = true; Close(); };
            // The later button stays in column 0 by default. The two equal star columns split the
            // width evenly, and the two 5-pixel inner margins leave a 10-pixel gap between the
            // buttons.
            System.Windows.Controls.Grid.SetColumn(restartButton, 1);
            buttons.Children.Add(restartButton);
            panel.Children.Add(buttons);
            Content = MinenixPopupChrome.Shell(panel);
        }
        static System.Windows.Media.Brush Brush(string hex) => new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));
    }
}
