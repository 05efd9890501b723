/*
 * Lets the user pick a color from anywhere on screen. It captures the whole virtual desktop into a
 * bitmap first, then covers every monitor with a topmost borderless window that shows that
 * capture. Mouse moves sample the bitmap and update a floating chip showing the hex code. A left
 * click ends with the sampled hex string; right click, Escape or losing activation end with null.
 * A shared flag makes sure the callback runs and the bitmap is released only once.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using Point = System.Windows.Point;

namespace FamilyPlanner
{
    // 화면 전체를 캡처해 덮는 오버레이를 띄우고, 클릭한 지점의 색을 고른다.
    internal static class MinenixScreenColorPicker
    {
        /// <summary>
        /// done receives a hex color string, or null on cancel or capture failure. It is always
        /// invoked later on the dispatcher, never before Pick returns.
        /// </summary>
        public static void Pick(Action<string> done)
        {
            // Queues the whole pick at Background priority on the application dispatcher, so Pick
            // returns immediately.
            Application.Current.Dispatcher.BeginInvoke((Action)(() =>
            {
                // 1) 오버레이 켜지기 전에 화면을 먼저 찍는다.
                Bitmap shot = null;
                try
                {
                    // VirtualScreen spans all monitors, and its Left and Top can be negative when
                    // a monitor lies left of or above the primary one. The copy maps that origin
                    // to bitmap pixel 0,0.
                    System.Drawing.Rectangle screen = System.Windows.Forms.SystemInformation.VirtualScreen;
                    shot = new Bitmap(screen.Width, screen.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                    using (Graphics g = Graphics.FromImage(shot))
                        g.CopyFromScreen(screen.Left, screen.Top, 0, 0, screen.Size);
                }
                catch (Exception ex)
                {
                    ErrorLog.Write("Capture screen for color", ex);
                    // Releases a partly created bitmap before reporting failure with null.
                    if (shot != null) shot.Dispose();
                    done(null);
                    return;
                }

                // 2) WPF에서 다루기 쉬운 이미지로 변환한다.
                ImageSource snapshot;
                // OnLoad caching reads the whole PNG during EndInit, so disposing the stream
                // afterward is fine. Freeze makes the image immutable.
                using (MemoryStream ms = new MemoryStream())
                {
                    shot.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                    ms.Position = 0;
                    BitmapImage img = new BitmapImage();
                    img.BeginInit();
                    img.CacheOption = BitmapCacheOption.OnLoad;
                    img.StreamSource = ms;
                    img.EndInit();
                    img.Freeze();
                    snapshot = img;
                }

                // Manual startup location is needed for Left and Top to be honored, so the window
                // covers the virtual screen in WPF units.
                Window overlay = new Window
                {
                    WindowStyle = WindowStyle.None,
                    ResizeMode = ResizeMode.NoResize,
                    Topmost = true,
                    ShowInTaskbar = false,
                    Left = SystemParameters.VirtualScreenLeft,
                    Top = SystemParameters.VirtualScreenTop,
                    Width = SystemParameters.VirtualScreenWidth,
                    Height = SystemParameters.VirtualScreenHeight,
                    Cursor = Cursors.Cross,
                    Background = Brushes.Black,
                    WindowStartupLocation = WindowStartupLocation.Manual
                };

                Grid stage = new Grid();
                // Fill stretches the capture over the whole overlay even when window units and
                // capture pixels differ in scale.
                stage.Children.Add(new System.Windows.Controls.Image { Source = snapshot, Stretch = Stretch.Fill });

                // 마우스 옆에 따라다니는 색 코드 칩
                Border chip = new Border
                {
                    Background = Brushes.White,
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(6, 4, 8, 4),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Top,
                    IsHitTestVisible = false,
                    BorderBrush = new SolidColorBrush(Color.FromRgb(203, 213, 225)),
                    BorderThickness = new Thickness(1)
                };
                StackPanel chipPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
                Ellipse chipColor = new Ellipse { Width = 16, Height = 16, Stroke = Brushes.Gray, StrokeThickness = 1, Margin = new Thickness(0, 0, 6, 0) };
                TextBlock chipText = new TextBlock { FontFamily = new System.Windows.Media.FontFamily("Consolas"), FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
                chipPanel.Children.Add(chipColor);
                chipPanel.Children.Add(chipText);
                chip.Child = chipPanel;
                stage.Children.Add(chip);

                overlay.Content = stage;

                string current = null;
                // Guards finish so that any later trigger, such as Deactivated while the window
                // closes, cannot call done twice or dispose the bitmap again.
                bool finished = false;
                Action<string> finish = result =>
                {
                    if (finished) return;
                    finished = true;
                    overlay.Close();
                    shot.Dispose();
                    done(result);
                };

                Func<Point, string> sample = p =>
                {
                    // 창 좌표를 캡처 이미지 좌표로 옮긴다. 배율이 다른 모니터가
                    // 섞인 환경에서도 보이는 화면의 픽셀을 읽으려면 비율로 계산해야 한다.
                    int px = (int)Math.Max(0, Math.Min(shot.Width - 1, p.X / Math.Max(1, overlay.ActualWidth) * shot.Width));
                    int py = (int)Math.Max(0, Math.Min(shot.Height - 1, p.Y / Math.Max(1, overlay.ActualHeight) * shot.Height));
                    System.Drawing.Color c = shot.GetPixel(px, py);
                    // Alpha is dropped, so the hex always describes an opaque color.
                    return MinenixColorPicker.Hex(Color.FromRgb(c.R, c.G, c.B));
                };

                overlay.MouseMove += (s, e) =>
                {
                    Point p = e.GetPosition(overlay);
                    current = sample(p);
                    chipColor.Fill = new SolidColorBrush(MinenixColorPicker.Parse(current));
                    chipText.Text = current;
                    // Places the chip 16 units right of and below the cursor, held back 110 and 34
                    // units from the right and bottom edges. For example, width 1920 and X 1900
                    // give min(1916, 1810) = 1810.
                    chip.Margin = new Thickness(Math.Min(p.X + 16, overlay.ActualWidth - 110), Math.Min(p.Y + 16, overlay.ActualHeight - 34), 0, 0);
                };
                // Resamples at the click point instead of using current, so a click without any
                // prior mouse move still returns a color.
                overlay.MouseLeftButtonDown += (s, e) => finish(sample(e.GetPosition(overlay)));
                overlay.MouseRightButtonDown += (s, e) => finish(null);
                overlay.KeyDown += (s, e) => { if (e.Key == Key.Escape) finish(null); };
                overlay.Deactivated += (s, e) => finish(null);

                // Activate after Show gives the overlay keyboard focus so Escape reaches it;
                // switching away then cancels through Deactivated.
                overlay.Show();
                overlay.Activate();
            }), DispatcherPriority.Background);
        }
    }
}
