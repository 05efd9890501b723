using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace FamilyPlanner
{
    internal enum ButtonRole
    {
        Secondary,
        Confirm,
        Danger,
        DangerConfirm,
        Ghost
    }

    /// <summary>
    /// The frame, header, buttons and colours every dialog builds itself from. Colours are read
    /// from Skin when a window is built, so a theme change shows in windows opened afterwards.
    /// </summary>
    internal static class MinenixPopupChrome
    {
        /// <summary>The start sets this once from the saved theme, before the first window.</summary>
        internal static MinenixPopupPalette Skin = MinenixPopupPalette.Light;

        internal static string InkTitleColor { get { return Skin.InkTitle; } }
        internal static string InkBodyColor { get { return Skin.InkBody; } }
        internal static string InkMutedColor { get { return Skin.InkMuted; } }
        internal static string DescriptionColor { get { return Skin.Description; } }
        internal static string EdgeColor { get { return Skin.Edge; } }
        internal static string FieldSurfaceColor { get { return Skin.Field; } }
        internal static string ContentSurfaceColor { get { return Skin.Sheet; } }
        // The palette's support-tool fill: a tinted inset box.
        internal static string SupportSurfaceColor { get { return Skin.ToolRole[0]; } }
        internal static string AccentColor { get { return Skin.Accent; } }
        internal static string AccentInkColor { get { return Skin.AccentInk; } }
        internal static string AccentSurfaceColor { get { return Skin.AccentSurface; } }
        internal static string AccentBorderColor { get { return Skin.AccentBorder; } }
        internal static string DangerInkColor { get { return Skin.DangerInk; } }
        internal static string DangerSurfaceColor { get { return Skin.DangerSurface; } }
        internal static string SuccessInkColor { get { return Skin.SuccessInk; } }
        internal static string SuccessSurfaceColor { get { return Skin.SuccessSurface; } }
        internal static string WarningInkColor { get { return Skin.WarningInk; } }
        internal static string WarningSurfaceColor { get { return Skin.WarningSurface; } }
        internal static string ImportantInkColor { get { return Skin.ImportantInk; } }
        internal static string ImportantSurfaceColor { get { return Skin.ImportantSurface; } }
        internal static string SelectionSurfaceColor { get { return Skin.SelectionChip[0]; } }
        internal static string SelectionTextColor { get { return Skin.SelectionChip[1]; } }

        /// <summary>
        /// Padding of a dialog body whose first child is Header. The sides leave room for the
        /// widest fixed buttons: two of 173 plus their 5-unit gaps in the 400-wide CalDAV login.
        /// </summary>
        internal static readonly Thickness HeaderBodyMargin = new Thickness(20, 16, 20, 20);

        /// <summary>Accepts #RRGGBB and #AARRGGBB; throws on anything else.</summary>
        internal static SolidColorBrush Brush(string hex)
        {
            SolidColorBrush brush = new SolidColorBrush(MinenixPopupPalette.Parse(hex));
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// The whole visible frame of a borderless transparent window: rounded page background
        /// and outline, with the body's default text colour. It fills the window edge to edge
        /// (no shadow margin), since callers size fixed-width buttons to the window's width.
        /// </summary>
        internal static UIElement Shell(UIElement body, UIElement header = null)
        {
            Border frame = new Border
            {
                Background = Skin.PageBrush(),
                BorderBrush = Brush(Skin.WindowBorder),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(14)
            };
            TextElement.SetForeground(frame, Brush(Skin.InkBody));
            frame.Child = body;
            return frame;
        }

        /// <summary>
        /// Title row with the close button on the right; the row drags the window.
        /// </summary>
        internal static DockPanel Header(Window window, string title, string inkColor)
        {
            DockPanel panel = new DockPanel { Margin = new Thickness(0, 0, 0, 12), Background = Brushes.Transparent };
            Button close = CloseButton(window);
            DockPanel.SetDock(close, Dock.Right);
            panel.Children.Add(close);
            panel.Children.Add(new TextBlock
            {
                Text = title,
                FontSize = 20,
                FontWeight = FontWeights.Bold,
                Foreground = Brush(inkColor),
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center
            });
            EnableDrag(window, panel);
            return panel;
        }

        /// <summary>
        /// Icon tile, title and close button for a feature window. The title is the last child,
        /// so callers can reach it as Children[Count - 1].
        /// </summary>
        internal static DockPanel FeatureHeader(Window window, string icon, string title)
        {
            DockPanel panel = new DockPanel { Margin = new Thickness(18, 12, 12, 6), Background = Brushes.Transparent };
            Button close = CloseButton(window);
            DockPanel.SetDock(close, Dock.Right);
            panel.Children.Add(close);
            Border tile = new Border
            {
                Width = 30,
                Height = 30,
                CornerRadius = new CornerRadius(9),
                Background = Brush(Skin.AccentSurface),
                VerticalAlignment = VerticalAlignment.Center,
                Child = MinenixIcons.Draw(icon, Brush(Skin.AccentInk), 18)
            };
            DockPanel.SetDock(tile, Dock.Left);
            panel.Children.Add(tile);
            panel.Children.Add(new TextBlock
            {
                Text = title,
                FontSize = 17,
                FontWeight = FontWeights.Bold,
                Foreground = Brush(Skin.InkTitle),
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(10, 0, 0, 0)
            });
            EnableDrag(window, panel);
            return panel;
        }

        /// <summary>Closes the window; a ShowDialog then returns false.</summary>
        internal static Button CloseButton(Window window)
        {
            Button close = new Button
            {
                Content = "\u00D7",
                Width = 30,
                Height = 30,
                FontSize = 18,
                Padding = new Thickness(0, 0, 0, 2),
                Background = Brushes.Transparent,
                BorderBrush = Brushes.Transparent,
                Foreground = Brush(Skin.InkMuted),
                Cursor = Cursors.Hand,
                VerticalAlignment = VerticalAlignment.Top,
                Template = Rounded(15, Brush(Skin.Chip))
            };
            close.ToolTip = MinenixLocalization.T("app.close");
            AutomationProperties.SetName(close, MinenixLocalization.T("app.close"));
            close.Click += delegate { window.Close(); };
            return close;
        }

        internal static void EnableDrag(Window window, UIElement handle)
        {
            handle.MouseLeftButtonDown += delegate(object sender, MouseButtonEventArgs e)
            {
                if (e.ButtonState == MouseButtonState.Pressed) window.DragMove();
            };
        }

        /// <summary>
        /// Drags the window from a press in its top band that no button took.
        /// </summary>
        internal static void EnableTopDrag(Window window)
        {
            window.MouseLeftButtonDown += delegate(object sender, MouseButtonEventArgs e)
            {
                if (e.ButtonState == MouseButtonState.Pressed && e.GetPosition(window).Y <= 56) window.DragMove();
            };
        }

        /// <summary>Runs focus once, after the window has first been drawn.</summary>
        internal static void FocusOnOpen(Window window, Action focus)
        {
            EventHandler shown = null;
            shown = delegate
            {
                window.ContentRendered -= shown;
                window.Dispatcher.BeginInvoke(DispatcherPriority.Input, focus);
            };
            window.ContentRendered += shown;
        }

        /// <summary>
        /// Skin colours for a segmented switch. Changes are handed over at once, so a button
        /// pressed right after a switch click already sees the new choice.
        /// </summary>
        internal static void StyleSegment(MinenixSegmentedSwitch segment)
        {
            segment.SetPalette(Brush(Skin.SegSelected), Brush(Skin.SegSelectedInk), Brush(Skin.SegTrack), Brush(Skin.SegInk), Brush(Skin.SegEdge));
            segment.SetSelectedBorder(Brush(Skin.SegSelectedBorder), 1);
            segment.ImmediateWhen = () => true;
        }

        /// <summary>A rounded action button coloured by its role; NaN width stretches.</summary>
        internal static Button RoleButton(string text, ButtonRole role, double width = double.NaN, double height = 40)
        {
            string[] colors;
            switch (role)
            {
                case ButtonRole.Confirm: colors = new[] { Skin.Accent, "#FFFFFF", Skin.Accent }; break;
                case ButtonRole.Danger: colors = Skin.DangerRole; break;
                case ButtonRole.DangerConfirm: colors = Skin.DangerConfirmRole; break;
                case ButtonRole.Ghost: colors = new[] { Skin.AccentSurface, Skin.AccentInk, Skin.AccentBorder }; break;
                default: colors = Skin.SecondaryRole; break;
            }
            Button button = Button(text, width, colors[0], colors[1]);
            button.BorderBrush = Brush(colors[2]);
            button.Height = height;
            button.FontSize = 13;
            button.FontWeight = FontWeights.SemiBold;
            button.Padding = new Thickness(12, 0, 12, 0);
            button.HorizontalContentAlignment = HorizontalAlignment.Center;
            return button;
        }

        /// <summary>
        /// A rounded button in the given colours, outlined in the text colour. Padding and the
        /// content alignments reach the content, so it also serves as a choice tile.
        /// </summary>
        internal static Button Button(string text, double width, string background, string foreground)
        {
            return new Button
            {
                Content = text,
                Width = width,
                Background = Brush(background),
                Foreground = Brush(foreground),
                BorderBrush = Brush(foreground),
                BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand,
                Template = Rounded(10, null)
            };
        }

        // A rounded template like ServiceConnectButton's and GoogleSignInButton's, with the border
        // thickness and content alignments bound as well. A hover brush, when given, fills the
        // border under the mouse; otherwise hovering dims the button slightly.
        private static ControlTemplate Rounded(double radius, Brush hover)
        {
            FrameworkElementFactory border = new FrameworkElementFactory(typeof(Border), "face");
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
            border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(radius));
            FrameworkElementFactory presenter = new FrameworkElementFactory(typeof(ContentPresenter));
            presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, new TemplateBindingExtension(Control.HorizontalContentAlignmentProperty));
            presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, new TemplateBindingExtension(Control.VerticalContentAlignmentProperty));
            presenter.SetValue(FrameworkElement.MarginProperty, new TemplateBindingExtension(Control.PaddingProperty));
            border.AppendChild(presenter);
            ControlTemplate template = new ControlTemplate(typeof(Button)) { VisualTree = border };
            Trigger over = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            if (hover != null) over.Setters.Add(new Setter(Border.BackgroundProperty, hover, "face"));
            else over.Setters.Add(new Setter(UIElement.OpacityProperty, 0.88, "face"));
            template.Triggers.Add(over);
            return template;
        }
    }
}
