/*
 * A pill-shaped slider for a fraction between an adjustable floor and 1.0, drawn as a colored fill
 * whose width is the value times the inner width. The caption is drawn twice: a back copy in the
 * inactive color, and a front copy inside the clipped fill, so the part over the fill shows in the
 * fill text color. Click, drag, wheel and the Value setter all go through Apply, which clamps,
 * redraws and raises ValueChanged on a real change. Committed fires on mouse release, on lost
 * capture while dragging, or 400 ms after the last wheel notch.
 */
#nullable disable
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace FamilyPlanner {
    sealed class MinenixOpacitySwitch : Border {
        const double Min = 0.10, Max = 1.00, WheelStep = 0.05;
        internal const double HardFloor = 0.10;
        readonly Border fill = new Border { Height = 22, CornerRadius = new CornerRadius(8),
            Background = Brush("#4F46E5"), HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center, ClipToBounds = true };
        readonly TextBlock captionBack = Caption(Brush("#64748B"));
        readonly TextBlock captionFront = Caption(Brushes.White);
        readonly Grid inner = new Grid();
        readonly Canvas fillCanvas = new Canvas();
        readonly Func<int, string> captionFor;
        /// <summary>
        /// floorValue starts at HardFloor and only Floor can raise it.
        /// </summary>
        double current, floorValue = HardFloor;   // adaptive minimum
        bool dragging;
        DispatcherTimer wheelCommit;

        internal event Action<double> ValueChanged;
        internal event Action Committed;

        internal double Floor {
            get { return floorValue; }
            set {
                // NaN resets to HardFloor; other values are clamped to 0.10..1.0, and changes
                // under 0.0001 are ignored. Lifting current here fires neither ValueChanged nor
                // Committed.
                double f = double.IsNaN(value) ? HardFloor : Math.Max(HardFloor, Math.Min(Max, value));
                if (Math.Abs(f - floorValue) < 0.0001) return;
                floorValue = f;
                if (current < floorValue) current = floorValue;
                Refresh();
            }
        }

        internal MinenixOpacitySwitch(double initial, Func<int, string> caption) {
            captionFor = caption; current = Clamp(initial);
            Height = 24; CornerRadius = new CornerRadius(10); BorderThickness = new Thickness(1);
            Padding = new Thickness(0);
            BorderBrush = Brush("#C7D2FE"); Background = Brush("#F8FAFC");
            ClipToBounds = true; Cursor = Cursors.Hand;
            fill.Child = fillCanvas;
            fillCanvas.Children.Add(captionFront);
            inner.Children.Add(captionBack); inner.Children.Add(fill); Child = inner;
            SizeChanged += (a, b) => Refresh();
            MouseLeftButtonDown += (sender, e) => {
                // Dragging only starts if capture succeeds, and the clicked point applies at once
                // while the fill dims to 0.82.
                dragging = CaptureMouse(); fill.Opacity = 0.82;
                Apply(ValueFromPoint(e.GetPosition(this)), false); e.Handled = true;
            };
            MouseMove += (sender, e) => { if (dragging && e.LeftButton == MouseButtonState.Pressed) Apply(ValueFromPoint(e.GetPosition(this)), false); };
            MouseLeftButtonUp += (sender, e) => {
                if (!dragging) return;
                // dragging is cleared before ReleaseMouseCapture, so the LostMouseCapture handler
                // this triggers does not commit a second time.
                dragging = false; fill.Opacity = 1; ReleaseMouseCapture(); Commit(); e.Handled = true;
            };
            // Capture lost some other way mid-drag still ends the drag and commits.
            LostMouseCapture += (a, b) => { fill.Opacity = 1; if (dragging) { dragging = false; Commit(); } };
            MouseWheel += (sender, e) => { Apply(current + (e.Delta > 0 ? WheelStep : -WheelStep), false); e.Handled = true;
                // The timer is created once, and each notch restarts it, so a run of notches
                // yields one Commit. Each notch moves 0.05 whatever the Delta size.
                if (wheelCommit == null) { wheelCommit = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
                    wheelCommit.Tick += (a, b) => { wheelCommit.Stop(); Commit(); }; }
                wheelCommit.Stop(); wheelCommit.Start(); };
            Refresh();
        }

        internal double Value { get { return current; } set { Apply(value, false); } }
        /// <summary>
        /// Uses Math.Round's default rounding, so 0.456 reads 46 and 0.125 reads 12.
        /// </summary>
        internal int Percent { get { return (int)Math.Round(current * 100); } }
        // Range and hit-testing in one place: HardFloor is the absolute
        // bottom; Floor may raise it.
        internal double Minimum { get { return floorValue; } }
        internal double Maximum { get { return Max; } }
        /// <summary>
        /// The width is at least 1, avoiding division by zero before layout. With a 1-pixel border
        /// and an inner width of 100, x = 51 gives 0.5, then clamped to floor..1.
        /// </summary>
        internal double ValueFromPoint(Point local) {
            double w = Math.Max(1, inner.ActualWidth);
            return Clamp((local.X - BorderThickness.Left) / w);
        }

        internal void SetPalette(Brush fillBackground, Brush fillText, Brush background,
                                 Brush inactiveText, Brush border) {
            fill.Background = fillBackground;
            captionFront.Foreground = fillText;
            Background = background;
            captionBack.Foreground = inactiveText;
            BorderBrush = border;
        }

        // A selected-state cue: an outline on the fill, or null to clear it.
        internal void SetSelectedBorder(Brush border, double thickness) {
            fill.BorderBrush = border;
            fill.BorderThickness = new Thickness(border == null ? 0 : thickness);
        }

        double FillWidth() { return Math.Max(0, Math.Min(inner.ActualWidth, inner.ActualWidth * current)); }

        void Apply(double next, bool commit) {
            next = Clamp(next);
            // Moves under 0.0005 skip the redraw and event.
            if (Math.Abs(next - current) > 0.0005) { current = next; Refresh(); if (ValueChanged != null) ValueChanged(current); }
            if (commit) Commit();
        }
        void Commit() { if (Committed != null) Committed(); }

        void Refresh() {
            // The caption also becomes the automation name.
            string caption = captionFor(Percent); captionBack.Text = caption; captionFront.Text = caption;
            System.Windows.Automation.AutomationProperties.SetName(this, caption);
            double width = FillWidth(); fill.Width = width;
            // Canvas children are not sized by layout, so the front caption is measured by hand.
            captionFront.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            double w = captionFront.DesiredSize.Width, h = captionFront.DesiredSize.Height;
            // It is centered across the full inner width, not the fill, so it overlays the back
            // caption exactly and the fill's clipping cuts it at the fill edge.
            Canvas.SetLeft(captionFront, Math.Max(0, (inner.ActualWidth - w) / 2));
            Canvas.SetTop(captionFront, Math.Max(0, (fill.Height - h) / 2));
        }
        protected override System.Windows.Automation.Peers.AutomationPeer OnCreateAutomationPeer() {
            return new Peer(this);
        }
        // Text size for a hosted switch: the caption and the reserved pill
        // width both scale together.
        internal void SetTextSize(double size) {
            captionBack.FontSize = size; captionFront.FontSize = size;
            // Measure the widest caption (100%) so the pill never clips at
            // large text sizes; never shrinks below the scaled default width.
            var probe = new TextBlock { Text = captionFor(100), FontSize = size, FontWeight = FontWeights.SemiBold };
            probe.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            // Size 12.5 gives 92; size 20 gives round(147.2) = 147, unless the 100% caption plus
            // 16 is wider.
            Width = Math.Max(Math.Round(92 * size / 12.5), Math.Ceiling(probe.DesiredSize.Width) + 16);
            Refresh();
        }
        static TextBlock Caption(Brush foreground) {
            return new TextBlock { FontSize = 12.5, FontWeight = FontWeights.SemiBold, Foreground = foreground,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                IsHitTestVisible = false };
        }
        /// <summary>
        /// NaN maps to the current floor.
        /// </summary>
        double Clamp(double v) { return double.IsNaN(v) ? floorValue : Math.Max(floorValue, Math.Min(Max, v)); }
        static Brush Brush(string hex) { return new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)); }

        /// <summary>
        /// Reports the switch to UI Automation as a slider with its own class name.
        /// </summary>
        sealed class Peer : System.Windows.Automation.Peers.FrameworkElementAutomationPeer {
            public Peer(MinenixOpacitySwitch owner) : base(owner) { }
            protected override System.Windows.Automation.Peers.AutomationControlType GetAutomationControlTypeCore() {
                return System.Windows.Automation.Peers.AutomationControlType.Slider;
            }
            protected override string GetClassNameCore() { return "MinenixOpacitySwitch"; }
            protected override bool IsControlElementCore() { return true; }
            protected override bool IsContentElementCore() { return true; }
        }
    }
}
