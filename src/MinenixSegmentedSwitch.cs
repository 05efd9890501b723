/*
 * A WPF segmented switch: a rounded track with a sliding thumb drawn under a row of templated
 * buttons, one per label. A click moves the thumb, recolours the labels and reports the new index
 * to the onChanged callback in one of three ways: at once, after a 150 ms debounce, or before the
 * thumb slides when WorkFirst is set. SetSelected places and sizes the thumb from the widths
 * array, and most of the setters end by calling it so the thumb follows any change in width,
 * inset, padding, text size or colour. Each segment is kept at least as wide as its measured
 * label.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace FamilyPlanner {
internal sealed class MinenixSegmentedSwitch : Border {
    private readonly Border thumb;
    private readonly TranslateTransform shift = new TranslateTransform();
    private readonly List<Button> buttons = new List<Button>();
    /// <summary>
    /// Current rendered width of each segment. The thumb's offset is the sum of the widths before
    /// the selected one, plus the inset.
    /// </summary>
    private readonly double[] widths;
    /// <summary>
    /// A copy of the requested widths. SetCellPadding uses them as a floor, and SetTextSize uses
    /// them scaled to the text size.
    /// </summary>
    private readonly double[] baseWidths;
    /// <summary>
    /// Extra room added to a label's measured width. The constructor already applies the starting
    /// value of 4.
    /// </summary>
    private double cellPad = 4;
    private Brush selectedForeground = Brushes.White;
    private Brush inactiveForeground = Brush("#64748B");
    private readonly Action<int> changed;
    /// <summary>
    /// Created on first use. handoffIndex holds the most recent pending index, so only the last
    /// click inside the 150 ms window reaches `changed`.
    /// </summary>
    private DispatcherTimer handoff;
    private int handoffIndex;
    // When it returns true, a click runs `changed` at once instead of after the handoff delay.
    internal Func<bool> ImmediateWhen;
    // When set, a click runs `changed` first and slides the thumb afterwards if the selection still holds.
    internal bool WorkFirst;
    private int selectedIndex;
    // Segments whose clicks are ignored.
    private readonly HashSet<int> refused = new HashSet<int>();
    // Horizontal inset of the thumb inside its segment.
    private double thumbInset;

    /// <summary>
    /// Raised for every click on a segment that is not refused, after the selection work, with the
    /// index and whether it was already selected. Clicking the selected segment raises only this
    /// event.
    /// </summary>
    internal event Action<int, bool> Clicked;

    internal MinenixSegmentedSwitch(string[] labels, double[] segmentWidths, int selected, Action<int> onChanged) {
        widths = new double[labels.Length];
        baseWidths = (double[])segmentWidths.Clone();
        for (int index = 0; index < labels.Length; index++) {
            // Example: a requested width of 60 and a label measuring 70 give 70 + 4 = 74.
            // `selected` must be a valid index, because widths[selected] is read directly below.
            widths[index] = Math.Max(segmentWidths[index], LabelWidth(labels[index]) + cellPad);
        }
        changed = onChanged;
        selectedIndex = selected;
        Height = 26;
        CornerRadius = new CornerRadius(10);
        BorderThickness = new Thickness(1);
        BorderBrush = Brush("#DEE3EB");
        Background = Brush("#F1F3F7");
        Padding = new Thickness(1);
        ClipToBounds = true;

        Grid grid = new Grid();
        Canvas track = new Canvas { Height = 22, VerticalAlignment = VerticalAlignment.Center };
        // The track and the panel share one grid cell. The panel is added later, so the labels
        // draw on top of the thumb.
        grid.Children.Add(track);

        thumb = new Border {
            Height = 22,
            Width = widths[selected],
            CornerRadius = new CornerRadius(8),
            Background = Brush("#2E6BE6"),
            RenderTransform = shift
        };
        track.Children.Add(thumb);

        StackPanel panel = new StackPanel {
            Orientation = Orientation.Horizontal,
            Height = 22,
            VerticalAlignment = VerticalAlignment.Center
        };
        for (int index = 0; index < labels.Length; index++) {
            int captured = index;
            Button button = new Button {
                Content = labels[index],
                Width = widths[index],
                Height = 22,
                Padding = new Thickness(2, 0, 2, 0),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand,
                FontSize = 12.5,
                FontWeight = FontWeights.SemiBold
            };
            // The template replaces the default button chrome with a transparent border, so only
            // the thumb shows the selection. The button's Padding becomes the presenter's margin.
            FrameworkElementFactory border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.BackgroundProperty, Brushes.Transparent);
            FrameworkElementFactory content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            content.SetValue(FrameworkElement.MarginProperty, new TemplateBindingExtension(Control.PaddingProperty));
            border.AppendChild(content);
            button.Template = new ControlTemplate(typeof(Button)) { VisualTree = border };
            button.Click += delegate {
                if (refused.Contains(captured)) {
                    return;
                }
                // Selecting a new segment takes one of two paths. With WorkFirst set and
                // ImmediateWhen false, `changed` runs before the slide. Otherwise the thumb moves
                // (without animation when immediate) and HandOff delivers `changed`. Re-clicking
                // the selected segment changes nothing.
                bool wasSelected = captured == selectedIndex;
                PlacementTrace.Write("SWITCH_CLICK " + Name + " index=" + captured + " wasSelected=" + wasSelected);
                bool immediate = ImmediateWhen != null && ImmediateWhen();
                if (!wasSelected && WorkFirst && !immediate) {
                    SlideAfterWork(captured);
                } else if (!wasSelected) {
                    SetSelected(captured, !immediate);
                    HandOff(captured);
                }
                if (Clicked != null) Clicked.Invoke(captured, wasSelected);
            };
            buttons.Add(button);
            panel.Children.Add(button);
        }
        grid.Children.Add(panel);
        Child = grid;
        SetSelected(selected, false);
    }

    internal int SegmentCount { get { return buttons.Count; } }

    internal void SetSelected(int index, bool animate) {
        // An out-of-range index is ignored silently and leaves the selection as it was.
        if (index < 0 || index >= widths.Length) return;
        selectedIndex = index;
        double target = thumbInset;
        // Example: widths {60, 80, 70}, inset 2 and index 2 give X = 2 + 60 + 80 = 142 and a thumb
        // width of 70 - 4 = 66.
        for (int i = 0; i < index; i++) target += widths[i];
        thumb.Width = Math.Max(0, widths[index] - thumbInset * 2);
        if (animate) {
            shift.BeginAnimation(TranslateTransform.XProperty,
                new DoubleAnimation(target, TimeSpan.FromMilliseconds(130)) {
                    EasingFunction = new QuadraticEase()
                });
        } else {
            // The running animation is cleared first, because an active animation would override
            // the local X value.
            shift.BeginAnimation(TranslateTransform.XProperty, null);
            shift.X = target;
        }
        for (int i = 0; i < buttons.Count; i++) {
            buttons[i].Foreground = i == selectedIndex ? selectedForeground : inactiveForeground;
        }
    }

    internal void SetLabel(int index, string text) {
        if (index >= 0 && index < buttons.Count) buttons[index].Content = text;
    }

    // A segment widens past the requested width when its label needs more room.
    internal void SetSegmentWidth(int index, double width) {
        if (index < 0 || index >= widths.Length) return;
        // This uses the label plus 2 rather than cellPad, and it leaves baseWidths alone. A later
        // SetCellPadding or SetTextSize recomputes the widths from the base values and drops this
        // one.
        widths[index] = Math.Max(LabelWidth(Convert.ToString(buttons[index].Content), buttons[index].FontSize) + 2, width);
        buttons[index].Width = widths[index];
        SetSelected(selectedIndex, false);
    }

    internal void SetThumbInset(double inset) {
        thumbInset = Math.Max(0, inset);
        SetSelected(selectedIndex, false);
    }

    // Each segment keeps its base width as a floor and widens to its label plus the cell padding.
    internal void SetCellPadding(double pad) {
        cellPad = pad;
        for (int index = 0; index < buttons.Count; index++) {
            widths[index] = Math.Max(
                baseWidths[index],
                LabelWidth(Convert.ToString(buttons[index].Content), buttons[index].FontSize) + cellPad);
            buttons[index].Width = widths[index];
        }
        // Clearing any fixed width lets the switch size itself to the new segment widths.
        Width = double.NaN;
        SetSelected(selectedIndex, false);
    }

    // The base widths scale with the text size relative to the default 12.5.
    internal void SetTextSize(double size) {
        for (int index = 0; index < buttons.Count; index++) {
            buttons[index].FontSize = size;
            widths[index] = Math.Max(
                Math.Round(baseWidths[index] * size / 12.5),
                LabelWidth(Convert.ToString(buttons[index].Content), size) + cellPad);
            buttons[index].Width = widths[index];
        }
        Width = double.NaN;
        SetSelected(selectedIndex, false);
    }

    internal void SetAccent(string background) {
        thumb.Background = Brush(background);
    }

    internal void SetAccent(string background, string foreground) {
        thumb.Background = Brush(background);
        selectedForeground = Brush(foreground);
        SetSelected(selectedIndex, false);
    }

    internal void SetAccent(Brush background, Brush foreground) {
        thumb.Background = background;
        selectedForeground = foreground;
        SetSelected(selectedIndex, false);
    }

    // Skips the update when every brush is unchanged, so repeated palette pushes do not
    // invalidate the visual.
    internal void SetPalette(Brush selectedBackground, Brush selectedText, Brush inactiveBackground,
            Brush inactiveText, Brush border) {
        // Any mismatch replaces all five brushes and redraws the label colours.
        if (SameBrush(thumb.Background, selectedBackground)
                && SameBrush(selectedForeground, selectedText)
                && SameBrush(Background, inactiveBackground)
                && SameBrush(inactiveForeground, inactiveText)
                && SameBrush(BorderBrush, border)) {
            return;
        }
        thumb.Background = selectedBackground;
        selectedForeground = selectedText;
        Background = inactiveBackground;
        inactiveForeground = inactiveText;
        BorderBrush = border;
        SetSelected(selectedIndex, false);
    }

    // Reference equality, or equal colour and opacity for solid brushes.
    private static bool SameBrush(Brush a, Brush b) {
        if (ReferenceEquals(a, b)) {
            return true;
        }
        SolidColorBrush c = a as SolidColorBrush;
        SolidColorBrush d = b as SolidColorBrush;
        // Two different non-solid brush instances always count as different.
        return c != null && d != null && c.Color == d.Color && c.Opacity == d.Opacity;
    }

    internal void SetSelectedBorder(Brush border, double thickness) {
        // A null brush gives zero thickness, so no border is drawn.
        Thickness weight = new Thickness(border == null ? 0 : thickness);
        if (SameBrush(thumb.BorderBrush, border) && thumb.BorderThickness == weight) {
            return;
        }
        thumb.BorderBrush = border;
        thumb.BorderThickness = weight;
    }

    internal string SelectedLabel {
        get {
            return selectedIndex >= 0 && selectedIndex < buttons.Count
                ? Convert.ToString(buttons[selectedIndex].Content) : "";
        }
    }

    internal int SelectedIndex { get { return selectedIndex; } }
    internal Brush SelectedBackground { get { return thumb.Background; } }
    internal Brush SelectedForeground { get { return selectedForeground; } }

    internal double SegmentWidth(int index) {
        return index >= 0 && index < widths.Length ? widths[index] : 0;
    }

    // A disabled segment is faded; its tooltip also becomes its automation name.
    internal void SetSegmentEnabled(int index, bool enabled, string tip) {
        if (index < 0 || index >= buttons.Count) return;
        double opacity = enabled ? 1.0 : 0.40;
        // Unchanged opacity and tooltip return early, so the automation name is not reset.
        if (buttons[index].Opacity == opacity && Equals(buttons[index].ToolTip, tip)) {
            return;
        }
        buttons[index].Opacity = opacity;
        buttons[index].ToolTip = tip;
        // A null tip falls back to the label text for the automation name.
        AutomationProperties.SetName(buttons[index], tip ?? Convert.ToString(buttons[index].Content));
    }

    // A refused segment stays visible but its clicks are ignored.
    internal void SetSegmentRefused(int index, string tip) {
        if (index < 0 || index >= buttons.Count) return;
        SetSegmentEnabled(index, false, tip);
        buttons[index].Cursor = Cursors.Arrow;
        // No member of this class removes an index from the set, so a refused segment stays
        // refused.
        refused.Add(index);
    }

    internal FrameworkElement SegmentTarget(int index) {
        // An out-of-range index returns the whole switch.
        return index >= 0 && index < buttons.Count ? buttons[index] : (FrameworkElement)this;
    }

    // Defers `changed` by 150 ms unless ImmediateWhen asks for it at once.
    private void HandOff(int index) {
        if (changed == null) {
            return;
        }
        if (ImmediateWhen != null && ImmediateWhen()) {
            // A click still waiting on the timer is overtaken by this one.
            if (handoff != null) {
                handoff.Stop();
            }
            // Runs synchronously, so it must not rely on the pending timer.
            changed(index);
            return;
        }
        // Each click overwrites the pending index and restarts the timer, so the 150 ms count
        // starts from the latest click.
        handoffIndex = index;
        if (handoff == null) {
            handoff = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
            handoff.Tick += delegate {
                // Stopping inside Tick makes the timer fire once per burst of clicks.
                handoff.Stop();
                PlacementTrace.Write("SWITCH_HANDOFF " + Name + " index=" + handoffIndex);
                changed(handoffIndex);
            };
        }
        handoff.Stop();
        handoff.Start();
    }

    // Runs `changed` first while the thumb stays where it was, then slides it to the clicked
    // segment if the selection still holds.
    private void SlideAfterWork(int index) {
        double from = shift.X;
        // SetSelected updates the index, the thumb width and the label colours, but it also jumps
        // X to the target. The old X is put back so the thumb stays where it was while `changed`
        // runs.
        SetSelected(index, false);
        shift.X = from;
        PlacementTrace.Write("SWITCH_WORKFIRST " + Name + " index=" + index);
        if (changed != null) {
            changed(index);
        }
        // `changed` may call SetSelected again, which would move X. If this index is still
        // selected, any animation is cleared and X is restored to its starting point.
        if (selectedIndex == index) {
            shift.BeginAnimation(TranslateTransform.XProperty, null);
            shift.X = from;
        }
        // The slide is queued at Loaded priority, which the dispatcher runs after pending layout
        // and render work. The slide is skipped if the selection moved meanwhile.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(delegate {
            PlacementTrace.Write("SWITCH_SLIDE " + Name + " index=" + index);
            if (selectedIndex != index) {
                return;
            }
            double target = thumbInset;
            for (int i = 0; i < index; i++) target += widths[i];
            // The animation states `from` explicitly, so it starts at the old position even if X
            // changed in between.
            shift.BeginAnimation(TranslateTransform.XProperty,
                new DoubleAnimation(from, target, TimeSpan.FromMilliseconds(130)) {
                    EasingFunction = new QuadraticEase()
                });
        }));
    }

    private static double LabelWidth(string text) {
        // 12.5 matches the buttons' default font size.
        return LabelWidth(text, 12.5);
    }

    private static double LabelWidth(string text, double size) {
        var label = new TextBlock { Text = text, FontSize = size, FontWeight = FontWeights.SemiBold };
        // Measuring with unbounded space gives the label's natural width. Rounding up to a whole
        // pixel keeps the label from clipping.
        label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        return Math.Ceiling(label.DesiredSize.Width);
    }

    private static Brush Brush(string value) {
        return new SolidColorBrush((Color)ColorConverter.ConvertFromString(value));
    }
}
}
