/*
 * Produces a square logo element of the requested size for a service key. Mark builds a bitmap
 * image for "google" and a Viewbox-wrapped vector for "microsoft", "naver" and "icloud". Any other
 * key gets an empty Border. It then sets width, height and centering on whichever element it
 * built. The dark flag changes only the google bitmap choice and the icloud colors.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace FamilyPlanner
{
    internal static class ServiceMarks
    {
        internal static FrameworkElement Mark(string service, bool dark, double size)
        {
            FrameworkElement mark;
            if (service == "google")
            {
                Image googleMark = new Image
                {
                    Source = GoogleBrandAssets.LogoCutout(dark),
                    Stretch = Stretch.Uniform
                };
                // High-quality scaling keeps the bitmap smooth when it is shrunk to small sizes
                // such as 18.
                RenderOptions.SetBitmapScalingMode(googleMark, BitmapScalingMode.HighQuality);
                mark = googleMark;
            }
            else if (service == "microsoft")
            {
                // The Viewbox scales the logo uniformly to fit the size assigned at the end of the
                // method.
                mark = new Viewbox { Child = MicrosoftSignInButton.Logo(), Stretch = Stretch.Uniform };
            }
            else if (service == "naver")
            {
                // Naver brand (green rounded square + white N), drawn on an 18x18 box
                Grid naver = new Grid { Width = 18, Height = 18 };
                naver.Children.Add(new Border
                {
                    CornerRadius = new CornerRadius(4.5),
                    Background = Paint("#03C75A")
                });
                naver.Children.Add(new Path
                {
                    Data = Geometry.Parse("M5.2,13.2 L5.2,4.8 L7.7,4.8 L10.4,9 L10.4,4.8 L12.8,4.8 L12.8,13.2 L10.3,13.2 L7.6,9 L7.6,13.2 Z"),
                    Fill = Brushes.White,
                    Stretch = Stretch.None
                });
                // The badge is drawn in a fixed 18x18 Grid and wrapped in a Viewbox, so the square
                // and the letter scale together to any requested size.
                mark = new Viewbox { Child = naver, Stretch = Stretch.Uniform };
            }
            else if (service == "icloud")
            {
                // stroke = contour, fill = light tint of the stroke color;
                // the 1.7 stroke sits centered on the path, so the 18x18 box leaves room for it
                Path cloud = new Path
                {
                    Data = Geometry.Parse("M5.6,14 L12.9,14 A3.3,3.3 0 0 0 13.4,7.5 A4.4,4.4 0 0 0 5.1,8.3 A2.9,2.9 0 0 0 5.6,14 Z"),
                    Stroke = Paint(dark ? "#7CC4FF" : "#2F8FEA"),
                    StrokeThickness = 1.7,
                    StrokeLineJoin = PenLineJoin.Round,
                    Fill = Paint(dark ? "#1E3A5F" : "#E3F1FF"),
                    Width = 18,
                    Height = 18,
                    Stretch = Stretch.None
                };
                mark = new Viewbox { Child = cloud, Stretch = Stretch.Uniform };
            }
            else
            {
                // Unknown keys still return an element that fills the requested square, so layouts
                // that reserve space for a logo are unchanged.
                mark = new Border();
            }
            // These sizes apply to the outer element; for the Viewbox cases the fixed-size drawing
            // inside is scaled to fit them.
            mark.Width = size;
            mark.Height = size;
            mark.HorizontalAlignment = HorizontalAlignment.Center;
            mark.VerticalAlignment = VerticalAlignment.Center;
            return mark;
        }

        // Parses "#RRGGBB" through ColorConverter and freezes the brush.
        private static SolidColorBrush Paint(string hex)
        {
            SolidColorBrush brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            brush.Freeze();
            return brush;
        }
    }
}
