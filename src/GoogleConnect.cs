/*
 * Builds a themed sign-in button, classifies provider event types as birthdays, and declares the
 * JSON shapes exchanged with the Google Tasks API. Create puts a logo-and-label StackPanel inside
 * a custom rounded Border template, then calls Apply; Apply can be called again later to switch
 * between dark and light colours. Apply depends on the layout Create builds, with an Image first
 * and a TextBlock second. The data-contract classes map fields to the API's JSON property names
 * and omit default-valued fields when serialized.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
namespace FamilyPlanner
{
        internal static class GoogleSignInButton
    {
        internal static Button Create(string text, RoutedEventHandler click, bool dark)
        {
            // High-quality scaling keeps the downscaled logo bitmap smooth; its source is set
            // later by Apply.
            Image logo = new Image { Width = 18, Height = 18, Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
            RenderOptions.SetBitmapScalingMode(logo, BitmapScalingMode.HighQuality);
            TextBlock label = new TextBlock { Text = text, FontSize = 14, LineHeight = 20, FontWeight = FontWeights.Medium, VerticalAlignment = VerticalAlignment.Center };
            StackPanel content = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
            content.Children.Add(logo);
            content.Children.Add(label);
            // Stretch fills the parent's width; Padding takes effect only because the template
            // binds it to the presenter's margin.
            Button button = new Button
            {
                Content = content,
                Height = 34,
                Padding = new Thickness(12, 0, 12, 0),
                Cursor = System.Windows.Input.Cursors.Hand,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Tag = "google_sync"
            };

            // The template replaces the default chrome, so Background and BorderBrush show only
            // through these template bindings; without them Apply's colours would not appear.
            System.Windows.FrameworkElementFactory border = new System.Windows.FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
            // Thickness and corner radius are fixed rather than bound, so setting BorderThickness
            // on the button changes nothing.
            border.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(9));
            System.Windows.FrameworkElementFactory presenter = new System.Windows.FrameworkElementFactory(typeof(ContentPresenter));
            presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            presenter.SetValue(FrameworkElement.MarginProperty, new TemplateBindingExtension(Control.PaddingProperty));
            border.AppendChild(presenter);
            button.Template = new ControlTemplate(typeof(Button)) { VisualTree = border };

            // A fixed automation id lets UI automation find the button, while the accessible name
            // follows the label text.
            AutomationProperties.SetAutomationId(button, "MinenixButton:google-sign-in");
            AutomationProperties.SetName(button, text);
            button.Click += click;
            // Apply runs last so the content and template it relies on already exist.
            Apply(button, dark);
            return button;
        }

        internal static void Apply(Button button, bool dark)
        {
            button.Background = Paint(dark ? "#131314" : "#FFFFFF");
            button.BorderBrush = Paint(dark ? "#8E918F" : "#747775");
            StackPanel content = button.Content as StackPanel;
            // If the content is not the expected panel, only the background and border are themed.
            if (content == null || content.Children.Count < 2) return;
            Image logo = content.Children[0] as Image;
            // GoogleBrandAssets.Logo supplies the logo image for the chosen theme.
            if (logo != null) logo.Source = GoogleBrandAssets.Logo(dark);
            TextBlock text = content.Children[1] as TextBlock;
            if (text != null) text.Foreground = Paint(dark ? "#E3E3E3" : "#1F1F1F");
        }

        /// <summary>
        /// Parses a hex string into a brush; ConvertFromString throws on malformed input, and in
        /// this class it is only ever passed constants.
        /// </summary>
        private static System.Windows.Media.SolidColorBrush Paint(string hex)
        {
            System.Windows.Media.SolidColorBrush brush = new System.Windows.Media.SolidColorBrush(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));
            // Freezing makes the brush read-only, which lets WPF skip change tracking and use it
            // across threads.
            brush.Freeze();
            return brush;
        }
    }
    /// <summary>
    /// Classification of provider event types.
    /// </summary>
        internal static class GoogleSpecialDays
    {
        public const string BirthdayEventType = "birthday";
        /// <summary>
        /// Returns the "google_birthday" category for birthday events and null for all others, so
        /// null means no special category.
        /// </summary>
        public static string Category(string eventType)
        {
            if (!IsBirthdayEventType(eventType)) return null;
            return "google_birthday";
        }

        public static bool IsBirthdayEventType(string eventType)
        {
            // The comparison ignores case, so "Birthday" matches; a null eventType yields false.
            return string.Equals(eventType, BirthdayEventType, StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsSpecialEvent(PlannerItem item)
        {
            // Null items and items without an event type are never special.
            return item != null && IsBirthdayEventType(item.GoogleEventType);
        }
    }
#region Google Tasks API

/// <summary>
/// One page of task lists; NextPageToken holds the token for the following page when there is one.
/// </summary>
[DataContract] internal class GoogleTaskLists
{
    [DataMember(Name = "items", EmitDefaultValue = false)] public List<GoogleTaskList> Items;
    [DataMember(Name = "nextPageToken", EmitDefaultValue = false)] public string NextPageToken;
}

[DataContract] internal class GoogleTaskList
{
    [DataMember(Name = "id", EmitDefaultValue = false)] public string Id;
    [DataMember(Name = "title", EmitDefaultValue = false)] public string Title;
}

/// <summary>
/// One page of tasks within a list, paged the same way as GoogleTaskLists.
/// </summary>
[DataContract] internal class GoogleTaskPage
{
    [DataMember(Name = "items", EmitDefaultValue = false)] public List<GoogleTask> Items;
    [DataMember(Name = "nextPageToken", EmitDefaultValue = false)] public string NextPageToken;
}

[DataContract] internal class GoogleTask
{
    [DataMember(Name = "id", EmitDefaultValue = false)] public string Id;
    [DataMember(Name = "title", EmitDefaultValue = false)] public string Title;
    [DataMember(Name = "notes", EmitDefaultValue = false)] public string Notes;
    /// <summary>
    /// Due is kept as the raw JSON string, not parsed into a date.
    /// </summary>
    [DataMember(Name = "due", EmitDefaultValue = false)] public string Due;
    [DataMember(Name = "status", EmitDefaultValue = false)] public string Status;
    /// <summary>
    /// With EmitDefaultValue false, a false Deleted is left out when serialized; a missing field on
    /// read leaves it false.
    /// </summary>
    [DataMember(Name = "deleted", EmitDefaultValue = false)] public bool Deleted;
}

// Tasks insert/update payload.
[DataContract] internal class GoogleTaskWrite
{
    /// <summary>
    /// Null fields are left out of the request body, so only the fields that were set are sent.
    /// </summary>
    [DataMember(Name = "title", EmitDefaultValue = false)] public string Title;
    [DataMember(Name = "notes", EmitDefaultValue = false)] public string Notes;
    [DataMember(Name = "due", EmitDefaultValue = false)] public string Due;
    [DataMember(Name = "status", EmitDefaultValue = false)] public string Status;
    /// <summary>
    /// Completed is a string like Due and is omitted when null.
    /// </summary>
    [DataMember(Name = "completed", EmitDefaultValue = false)] public string Completed;
}
#endregion
}
