/*
 * Keeps stored planner data usable across upgrades in two ways. First, it copies item and settings
 * files once into a backup folder. Second, it upgrades a settings object in place, step by step,
 * to version 56. A marker file written after all copies makes later backup calls return at once.
 * MigrateSettings runs, in ascending order, each step whose threshold is above the stored version,
 * and returns true when any step ran.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace FamilyPlanner
{
    internal static class SettingsMigration
    {
        /// <summary>
        /// Current schema version: MigrateSettings raises any lower version to this value and
        /// leaves equal or higher versions untouched.
        /// </summary>
        public const int SettingsVersion = 56;

        public static void BackupPreUpgradeOnce()
        {
            string root = AppDataPaths.Root;
            // The backup folder sits inside the root it backs up; because the listing below reads
            // only the top directory, earlier backup files are not picked up again.
            BackupPreUpgrade(root, Path.Combine(root, "pre-2.3-backup"));
        }

        // COMPAT: one-time backup of item and settings files before upgrading.
        public static void BackupPreUpgrade(string source, string target)
        {
            // The marker is written only after every copy succeeds; a failed run leaves it absent,
            // so the next call retries and overwrites any partial copies.
            string cutover = Path.Combine(target, "completed.txt");
            if (!Directory.Exists(source) || File.Exists(cutover))
            {
                return;
            }

            try
            {
                Directory.CreateDirectory(target);
                // Only top-level files matching items-*.json are listed, plus settings.json if it
                // exists.
                List<string> files = Directory.GetFiles(source, "items-*.json").ToList();
                string settings = Path.Combine(source, "settings.json");
                if (File.Exists(settings))
                {
                    files.Add(settings);
                }

                foreach (string file in files)
                {
                    File.Copy(file, Path.Combine(target, Path.GetFileName(file)), true);
                }
                File.WriteAllText(cutover, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, so callers continue without a backup and
                // without the marker.
                ErrorLog.Write("Create pre-upgrade backup", ex, null);
            }
        }

        public static bool MigrateSettings(PlannerSettings settings)
        {
            // Example: stored version 54 skips the first step, runs the 55 and 56 steps, ends at
            // 56 and returns true; version 56 or above returns false with no changes.
            if (settings.Version >= SettingsVersion)
            {
                return false;
            }

            if (settings.Version < 54)
            {
                if (settings.DetailCategoryOrder != null)
                {
                    // Distinct removes keys that became equal after mapping and keeps each first
                    // occurrence in place; a null list stays null.
                    settings.DetailCategoryOrder = settings.DetailCategoryOrder.Select(MigrateGroupKey).Distinct().ToList();
                }
                if (settings.DetailTimeOrder != null)
                {
                    settings.DetailTimeOrder = settings.DetailTimeOrder.Select(MigrateGroupKey).Distinct().ToList();
                }
                MigrateCategorySlots(settings);
                settings.ShowAlarmButton = true;
                settings.Version = 54;
            }

            if (settings.Version < 55)
            {
                // Only the palette index changes here; the stored colors themselves are not
                // rewritten.
                if (!MinenixColorPresets.UsesPresetColors(settings, settings.SelectedPaletteIndex))
                {
                    settings.SelectedPaletteIndex = 3;
                }
                settings.Version = 55;
            }

            if (settings.Version < SettingsVersion)
            {
                // COMPAT: Settings v55 had no explicit Google import listing; visible was the only flag.
                if (settings.GoogleCalendars != null)
                {
                    foreach (GoogleCalendarSetting calendar in settings.GoogleCalendars)
                    {
                        // Each calendar's listing copies its old visibility, so calendars that
                        // were hidden also become unlisted.
                        calendar.Listed = calendar.Visible;
                    }
                }
                settings.Version = SettingsVersion;
            }
            return true;
        }

        // COMPAT: pads the stored category names so there is one slot per local category.
        private static void MigrateCategorySlots(PlannerSettings settings)
        {
            if (settings.CategoryNames == null)
            {
                settings.CategoryNames = new List<string>();
            }
            // Pads with nulls up to the local category count; a longer list is kept as is, and
            // existing names are never changed.
            while (settings.CategoryNames.Count < CategoryIds.Local.Length)
            {
                settings.CategoryNames.Add(null);
            }
        }

        // COMPAT: maps detail-group order keys stored by older settings to current category keys.
        private static string MigrateGroupKey(string value)
        {
            if (value == "special:D-Day")
            {
                return CategoryIds.OrderKey("dday");
            }
            if (value == "special:기념일")
            {
                return CategoryIds.OrderKey("anniversary");
            }
            // Legacy category keys are tried first, then legacy detail-group keys; a value that
            // neither recognizes is kept unchanged.
            return CategoryIds.TryFromLegacy(value) ?? DetailGroupIds.TryFromLegacy(value) ?? value;
        }

    }
}
