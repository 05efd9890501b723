/*
 * Checks how SettingsMigration upgrades settings written by older versions, and what
 * MinenixDefaults.ResetPreferences clears and keeps. Every test starts from a fresh
 * PlannerSettings filled in by MinenixDefaults.Apply. The migration tests set an old Version and a
 * few older-style values, then call MigrateSettings. They treat its bool result as "something
 * changed" before checking the rewritten fields. The reset test fills many fields, resets, and
 * checks each one against either its default or the value set before.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace FamilyPlanner.Tests
{
    public class SettingsTests
    {
        /// <summary>
        /// Applying the defaults to a blank object gives every test the values a newly created
        /// settings file would have, so each test only sets what it checks.
        /// </summary>
        private static PlannerSettings Defaults()
        {
            PlannerSettings settings = new PlannerSettings();
            MinenixDefaults.Apply(settings);
            return settings;
        }

        [Fact]
        public void MigratesAVersion53File()
        {
            PlannerSettings settings = Defaults();
            // Version 53 is old enough that every migration step runs, so this one test walks the
            // whole chain up to 56.
            settings.Version = 53;
            // Older files mixed display labels into the order. After migration it holds stable
            // keys, and five entries become four, so one old label is merged or dropped.
            settings.DetailCategoryOrder = new List<string> { "special:D-Day", "업무일정", "업무", "special:기념일", "mine" };
            settings.DetailTimeOrder = new List<string> { "미완료 To-Do", "하루 종일", "시간 일정" };
            // Migration pads the name list to four slots with nulls and keeps the existing name
            // first.
            settings.CategoryNames = new List<string> { "Mom" };
            // Starts switched off so the later check shows the migration turns the alarm button
            // back on.
            settings.ShowAlarmButton = false;
            // A colour that no longer matches preset 0 is what moves the palette to the custom
            // index, 3.
            settings.BusinessColor = "#123456";
            settings.GoogleCalendars.Add(new GoogleCalendarSetting { Id = "shown", Visible = true });
            // Listed is derived from Visible: the visible calendar becomes listed, and the hidden
            // one loses Listed even though it was set to true.
            settings.GoogleCalendars.Add(new GoogleCalendarSetting { Id = "hidden", Visible = false, Listed = true });

            // True tells the caller the settings were changed and need saving.
            Assert.True(SettingsMigration.MigrateSettings(settings));

            Assert.Equal(56, settings.Version);
            Assert.Equal(new[] { "special:dday", "business", "special:anniversary", "mine" }, settings.DetailCategoryOrder);
            Assert.Equal(new[] { "incomplete", "allday", "timed" }, settings.DetailTimeOrder);
            Assert.Equal(new[] { "Mom", null, null, null }, settings.CategoryNames);
            Assert.True(settings.ShowAlarmButton);
            // Own colours no longer match preset 0: the palette becomes the custom one.
            Assert.Equal(3, settings.SelectedPaletteIndex);
            Assert.True(settings.GoogleCalendars[0].Listed);
            Assert.False(settings.GoogleCalendars[1].Listed);
        }

        [Fact]
        public void Version55RunsOnlyTheListingStep()
        {
            PlannerSettings settings = Defaults();
            // From 55 only the calendar-listing step applies. The old category label survives, the
            // custom colour leaves palette 0 alone, and Listed is still filled in from Visible.
            settings.Version = 55;
            settings.DetailCategoryOrder = new List<string> { "special:D-Day" };
            settings.BusinessColor = "#123456";
            settings.GoogleCalendars.Add(new GoogleCalendarSetting { Id = "shown", Visible = true });

            Assert.True(SettingsMigration.MigrateSettings(settings));

            Assert.Equal(new[] { "special:D-Day" }, settings.DetailCategoryOrder);
            Assert.Equal(0, settings.SelectedPaletteIndex);
            Assert.True(settings.GoogleCalendars[0].Listed);
        }

        [Fact]
        public void PresetColoursKeepTheirPaletteAndCurrentFilesAreLeftAlone()
        {
            PlannerSettings settings = Defaults();
            // Version 54 with untouched default colours still migrates and returns true, but the
            // palette stays 0 because the colours match the preset.
            settings.Version = 54;
            Assert.True(SettingsMigration.MigrateSettings(settings));
            Assert.Equal(0, settings.SelectedPaletteIndex);

            // The version is now current, so a second call must change nothing: it returns false
            // and leaves the alarm button off.
            settings.ShowAlarmButton = false;
            Assert.False(SettingsMigration.MigrateSettings(settings));
            Assert.False(settings.ShowAlarmButton);
        }

        [Fact]
        public void ResetKeepsPlacementAccountsAndDataFolders()
        {
            PlannerSettings settings = Defaults();
            settings.ThemeId = "classic";
            settings.FontSize = 20;
            settings.CategoryOrder.Add("local:business");
            settings.PositionLocked = true;
            settings.HasPosition = true;
            settings.Left = 10; settings.Top = 20; settings.Width = 800; settings.Height = 600;
            settings.MonitorDeviceName = @"\\.\DISPLAY2"; settings.MonitorId = "m2";
            settings.PhysicalLeft = 15; settings.PhysicalTop = 30; settings.PhysicalWidth = 1200; settings.PhysicalHeight = 900;
            List<GoogleCalendarSetting> calendars = new List<GoogleCalendarSetting> { new GoogleCalendarSetting { Id = "a@x" } };
            settings.GoogleCalendars = calendars;
            settings.ActiveGoogleAccountId = "a@x";
            settings.LegacyStoreKey = "key";
            settings.LegacyLocalOfferDone = true;
            settings.AnniversaryCalendar = "anniv";
            settings.BackupFolder = @"D:\Backups";
            settings.BackupCopyOff = true;
            settings.LastDataFolder = @"D:\Data";
            settings.LastShownDate = new DateTime(2026, 3, 4);
            settings.AnniversarySeparationComplete = true;
            settings.DateBackgroundColors["2026-03-04"] = "#FFEEEE";
            settings.LastUpdateCheckUtc = new DateTime(2026, 3, 1, 0, 0, 0, DateTimeKind.Utc);

            // The reset puts look-and-feel back to its defaults: theme, font size, category order
            // and the position lock. Window placement, monitor identity, calendar accounts,
            // legacy-store data, backup and data folders, the last shown date, per-date colours
            // and the update-check time all survive.
            MinenixDefaults.ResetPreferences(settings);

            Assert.Equal("dark", settings.ThemeId);
            Assert.Equal(12, settings.FontSize);
            Assert.Empty(settings.CategoryOrder);
            Assert.False(settings.PositionLocked);
            // The lock goes back to false but HasPosition stays true, so the stored placement
            // below is still used.
            Assert.True(settings.HasPosition);
            Assert.Equal(new double[] { 10, 20, 800, 600 }, new[] { settings.Left, settings.Top, settings.Width, settings.Height });
            Assert.Equal(@"\\.\DISPLAY2", settings.MonitorDeviceName);
            Assert.Equal("m2", settings.MonitorId);
            Assert.Equal(new[] { 15, 30, 1200, 900 }, new[] { settings.PhysicalLeft, settings.PhysicalTop, settings.PhysicalWidth, settings.PhysicalHeight });
            // Same, not Equal: the reset must keep the very list object, not a copy with equal
            // contents.
            Assert.Same(calendars, settings.GoogleCalendars);
            Assert.Equal("a@x", settings.ActiveGoogleAccountId);
            Assert.Equal("key", settings.LegacyStoreKey);
            Assert.True(settings.LegacyLocalOfferDone);
            Assert.Equal("anniv", settings.AnniversaryCalendar);
            Assert.Equal(@"D:\Backups", settings.BackupFolder);
            Assert.True(settings.BackupCopyOff);
            Assert.Equal(@"D:\Data", settings.LastDataFolder);
            Assert.Equal(new DateTime(2026, 3, 4), settings.LastShownDate);
            Assert.True(settings.AnniversarySeparationComplete);
            Assert.Equal("#FFEEEE", settings.DateBackgroundColors["2026-03-04"]);
            Assert.Equal(new DateTime(2026, 3, 1, 0, 0, 0, DateTimeKind.Utc), settings.LastUpdateCheckUtc);
        }
    }
}
