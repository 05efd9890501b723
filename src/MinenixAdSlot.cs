using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace FamilyPlanner
{
    /// <summary>
    /// Everything a creative needs to measure and paint the slot, without
    /// reaching into window controls.
    /// </summary>
    public sealed class MinenixAdSurface
    {
        public double Width;
        public double Height;
        public bool IsDevelopmentBuild;

        /// <summary>Role name to theme brush: "Card", "CardBorder", "Heading", "Muted"...</summary>
        public Func<string, Brush> Theme;

        /// <summary>Maps a base size to the size to draw at; identity when unset.</summary>
        public Func<double, double> Scale;

        /// <summary>
        /// An unset Theme draws every role transparent, not in a default colour.
        /// </summary>
        public Brush T(string role) { return Theme != null ? Theme(role) : Brushes.Transparent; }
        public double Ui(double size) { return Scale != null ? Scale(size) : size; }
    }

    /// <summary>
    /// Builds the content shown in the built-in ad slot.
    /// </summary>
    public interface IMinenixAdCreative
    {
        UIElement Build(MinenixAdSurface surface);
    }

    /// <summary>
    /// Current creative of the built-in ad slot and the CTA tag vocabulary.
    /// </summary>
    public static class MinenixAdSlot
    {
        /// <summary>The CTA tag that asks to remove ads.</summary>
        public const string RemoveAdsAction = "ad_remove";

        /// <summary>Prefix for a CTA tag that carries a link to open.</summary>
        public const string OpenLinkPrefix = "ad_link:";

        /// <summary>True when this value is one of the CTA vocabularies above.</summary>
        public static bool IsCta(object tag)
        {
            var value = tag as string;
            // Both checks are ordinal and case-sensitive, so "AD_REMOVE" is not a CTA.
            return value != null && (value == RemoveAdsAction || value.StartsWith(OpenLinkPrefix, StringComparison.Ordinal));
        }

        /// <summary>Destination for an open-link CTA, or null when it is not one.</summary>
        public static string LinkOf(object tag)
        {
            var value = tag as string;
            if (value == null || !value.StartsWith(OpenLinkPrefix, StringComparison.Ordinal)) return null;
            // The link is checked again here, so a tag that passes IsCta can still yield null when
            // its link is not an absolute https URL with a host.
            return SafeLink(value.Substring(OpenLinkPrefix.Length));
        }

        /// <summary>
        /// A link is used only when it is an absolute https URL with a host;
        /// otherwise null.
        /// </summary>
        public static string SafeLink(string url)
        {
            Uri parsed;
            if (string.IsNullOrWhiteSpace(url) ||
                !Uri.TryCreate(url.Trim(), UriKind.Absolute, out parsed)) return null;
            // Uri.Scheme is always lower case, so an upper-case HTTPS scheme passes. AbsoluteUri
            // returns the normalized form, not the trimmed input.
            if (parsed.Scheme != Uri.UriSchemeHttps || string.IsNullOrEmpty(parsed.Host)) return null;
            return parsed.AbsoluteUri;
        }

        /// <summary>
        /// True when a creative may show for this language. Empty language
        /// shows everywhere; exact match or "ko" matches "ko-KR".
        /// </summary>
        public static bool ShowsInLanguage(string lang, string catalogId)
        {
            if (string.IsNullOrWhiteSpace(lang)) return true;
            // A language-restricted creative never shows when the catalog id is empty.
            if (string.IsNullOrEmpty(catalogId)) return false;
            var tag = lang.Trim();
            // catalogId "ko-KR" matches lang "ko" or "KO". "kor" does not match, because a prefix
            // must be followed by a hyphen. Only lang is trimmed.
            return catalogId.Equals(tag, StringComparison.OrdinalIgnoreCase) ||
                   catalogId.StartsWith(tag + "-", StringComparison.OrdinalIgnoreCase);
        }

        static IMinenixAdCreative current = new MinenixFeaturePromoCreative();

        /// <summary>Sets the creative used for the built-in slot.</summary>
        public static void Use(IMinenixAdCreative creative) { current = creative; }

        /// <summary>Removes the current built-in slot creative.</summary>
        public static void Clear() { current = null; }

        /// <summary>
        /// Builds the current creative for the surface; null when there is no
        /// creative, no surface, or building fails.
        /// </summary>
        public static UIElement Render(MinenixAdSurface surface)
        {
            // The creative is read once into a local, so a Clear after the null check cannot turn
            // into a null call.
            var creative = current;
            if (creative == null || surface == null) return null;
            // Any failure inside a creative is logged and leaves the slot empty instead of
            // reaching the window.
            try { return creative.Build(surface); }
            catch (Exception ex) { ErrorLog.Write("Build ad creative", ex); return null; }
        }
    }

    /// <summary>
    /// An upsell card for removing ads. Development builds also show the
    /// slot size.
    /// </summary>
    public sealed class MinenixUpsellCreative : IMinenixAdCreative
    {
        public UIElement Build(MinenixAdSurface surface)
        {
            var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            stack.Children.Add(new TextBlock { Text = MinenixLocalization.T("ad.upsellTitle"), FontSize = surface.Ui(12.5), FontWeight = FontWeights.Bold, Foreground = surface.T("Heading") });
            stack.Children.Add(new TextBlock { Text = MinenixLocalization.T("ad.upsellBody"), FontSize = surface.Ui(11), Foreground = surface.T("Muted"), Margin = new Thickness(0, 3, 0, 0), TextWrapping = TextWrapping.Wrap });
            if (surface.IsDevelopmentBuild)
            {
                // Width and height are passed as format arguments to the localized placeholder
                // text.
                stack.Children.Add(new TextBlock { Text = MinenixLocalization.F("ad.devPlaceholder", surface.Width, surface.Height), FontSize = surface.Ui(10), Foreground = surface.T("Muted"), Margin = new Thickness(0, 5, 0, 0) });
            }
            var content = new Grid { Margin = new Thickness(14, 0, 14, 0) };
            content.Children.Add(stack);
            return new Border
            {
                Width = surface.Width, Height = surface.Height, HorizontalAlignment = HorizontalAlignment.Center,
                Background = surface.T("Card"), BorderBrush = surface.T("CardBorder"), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10), Child = content,
            };
        }
    }

    /// <summary>
    /// What the canvas needs to draw one creative. Colours travel as hex strings.
    /// </summary>
    public sealed class MinenixAdSpec
    {
        public string Glyph;
        public string Title;
        public string Body;
        public string Tag;
        public string Cta;
        public string BackgroundStart;
        public string BackgroundEnd;
        public string Foreground;
        public string CtaBackground;
        public string CtaForeground;

        /// <summary>
        /// Where the CTA leads. Blank or unsafe values make the CTA a
        /// remove-ads action instead.
        /// </summary>
        public string Url;

        /// <summary>
        /// Draws the photo layout: an image box on the left, the copy on the right.
        /// </summary>
        public bool PhotoLayout;

        /// <summary>
        /// Photo for the photo layout; when null the glyph is drawn in its place.
        /// </summary>
        public ImageSource Image;

        /// <summary>Advertiser line above the title in the photo layout.</summary>
        public string Brand;

        /// <summary>Colour of the discount rate.</summary>
        public string Accent;

        /// <summary>Sale price in won; 0 hides the price line.</summary>
        public long Price;

        /// <summary>List price before the sale; a higher value shows a discount.</summary>
        public long ListPrice;

        /// <summary>Shipping fee in won; 0 hides the shipping line.</summary>
        public long Shipping;
    }

    /// <summary>
    /// Paints an <see cref="MinenixAdSpec"/>: a gradient card with the glyph at
    /// the left, the copy beside it, and the creative's tag and CTA. The CTA
    /// carries its safe link or <see cref="MinenixAdSlot.RemoveAdsAction"/>.
    /// </summary>
    public static class MinenixAdCanvas
    {
        public static UIElement Build(MinenixAdSurface surface, MinenixAdSpec spec)
        {
            // spec must not be null. The photo layout has its own dark default gradient instead of
            // the orange-to-pink one below.
            if (spec.PhotoLayout) return BuildPhoto(surface, spec);
            var foreground = ParseBrush(spec.Foreground, "#FFFFFF");
            var start = ParseColor(spec.BackgroundStart, "#FF7A18");
            var end = ParseColor(spec.BackgroundEnd, "#FF2D75");
            // The gradient runs diagonally, from the top-left to the bottom-right corner.
            var gradient = new LinearGradientBrush(start, end, new Point(0, 0), new Point(1, 1));

            var content = new Grid { Margin = new Thickness(12, 0, 12, 0) };
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            content.ColumnDefinitions.Add(new ColumnDefinition());

            var glyphTile = new Border
            {
                Width = 46, Height = 46, CornerRadius = new CornerRadius(13),
                Background = new SolidColorBrush(Color.FromArgb(56, 255, 255, 255)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(112, 255, 255, 255)),
                BorderThickness = new Thickness(1), VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 12, 0),
                Child = MinenixIcons.Draw(string.IsNullOrWhiteSpace(spec.Glyph) ? "important_day" : spec.Glyph, foreground, 26),
            };
            content.Children.Add(glyphTile);

            // The 22-unit top margin keeps the copy below the tag pill in the top-right corner.
            var copy = new StackPanel { VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 22, 0, 0) };
            copy.Children.Add(new TextBlock { Text = spec.Title ?? "", FontSize = surface.Ui(13.5), FontWeight = FontWeights.ExtraBold, Foreground = foreground, TextTrimming = TextTrimming.CharacterEllipsis });
            // MaxHeight scales with the font, so the body keeps roughly two lines and stays above
            // the CTA at the bottom.
            copy.Children.Add(new TextBlock { Text = spec.Body ?? "", FontSize = surface.Ui(11), Foreground = foreground, Opacity = 0.94, Margin = new Thickness(0, 2, 0, 0), TextWrapping = TextWrapping.Wrap, MaxHeight = surface.Ui(30), TextTrimming = TextTrimming.CharacterEllipsis });
            Grid.SetColumn(copy, 1);
            content.Children.Add(copy);

            if (!string.IsNullOrWhiteSpace(spec.Tag))
            {
                var tag = new Border
                {
                    HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(0, 7, 0, 0), Padding = new Thickness(6, 1, 6, 1), CornerRadius = new CornerRadius(7),
                    Background = new SolidColorBrush(Color.FromArgb(60, 0, 0, 0)),
                    Child = new TextBlock { Text = spec.Tag, FontSize = surface.Ui(9), FontWeight = FontWeights.SemiBold, Foreground = foreground },
                };
                // The tag and CTA span both columns and share the grid with the copy. Their
                // alignment alone places them in the corners.
                Grid.SetColumnSpan(tag, 2);
                content.Children.Add(tag);
            }

            if (!string.IsNullOrWhiteSpace(spec.Cta))
            {
                var cta = CtaButton(surface, spec, new Thickness(0, 0, 0, 8));
                Grid.SetColumnSpan(cta, 2);
                content.Children.Add(cta);
            }

            return new Border
            {
                Width = surface.Width, Height = surface.Height, HorizontalAlignment = HorizontalAlignment.Center,
                Background = gradient, BorderBrush = new SolidColorBrush(Color.FromArgb(96, 255, 255, 255)),
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12), Child = content,
            };
        }

        /// <summary>
        /// The photo layout: the image, or the glyph on a translucent box when
        /// there is none, fills a square left box; the copy stacks on the right
        /// as brand, title, body, then price and CTA.
        /// </summary>
        static UIElement BuildPhoto(MinenixAdSurface surface, MinenixAdSpec spec)
        {
            var foreground = ParseBrush(spec.Foreground, "#FFFFFF");
            var start = ParseColor(spec.BackgroundStart, "#1F2937");
            var end = ParseColor(spec.BackgroundEnd, "#111827");
            var gradient = new LinearGradientBrush(start, end, new Point(0, 0), new Point(1, 1));

            var content = new Grid();
            // The left box is square: its width is the slot height less the 1-unit top and bottom
            // borders. Height must be at least 2, because a negative GridLength throws, and Render
            // then catches and logs it.
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(surface.Height - 2) });
            content.ColumnDefinitions.Add(new ColumnDefinition());

            // Radius 11 on the left corners is the card's 12 less its 1-unit border, so the box
            // follows the card's inner curve.
            var photo = new Border
            {
                CornerRadius = new CornerRadius(11, 0, 0, 11),
                Background = new SolidColorBrush(Color.FromArgb(48, 255, 255, 255)),
            };
            if (spec.Image != null)
            {
                // The image replaces the translucent background. UniformToFill crops it to fill
                // the square.
                photo.Background = new ImageBrush(spec.Image) { Stretch = Stretch.UniformToFill };
            }
            else
            {
                photo.Child = MinenixIcons.Draw(string.IsNullOrWhiteSpace(spec.Glyph) ? "shop_bag" : spec.Glyph, foreground, 30);
            }
            content.Children.Add(photo);

            if (!string.IsNullOrWhiteSpace(spec.Tag))
            {
                // No column is set, so the tag sits in column 0 over the photo's top-left corner.
                // White text on a mostly opaque dark pill keeps it readable over any image.
                var tag = new Border
                {
                    HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(6, 6, 0, 0), Padding = new Thickness(5, 0, 5, 1), CornerRadius = new CornerRadius(6),
                    Background = new SolidColorBrush(Color.FromArgb(160, 0, 0, 0)),
                    Child = new TextBlock { Text = spec.Tag, FontSize = surface.Ui(9), FontWeight = FontWeights.SemiBold, Foreground = Brushes.White },
                };
                content.Children.Add(tag);
            }

            var copy = new Grid { Margin = new Thickness(10, 8, 10, 8) };
            // There are three auto rows for brand, title and body, then a star row for the footer.
            // An absent brand leaves row 0 empty, and it collapses to zero height.
            for (var i = 0; i < 3; i++) copy.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            copy.RowDefinitions.Add(new RowDefinition());

            if (!string.IsNullOrWhiteSpace(spec.Brand))
            {
                copy.Children.Add(new TextBlock { Text = spec.Brand, FontSize = surface.Ui(9.5), FontWeight = FontWeights.SemiBold, Foreground = foreground, Opacity = 0.85, TextTrimming = TextTrimming.CharacterEllipsis });
            }

            var title = new TextBlock { Text = spec.Title ?? "", FontSize = surface.Ui(13.5), FontWeight = FontWeights.ExtraBold, Foreground = foreground, TextTrimming = TextTrimming.CharacterEllipsis };
            Grid.SetRow(title, 1);
            copy.Children.Add(title);

            var body = new TextBlock { Text = spec.Body ?? "", FontSize = surface.Ui(10.5), Foreground = foreground, Opacity = 0.94, Margin = new Thickness(0, 1, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis };
            Grid.SetRow(body, 2);
            copy.Children.Add(body);

            // Bottom alignment in the star row pins the price and CTA to the card's bottom edge.
            // The auto column keeps the CTA on the right even when there is no price.
            var footer = new Grid { VerticalAlignment = VerticalAlignment.Bottom };
            footer.ColumnDefinitions.Add(new ColumnDefinition());
            footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // Zero or negative prices hide the whole price block. The shipping line sits inside
            // it, so shipping never shows without a price.
            if (spec.Price > 0)
            {
                var price = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Bottom };
                var discount = spec.ListPrice > spec.Price;
                if (discount)
                {
                    // Shown only when ListPrice is above Price, and Price is above zero, so the
                    // divisor is never zero. Math.Round rounds halves to even. 39,900 to 29,900
                    // gives 25.06, shown as 25. 1,000 to 875 gives exactly 12.5, shown as 12.
                    var percent = (int)Math.Round((spec.ListPrice - spec.Price) * 100.0 / spec.ListPrice);
                    price.Children.Add(new TextBlock { Text = string.Format(MinenixLocalization.T("ad.discountRate"), percent), FontSize = surface.Ui(12.5), FontWeight = FontWeights.ExtraBold, Foreground = ParseBrush(spec.Accent, "#FFE066"), Margin = new Thickness(0, 0, 4, 0), VerticalAlignment = VerticalAlignment.Bottom });
                }
                price.Children.Add(new TextBlock { Text = FormatPrice(spec.Price), FontSize = surface.Ui(12.5), FontWeight = FontWeights.ExtraBold, Foreground = foreground, VerticalAlignment = VerticalAlignment.Bottom });
                if (discount)
                {
                    price.Children.Add(new TextBlock { Text = FormatPrice(spec.ListPrice), FontSize = surface.Ui(9), Foreground = foreground, Opacity = 0.7, Margin = new Thickness(4, 0, 0, 1), TextDecorations = TextDecorations.Strikethrough, VerticalAlignment = VerticalAlignment.Bottom });
                }
                var left = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom };
                left.Children.Add(price);
                if (spec.Shipping > 0)
                {
                    left.Children.Add(new TextBlock { Text = string.Format(MinenixLocalization.T("ad.shipping"), FormatPrice(spec.Shipping)), FontSize = surface.Ui(9), Foreground = foreground, Opacity = 0.8, TextTrimming = TextTrimming.CharacterEllipsis });
                }
                footer.Children.Add(left);
            }
            if (!string.IsNullOrWhiteSpace(spec.Cta))
            {
                var cta = CtaButton(surface, spec, new Thickness(6, 0, 0, 0), breathe: false);
                Grid.SetColumn(cta, 1);
                footer.Children.Add(cta);
            }
            Grid.SetRow(footer, 3);
            copy.Children.Add(footer);

            Grid.SetColumn(copy, 1);
            content.Children.Add(copy);

            return new Border
            {
                Width = surface.Width, Height = surface.Height, HorizontalAlignment = HorizontalAlignment.Center,
                Background = gradient, BorderBrush = new SolidColorBrush(Color.FromArgb(96, 255, 255, 255)),
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12), Child = content,
            };
        }

        /// <summary>A price in won with thousands separators, e.g. "29,900원".</summary>
        static string FormatPrice(long won)
        {
            // N0 with the invariant culture always gives comma thousands separators, whatever the
            // UI culture. 29900 becomes "29,900", which then goes into the localized template.
            return string.Format(MinenixLocalization.T("ad.priceWon"), won.ToString("N0", System.Globalization.CultureInfo.InvariantCulture));
        }

        static Button CtaButton(MinenixAdSurface surface, MinenixAdSpec spec, Thickness margin, bool breathe = true)
        {
            var cta = new Button
            {
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom,
                Margin = margin, Padding = new Thickness(11, 3, 11, 3),
                Background = ParseBrush(spec.CtaBackground, "#FFFFFF"), BorderThickness = new Thickness(0), Cursor = System.Windows.Input.Cursors.Hand,
                Tag = CtaTag(spec), Template = PillTemplate(),
                Content = new TextBlock { Text = spec.Cta, FontSize = surface.Ui(11), FontWeight = FontWeights.Bold, Foreground = ParseBrush(spec.CtaForeground, "#C2185B") },
            };
            // The photo layout passes breathe false, so its CTA stays at full opacity.
            if (!breathe) return cta;
            // Without a running application the pill stays constant.
            if (System.Windows.Application.Current != null)
            {
                // Opacity goes from 1 to 0.5 in 1.1 s and back, so one full cycle takes 2.2 s.
                var breathing = new System.Windows.Media.Animation.DoubleAnimation(1.0, 0.5, TimeSpan.FromMilliseconds(1100))
                {
                    AutoReverse = true, RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever,
                };
                // Caps this animation at 20 frames per second.
                System.Windows.Media.Animation.Timeline.SetDesiredFrameRate(breathing, 20);
                cta.BeginAnimation(UIElement.OpacityProperty, breathing);
            }
            return cta;
        }

        /// <summary>The CTA opens its link only when it is safe; otherwise it carries the remove-ads tag.</summary>
        static string CtaTag(MinenixAdSpec spec)
        {
            var link = MinenixAdSlot.SafeLink(spec.Url);
            // A blank, relative, non-https or hostless Url falls back to the remove-ads action, so
            // every CTA carries one of the two tags.
            return link != null ? MinenixAdSlot.OpenLinkPrefix + link : MinenixAdSlot.RemoveAdsAction;
        }

        static ControlTemplate PillTemplate()
        {
            // This template replaces the default button chrome. Only Background and Padding are
            // forwarded, and there are no triggers, so BorderThickness has no effect and the pill
            // does not change on hover or press.
            var root = new FrameworkElementFactory(typeof(Border));
            root.SetValue(Border.BackgroundProperty, new System.Windows.TemplateBindingExtension(Control.BackgroundProperty));
            root.SetValue(Border.PaddingProperty, new System.Windows.TemplateBindingExtension(Control.PaddingProperty));
            root.SetValue(Border.CornerRadiusProperty, new CornerRadius(11));
            var face = new FrameworkElementFactory(typeof(ContentPresenter));
            face.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            face.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            root.AppendChild(face);
            return new ControlTemplate(typeof(Button)) { VisualTree = root };
        }

        static Color ParseColor(string hex, string fallback)
        {
            // Blank or unparsable input uses the fallback. ColorConverter accepts named colours as
            // well as #RGB, #ARGB, #RRGGBB and #AARRGGBB. The fallback itself must parse, or the
            // exception escapes to Render.
            try { return (Color)ColorConverter.ConvertFromString(string.IsNullOrWhiteSpace(hex) ? fallback : hex.Trim()); }
            catch (Exception) { return (Color)ColorConverter.ConvertFromString(fallback); }
        }

        static Brush ParseBrush(string hex, string fallback)
        {
            return new SolidColorBrush(ParseColor(hex, fallback));
        }
    }
}
