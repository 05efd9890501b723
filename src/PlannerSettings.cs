/*
 * Holds every persisted user preference as public fields of one data contract, plus the list of
 * external calendars, each described by a GoogleCalendarSetting. The provider methods pass lists
 * of GoogleCalendarSetting in and out of sync, and AccountIdFor receives one of them. Each
 * DataMember has no Name, so its key in the file is the field name. Renaming a field orphans the
 * values already saved under the old name. A member missing from the file is left at its CLR
 * default, so callers must expect null lists and strings, zero numbers and false flags.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace FamilyPlanner
{
    /// <summary>
    /// settings.json. Deserialization runs no field initializers: defaults come from
    /// MinenixDefaults.Apply and SettingsMigration.
    /// </summary>
    [DataContract]
    public sealed class PlannerSettings
    {
        /// <summary>
        /// A file without this key reads as 0, which is the only way to tell that the data has not
        /// yet been upgraded.
        /// </summary>
        [DataMember] public int Version;
        [DataMember] public string LanguageMode;
        [DataMember] public string ThemeId;
        [DataMember] public bool ThemeAuto;
        /// <summary>
        /// A file with no position data reads HasPosition as false and the bounds as 0, so the zero
        /// bounds cannot be mistaken for a saved window.
        /// </summary>
        [DataMember] public bool HasPosition;
        [DataMember] public bool PositionLocked;
        [DataMember] public double Left;
        [DataMember] public double Top;
        [DataMember] public double Width;
        [DataMember] public double Height;
        [DataMember] public string MonitorDeviceName;
        [DataMember] public string MonitorId;
        /// <summary>
        /// These integer bounds are stored apart from the double Left, Top, Width and Height, so
        /// the two sets can disagree, and each must be written on its own.
        /// </summary>
        [DataMember] public int PhysicalLeft;
        [DataMember] public int PhysicalTop;
        [DataMember] public int PhysicalWidth;
        [DataMember] public int PhysicalHeight;
        [DataMember] public string StartupPositionMode;
        [DataMember] public string BusinessColor;
        [DataMember] public string PersonalColor;
        [DataMember] public string User1Color;
        [DataMember] public string User2Color;
        [DataMember] public string DdayColor;
        [DataMember] public string AnniversaryColor;
        [DataMember] public string HolidayColor;
        /// <summary>
        /// Like every list here, this one is null rather than empty when the key is absent, so
        /// iterating it without a null check can throw.
        /// </summary>
        [DataMember] public List<string> CategoryNames;
        [DataMember] public bool BusinessVisible;
        [DataMember] public bool PersonalVisible;
        [DataMember] public bool User1Visible;
        [DataMember] public bool User2Visible;
        [DataMember] public bool AnniversaryVisible;
        [DataMember] public bool DdayPanelVisible;
        [DataMember] public bool HolidayVisible;
        [DataMember] public bool LocalBusinessEnabled;
        [DataMember] public bool LocalPersonalEnabled;
        [DataMember] public bool LocalUser1Enabled;
        [DataMember] public bool LocalUser2Enabled;
        [DataMember] public bool DdayEnabled;
        [DataMember] public bool AnniversaryEnabled;
        [DataMember] public bool SeparateGoogleSpecial;
        [DataMember] public bool GoogleBirthdayVisible;
        [DataMember] public string GoogleBirthdayColor;
        [DataMember] public double FontSize;
        [DataMember] public double Opacity;
        [DataMember] public double LockedOpacity;
        [DataMember] public double DarkOpacity;
        [DataMember] public double DarkLockedOpacity;
        [DataMember] public bool SidebarVisible;
        [DataMember] public string SidebarWidenMode;
        /// <summary>
        /// Entries are written in list order and read back in the same order. Because Provider is
        /// stored per entry, calendars of several services share this one list.
        /// </summary>
        [DataMember] public List<GoogleCalendarSetting> GoogleCalendars;
        [DataMember] public int GoogleOptionsVersion;
        [DataMember] public string ActiveGoogleAccountId;
        [DataMember] public string CalendarOrderMode;
        [DataMember] public string DetailOrderMode;
        [DataMember] public string DetailDateFormat;
        [DataMember] public List<string> DetailCategoryOrder;
        [DataMember] public List<string> DetailTimeOrder;
        [DataMember] public List<string> CategoryOrder;
        [DataMember] public List<string> CollapsedDetailGroups;
        [DataMember] public string DetailCardStartMode;
        [DataMember] public bool ImportantFirst;
        [DataMember] public bool MultiDayFirst;
        [DataMember] public bool CompletedLast;
        [DataMember] public string CompletedDisplayMode;
        [DataMember] public bool FadePastEvents;
        [DataMember] public bool AnniversaryImportant;
        [DataMember] public string StartViewMode;
        [DataMember] public bool ReminderSound;
        [DataMember] public bool RemindersEnabled;
        [DataMember] public int QuietStartHour;
        [DataMember] public int QuietEndHour;
        [DataMember] public string ReminderPosition;
        [DataMember] public List<string> MutedReminderCards;
        [DataMember] public int AllDayReminderMinuteOfDay;
        [DataMember] public string DefaultCalendarKey;
        [DataMember] public bool DefaultAllDay;
        [DataMember] public int DefaultStartHour;
        [DataMember] public int DefaultStartMinute;
        [DataMember] public int DefaultReminderMinutes;
        [DataMember] public int DefaultDurationMinutes;
        [DataMember] public bool Use24HourTime;
        [DataMember] public bool ShowWeekNumbers;
        [DataMember] public string WeekNumberRule;
        [DataMember] public string WeekStartDay;
        /// <summary>
        /// The values are plain integers with no range enforced here. Any check on them belongs to
        /// the code that reads them.
        /// </summary>
        [DataMember] public List<int> RestDays;
        [DataMember] public bool UseMonthView;
        [DataMember] public int VisibleWeekCount;
        [DataMember] public bool WeekTimeView;
        [DataMember] public string SelectedDateStyle;
        [DataMember] public string SelectedDateFillColor;
        [DataMember] public string SelectedDateBorderColor;
        [DataMember] public string TodayColor;
        [DataMember] public string TodayStyle;
        [DataMember] public string TodayBorderColor;
        [DataMember] public bool PastelEventStyle;
        [DataMember] public int AutoSyncMinutes;
        [DataMember] public string CalendarServiceView;
        [DataMember] public bool ShowLunar;
        [DataMember] public bool ShowSolarTerms;
        [DataMember] public bool ShowMoonPhase;
        [DataMember] public bool ShowMoonPhaseTime;
        [DataMember] public bool ShowGoogleMoonCalendar;
        [DataMember] public bool ShowAnniversaryElapsed;
        [DataMember] public bool ShowAnniversaryYears;
        [DataMember] public bool ShowAnniversaryDday;
        [DataMember] public bool QuickEntryInCell;
        [DataMember] public bool UseTimetable;
        [DataMember] public bool ShowAlarmButton;
        [DataMember] public bool UseRollover;
        [DataMember] public bool ShowIncompleteTodoButton;
        [DataMember] public int IncompleteTodoLookbackMonths;
        [DataMember] public bool ShowGoogleTasks;
        [DataMember] public bool AllowDragMove;
        [DataMember] public bool AllowLocalDragMove;
        [DataMember] public bool AllowGoogleDragMove;
        [DataMember] public bool AllowDetailCardDrag;
        [DataMember] public bool AllowSpecialCardDrag;
        /// <summary>
        /// The dictionary is null when absent. It is not merged with anything on load, so a saved
        /// file replaces it whole.
        /// </summary>
        [DataMember] public Dictionary<string, string> DateBackgroundColors;
        [DataMember] public List<string> CustomPalette;
        [DataMember] public bool CustomPalettePastelStyle;
        [DataMember] public List<string> PaletteNames;
        [DataMember] public List<string> SavedPalettes;
        [DataMember] public int SelectedPaletteIndex;
        [DataMember] public int PaletteDefinitionVersion;
        [DataMember] public bool RandomizePaletteOnStartup;
        [DataMember] public bool AutomaticUpdateChecks;
        /// <summary>
        /// With EmitDefaultValue false, an unset value (DateTime.MinValue) is left out of the file.
        /// A missing key then reads back as DateTime.MinValue, so "never checked" sorts before any
        /// real time.
        /// </summary>
        [DataMember(EmitDefaultValue = false)] public DateTime LastUpdateCheckUtc;
        [DataMember] public bool ShowSearchIcon;
        [DataMember] public bool ShowRangeSwitch;
        [DataMember] public bool ShowThemeSwitch;
        [DataMember] public bool ShowPositionSwitch;
        [DataMember] public bool ShowOpacitySlider;
        [DataMember] public bool EntitlementAdFree;
        /// <summary>
        /// The same rule applies here: it is omitted while it equals DateTime.MinValue and reads
        /// back as that value when absent.
        /// </summary>
        [DataMember(EmitDefaultValue = false)] public DateTime EntitlementCheckedUtc;
        [DataMember] public string EntitlementProof;
        [DataMember] public string LicenseKey;
        [DataMember] public string LicenseKeyHash;
        [DataMember] public string LicenseKeyTail;
        [DataMember] public bool WheelChangesPeriod;
        [DataMember] public string WheelStep;
        [DataMember] public bool HolidayPrimaryOnly;
        [DataMember] public string HolidayPrimaryCalendar;
        [DataMember] public bool BirthdayPrimaryOnly;
        [DataMember] public string BirthdayPrimaryService;
        [DataMember] public bool AfterMoveHides;
        [DataMember] public List<string> OpenSettingsCards;
        [DataMember] public List<string> QuickSettingsGroups;
        [DataMember] public string LegacyStoreKey;
        [DataMember] public bool LegacyLocalOfferDone;
        [DataMember] public string AnniversaryCalendar;
        [DataMember] public bool AnniversarySeparationComplete;
        [DataMember] public List<string> SyncedAnniversaries;
        [DataMember] public List<string> CompletedGoogleEvents;
        [DataMember] public string BackupFolder;
        [DataMember] public bool BackupCopyOff;
        [DataMember] public string LastDataFolder;
        /// <summary>
        /// Left out of the file until it holds a real date.
        /// </summary>
        [DataMember(EmitDefaultValue = false)] public DateTime LastShownDate;
    }

    /// <summary>One external calendar of any service, or a Google Tasks list.</summary>
    [DataContract]
    public sealed class GoogleCalendarSetting
    {
        /// <summary>
        /// Field names are the keys in the file, as in PlannerSettings. A missing string reads as
        /// null and a missing flag as false.
        /// </summary>
        [DataMember] public string Id;
        [DataMember] public string Name;
        /// <summary>
        /// Tells the services apart within the shared GoogleCalendars list. A missing value reads
        /// as null.
        /// </summary>
        [DataMember] public string Provider;
        /// <summary>
        /// Defaults to false when absent, so an old entry is never taken as the primary calendar by
        /// mistake.
        /// </summary>
        [DataMember] public bool Primary;
        [DataMember] public string Color;
        /// <summary>
        /// Kept beside Color, so a changed colour does not overwrite this second, separately stored
        /// value.
        /// </summary>
        [DataMember] public string OriginalColor;
        [DataMember] public string AccessRole;
        [DataMember] public bool Visible;
        [DataMember] public bool Listed;
        [DataMember] public bool Editable;
        [DataMember] public string SyncTag;
    }
}
