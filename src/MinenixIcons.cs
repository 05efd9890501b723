using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace FamilyPlanner
{
    /// <summary>
    /// Line icons drawn on a 24-unit grid and scaled to size. A name it does not know, such as a
    /// literal glyph, is drawn as text.
    /// </summary>
    internal static class MinenixIcons
    {
        private static readonly Dictionary<string, string> Paths = new Dictionary<string, string>
        {
            // A calendar page with a star on it.
            { "important_day", "M4,6 L20,6 L20,20 L4,20 Z M4,10 L20,10 M8,3.5 L8,7.5 M16,3.5 L16,7.5 M12,11.8 L13.1,14.1 L15.6,14.4 L13.8,16.1 L14.2,18.6 L12,17.4 L9.8,18.6 L10.2,16.1 L8.4,14.4 L10.9,14.1 Z" },
            { "shop_bag", "M5,8 L19,8 L18,21 L6,21 Z M9,10 L9,6.5 A3,3 0 0 1 15,6.5 L15,10" },
            // Two unticked boxes with their lines.
            { "detail_incomplete", "M3.5,4.5 L8.5,4.5 L8.5,9.5 L3.5,9.5 Z M11.5,7 L20.5,7 M3.5,14.5 L8.5,14.5 L8.5,19.5 L3.5,19.5 Z M11.5,17 L20.5,17" },
            // A card with a cloud on it.
            { "card_cloud", "M3,5 L21,5 L21,19 L3,19 Z M9,15.5 L15.5,15.5 A2.5,2.5 0 0 0 15.2,10.5 A3.5,3.5 0 0 0 8.6,11.2 A2.2,2.2 0 0 0 9,15.5 Z" }
        };

        internal static UIElement Draw(string name, Brush foreground, double size)
        {
            string data;
            if (name == null || !Paths.TryGetValue(name, out data))
            {
                return new TextBlock
                {
                    Text = name ?? "",
                    Foreground = foreground,
                    FontSize = size * 0.8,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextAlignment = TextAlignment.Center
                };
            }
            Path path = new Path
            {
                Data = Geometry.Parse(data),
                Stroke = foreground,
                StrokeThickness = 1.8,
                StrokeLineJoin = PenLineJoin.Round,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round
            };
            Canvas grid = new Canvas { Width = 24, Height = 24 };
            grid.Children.Add(path);
            return new Viewbox
            {
                Width = size,
                Height = size,
                Child = grid,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
        }
    }
}
