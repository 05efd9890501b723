using System;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace FamilyPlanner {
    /// <summary>Perceptual luminance on the 0-1 scale (Rec. 709 coefficients over
    /// linearized sRGB), used to drive the dark/classic theme switch.</summary>
    internal static class DesktopBrightness {
        /// <summary>
        /// Luminance at or above the gate selects "classic", below it "dark".
        /// </summary>
        internal const double Threshold = 0.42;
        /// <summary>
        /// With the current theme "dark", luminance must reach 0.48 to switch to classic. With
        /// "classic", it must fall below 0.36 to switch to dark.
        /// </summary>
        internal const double Hysteresis = 0.06;
        static string cachedPath;
        static DateTime cachedStamp;
        static BitmapSource cachedImage;

        /// <summary>Average luminance of the wallpaper area a window is covering.
        /// Returns null when the brightness cannot be measured.</summary>
        internal static double? Measure(Rect windowBounds, Rect screenBounds) {
            try {
                var wallpaper = Wallpaper();
                // With no wallpaper file, the solid-colour setting is measured, and the screen
                // bounds are not needed for that.
                if (wallpaper == null) return SolidBackgroundLuminance();
                if (screenBounds.Width <= 0 || screenBounds.Height <= 0) return null;
                var region = Rect.Intersect(windowBounds, screenBounds);
                // A window lying entirely off this screen samples the whole screen instead.
                if (region.IsEmpty || region.Width <= 0 || region.Height <= 0) region = screenBounds;
                // Device pixels may map to a differently sized image; scale the
                // region proportionally so the sample stays under the window.
                double scaleX = wallpaper.PixelWidth / screenBounds.Width;
                // The decoded image is 480 pixels wide, and its height follows the aspect ratio.
                // On a 1920-wide screen scaleX is 0.25, so a window at X 960 that is 400 wide
                // samples x 240 and width 100.
                double scaleY = wallpaper.PixelHeight / screenBounds.Height;
                int x = (int)Math.Floor((region.X - screenBounds.X) * scaleX);
                int y = (int)Math.Floor((region.Y - screenBounds.Y) * scaleY);
                int width = (int)Math.Ceiling(region.Width * scaleX);
                int height = (int)Math.Ceiling(region.Height * scaleY);
                // The clamps keep the crop inside the image and at least 1x1, so CroppedBitmap
                // gets a valid rectangle even for rounded or out-of-range bounds.
                x = Math.Max(0, Math.Min(wallpaper.PixelWidth - 1, x));
                y = Math.Max(0, Math.Min(wallpaper.PixelHeight - 1, y));
                width = Math.Max(1, Math.Min(wallpaper.PixelWidth - x, width));
                height = Math.Max(1, Math.Min(wallpaper.PixelHeight - y, height));
                return AverageLuminance(new CroppedBitmap(wallpaper, new Int32Rect(x, y, width, height)));
            } catch(Exception exception) {
                // Any failure is logged and reported as null, meaning "cannot measure".
                ErrorLog.Write("Measure desktop brightness", exception, null);
                return null;
            }
        }

        /// <summary>Theme switch at Threshold, moved by Hysteresis away from the
        /// current theme so small changes do not flip it back and forth.</summary>
        internal static string ThemeFor(double luminance, string current) {
            // A current theme other than "dark" or "classic" uses the plain threshold.
            double darkGate = current == "dark" ? Threshold + Hysteresis
                : (current == "classic" ? Threshold - Hysteresis : Threshold);
            return luminance >= darkGate ? "classic" : "dark";
        }

        /// <summary>The transcoded wallpaper file in the user's theme folder, with
        /// the registry value as a fallback when that file is missing.</summary>
        internal static string WallpaperPath() {
            string transcoded = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Microsoft", "Windows", "Themes", "TranscodedWallpaper");
            // The transcoded copy takes precedence over the registry path.
            if(File.Exists(transcoded)) return transcoded;
            using(var desktop = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Control Panel\Desktop")) {
                string path = desktop == null ? null : desktop.GetValue("WallPaper") as string;
                return string.IsNullOrWhiteSpace(path) || !File.Exists(path) ? null : path;
            }
        }

        /// <summary>True when the wallpaper file was replaced since the last
        /// Wallpaper() call.</summary>
        internal static bool Changed() {
            string path = WallpaperPath();
            // With no wallpaper now, this counts as a change only if one was cached before.
            if(path == null) return cachedPath != null;
            if(!string.Equals(path, cachedPath, StringComparison.OrdinalIgnoreCase)) return true;
            try {
                return File.GetLastWriteTimeUtc(path) != cachedStamp;
            } catch(IOException) {
                // Being rewritten at this instant.
                return false;
            }
        }

        /// <summary>Decoded once per file revision; the heartbeat may call this
        /// often, but only a genuinely changed wallpaper reaches the decoder.</summary>
        static BitmapSource Wallpaper() {
            string path = WallpaperPath();
            if(path == null) {
                cachedPath = null;
                cachedImage = null;
                return null;
            }
            // The stamp is read before decoding, so a file rewritten during the decode gets a
            // newer stamp and is reloaded on the next call.
            var stamp = File.GetLastWriteTimeUtc(path);
            if(cachedImage != null && string.Equals(path, cachedPath, StringComparison.OrdinalIgnoreCase) && stamp == cachedStamp)
                return cachedImage;
            // ReadWrite sharing lets this open the file while Windows still holds it open for
            // writing.
            using(var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
                var image = new BitmapImage();
                image.BeginInit();
                // OnLoad decodes everything before the using block disposes the stream; the image
                // must not read from the stream later.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                image.DecodePixelWidth = 480;   // luminance does not need the full file
                image.StreamSource = stream;
                image.EndInit();
                // Freezing makes the cached image usable from any thread.
                image.Freeze();
                cachedPath = path;
                cachedStamp = stamp;
                cachedImage = image;
                return image;
            }
        }

        static double AverageLuminance(BitmapSource source) {
            // Bgra32 stores each pixel as B, G, R, A, hence red at offset + 2. The stride is
            // exactly four bytes per pixel, so the buffer has no row padding.
            var converted = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
            int stride = converted.PixelWidth * 4;
            var buffer = new byte[stride * converted.PixelHeight];
            converted.CopyPixels(buffer, stride, 0);
            double total = 0;
            int count = 0;
            // A step of 16 bytes is four pixels, and the sampling runs straight across row ends.
            for(int offset = 0; offset + 3 < buffer.Length; offset += 16) {   // every 4th pixel
                total += Luminance(buffer[offset + 2], buffer[offset + 1], buffer[offset]);
                count++;
            }
            // An image with no samples gives 0.5, the middle of the scale.
            return count == 0 ? .5 : total / count;
        }

        static double Luminance(byte r, byte g, byte b) {
            // The weights sum to 1, so white gives 1.0 and black gives 0.
            return .2126 * Channel(r) + .7152 * Channel(g) + .0722 * Channel(b);
        }

        static double Channel(byte value) {
            double channel = value / 255d;
            // sRGB linearisation: for example, 128 becomes 0.502, then about 0.216 in linear
            // light.
            return channel <= .03928 ? channel / 12.92 : Math.Pow((channel + .055) / 1.055, 2.4);
        }

        /// <summary>Windows' "use a solid color instead" path stores a plain RGB
        /// triple, not a wallpaper file. null when that value cannot be read either.</summary>
        static double? SolidBackgroundLuminance() {
            string value;
            using(var colors = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Control Panel\Colors")) {
                value = colors == null ? null : colors.GetValue("Background") as string;
            }
            if(string.IsNullOrWhiteSpace(value)) return null;
            // The value is expected as three decimal integers separated by spaces; anything
            // shorter or unparseable gives null.
            var parts = value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if(parts.Length < 3) return null;
            int r, g, b;
            if(!int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out r)
                || !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out g)
                || !int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out b)) return null;
            return Luminance((byte)r, (byte)g, (byte)b);
        }

        /// <summary>Surface floor for the pastel themes: low over a bright
        /// wallpaper, higher over a dark or unmeasurable one.</summary>
        internal static double PastelSurfaceFloor(double? luminance) {
            // An unmeasurable brightness is treated like a dark wallpaper.
            return !luminance.HasValue || luminance.Value < DesktopBrightness.Threshold ? .50 : .10;
        }
    }
}
