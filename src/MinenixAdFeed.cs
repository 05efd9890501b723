/*
 * Fetches a remote JSON feed of ad creatives, keeps it and its images in a disk cache, and renders
 * one creative into an ad surface. UseCachedIfAny restores the last saved feed from disk without
 * any network access. RefreshAsync downloads a new feed at most once per refresh interval unless
 * forced. Both paths validate the JSON through Parse, fill the shared static image dictionary, and
 * then hand a MinenixRemoteCreative to MinenixAdSlot. At render time, Build narrows the creatives
 * by language and by hour and month rules, then rotates among the rest once per minute.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Threading.Tasks;

namespace FamilyPlanner
{
    public static class MinenixAdFeed
    {
        public const string FeedUrl = "https://ads.example/ads/2.2/creative-v2.json";
        public static readonly TimeSpan RefreshInterval = TimeSpan.FromHours(6);
        private static readonly string CachePath = Path.Combine(AppDataPaths.Root, "ads", "creative-v2.json");
        /// <summary>
        /// Accepts only root-relative paths under the fixed images folder, with a 1 to 81 character
        /// file name and a jpg, jpeg or png extension. Because slashes cannot appear after the
        /// prefix, the last path segment alone identifies an image, which CacheFileFor relies on.
        /// </summary>
        private static readonly Regex ImagePathRule = new Regex(@"^/ads/2\.2/images/[A-Za-z0-9][A-Za-z0-9._-]{0,80}\.(jpg|jpeg|png)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        private static readonly string ImageCacheDir = Path.Combine(AppDataPaths.Root, "ads", "images");
        /// <summary>
        /// Decoded images keyed by feed path, ignoring case. The code here only adds entries, so a
        /// bitmap stays available across later feeds that reuse its path.
        /// </summary>
        private static readonly Dictionary<string, BitmapSource> images = new Dictionary<string, BitmapSource>(StringComparer.OrdinalIgnoreCase);
        private static readonly HttpClient Http = CreateClient();

        private static HttpClient CreateClient()
        {
            HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(6) };
            client.DefaultRequestHeaders.UserAgent.ParseAdd("MINENIX/2.2");
            return client;
        }

        public static bool UseCachedIfAny()
        {
            // Any failure is logged and reported as false, so callers can go on to RefreshAsync.
            try
            {
                if (!File.Exists(CachePath)) return false;
                MinenixAdFeedModel model = Parse(File.ReadAllText(CachePath, Encoding.UTF8));
                if (model == null) return false;
                LoadCachedImages(model);
                MinenixAdSlot.Use(new MinenixRemoteCreative(model));
                return true;
            }
            catch (Exception ex) { ErrorLog.Write("Read cached ad creative", ex); return false; }
        }

        public static async Task<bool> RefreshAsync(bool force)
        {
            // The throttle only fires when force is false. It compares against the last attempt
            // rather than the last success, so a failed download also waits out the full interval.
            if (!force && DateTime.UtcNow - lastAttemptUtc < RefreshInterval) return false;
            // Recorded before the request, so overlapping calls within the interval return early
            // instead of fetching again.
            lastAttemptUtc = DateTime.UtcNow;
            string json;
            try
            {
                using (HttpResponseMessage response = await Http.GetAsync(FeedUrl)) { if (!response.IsSuccessStatusCode) return false; json = await response.Content.ReadAsStringAsync(); }
            }
            catch (Exception) { return false; }
            // The JSON is parsed before it is written, so a response that fails validation never
            // replaces the cached feed on disk.
            try
            {
                MinenixAdFeedModel model = Parse(json);
                if (model == null) return false;
                Directory.CreateDirectory(Path.GetDirectoryName(CachePath));
                File.WriteAllText(CachePath, json, Encoding.UTF8);
                // Images already saved on disk are loaded first, so FetchImagesAsync downloads
                // only the paths that are still missing.
                LoadCachedImages(model);
                await FetchImagesAsync(model);
                MinenixAdSlot.Use(new MinenixRemoteCreative(model));
                return true;
            }
            catch (Exception ex) { ErrorLog.Write("Apply ad creative feed", ex); return false; }
        }

        public static BitmapSource ImageFor(string path)
        {
            BitmapSource image;
            // Returns null for a blank path or an image that has not been loaded yet; callers must
            // cope with a missing bitmap.
            return !string.IsNullOrEmpty(path) && images.TryGetValue(path, out image) ? image : null;
        }
        public static bool IsAllowedImagePath(string path) { return !string.IsNullOrEmpty(path) && ImagePathRule.IsMatch(path); }

        private const string ImageHost = "https://ads.example";
        private const int ImageMaxBytes = 512 * 1024;
        private static DateTime lastAttemptUtc = DateTime.MinValue;

        /// <summary>
        /// For example, a path ending in banner.png maps to banner.png inside the image cache
        /// folder.
        /// </summary>
        private static string CacheFileFor(string path) { return Path.Combine(ImageCacheDir, path.Substring(path.LastIndexOf('/') + 1)); }

        private static void LoadCachedImages(MinenixAdFeedModel model)
        {
            foreach (string path in ImagePaths(model))
            {
                // An image that is already in memory is never reread from disk.
                if (images.ContainsKey(path)) continue;
                try
                {
                    string file = CacheFileFor(path);
                    if (!File.Exists(file)) continue;
                    BitmapSource image = Decode(File.ReadAllBytes(file));
                    if (image != null) images[path] = image;
                }
                catch (Exception ex) { ErrorLog.Write("Read cached ad image", ex); }
            }
        }

        private static async Task FetchImagesAsync(MinenixAdFeedModel model)
        {
            foreach (string path in ImagePaths(model))
            {
                if (images.ContainsKey(path)) continue;
                try
                {
                    byte[] bytes;
                    using (HttpResponseMessage response = await Http.GetAsync(ImageHost + path))
                    {
                        if (!response.IsSuccessStatusCode) continue;
                        // ContentLength is null when the header is absent, and the comparison is
                        // then false. That is why the byte count is checked again after reading.
                        if (response.Content.Headers.ContentLength > ImageMaxBytes) continue;
                        bytes = await response.Content.ReadAsByteArrayAsync();
                    }
                    if (bytes.Length > ImageMaxBytes) continue;
                    BitmapSource image = Decode(bytes);
                    if (image == null) continue;
                    Directory.CreateDirectory(ImageCacheDir);
                    // The bytes go to a .part file first and are then moved into place, so an
                    // interrupted write never leaves a truncated file under the real cache name.
                    string file = CacheFileFor(path), temp = file + ".part";
                    File.WriteAllBytes(temp, bytes);
                    if (File.Exists(file)) File.Delete(file);
                    File.Move(temp, file);
                    images[path] = image;
                }
                catch (Exception) { }
            }
        }

        private static IEnumerable<string> ImagePaths(MinenixAdFeedModel model)
        {
            if (model == null || model.Creatives == null) return new string[0];
            // Disallowed and duplicate paths are dropped, so no request goes out for an image that
            // fails ImagePathRule.
            return model.Creatives.Select(x => x.Image).Where(IsAllowedImagePath).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        }

        private static BitmapSource Decode(byte[] bytes)
        {
            // A cheap check of the leading signature bytes that rejects anything that is neither
            // JPEG nor PNG before WPF tries to decode it.
            bool jpeg = bytes != null && bytes.Length >= 8 && bytes[0] == 0xFF && bytes[1] == 0xD8;
            bool png = bytes != null && bytes.Length >= 8 && bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4E && bytes[3] == 0x47;
            if (!jpeg && !png) return null;
            try
            {
                BitmapImage image = new BitmapImage();
                image.BeginInit();
                // OnLoad reads the whole stream during EndInit, so the MemoryStream is not needed
                // after this method returns.
                image.CacheOption = BitmapCacheOption.OnLoad;
                // Setting only the width makes WPF decode at 320 pixels wide and scale the height
                // to keep the aspect ratio, which limits memory use.
                image.DecodePixelWidth = 320;
                image.StreamSource = new MemoryStream(bytes);
                image.EndInit();
                // A frozen bitmap can be read from threads other than the one that created it.
                image.Freeze();
                return image;
            }
            catch (Exception) { return null; }
        }

        public static MinenixAdFeedModel Parse(string json)
        {
            // Input longer than 65,536 characters is rejected before deserialization.
            if (string.IsNullOrWhiteSpace(json) || json.Length > 64 * 1024) return null;
            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes(json);
                using (MemoryStream stream = new MemoryStream(bytes))
                {
                    DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(MinenixAdFeedModel));
                    MinenixAdFeedModel model = (MinenixAdFeedModel)serializer.ReadObject(stream);
                    if (model == null || model.Creatives == null) return null;
                    // Creatives that are null or have a blank title are removed. A feed with none
                    // left counts as invalid, so it is neither cached nor applied.
                    model.Creatives = model.Creatives.Where(x => x != null && !string.IsNullOrWhiteSpace(x.Title)).ToArray();
                    return model.Creatives.Length == 0 ? null : model;
                }
            }
            catch (Exception) { return null; }
        }
    }

    /// <summary>
    /// Members missing from the JSON deserialize as null, or 0 for the price fields.
    /// EmitDefaultValue affects only writing.
    /// </summary>
    [DataContract]
    public sealed class MinenixAdFeedModel
    {
        [DataMember(Name = "creatives", EmitDefaultValue = false)]
        public MinenixAdFeedCreative[] Creatives;
    }

    [DataContract]
    public sealed class MinenixAdFeedCreative
    {
        [DataMember(Name = "glyph", EmitDefaultValue = false)]
        public string Glyph;
        [DataMember(Name = "title", EmitDefaultValue = false)]
        public string Title;
        [DataMember(Name = "body", EmitDefaultValue = false)]
        public string Body;
        [DataMember(Name = "tag", EmitDefaultValue = false)]
        public string Tag;
        [DataMember(Name = "cta", EmitDefaultValue = false)]
        public string Cta;
        [DataMember(Name = "backgroundStart", EmitDefaultValue = false)]
        public string BackgroundStart;
        [DataMember(Name = "backgroundEnd", EmitDefaultValue = false)]
        public string BackgroundEnd;
        [DataMember(Name = "foreground", EmitDefaultValue = false)]
        public string Foreground;
        [DataMember(Name = "ctaBackground", EmitDefaultValue = false)]
        public string CtaBackground;
        [DataMember(Name = "ctaForeground", EmitDefaultValue = false)]
        public string CtaForeground;
        [DataMember(Name = "url", EmitDefaultValue = false)]
        public string Url;
        [DataMember(Name = "lang", EmitDefaultValue = false)]
        public string Lang;
        [DataMember(Name = "image", EmitDefaultValue = false)]
        public string Image;
        [DataMember(Name = "brand", EmitDefaultValue = false)]
        public string Brand;
        [DataMember(Name = "accent", EmitDefaultValue = false)]
        public string Accent;
        [DataMember(Name = "price", EmitDefaultValue = false)]
        public long Price;
        [DataMember(Name = "listPrice", EmitDefaultValue = false)]
        public long ListPrice;
        [DataMember(Name = "shipping", EmitDefaultValue = false)]
        public long Shipping;
        [DataMember(Name = "priceValidUntil", EmitDefaultValue = false)]
        public string PriceValidUntil;
        [DataMember(Name = "hours", EmitDefaultValue = false)]
        public string[] Hours;
        [DataMember(Name = "months", EmitDefaultValue = false)]
        public string[] Months;
    }

    /// <summary>
    /// Wraps one parsed feed and chooses a single creative each time Build is called, so the choice
    /// can change as the clock moves.
    /// </summary>
    public sealed class MinenixRemoteCreative : IMinenixAdCreative
    {
        private readonly MinenixAdFeedModel model;

        public MinenixRemoteCreative(MinenixAdFeedModel model)
        {
            this.model = model;
        }

        public UIElement Build(MinenixAdSurface surface)
        {
            if (model == null || model.Creatives == null || model.Creatives.Length == 0) return null;
            DateTime now = DateTime.Now;
            var candidates = model.Creatives.Where(x => MinenixAdSlot.ShowsInLanguage(x.Lang, MinenixLocalization.ActiveCatalogId)).ToArray();
            // When no creative matches the active language, the built-in feature promo is shown
            // instead of an empty slot.
            if (candidates.Length == 0) return new MinenixFeaturePromoCreative().Build(surface);
            candidates = MinenixAdSituation.Pick(candidates, x => x.Hours, x => x.Months, now);
            // Pick never returns an empty array when given a non-empty one, so the rotation index
            // is always in range here.
            MinenixAdFeedCreative selected = candidates[MinenixAdRotation.PickIndex(now, candidates.Length)];
            var spec = new MinenixAdSpec
            {
                Glyph = String.IsNullOrWhiteSpace(selected.Glyph) ? "important_day" : selected.Glyph,
                Title = selected.Title,
                Body = selected.Body ?? "",
                Tag = selected.Tag,
                Cta = selected.Cta,
                BackgroundStart = selected.BackgroundStart,
                BackgroundEnd = selected.BackgroundEnd,
                Foreground = selected.Foreground,
                CtaBackground = selected.CtaBackground,
                CtaForeground = selected.CtaForeground,
                Url = selected.Url,
                PhotoLayout = !String.IsNullOrWhiteSpace(selected.Image),
                Image = MinenixAdFeed.ImageFor(selected.Image),
                Brand = selected.Brand,
                Accent = selected.Accent
            };
            // Price fields are copied only while the offer date parses and has not passed;
            // otherwise they are left as the spec initializes them.
            if (MinenixAdSituation.PriceStillValid(selected.PriceValidUntil, DateTimeOffset.Now))
            {
                spec.Price = selected.Price; spec.ListPrice = selected.ListPrice; spec.Shipping = selected.Shipping;
            }
            return MinenixAdCanvas.Build(surface, spec);
        }
    }

    public static class MinenixAdRotation
    {
        public static readonly TimeSpan Interval = TimeSpan.FromMinutes(1);

        public static int PickIndex(DateTime now, int count)
        {
            // Counts whole minutes on the tick scale and takes the remainder. For example, minute
            // number 1000 with 3 candidates gives index 1, and the next minute gives index 2.
            return count <= 0 ? -1 : (int)((now.Ticks / Interval.Ticks) % count);
        }

        public static DateTime NextBoundary(DateTime now)
        {
            // Truncates to the start of the current minute and adds one minute, so 10:04:30 gives
            // 10:05:00 and exactly 10:05:00 gives 10:06:00.
            return new DateTime(now.Ticks - now.Ticks % Interval.Ticks, now.Kind).AddMinutes(1);
        }
    }

    public static class MinenixAdSituation
    {
        public static bool PriceStillValid(string validUntil, DateTimeOffset now)
        {
            DateTimeOffset until;
            // Uses the invariant culture. A missing or unparsable date hides the price, and the
            // boundary instant itself still counts as valid.
            if (String.IsNullOrWhiteSpace(validUntil) || !DateTimeOffset.TryParse(validUntil, global::System.Globalization.CultureInfo.InvariantCulture,
                global::System.Globalization.DateTimeStyles.None, out until)) return false;
            return now <= until;
        }

        public static T[] Pick<T>(T[] all, Func<T, string[]> hours, Func<T, string[]> months, DateTime now)
        {
            // Tagged means at least one non-blank hour or month rule. A creative with only hour
            // rules passes the month test, because Fits accepts an empty rule set.
            T[] tagged = all.Where(x => HasRule(hours(x)) || HasRule(months(x))).ToArray();
            T[] fitting = tagged.Where(x => Fits(hours(x), now.Hour, 0, 24) && Fits(months(x), now.Month, 1, 13)).ToArray();
            if (fitting.Length > 0) return fitting;
            // Fallback order: creatives that fit now, then untagged creatives, then every
            // creative. Tagged ads that do not fit therefore appear only when no untagged ad
            // exists.
            T[] untagged = all.Except(tagged).ToArray();
            return untagged.Length > 0 ? untagged : all;
        }

        private static bool HasRule(string[] rules) { return rules != null && rules.Any(r => !String.IsNullOrWhiteSpace(r)); }

        public static bool Fits(string[] rules, int value, int min, int end)
        {
            if (!HasRule(rules)) return true; // ルールのない広告は、どんな時でも出して構わない
            bool endInclusive = min == 1; // 月だけ端が含む（12-1=12,1月）、時は含まない（22-7=22,23,0〜6）
            foreach (string rule in rules)
            {
                if (String.IsNullOrWhiteSpace(rule)) continue;
                // A rule with a negative number, such as "-1-3", splits into three parts and is
                // skipped.
                string[] ends = rule.Split('-');
                int from; int to;
                if (ends.Length != 2 || !Int32.TryParse(ends[0].Trim(), out from)
                    || !Int32.TryParse(ends[1].Trim(), out to)) continue;
                // Hour rules need from in 0 to 23 and to in 0 to 24. Month rules need from in 1 to
                // 12 and to in 1 to 13. A creative whose rules are all malformed matches nothing.
                if (from < min || from >= end || to < min || to > end) continue;
                int stop = endInclusive ? to + 1 : to;
                // When from is not below stop, the range wraps. For the hour rule "22-7", stop is
                // 7, so hour 23 is inside and hour 12 is not. For the hour rule "5-5", stop equals
                // from, so every hour matches.
                bool inside = from < stop ? value >= from && value < stop : (value >= from || value < stop);
                if (inside) return true;
            }
            return false; // ルールを書いたのに現在時刻に当たらない広告は出さない
        }
    }
}
