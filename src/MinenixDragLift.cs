using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;

namespace FamilyPlanner
{
    // Lifts a snapshot of an element into the window's adorner layer so it follows the
    // cursor while dragging. The source stays in place, faded, until the lift is disposed.
    // Only one lift exists at a time.
    internal sealed class MinenixDragLift : IDisposable
    {
        /// <summary>
        /// Returns screen coordinates in physical pixels; MoveToCursor converts them through the
        /// root with PointFromScreen, so the grab offset stays in root units.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool GetCursorPos(out NativePoint point);

        [StructLayout(LayoutKind.Sequential)]
        private struct NativePoint { public int X, Y; }

        // Axis limits which coordinate follows the cursor; the other stays at the source's
        // origin. Coordinates are relative to the window's root element.
        internal enum Axis { Both, X, Y }

        private sealed class Ghost : Adorner
        {
            private readonly UIElement body;
            internal Point At;
            internal Ghost(UIElement adorned, UIElement body) : base(adorned)
            {
                this.body = body;
                AddVisualChild(body);
            }
            protected override int VisualChildrenCount => 1;
            protected override Visual GetVisualChild(int index) => body;
            protected override Size MeasureOverride(Size constraint)
            {
                // The body is measured unconstrained so its desired size is the image's fixed
                // Width and Height, never clipped by the adorned root's size.
                body.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                // The adorner reports the root's size so the adorner layer gives it the whole
                // window to draw across.
                return AdornedElement.RenderSize;
            }
            protected override Size ArrangeOverride(Size finalSize)
            {
                // The body is arranged at At with its own desired size; moving the ghost only
                // needs At updated and an arrange invalidated, not a new measure.
                body.Arrange(new Rect(At, body.DesiredSize));
                return finalSize;
            }
        }

        /// <summary>
        /// The single current lift; Begin replaces it and Dispose clears it only when it still
        /// points at the disposing instance.
        /// </summary>
        private static MinenixDragLift active;
        private readonly FrameworkElement source;
        private readonly double sourceOpacity;
        private readonly AdornerLayer layer;
        private readonly UIElement root;
        private readonly Ghost ghost;
        private readonly Point grab;
        private readonly Point origin;
        private readonly Axis axis;
        private readonly Rect within;
        private bool copy;
        private bool disposed;

        // Scales the block, then shifts it one unit left and by offsetY vertically.
        internal static Transform LiftTransform(double offsetY, double scale) =>
            new TransformGroup { Children = { new ScaleTransform(scale, scale), new TranslateTransform(-1, offsetY) } };

        // Black shadow in light themes, white halo in dark themes. The key shadow is tight
        // and offset; the other is a soft ambient one.
        internal static Effect Shadow(bool dark, bool key)
        {
            Color c = dark ? Colors.White : Colors.Black;
            return key
                ? new DropShadowEffect { Color = c, BlurRadius = 4, ShadowDepth = 6, Direction = 280, Opacity = dark ? 0.48 : 0.34 }
                : new DropShadowEffect { Color = c, BlurRadius = dark ? 16 : 18, ShadowDepth = 0, Direction = 270, Opacity = dark ? 0.24 : 0.18 };
        }

        // In dark themes the ghost uses a black shadow instead of the white halo.
        private static Effect GhostShadow(bool dark, bool key) =>
            dark
                ? (key
                    ? new DropShadowEffect { Color = Colors.Black, BlurRadius = 6, ShadowDepth = 5, Direction = 270, Opacity = 0.6 }
                    : new DropShadowEffect { Color = Colors.Black, BlurRadius = 22, ShadowDepth = 3, Direction = 270, Opacity = 0.55 })
                : Shadow(false, key);

        // grabInSource is the point inside the source that stays under the cursor.
        // keepWithin, when given, is an element whose bounds the ghost is clamped to.
        internal static MinenixDragLift Begin(FrameworkElement source, Point grabInSource, bool dark, Axis axis = Axis.Both, FrameworkElement keepWithin = null)
        {
            // Sizes under one unit cannot give a usable snapshot, so no lift is made and the
            // caller gets null.
            if (source == null || source.ActualWidth < 1 || source.ActualHeight < 1) return null;
            Window window = Window.GetWindow(source);
            UIElement root = window == null ? null : window.Content as UIElement;
            AdornerLayer layer = root == null ? null : AdornerLayer.GetAdornerLayer(root);
            if (layer == null) return null;
            // Runs only after the layer is found, so a failed Begin without a layer leaves an
            // existing lift in place; a later snapshot or translation failure still returns null
            // with the old lift already disposed.
            CancelAll(); // never stack two blocks
            BitmapSource picture;
            try { picture = Snapshot(source); }
            catch (Exception) { return null; } // zero-size / device-lost surfaces
            Point origin;
            try { origin = source.TranslatePoint(new Point(0, 0), root); }
            catch (InvalidOperationException) { return null; } // not connected to the root
            Rect within = Rect.Empty;
            // A zero-width bound would clamp the ghost to an empty strip, so keepWithin is ignored
            // unless it has width.
            if (keepWithin != null && keepWithin.ActualWidth > 0)
            {
                try { within = new Rect(keepWithin.TranslatePoint(new Point(0, 0), root), new Size(keepWithin.ActualWidth, keepWithin.ActualHeight)); }
                catch (InvalidOperationException) { }
            }
            // Assigning active here makes this lift the one CancelAll will dispose next.
            return active = new MinenixDragLift(source, root, layer, picture, grabInSource, origin, dark, axis, within);
        }

        // Disposes the current lift, if any.
        internal static void CancelAll()
        {
            if (active != null) active.Dispose();
        }

        private MinenixDragLift(FrameworkElement source, UIElement root, AdornerLayer layer, BitmapSource picture, Point grab, Point origin, bool dark, Axis axis, Rect within)
        {
            this.source = source;
            this.root = root;
            this.layer = layer;
            this.grab = grab;
            this.origin = origin;
            this.axis = axis;
            this.within = within;
            sourceOpacity = source.Opacity;
            var image = new Image
            {
                Source = picture,
                Width = source.ActualWidth, Height = source.ActualHeight,
                Stretch = Stretch.Fill,
                Effect = GhostShadow(dark, true)
            };
            var body = new Border
            {
                Child = image,
                Effect = GhostShadow(dark, false),
                RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform = MinenixDragLift.LiftTransform(-3, 1.02)
            };
            // Not hit-testable, so drop targets under the cursor still receive mouse and drag
            // events through the ghost.
            ghost = new Ghost(root, body) { IsHitTestVisible = false };
            ghost.At = origin;
            layer.Add(ghost);
            // Remembers the original opacity first so SetCopy and Dispose restore it exactly; 0.35
            // of 1.0 gives 0.35.
            source.Opacity = sourceOpacity * 0.35;
            // Places the ghost at once, so it does not flash at the source's origin before the
            // first move.
            MoveToCursor();
        }

        private static BitmapSource Snapshot(FrameworkElement source)
        {
            // Renders at device pixels so the snapshot stays sharp; a 100 by 40 element at 150%
            // scale gives a 150 by 60 bitmap.
            DpiScale dpi = VisualTreeHelper.GetDpi(source);
            double w = source.ActualWidth, h = source.ActualHeight;
            var drawing = new DrawingVisual();
            using (DrawingContext context = drawing.RenderOpen())
                context.DrawRectangle(new VisualBrush(source), null, new Rect(0, 0, w, h));
            var bitmap = new RenderTargetBitmap(
                Math.Max(1, (int)Math.Ceiling(w * dpi.DpiScaleX)),
                Math.Max(1, (int)Math.Ceiling(h * dpi.DpiScaleY)),
                dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
            bitmap.Render(drawing);
            // Frozen so the bitmap can be shared and read without change notifications.
            bitmap.Freeze();
            return bitmap;
        }

        // Places the ghost under the current cursor, keeping the grab offset, and clamps it
        // to the keep-within bounds when there are any.
        internal void MoveToCursor()
        {
            if (disposed) return;
            if (!GetCursorPos(out NativePoint p)) return;
            Point cursor;
            try { cursor = root.PointFromScreen(new Point(p.X, p.Y)); }
            catch (InvalidOperationException) { return; } // surface gone mid-conversion
            // Axis.X keeps the origin's y, Axis.Y keeps the origin's x:
            double x = axis == Axis.Y ? origin.X : cursor.X - grab.X, y = axis == Axis.X ? origin.Y : cursor.Y - grab.Y;
            if (!within.IsEmpty)
            {
                // Keeps the whole ghost inside the bounds using the source's size: with Left 0,
                // Right 300 and width 100, x stays between 0 and 200. If the bounds are narrower
                // than the source, Left wins.
                x = Math.Max(within.Left, Math.Min(x, within.Right - source.ActualWidth));
                y = Math.Max(within.Top, Math.Min(y, within.Bottom - source.ActualHeight));
            }
            // Moves under half a unit are skipped to avoid an arrange pass per tiny mouse jitter.
            if (Math.Abs(ghost.At.X - x) < 0.5 && Math.Abs(ghost.At.Y - y) < 0.5) return;
            ghost.At = new Point(x, y);
            ghost.InvalidateArrange();
        }

        /// <summary>
        /// While copying, the source shows at full opacity because it is not leaving its place;
        /// otherwise it is faded back to 0.35.
        /// </summary>
        internal void SetCopy(bool copying)
        {
            if (disposed || copy == copying) return;
            copy = copying;
            source.Opacity = copying ? sourceOpacity : sourceOpacity * 0.35;
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            if (active == this) active = null;
            // Removal can fail when the layer has already been torn down with its window; the
            // source opacity is still restored below.
            try { layer.Remove(ghost); } catch (InvalidOperationException) { }
            source.Opacity = sourceOpacity;
        }
    }
}
