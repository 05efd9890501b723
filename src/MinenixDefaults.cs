/*
 * Fills a settings object with every default value, and can reset preferences while keeping the
 * user's window placement, accounts and data links. The role colors come from the first color
 * preset: one column per role, plus a separate holiday color. The same seven colors also open the
 * custom palette. ResetPreferences first copies out the fields it must keep, then lets Apply
 * overwrite everything, then writes the copies back, so that order of steps must not change.
 */
using System;
using System.Collections.Generic;

namespace FamilyPlanner
{
    /// <summary>설정 기본값을 채우고 초기화한다.</summary>
    internal static class MinenixDefaults
    {
        // 팔레트 1번 세트를 기준으로 기본 색을 고른다.
        private const int DefaultPresetIndex = 0;

        /// <summary>
        /// Returns exactly seven colors in a fixed order: business, personal, user1, user2, dday,
        /// anniversary, then holiday. Apply reads them back by index 0 to 6, so reordering this
        /// array silently swaps role colors.
        /// </summary>
        private static string[] DefaultRoleColors()
        {
            // Takes the row at index 0 of the preset table, which assumes Palettes() returns at
            // least one palette.
            string[] preset = MinenixColorPresets.Palettes()[DefaultPresetIndex];
            // Maps a role id to its column in the chosen preset row; the holiday color does not
            // use this lookup and comes from HolidayColor instead.
            Func<string, string> color = id => preset[MinenixColorPresets.RoleColumn(id)];
            return new[]
            {
                color("business"),
                color("personal"),
                color("user1"),
                color("user2"),
                color("dday"),
                color("anniversary"),
                MinenixColorPresets.HolidayColor(DefaultPresetIndex)
            };
        }

        /// <summary>
        /// Overwrites every listed field and assigns fresh, empty lists and dictionaries, so the
        /// result shares no collection with earlier contents of the object. It does not touch
        /// window position, monitor, account or backup fields, nor PositionLocked.
        /// </summary>
        public static void Apply(PlannerSettings s)
        {
            // Stamps the current settings version so defaults written here are marked as already
            // at that version.
            s.Version = SettingsMigration.SettingsVersion;
            s.LanguageMode = "system";
            s.ThemeId = "dark";
            s.Width = 1120;
            s.Height = 700;
            // Computed once so the role color fields and the start of the custom palette hold
            // identical values.
            string[] defaultRoleColors = DefaultRoleColors();
            s.BusinessColor = defaultRoleColors[0];
            s.PersonalColor = defaultRoleColors[1];
            s.User1Color = defaultRoleColors[2];
            s.User2Color = defaultRoleColors[3];
            s.DdayColor = defaultRoleColors[4];
            s.AnniversaryColor = defaultRoleColors[5];
            s.HolidayColor = defaultRoleColors[6];
            s.CategoryNames = new List<string>();
            s.BusinessVisible = true; s.PersonalVisible = true; s.User1Visible = true; s.User2Visible = true;
            s.AnniversaryVisible = true; s.DdayPanelVisible = true; s.HolidayVisible = true;
            s.LocalBusinessEnabled = true; s.LocalPersonalEnabled = true; s.LocalUser1Enabled = false;
            s.LocalUser2Enabled = false; s.DdayEnabled = true; s.AnniversaryEnabled = true;
            s.SeparateGoogleSpecial = true; s.GoogleBirthdayVisible = true;
            s.FontSize = 12; s.Opacity = 1; s.LockedOpacity = 0.5;
            s.DarkOpacity = 1; s.DarkLockedOpacity = 0.1;
            s.SidebarVisible = true;
            s.GoogleCalendars = new List<GoogleCalendarSetting>();
            s.GoogleOptionsVersion = 1;
            s.CalendarOrderMode = "category";
            s.DetailOrderMode = "time";
            s.DetailDateFormat = MinenixDateFormats.Auto;
            s.DetailCategoryOrder = new List<string>();
            s.DetailTimeOrder = new List<string>();
            s.ImportantFirst = true; s.MultiDayFirst = true; s.CompletedLast = true;
            s.CompletedDisplayMode = "fade";
            s.FadePastEvents = true; s.ThemeAuto = true; s.AnniversaryImportant = false;
            s.StartViewMode = "today";
            s.ReminderSound = true; s.RemindersEnabled = true; s.QuietStartHour = 22; s.QuietEndHour = 7;
            s.ReminderPosition = "screen";
            s.StartupPositionMode = "remember";
            s.DefaultCalendarKey = CategoryIds.OrderKey("business");
            s.DefaultAllDay = true; s.DefaultStartHour = 9; s.DefaultStartMinute = 0; s.DefaultReminderMinutes = 10;
            s.Use24HourTime = true;
            s.ShowWeekNumbers = true;   // ISO 8601이 기본이므로 처음부터 보인다
            s.WeekNumberRule = "iso";
            s.WeekStartDay = "sunday";
            s.RestDays = new List<int> { 0, 6 };
            s.UseMonthView = true;
            s.VisibleWeekCount = 4;
            s.SelectedDateStyle = "border";
            s.SelectedDateFillColor = "#CCFEF3C7";
            s.SelectedDateBorderColor = "#EC4899";
            s.TodayColor = "#CCEDE9FE";
            s.TodayStyle = "fill_icon";
            s.TodayBorderColor = "#8B5CF6";
            s.PastelEventStyle = false;
            s.AutoSyncMinutes = 5;
            s.CalendarServiceView = "all";
            s.ShowLunar = true; s.ShowSolarTerms = true; s.ShowMoonPhase = true;
            s.ShowMoonPhaseTime = true;
            s.ShowGoogleMoonCalendar = false;
            s.GoogleBirthdayColor = "#2F7474";
            s.ShowAnniversaryElapsed = true; s.ShowAnniversaryYears = true; s.ShowAnniversaryDday = true;
            s.MutedReminderCards = new List<string>();
            // Minute of day for all-day reminders: 540 / 60 = 9, so the default is 09:00.
            s.AllDayReminderMinuteOfDay = 540;
            s.WeekTimeView = false;
            s.QuickEntryInCell = true;          // 날짜 칸 안의 바로입력은 기본값으로 켜 둔다.
            s.DefaultDurationMinutes = 60;
            s.UseTimetable = true;
            s.ShowAlarmButton = true;
            s.UseRollover = true;
            s.ShowIncompleteTodoButton = true;
            s.IncompleteTodoLookbackMonths = 1;
            s.ShowGoogleTasks = true;
            s.AllowDragMove = true;
            s.AllowLocalDragMove = true;
            s.AllowGoogleDragMove = true;
            s.AllowDetailCardDrag = true;
            // Starts with no per-date background colors; ResetPreferences puts the previous
            // dictionary back after calling Apply.
            s.AllowSpecialCardDrag = true;            s.DateBackgroundColors = new Dictionary<string, string>();
            s.CategoryOrder = new List<string>();
            // The custom palette begins with the seven role colors and is then padded from
            // SoftWorkspacePalette starting at index 7. For example, a 12-entry soft palette adds
            // its entries 7 to 11, giving 12 colors; with 7 or fewer entries nothing is added.
            List<string> customPalette = new List<string>(defaultRoleColors);
            List<string> paletteDefaults = MinenixColorPresets.SoftWorkspacePalette();
            for (int index = defaultRoleColors.Length; index < paletteDefaults.Count; index++)
                customPalette.Add(paletteDefaults[index]);
            s.CustomPalette = customPalette;
            s.CustomPalettePastelStyle = false;
            s.AutomaticUpdateChecks = true;
            // A fixed, far-past UTC timestamp stands in for "never checked"; ResetPreferences
            // keeps the real value instead.
            s.LastUpdateCheckUtc = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            s.PaletteNames = new List<string>();
            s.SavedPalettes = new List<string>();
            s.SelectedPaletteIndex = 0;
            s.PaletteDefinitionVersion = 4;
            s.RandomizePaletteOnStartup = false;
            s.ShowSearchIcon = true; s.ShowRangeSwitch = true;
            s.ShowThemeSwitch = true; s.ShowPositionSwitch = true; s.ShowOpacitySlider = true;
            s.EntitlementAdFree = false;
            s.EntitlementCheckedUtc = new DateTime(2000, 1, 1);
            // Cleared together with EntitlementAdFree, so a fresh settings object carries no
            // ad-free claim or proof.
            s.EntitlementProof = null;
            s.WheelChangesPeriod = false;
            s.HolidayPrimaryOnly = true;
            s.HolidayPrimaryCalendar = "ko.south_korea#holiday@group.v.calendar.google.com";
            s.BirthdayPrimaryOnly = true;
            s.BirthdayPrimaryService = "google";
            s.AfterMoveHides = false;
            s.WheelStep = "week";
            s.DetailCardStartMode = "remember";
            s.CollapsedDetailGroups = new List<string>();
            s.SidebarWidenMode = "widen";
            s.OpenSettingsCards = new List<string>();
            s.QuickSettingsGroups = new List<string>();
        }

        /// <summary>
        /// Returns every preference to its Apply default while keeping window size and position,
        /// monitor identity, connected Google calendars and account, legacy store data, anniversary
        /// calendar, backup and data folders, last shown date, date background colors and the last
        /// update check. The window is always left unlocked afterwards.
        /// </summary>
        public static void ResetPreferences(PlannerSettings s)
        {
            // These copies must be taken before Apply runs, because Apply replaces Width, Height,
            // GoogleCalendars, DateBackgroundColors and LastUpdateCheckUtc.
            bool hadPosition = s.HasPosition;
            double left = s.Left;
            double top = s.Top;
            double width = s.Width;
            double height = s.Height;
            string monitorName = s.MonitorDeviceName;
            string monitorId = s.MonitorId;
            int pLeft = s.PhysicalLeft;
            int pTop = s.PhysicalTop;
            int pWidth = s.PhysicalWidth;
            int pHeight = s.PhysicalHeight;
            // Keeps the same list reference, so connected calendars and their options survive the
            // reset.
            List<GoogleCalendarSetting> googleCalendars = s.GoogleCalendars;
            string accountId = s.ActiveGoogleAccountId;
            string storeKey = s.LegacyStoreKey;
            bool localOfferDone = s.LegacyLocalOfferDone;
            string anniversaryCalendar = s.AnniversaryCalendar;
            string backupFolder = s.BackupFolder;
            bool backupOff = s.BackupCopyOff;
            string lastDataFolder = s.LastDataFolder;
            DateTime lastShownDate = s.LastShownDate;
            bool anniversarySeparation = s.AnniversarySeparationComplete;
            Dictionary<string, string> dateBackgrounds = s.DateBackgroundColors;
            DateTime lastUpdateCheck = s.LastUpdateCheckUtc;
            // Apply overwrites everything; the fields saved above are restored right after.
            Apply(s);
            // Apply never sets PositionLocked, so it is cleared here explicitly.
            s.PositionLocked = false;
            s.HasPosition = hadPosition;
            s.Left = left;
            s.Top = top;
            s.Width = width;
            s.Height = height;
            s.MonitorDeviceName = monitorName;
            s.MonitorId = monitorId;
            s.PhysicalLeft = pLeft;
            s.PhysicalTop = pTop;
            s.PhysicalWidth = pWidth;
            s.PhysicalHeight = pHeight;
            s.GoogleCalendars = googleCalendars;
            s.ActiveGoogleAccountId = accountId;
            s.LegacyStoreKey = storeKey;
            s.LegacyLocalOfferDone = localOfferDone;
            s.AnniversaryCalendar = anniversaryCalendar;
            s.BackupFolder = backupFolder;
            s.BackupCopyOff = backupOff;
            s.LastDataFolder = lastDataFolder;
            s.LastShownDate = lastShownDate;
            s.AnniversarySeparationComplete = anniversarySeparation;
            s.DateBackgroundColors = dateBackgrounds;
            s.LastUpdateCheckUtc = lastUpdateCheck;
        }
    }
}
