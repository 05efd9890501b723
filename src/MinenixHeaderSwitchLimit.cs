/*
 * Keeps at most three of four header controls visible in the settings, hiding the theme switch
 * when all four are on.
 */
namespace FamilyPlanner
{
    internal static class MinenixHeaderSwitchLimit
    {
        public const int MaxVisible = 3;

        public static int VisibleCount(PlannerSettings settings)
        {
            int count = 0;
            if (settings.ShowOpacitySlider) count++;
            if (settings.ShowRangeSwitch) count++;
            if (settings.ShowThemeSwitch) count++;
            if (settings.ShowPositionSwitch) count++;
            return count;
        }

        public static bool Enforce(PlannerSettings settings)
        {
            // Null settings are left alone and reported as unchanged; true means a flag was
            // cleared.
            if (settings == null || VisibleCount(settings) <= MaxVisible) return false;
            settings.ShowThemeSwitch = false;
            return true;
        }
    }
}
