/*
 * Draws a CheckBox as a sliding switch. Its template is replaced by a bare ContentPresenter, and
 * its content is a horizontal panel holding an optional caption and a track with a knob on top.
 * Paint is the single place that colours the track and knob and positions the knob through one
 * shared TranslateTransform. Checked and Unchecked repaint with a slide; construction, Loaded and
 * ApplyPalette repaint without one. Checking and unchecking still come from the CheckBox itself,
 * since only its look is replaced.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;

namespace FamilyPlanner
{
    // A pill-shaped switch: the on brush fills the track when checked, the off brush when not,
    // and a white knob on a soft shadow slides between the two ends when the state changes.
    // It clicks like a checkbox: <see cref="CheckBox.IsChecked"/> is all the callers read.
    // An optional caption sits to the left of the switch.
    internal class MinenixToggleSwitch : CheckBox
    {
        /// <summary>
        /// Travel check: the knob starts 2 in (KnobInset) and slides by KnobSize, so 2 + 15 + 15 =
        /// 32 leaves 2 on the right of the 34 track. Height 19 - 15 likewise leaves 2 above and
        /// below.
        /// </summary>
        private const double TrackWidth = 34, TrackHeight = 19, KnobSize = 15, KnobInset = 2;
        internal const double SwitchWidth = TrackWidth;
        internal const double CaptionGap = 9;
        internal string Glyph;

        private readonly Border track = new Border();
        private readonly Border knob = new Border();
        private readonly TranslateTransform slide = new TranslateTransform();
        private readonly TextBlock caption = new TextBlock();
        /// <summary>
        /// Assigning these fields directly shows only on the next Paint; ApplyPalette sets them and
        /// repaints at once.
        /// </summary>
        internal Brush OnBrush = new SolidColorBrush(Color.FromRgb(0x2E, 0x6B, 0xE6));
        internal Brush OffBrush = new SolidColorBrush(Color.FromRgb(0xD5, 0xD9, 0xE1));
        internal Brush KnobBrush = Brushes.White;
        internal Brush OffBorderBrush = Brushes.Transparent;

        internal MinenixToggleSwitch()
        {
            Cursor = Cursors.Hand;
            VerticalAlignment = VerticalAlignment.Center;
            Focusable = true;

            track.Width = TrackWidth;
            track.Height = TrackHeight;
            track.CornerRadius = new CornerRadius(TrackHeight / 2);
            track.HorizontalAlignment = HorizontalAlignment.Left;
            knob.Width = KnobSize;
            knob.Height = KnobSize;
            knob.CornerRadius = new CornerRadius(KnobSize / 2);
            knob.HorizontalAlignment = HorizontalAlignment.Left;
            knob.VerticalAlignment = VerticalAlignment.Center;
            knob.Margin = new Thickness(KnobInset, 0, 0, 0);
            knob.RenderTransform = slide;
            knob.Effect = new DropShadowEffect { BlurRadius = 3, ShadowDepth = 1, Opacity = 0.28, Color = Colors.Black };

            Grid switchLayer = new Grid { Width = TrackWidth, Height = TrackHeight,
                VerticalAlignment = VerticalAlignment.Center };
            switchLayer.Children.Add(track);
            switchLayer.Children.Add(knob);
            // The caption sits to the LEFT of the switch.
            caption.VerticalAlignment = VerticalAlignment.Center;
            caption.Margin = new Thickness(0, 0, CaptionGap, 0);
            caption.FontSize = 13;
            caption.TextTrimming = TextTrimming.CharacterEllipsis;
            caption.Visibility = Visibility.Collapsed;

            StackPanel cell = new StackPanel { Orientation = Orientation.Horizontal };
            cell.Children.Add(caption);
            cell.Children.Add(switchLayer);
            FrameworkElementFactory present = new FrameworkElementFactory(typeof(ContentPresenter));
            // A template of only a ContentPresenter drops the stock check box visuals, so the cell
            // set as Content is all that is drawn.
            Template = new ControlTemplate(typeof(CheckBox)) { VisualTree = present };
            Content = cell;

            Checked += (s, e) => Paint(true);
            Unchecked += (s, e) => Paint(true);
            // Loaded repaints without animation, so a state set before the control appears is
            // already in place, not slid into.
            Loaded += (s, e) => Paint(false);
            Paint(false);
        }

        /// <summary>
        /// Holds the last non-empty Label; clearing the caption does not clear it.
        /// </summary>
        internal string DisplayName { get; private set; }

        internal string Label { get { return caption.Text; }
            set { if (!string.IsNullOrEmpty(value)) DisplayName = value;
                caption.Text = value ?? "";
                caption.Visibility = string.IsNullOrEmpty(caption.Text) ? Visibility.Collapsed : Visibility.Visible;
                // The tooltip is set only when none exists, so it keeps the first non-empty
                // caption or a caller's own tooltip, and later Label changes do not update it.
                if (ToolTip == null && !string.IsNullOrEmpty(caption.Text)) ToolTip = caption.Text; } }

        internal void ApplyPalette(Brush on, Brush off, Brush knobFill, Brush offBorder = null)
        {
            OnBrush = on; OffBrush = off;
            KnobBrush = knobFill;
            // A null offBorder falls back to Transparent, the same as the field's default.
            OffBorderBrush = offBorder ?? Brushes.Transparent;
            Paint(false);
        }

        private void Paint(bool animate)
        {
            // An indeterminate (null) IsChecked paints as off.
            bool on = IsChecked == true;
            track.Background = on ? OnBrush : OffBrush;
            track.BorderThickness = new Thickness(1);
            // The border width stays 1 in both states; when on it takes the fill brush so it
            // blends in, and when off it uses OffBorderBrush.
            track.BorderBrush = on ? OnBrush : OffBorderBrush;
            knob.Background = KnobBrush;
            double target = on ? KnobSize : 0;
            // Removing the animation first lets the plain X value show; otherwise a running slide
            // would keep overriding it.
            if (!animate) { slide.BeginAnimation(TranslateTransform.XProperty, null); slide.X = target; return; }
            // A 120 ms quadratic-eased slide to the target position.
            DoubleAnimation slideTo = new DoubleAnimation(target, TimeSpan.FromMilliseconds(120)) {
                EasingFunction = new QuadraticEase(), FillBehavior = FillBehavior.Stop };
            // The transform takes the new target once the animation ends, and the animation lets
            // go — a finished Stop animation otherwise snaps it back.
            slideTo.Completed += (s, e) => { slide.BeginAnimation(TranslateTransform.XProperty, null); slide.X = target; };
            slide.BeginAnimation(TranslateTransform.XProperty, slideTo);
        }
    }
}
