/*
 * Builds and shows a modal prompt that asks the user to confirm moving or copying a number of
 * items, with wording chosen by whether it is a move or a copy. When recurring items are involved
 * it adds a two-way switch that sets Scope to one occurrence or the whole series, and updates a
 * hint line below the switch to match. The Cancel and Run buttons set DialogResult, so a caller
 * using ShowDialog gets true or false back and then reads Scope.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace FamilyPlanner {
    public sealed class TransferConfirmWindow : Window {
        /// <summary>
        /// Read by the caller after the dialog closes. It stays Occurrence unless the user picks
        /// the second segment, and always when recurringCount is 0, because no switch is built
        /// then.
        /// </summary>
        internal RecurringScope Scope;

        /// <summary>
        /// Uses a recurringCount of 0, so no scope section is shown, and a moving of true, so the
        /// move wording is used.
        /// </summary>
        public TransferConfirmWindow(int count, string bodyKey) : this(count, bodyKey, 0, true) {
        }

        internal TransferConfirmWindow(int count, string bodyKey, int recurringCount, bool moving) : this(count, bodyKey, recurringCount, moving, null) {
        }

        /// <summary>
        /// The body text is formatted from bodyKey with count as the first argument and service, or
        /// an empty string when it is null, as the second.
        /// </summary>
        internal TransferConfirmWindow(int count, string bodyKey, int recurringCount, bool moving, string? seriesWarning, string? service = null) {
            Title = MinenixLocalization.T(moving ? "transfer.confirmTitle" : "transfer.confirmTitleCopy");
            Width = 430;
            // Width is fixed, but height follows the content, so the window grows when the scope
            // section is added.
            SizeToContent = SizeToContent.Height;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            WindowStyle = WindowStyle.None;
            // WPF only allows a transparent window when WindowStyle is None. Together with the
            // transparent background, only the content built below is drawn.
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            ResizeMode = ResizeMode.NoResize;

            var panel = new StackPanel { Margin = new Thickness(26, 20, 26, 18) };
            panel.Children.Add(new TextBlock {
                Text = MinenixLocalization.T(moving ? "transfer.confirmHeading" : "transfer.confirmHeadingCopy"),
                FontSize = 20,
                FontWeight = FontWeights.Bold,
                Foreground = Brush(MinenixPopupChrome.AccentInkColor)
            });
            panel.Children.Add(new TextBlock {
                Text = MinenixText.Words(MinenixLocalization.F(bodyKey, count, service ?? "")),
                TextWrapping = TextWrapping.Wrap,
                Foreground = Brush(MinenixPopupChrome.InkBodyColor),
                FontSize = 13,
                Margin = new Thickness(0, 11, 0, 14)
            });
            if (recurringCount > 0) {
                var scopePanel = new StackPanel { Margin = new Thickness(0, -2, 0, 16) };
                var scopeRow = new Grid();
                scopeRow.ColumnDefinitions.Add(new ColumnDefinition());
                // The question takes the star column and wraps, while the Auto column keeps the
                // switch at its own width on the right.
                scopeRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                scopeRow.Children.Add(new TextBlock {
                    Text = MinenixLocalization.F("transfer.recurringQuestion", recurringCount),
                    FontSize = 13,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = Brush(MinenixPopupChrome.InkBodyColor),
                    VerticalAlignment = VerticalAlignment.Center,
                    TextWrapping = TextWrapping.Wrap
                });
                var hint = new TextBlock {
                    FontSize = 12,
                    Foreground = Brush(MinenixPopupChrome.InkMutedColor),
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 8, 0, 0)
                };
                // Two segments, each 88 wide, with index 0 (the single occurrence) selected at the
                // start.
                var scope = new MinenixSegmentedSwitch(
                    new[] { MinenixLocalization.T("transfer.scopeOccurrence"), MinenixLocalization.T("transfer.scopeSeries") },
                    new double[] { 88, 88 }, 0, index => {
                        // Index 1 maps to Series and any other index maps to Occurrence.
                        Scope = index == 1 ? RecurringScope.Series : RecurringScope.Occurrence;
                        bool series = index == 1;
                        // The caller's warning replaces the series hint only when the series is
                        // chosen and the warning has visible text. For example, a null or blank
                        // seriesWarning shows the usual series hint in the muted colour.
                        bool showWarning = series && !String.IsNullOrWhiteSpace(seriesWarning);
                        hint.Text = MinenixText.Words(showWarning ? seriesWarning : MinenixLocalization.T(series ? "transfer.scopeSeriesHint" : "transfer.scopeOccurrenceHint"));
                        hint.Foreground = Brush(showWarning ? MinenixPopupChrome.WarningInkColor : MinenixPopupChrome.InkMutedColor);
                    });
                MinenixPopupChrome.StyleSegment(scope);
                scope.Margin = new Thickness(10, 0, 0, 0);
                Grid.SetColumn(scope, 1);
                scopeRow.Children.Add(scope);
                // Sets the starting hint to the occurrence text so it matches the initially
                // selected index 0.
                hint.Text = MinenixText.Words(MinenixLocalization.T("transfer.scopeOccurrenceHint"));
                scopePanel.Children.Add(scopeRow);
                scopePanel.Children.Add(hint);
                panel.Children.Add(new Border {
                    Child = scopePanel,
                    Background = Brush(MinenixPopupChrome.SupportSurfaceColor),
                    BorderBrush = Brush(MinenixPopupChrome.EdgeColor),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(10),
                    Padding = new Thickness(12, 10, 12, 0),
                    Margin = new Thickness(0, 0, 0, 14)
                });
            }
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition());
            var cancel = MinenixPopupChrome.RoleButton(MinenixLocalization.T("transfer.confirmCancel"),
                ButtonRole.Secondary, double.NaN, 40);
            cancel.Margin = new Thickness(0, 0, 5, 0);
            var run = MinenixPopupChrome.RoleButton(MinenixLocalization.T(moving ? "transfer.confirmRun" : "transfer.confirmRunCopy"),
                ButtonRole.Confirm, double.NaN, 40);
            run.Margin = new Thickness(5, 0, 0, 0);
            // Setting DialogResult on a window shown with ShowDialog closes it, and the value
            // becomes what ShowDialog returns.
            cancel.Click += (_, __) => { DialogResult = false; };
            run.Click += (_, __) => { DialogResult = true; };
            row.Children.Add(cancel);
            Grid.SetColumn(run, 1);
            row.Children.Add(run);
            panel.Children.Add(row);
            Content = MinenixPopupChrome.Shell(panel, header: null);
        }

        /// <summary>
        /// Parses the hex colour string and creates a new brush on each call.
        /// </summary>
        private static Brush Brush(string hex) {
            return new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        }
    }

    /// <summary>Occurrence must stay first: Scope keeps its default when the switch is not used.</summary>
    internal enum RecurringScope {
        Occurrence,
        Series
    }
}
