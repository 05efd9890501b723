/*
 * Builds a borderless, fixed-width About dialog whose height follows its content. The constructor
 * stacks the pieces from top to bottom: a draggable header with the product title and a close
 * button, a localized tagline, three rounded cards, and a centered license note. The stack is then
 * wrapped by MinenixPopupChrome.Shell. Card and Brush are small helpers that turn label/value
 * pairs and color strings into styled WPF elements.
 */
using System.Drawing.Imaging;
using System.Runtime.Serialization.Json;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.Net.Http;
using System.Security.Cryptography;

namespace FamilyPlanner {
    public sealed class ProductInfoWindow : Window {
        public ProductInfoWindow() {
            Title = MinenixLocalization.T("about.title");
            Width = 440;
            // Width stays at 440 while height grows to fit the wrapped text.
            SizeToContent = SizeToContent.Height;
            WindowStyle = WindowStyle.None;
            // WPF only allows AllowsTransparency with WindowStyle.None and throws otherwise, so
            // these two settings must stay together.
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            ResizeMode = ResizeMode.NoResize;
            // CenterOwner only centers the window when an Owner has been set; without one, WPF
            // places it manually.
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            var stack = new StackPanel { Margin = new Thickness(28, 16, 28, 24) };
            var header = new DockPanel { Margin = new Thickness(0, 0, 0, 3) };
            var close = MinenixPopupChrome.CloseButton(this);
            // The close button is docked right and added first, so the title, added last, fills
            // the remaining width as the DockPanel's last child.
            DockPanel.SetDock(close, Dock.Right);
            header.Children.Add(close);
            header.Children.Add(new TextBlock { Text = "온하루 · MINENIX", FontSize = 25, FontWeight = FontWeights.Bold, Foreground = Brush(MinenixPopupChrome.AccentInkColor), VerticalAlignment = VerticalAlignment.Center });
            // With no system title bar, the header is the element handed to EnableDrag.
            MinenixPopupChrome.EnableDrag(this, header);
            stack.Children.Add(header);
            stack.Children.Add(new TextBlock { Text = MinenixLocalization.T("about.tagline"), FontSize = 14, Foreground = Brush(MinenixPopupChrome.AccentInkColor), Margin = new Thickness(0, 0, 0, 17) });
            stack.Children.Add(Card(MinenixLocalization.T("about.versionLabel"), MinenixBuildInfo.VersionWithBuild(MinenixBuildInfo.ProductVersion)));
            stack.Children.Add(Card(MinenixLocalization.T("about.dataLabel"), MinenixLocalization.T("about.dataValue")));
            stack.Children.Add(Card(MinenixLocalization.T("about.featureLabel"), MinenixLocalization.T("about.featureValue")));
            // BlockLineHeight makes every line exactly 16 pixels tall, whatever the font metrics.
            stack.Children.Add(new TextBlock { Text = MinenixLocalization.T("about.license"), Foreground = Brush(MinenixPopupChrome.InkMutedColor), FontSize = 11.5, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, LineHeight = 16, LineStackingStrategy = LineStackingStrategy.BlockLineHeight, Margin = new Thickness(0, 17, 0, 0) });
            Content = MinenixPopupChrome.Shell(stack);
        }
        /// <summary>
        /// Puts a bold label over a wrapping body inside a rounded, bordered box; the 7-pixel
        /// bottom margin spaces consecutive cards.
        /// </summary>
        static Border Card(string title, string body) {
            var sp = new StackPanel();
            sp.Children.Add(new TextBlock { Text = title, FontSize = 11, FontWeight = FontWeights.Bold, Foreground = Brush(MinenixPopupChrome.AccentInkColor) });
            sp.Children.Add(new TextBlock { Text = body, FontSize = 12.5, Foreground = Brush(MinenixPopupChrome.InkBodyColor), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 0) });
            return new Border { Background = MinenixPopupChrome.Brush(MinenixPopupChrome.ContentSurfaceColor), BorderBrush = Brush(MinenixPopupChrome.EdgeColor), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12), Padding = new Thickness(13, 10, 13, 10), Margin = new Thickness(0, 0, 0, 7), Child = sp };
        }
        /// <summary>
        /// Parses a color string through ColorConverter and returns a new brush on each call; a
        /// string that cannot be parsed throws instead of falling back to a default color.
        /// </summary>
        static SolidColorBrush Brush(string h) { return new SolidColorBrush((Color)ColorConverter.ConvertFromString(h)); }
    }
}
