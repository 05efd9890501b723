using System.Windows;
using System.Windows.Media;

namespace FamilyPlanner
{
    /// <summary>
    /// Stand-in for the Google logo artwork, which is not part of the source: a plain "G"
    /// outline in Google blue. Images are built once per variant and frozen.
    /// </summary>
    internal static class GoogleBrandAssets
    {
        private static ImageSource light, dark, lightCutout, darkCutout;

        /// <summary>The 18×18 image on the sign-in button.</summary>
        internal static ImageSource Logo(bool darkTheme)
        {
            if (darkTheme) return dark ?? (dark = Draw(null, "#8AB4F8"));
            return light ?? (light = Draw(null, "#4285F4"));
        }

        /// <summary>The service mark of account rows: the "G" cut out of a rounded tile.</summary>
        internal static ImageSource LogoCutout(bool darkTheme)
        {
            if (darkTheme) return darkCutout ?? (darkCutout = Draw("#8AB4F8", "#202124"));
            return lightCutout ?? (lightCutout = Draw("#4285F4", "#FFFFFF"));
        }

        private static ImageSource Draw(string tile, string ink)
        {
            DrawingGroup group = new DrawingGroup();
            // A transparent square keeps the image bounds at 18×18 whatever is drawn inside.
            group.Children.Add(new GeometryDrawing(Brushes.Transparent, null, new RectangleGeometry(new Rect(0, 0, 18, 18))));
            if (tile != null)
                group.Children.Add(new GeometryDrawing(MinenixPopupChrome.Brush(tile), null, new RectangleGeometry(new Rect(0, 0, 18, 18), 4, 4)));
            Pen pen = new Pen(MinenixPopupChrome.Brush(ink), 2.4) { StartLineCap = PenLineCap.Flat, EndLineCap = PenLineCap.Flat };
            group.Children.Add(new GeometryDrawing(null, pen, Geometry.Parse("M13.3,5.4 A5.6,5.6 0 1 0 14.6,9 L9.2,9")));
            DrawingImage image = new DrawingImage(group);
            image.Freeze();
            return image;
        }
    }
}
