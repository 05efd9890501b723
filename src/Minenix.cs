/*
 * Defines the string identities stored for date categories, diary moods and detail groups, and
 * maps legacy localized labels, user-chosen slot names and localized catalog text back to those
 * identities. CategorySlots links the four local slot ids to positional fields of PlannerSettings,
 * and its Apply pushes the saved slot names into the static cache that CategoryIds reads for
 * display and parsing. Apply must run whenever the names change, or later Parse and DisplayName
 * calls keep using the previous names. The two windows are borderless modal pickers that report
 * the user's choice through DialogResult and, for the format picker, SelectedFormat.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace FamilyPlanner
{
    /// <summary>
    /// Internal identity for the four date-category slots. Legacy slot aliases
    /// preserve old data; user-provided labels remain display and search text.
    /// </summary>
    public static class CategoryIds
    {
        /// <summary>
        /// Slot1 and Slot2 keep the stored values "business" and "personal", so Business and
        /// Personal below are the same strings as the first two slots.
        /// </summary>
        public const string Slot1 = "business";
        public const string Slot2 = "personal";
        public const string User1 = "user1";
        public const string User2 = "user2";
        public const string Business = Slot1;
        public const string Personal = Slot2;
        public const string Dday = "dday";
        public const string Anniversary = "anniversary";
        public const string Holiday = "holiday";
        public const string GoogleBirthday = "google_birthday";

        /// <summary>
        /// Order matters: a slot's position in Local is its index in the name cache, in
        /// PlannerSettings.CategoryNames and in the CategorySlots switch statements.
        /// </summary>
        public static readonly string[] Local = { Slot1, Slot2, User1, User2 };
        public static readonly string[] Special = { Dday, Anniversary };
        public static readonly string[] All = { Slot1, Slot2, User1, User2, Dday, Anniversary, Holiday, GoogleBirthday };

        public static bool IsGoogleBirthday(string id)
        {
            return id == GoogleBirthday;
        }

        /// <summary>
        /// Static cache filled by SetUserNames, with one entry per Local slot; entries are null
        /// where no name is set.
        /// </summary>
        private static string[] userNames = new string[CategoryIds.Local.Length];

        public static void SetUserNames(IList<string> names)
        {
            // A fresh array replaces the old one rather than being edited in place, and blank or
            // missing entries become null, so a null or short list clears those slots.
            string[] normalized = new string[Local.Length];
            for (int i = 0; i < normalized.Length; i++)
                normalized[i] = names != null && i < names.Count && !string.IsNullOrWhiteSpace(names[i])
                    ? names[i].Trim() : null;
            userNames = normalized;
        }

        /// <summary>
        /// Resolves a custom name only for positions 2 and 3 (user1, user2); business, personal and
        /// ids not in Local (IndexOf gives -1) all return null.
        /// </summary>
        public static string UserName(string id)
        {
            int index = Array.IndexOf(Local, id);
            return index < 2 ? null : userNames[index];
        }

        public static bool IsSlot(string id)
        {
            return Array.IndexOf(Local, id) >= 0;
        }

        public static bool IsKnown(string value)
        {
            // Case-sensitive exact match on the id string; callers trim first where needed.
            return value != null && Array.IndexOf(All, value) >= 0;
        }

        private static readonly Dictionary<string, string> Legacy =
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                { "업무", Business },
                { "업무일정", Business },
                { "개인", Personal },
                { "개인일정", Personal },
                { "D-Day", Dday },
                { "기념일", Anniversary },
                { "국경일", Holiday },
                { "휴일", Holiday }
            };

        /// <summary>
        /// Legacy localized stored values that are intentionally recognized
        /// regardless of the current language (unknown strings return null).
        /// </summary>
        public static string TryFromLegacy(string value)
        {
            // Order: blank gives null, an existing id is returned as is, then the legacy label
            // table is tried; anything else gives null, with no fallback.
            if (string.IsNullOrWhiteSpace(value)) return null;
            string trimmed = value.Trim();
            if (IsKnown(trimmed)) return trimmed;
            string id;
            return Legacy.TryGetValue(trimmed, out id) ? id : null;
        }

        /// <summary>Canonical identity for low-level storage. Unknown labels use fallback.</summary>
        public static string Normalize(string value, string anniversaryType)
        {
            // Example: "D-Day" becomes "dday", which is not kept here, so it ends as Personal
            // unless anniversaryType is non-blank, in which case it becomes Anniversary.
            string id = TryFromLegacy(value);
            // Google birthday rows are stored under the personal slot.
            if (IsGoogleBirthday(id)) return Personal;
            if (id == Business || id == User1 || id == User2 || id == Holiday) return id;
            // Anniversary rows and rows carrying an anniversary type use the anniversary fallback.
            if (id == Anniversary ||
                !string.IsNullOrWhiteSpace(anniversaryType)) return Anniversary;
            return Personal;
        }

        /// <summary>Stable identity for runtime comparisons and dialog-model construction.</summary>
        public static string Parse(string value)
        {
            // Unlike Normalize, this keeps dday, anniversary and google_birthday ids instead of
            // folding them.
            string id = TryFromLegacy(value);
            if (id != null) return id;
            string trimmed = (value ?? "").Trim();
            if (trimmed.Length == 0) return Personal;
            // Checks all four cached slot names case-insensitively, including business and
            // personal, even though UserName never returns those two.
            for (int i = 0; i < Local.Length; i++)
                if (userNames[i] != null &&
                    userNames[i].Equals(trimmed, StringComparison.OrdinalIgnoreCase)) return Local[i];
            // Preserve dialog-model equivalence across display-language switches.
            foreach (string language in MinenixLocalization.CatalogIds)
                foreach (string candidate in All)
                {
                    string text;
                    // Tries both the full and the ".short" catalog text of every id in every
                    // language, so text shown under a previous display language still maps back to
                    // the same id.
                    if (MinenixLocalization.TryGet(language, "category." + candidate, out text)
                        && text.Equals(trimmed, StringComparison.OrdinalIgnoreCase))
                        return candidate;
                    if (MinenixLocalization.TryGet(language, "category." + candidate + ".short", out text)
                        && text.Equals(trimmed, StringComparison.OrdinalIgnoreCase))
                        return candidate;
                }
            // Text that matches nothing falls back to Personal, just as blank input does.
            return Personal;
        }

        public static string DisplayName(string id)
        {
            string user = UserName(id);
            if (user != null) return user;
            // Ids that are not known are returned unchanged as their own display text.
            return IsKnown(id) ? MinenixLocalization.T("category." + id) : id;
        }

        public static string ShortName(string id)
        {
            string user = UserName(id);
            if (user != null) return user;
            // Dday, Anniversary and unknown ids have no short form here and use DisplayName
            // instead.
            return IsSlot(id) || id == Holiday || IsGoogleBirthday(id)
                ? MinenixLocalization.T("category." + id + ".short") : DisplayName(id);
        }

        /// <summary>
        /// Stable language-neutral token used when a built-in category is
        /// embedded in a custom user/system label (e.g. "Mom (Holiday)").
        /// Unlike DisplayName this never resolves a user label, so such a
        /// label is always classified by its built-in base.
        /// </summary>
        public static string LegacyToken(string id)
        {
            // TryFromLegacy maps each returned token back: Business, Anniversary and Holiday
            // round-trip, while user1, user2, dday, google_birthday and any other id come back as
            // Personal.
            switch (id)
            {
                case Business: return "업무일정";
                case Anniversary: return "기념일";
                case Holiday: return "국경일";
                default: return "개인일정";
            }
        }

        /// <summary>Manager ordering key.</summary>
        public static string OrderKey(string id)
        {
            // Holiday and any unlisted id share the "local:personal" key and therefore sort
            // together with personal.
            switch (id)
            {
                case Business: return "local:business";
                case User1: return "local:user1";
                case User2: return "local:user2";
                case Dday: return "special:dday";
                case Anniversary: return "special:anniversary";
                case GoogleBirthday: return "google:google_birthday";
                default: return "local:personal";
            }
        }

        public static string FromOrderKey(string key)
        {
            // Any key not listed, including "google:google_birthday", comes back as Personal, so
            // OrderKey and FromOrderKey do not round-trip for google_birthday or holiday.
            switch (key)
            {
                case "local:business": return Business;
                case "local:user1": return User1;
                case "local:user2": return User2;
                case "special:dday": return Dday;
                case "special:anniversary": return Anniversary;
                default: return Personal;
            }
        }
    }

    public static class DiaryMoods
    {
        public const string Normal = "normal";

        public static readonly string[] All =
        {
            Normal, "relaxed", "refreshed", "calm", "glad", "excited"
        };

        private static readonly Dictionary<string, string> Legacy =
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                { "보통", Normal }, { "느긋함", "relaxed" }, { "개운함", "refreshed" },
                { "차분함", "calm" }, { "반가움", "glad" }, { "설렘", "excited" }
            };

        /// <summary>
        /// Unlike CategoryIds.TryFromLegacy, unrecognized text is kept as the trimmed original
        /// rather than turned into null, so custom moods survive; only blank input gives null.
        /// </summary>
        public static string Normalize(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            string trimmed = value.Trim();
            if (Array.IndexOf(All, trimmed) >= 0) return trimmed;
            string id;
            return Legacy.TryGetValue(trimmed, out id) ? id : trimmed;
        }

        public static string DisplayName(string id)
        {
            // Only known mood ids are localized through the "mood." keys; any other value is shown
            // as stored.
            return Array.IndexOf(All, id) < 0 ? id : MinenixLocalization.T("mood." + id);
        }
    }

    public static class DetailGroupIds
    {
        public const string AllDay = "allday";
        public const string Timed = "timed";
        public const string Incomplete = "incomplete";

        public static string TryFromLegacy(string value)
        {
            // Matches exactly, with no trimming or case folding, and returns null for anything
            // else.
            if (value == AllDay || value == Timed || value == Incomplete) return value;
            if (value == "하루 종일") return AllDay;
            if (value == "시간 일정") return Timed;
            if (value == "미완료 To-Do") return Incomplete;
            return null;
        }

        public static string DisplayName(string id)
        {
            if (id == AllDay) return MinenixLocalization.T("detail.allDay");
            if (id == Timed) return MinenixLocalization.T("detail.timed");
            if (id == Incomplete) return MinenixLocalization.T("detail.incomplete");
            // Unknown ids are shown as they are.
            return id;
        }
    }

    internal static class CategorySlots
    {
        public static int Count { get { return CategoryIds.Local.Length; } }
        public static int IndexOf(string categoryId)
        {
            return Array.IndexOf(CategoryIds.Local, categoryId);
        }

        /// <summary>
        /// Reads CategoryNames directly by position, so it also returns names for business and
        /// personal; null settings, a short list or a blank entry give null.
        /// </summary>
        public static string Name(PlannerSettings settings, int index)
        {
            List<string> names = settings == null ? null : settings.CategoryNames;
            if (names == null || index < 0 || index >= names.Count) return null;
            return string.IsNullOrWhiteSpace(names[index]) ? null : names[index].Trim();
        }

        public static void SetName(PlannerSettings settings, int index, string value)
        {
            // The list is padded to the slot count before the bounds check, so even an
            // out-of-range index leaves a list with at least four entries.
            if (settings.CategoryNames == null) settings.CategoryNames = new List<string>();
            while (settings.CategoryNames.Count < Count) settings.CategoryNames.Add(null);
            if (index < 0 || index >= Count) return;
            settings.CategoryNames[index] = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        /// <summary>
        /// Must be called after CategoryNames changes so that CategoryIds.Parse, DisplayName and
        /// ShortName see the new names.
        /// </summary>
        public static void Apply(PlannerSettings settings)
        {
            CategoryIds.SetUserNames(settings == null ? null : settings.CategoryNames);
        }

        public static bool Enabled(PlannerSettings settings, string categoryId)
        {
            // Settings must be non-null; ids outside Local count as not enabled.
            switch (IndexOf(categoryId))
            {
                case 0: return settings.LocalBusinessEnabled;
                case 1: return settings.LocalPersonalEnabled;
                case 2: return settings.LocalUser1Enabled;
                case 3: return settings.LocalUser2Enabled;
                default: return false;
            }
        }

        public static bool Visible(PlannerSettings settings, string categoryId)
        {
            // Unlike Enabled, ids outside Local count as visible, so non-slot categories are never
            // hidden by this check.
            switch (IndexOf(categoryId))
            {
                case 0: return settings.BusinessVisible;
                case 1: return settings.PersonalVisible;
                case 2: return settings.User1Visible;
                case 3: return settings.User2Visible;
                default: return true;
            }
        }

        public static void SetVisible(PlannerSettings settings, string categoryId, bool value)
        {
            // Ids outside Local are ignored without any change to settings.
            switch (IndexOf(categoryId))
            {
                case 0: settings.BusinessVisible = value; break;
                case 1: settings.PersonalVisible = value; break;
                case 2: settings.User1Visible = value; break;
                case 3: settings.User2Visible = value; break;
            }
        }

        public static string Color(PlannerSettings settings, string categoryId)
        {
            switch (IndexOf(categoryId))
            {
                case 0: return settings.BusinessColor;
                case 1: return settings.PersonalColor;
                case 2: return settings.User1Color;
                case 3: return settings.User2Color;
                default: return null;
            }
        }

        public static IEnumerable<string> Active(PlannerSettings settings)
        {
            // Deferred LINQ query: settings are read each time the result is enumerated, not when
            // Active is called.
            return CategoryIds.Local.Where(id => Enabled(settings, id));
        }
    }

    /// <summary>
    /// Small modal used for confirming an occurrence-to-one-off conversion.
    /// </summary>
    internal sealed class ConvertConfirmWindow : Window
    {
        public ConvertConfirmWindow(string header, string subject, string message, string confirmText)
        {
            Title = header;
            Width = 400;
            SizeToContent = SizeToContent.Height;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            ResizeMode = ResizeMode.NoResize;

            StackPanel body = new StackPanel { Margin = MinenixPopupChrome.HeaderBodyMargin };
            body.Children.Add(MinenixPopupChrome.Header(this, header, MinenixPopupChrome.WarningInkColor));
            body.Children.Add(new TextBlock
            {
                Text = MinenixText.Words(subject),
                FontSize = 16,
                FontWeight = FontWeights.Bold,
                Foreground = Brush(MinenixPopupChrome.InkTitleColor),
                TextWrapping = TextWrapping.Wrap
            });
            body.Children.Add(new TextBlock
            {
                Text = MinenixText.Words(message),
                Foreground = Brush(MinenixPopupChrome.InkMutedColor),
                Margin = new Thickness(0, 7, 0, 18),
                TextWrapping = TextWrapping.Wrap
            });

            // Two equal columns split the row; the 5-unit inner margins leave a 10-unit gap
            // between the buttons.
            Grid buttons = new Grid();
            buttons.ColumnDefinitions.Add(new ColumnDefinition());
            buttons.ColumnDefinitions.Add(new ColumnDefinition());
            Button cancel = MinenixPopupChrome.RoleButton(
                MinenixLocalization.T("delete.cancel"), ButtonRole.Secondary,
                double.NaN, 40);
            cancel.Margin = new Thickness(0, 0, 5, 0);
            // Setting DialogResult closes the window, so ShowDialog returns false for cancel and
            // true for confirm.
            cancel.Click += delegate { DialogResult = false; };
            Button confirm = MinenixPopupChrome.RoleButton(confirmText,
                ButtonRole.Confirm, double.NaN, 40);
            confirm.Margin = new Thickness(5, 0, 0, 0);
            confirm.Click += delegate { DialogResult = true; };
            buttons.Children.Add(cancel);
            Grid.SetColumn(confirm, 1);
            buttons.Children.Add(confirm);
            body.Children.Add(buttons);

            Content = MinenixPopupChrome.Shell(body, null);
        }

        private static System.Windows.Media.Brush Brush(string hex)
        {
            // ColorConverter parses the color string and throws on text it cannot read; a new
            // brush is built on each call.
            return new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        }
    }

    public sealed class DataFormatChoiceWindow : Window
    {
        /// <summary>
        /// Stays null unless a format button is clicked, so callers should read it only after
        /// ShowDialog returns true.
        /// </summary>
        public string SelectedFormat { get; private set; }

        public DataFormatChoiceWindow(string title)
        {
            Title = title;
            Width = 430;
            SizeToContent = SizeToContent.Height;
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            StackPanel root = new StackPanel { Margin = MinenixPopupChrome.HeaderBodyMargin };
            root.Children.Add(MinenixPopupChrome.Header(
                this, title, MinenixPopupChrome.SuccessInkColor));
            root.Children.Add(new TextBlock
            {
                Text = MinenixLocalization.T("choice.formatFile"),
                Foreground = Brush(MinenixPopupChrome.InkMutedColor),
                Margin = new Thickness(1, 0, 0, 9)
            });
            root.Children.Add(Choice(MinenixLocalization.T("choice.json"),
                MinenixLocalization.T("choice.jsonDetail"), "json",
                MinenixPopupChrome.SelectionSurfaceColor,
                MinenixPopupChrome.SelectionTextColor));
            root.Children.Add(Choice(MinenixLocalization.T("choice.ics"),
                MinenixLocalization.T("choice.icsDetail"), "ics",
                MinenixPopupChrome.AccentSurfaceColor,
                MinenixPopupChrome.SuccessInkColor));
            root.Children.Add(Choice(MinenixLocalization.T("choice.csv"),
                MinenixLocalization.T("choice.csvDetail"), "csv",
                MinenixPopupChrome.SuccessSurfaceColor,
                MinenixPopupChrome.SuccessInkColor));
            Content = MinenixPopupChrome.Shell(root, null);
        }

        /// <summary>
        /// Builds one large button with a centered title and detail line; format is the token
        /// ("json", "ics" or "csv") stored in SelectedFormat.
        /// </summary>
        private Button Choice(string title, string detail, string format,
            string background, string foreground)
        {
            StackPanel panel = new StackPanel { Margin = new Thickness(3, 0, 3, 0) };
            panel.Children.Add(new TextBlock
            {
                Text = title,
                FontWeight = FontWeights.SemiBold,
                FontSize = 13,
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center
            });
            panel.Children.Add(new TextBlock
            {
                Text = detail,
                FontSize = 11,
                Foreground = Brush(MinenixPopupChrome.InkMutedColor),
                Margin = new Thickness(0, 2, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center
            });
            // The button is created with empty text and its content is then replaced with the
            // two-line panel.
            Button button = MinenixPopupChrome.Button("", 350, background, foreground);
            button.Content = panel;
            button.Height = 52; button.Margin = new Thickness(0, 4, 0, 0);
            button.HorizontalContentAlignment = HorizontalAlignment.Center;
            // SelectedFormat is assigned before DialogResult, which closes the window, so the
            // value is ready when ShowDialog returns.
            button.Click += delegate { SelectedFormat = format; DialogResult = true; };
            return button;
        }

        private static System.Windows.Media.Brush Brush(string hex)
        {
            return new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        }
    }
}
