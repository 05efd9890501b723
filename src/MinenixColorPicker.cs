using System.Globalization;
using System.Windows.Media;

namespace FamilyPlanner
{
    internal static class MinenixColorPicker
    {
        /// <summary>Reads what Hex writes, and #AARRGGBB; throws on anything else.</summary>
        internal static Color Parse(string hex)
        {
            return MinenixPopupPalette.Parse(hex);
        }

        /// <summary>"#RRGGBB" in upper case; alpha is dropped.</summary>
        internal static string Hex(Color color)
        {
            return "#" + color.R.ToString("X2", CultureInfo.InvariantCulture) + color.G.ToString("X2", CultureInfo.InvariantCulture) + color.B.ToString("X2", CultureInfo.InvariantCulture);
        }
    }
}
