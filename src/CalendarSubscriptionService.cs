/*
 * Keeps a local copy of events from subscribed internet calendars (iCalendar feeds) and refreshes
 * it over HTTP. FetchAsync downloads a feed, using the stored ETag and Last-Modified for
 * conditional requests, rejects bodies over MaxBytes or without BEGIN:VCALENDAR, expands repeats,
 * stamps the events and writes them to a per-subscription JSON cache. Whenever the download fails
 * or nothing changed, the last cache is returned instead, so callers still get the previous
 * events. Fetch results and errors are also recorded on the subscription object, which is shared,
 * mutable state. Separate methods delete a single cache, or sweep the folder for caches and
 * leftover temp files that no subscription owns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading.Tasks;

namespace FamilyPlanner
{
    internal static class CalendarSubscriptionService
    {
        /// <summary>
        /// One client is shared by every fetch. Its 15-second timeout applies to each request.
        /// </summary>
        private static readonly HttpClient Http;
        /// <summary>
        /// Upper bound on a feed body, in bytes: 5,242,880 = 5 × 1024 × 1024.
        /// </summary>
        private const int MaxBytes = 5242880;
        /// <summary>
        /// Cache files are named "&lt;subscription id&gt;.v2.json". DropOrphanCaches matches this
        /// name exactly, so a file with another suffix is deleted as an orphan.
        /// </summary>
        private const string CacheSuffix = ".v2.json";
        static CalendarSubscriptionService()
        {
            Http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            // This ORs TLS 1.2 into the process-wide protocol setting without removing any
            // protocol already enabled.
            System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
        }
        internal static string CacheFolder { get { return System.IO.Path.Combine(AppDataPaths.Root, "subscriptions"); } }
        private static string CachePath(string id) { return System.IO.Path.Combine(CacheFolder, id + CacheSuffix); }
        internal static bool IsValidUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return false;
            Uri uri;
            return Uri.TryCreate(HttpUrl(url), UriKind.Absolute, out uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }
        private static string HttpUrl(string url)
        {
            url = (url ?? "").Trim();
            // webcal:// 는 HTTPS 주소로 바꿔 가져온다.
            if (url.StartsWith("webcal://", System.StringComparison.OrdinalIgnoreCase))
                return "https://" + url.Substring(9);
            return url;
        }

        internal static List<PlannerItem> ReadCache(CalendarSubscription subscription)
        {
            try
            {
                var path = CachePath(subscription.Id);
                // A missing cache is not an error. It simply yields no events.
                if (!System.IO.File.Exists(path)) return new List<PlannerItem>();
                using (var file = System.IO.File.OpenRead(path))
                    return Stamp((List<PlannerItem>)new DataContractJsonSerializer(typeof(List<PlannerItem>)).ReadObject(file) ?? new List<PlannerItem>(), subscription);
            }
            catch (Exception ex)
            {
                ErrorLog.Write("Read subscription cache", ex, null);
                return new List<PlannerItem>();
            }
        }
        internal static void DropCache(string id)
        {
            try
            {
                var path = CachePath(id);
                if (System.IO.File.Exists(path)) System.IO.File.Delete(path);
            }
            catch (Exception ex) { ErrorLog.Write("Drop subscription cache", ex, null); }
        }
        internal static async Task<List<PlannerItem>> FetchAsync(CalendarSubscription subscription)
        {
            // Every failure path below falls back to ReadCache, so callers get the last good
            // events and LastError explains why.
            if (subscription == null) return new List<PlannerItem>();
            if (!IsValidUrl(subscription.Url))
            {
                subscription.LastError = MinenixLocalization.T("subscription.invalidUrl");
                return ReadCache(subscription);
            }
            try
            {
                using (var request = new HttpRequestMessage(HttpMethod.Get, HttpUrl(subscription.Url)))
                {
                    // Validators are sent only when a cache file exists. A 304 without a cache
                    // would otherwise return an empty list.
                    if (System.IO.File.Exists(CachePath(subscription.Id)))
                    {
                        if (!string.IsNullOrWhiteSpace(subscription.ETag))
                            request.Headers.TryAddWithoutValidation("If-None-Match", subscription.ETag);
                        if (!string.IsNullOrWhiteSpace(subscription.LastModified))
                            request.Headers.TryAddWithoutValidation("If-Modified-Since", subscription.LastModified);
                    }
                    using (var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead))
                    {
                        // 304 Not Modified counts as a successful fetch: the error is cleared,
                        // LastFetched is set, and the cached events are served.
                        if (response.StatusCode == HttpStatusCode.NotModified)
                        {
                            subscription.LastError = null;
                            subscription.LastFetched = DateTime.Now;
                            return ReadCache(subscription);
                        }
                        if (!response.IsSuccessStatusCode)
                        {
                            subscription.LastError = MinenixLocalization.F("subscription.httpError", (int)response.StatusCode);
                            return ReadCache(subscription);
                        }
                        // 본문에는 상한을 건다.
                        var length = response.Content.Headers.ContentLength;
                        // A declared Content-Length over the limit is rejected before any reading.
                        // ReadLimited also enforces the limit for bodies that declare no length or
                        // a wrong one.
                        var bytes = length.HasValue && length.Value > MaxBytes ? null : await ReadLimited(response.Content, MaxBytes);
                        if (bytes == null)
                        {
                            subscription.LastError = MinenixLocalization.T("subscription.tooBig");
                            return ReadCache(subscription);
                        }
                        var text = Encoding.UTF8.GetString(bytes);
                        // This only checks for the marker anywhere in the text. It is not a full
                        // parse.
                        if (text.IndexOf("BEGIN:VCALENDAR", StringComparison.OrdinalIgnoreCase) < 0)
                        {
                            subscription.LastError = MinenixLocalization.T("subscription.notCalendar");
                            return ReadCache(subscription);
                        }
                        // CRLF is normalised to LF before splitting, so no line ends in a stray
                        // '\r'.
                        var events = CalendarExchangeService.ReadIcsEvents(text.Replace("\r\n", "\n").Split('\n'));
                        // Repeats are expanded only within a window from one year before today to
                        // two years after.
                        var expanded = SubscriptionRecurrence.Expand(events, DateTime.Today.AddYears(-1), DateTime.Today.AddYears(2));
                        var unsupported = SubscriptionRecurrence.CountUnsupported(events);
                        subscription.LastWarning = unsupported > 0 ? MinenixLocalization.F("subscription.unsupportedRepeat", unsupported) : null;
                        var items = Stamp(expanded, subscription);
                        // The cache is written before ETag and LastModified are updated. If the
                        // write fails, both are cleared, so the next fetch is not answered with a
                        // 304 for the old cache.
                        bool cached = WriteCache(subscription, items);
                        // "R" formats the date as RFC 1123, the form HTTP uses for
                        // If-Modified-Since.
                        subscription.ETag = !cached || response.Headers.ETag == null ? null : response.Headers.ETag.ToString();
                        subscription.LastModified = !cached || response.Content.Headers.LastModified == null ? null : response.Content.Headers.LastModified.Value.ToString("R");
                        subscription.LastFetched = DateTime.Now;
                        subscription.LastCount = items.Count;
                        subscription.LastError = null;
                        return items;
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorLog.Write("Fetch subscription", ex, null);
                subscription.LastError = MinenixLocalization.T("subscription.fetchFailed");
                return ReadCache(subscription);
            }
        }
        // 가져오는 동안 보이지 않게 된 구독의 항목은 버리고, 지금 보이는 구독의 항목만 돌려준다.
        internal static async Task<List<PlannerItem>> FetchVisibleAsync(List<CalendarSubscription> subscriptions, Func<List<CalendarSubscription>> visibleNow)
        {
            var fetched = new List<PlannerItem>();
            // Subscriptions are fetched one after another, in list order.
            foreach (var subscription in subscriptions) fetched.AddRange(await FetchAsync(subscription));
            // visibleNow is called only after every fetch has finished, so it reflects visibility
            // at that moment rather than at the start.
            var stillVisible = new System.Collections.Generic.HashSet<string>(visibleNow().Select(x => x.Id));
            return fetched.Where(x => stillVisible.Contains(x.SubscriptionId)).ToList();
        }
        private static async Task<byte[]> ReadLimited(HttpContent content, int limit)
        {
            using (var stream = await content.ReadAsStreamAsync())
            using (var buffer = new MemoryStream())
            {
                var chunk = new byte[81920];
                int read;
                while ((read = await stream.ReadAsync(chunk, 0, chunk.Length)) > 0)
                {
                    // Example: with 5,200,000 bytes buffered, a further 81,920-byte read gives
                    // 5,281,920, which is over 5,242,880, so null is returned and nothing partial
                    // is kept.
                    if (buffer.Length + read > limit) return null;
                    buffer.Write(chunk, 0, read);
                }
                return buffer.ToArray();
            }
        }
        internal static void DropOrphanCaches(IEnumerable<CalendarSubscription> subscriptions)
        {
            try
            {
                if (!System.IO.Directory.Exists(CacheFolder)) return;
                // Names to keep are the expected cache file names of subscriptions that have a
                // non-blank id, compared case-insensitively. Null entries and blank ids are
                // skipped.
                var keep = new System.Collections.Generic.HashSet<string>((subscriptions ?? Enumerable.Empty<CalendarSubscription>()).Where(x => x != null && !string.IsNullOrWhiteSpace(x.Id)).Select(x => System.IO.Path.GetFileName(CachePath(x.Id))), System.StringComparer.OrdinalIgnoreCase);
                // Any .json file in the folder whose name is not in the keep set is deleted.
                foreach (var file in System.IO.Directory.GetFiles(CacheFolder, "*.json"))
                    if (!keep.Contains(System.IO.Path.GetFileName(file))) System.IO.File.Delete(file);
                // 비정상 종료 때 남은 조각
                foreach (var file in System.IO.Directory.GetFiles(CacheFolder, "*.json.tmp")) System.IO.File.Delete(file);
            }
            catch (Exception ex) { ErrorLog.Write("Drop orphan subscription caches", ex, null); }
        }
        /// <summary>
        /// The data is written to a temporary file and then swapped in, so a crash midway leaves
        /// the previous cache intact. Returns false when the write failed.
        /// </summary>
        private static bool WriteCache(CalendarSubscription subscription, List<PlannerItem> items)
        {
            try
            {
                System.IO.Directory.CreateDirectory(CacheFolder);
                // The temp name ends in ".json.tmp", which is the pattern DropOrphanCaches sweeps
                // up.
                var temp = CachePath(subscription.Id) + ".tmp";
                using (var file = new System.IO.FileStream(temp, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None))
                    new DataContractJsonSerializer(typeof(List<PlannerItem>)).WriteObject(file, items);
                var path = CachePath(subscription.Id);
                // File.Replace needs an existing destination, so the first write of a cache moves
                // the temp file into place instead.
                if (System.IO.File.Exists(path)) System.IO.File.Replace(temp, path, null); else System.IO.File.Move(temp, path);
                return true;
            }
            catch (Exception ex) { ErrorLog.Write("Write subscription cache", ex, null); return false; }
        }
        private static List<PlannerItem> Stamp(List<PlannerItem> items, CalendarSubscription subscription)
        {
            // Any slot value other than "user2" maps to "user1".
            var slot = subscription.Slot == "user2" ? "user2" : "user1";
            foreach (var item in items.Where(x => x != null))
            {
                item.SubscriptionId = subscription.Id;
                item.Category = slot;
                item.CreatedInMinenix = false;
                item.GoogleReadOnly = true;
                item.IsTodo = false;
                item.ReminderMinutes = -1;
                item.ReminderConfigured = true;
                item.RecurrenceFrequency = null;
                item.RecurrenceMode = null;
                item.RecurrenceDays = null;
                item.SeriesId = null;
                item.GoogleEventId = null;
                item.GoogleCalendarId = null;
                item.AnniversaryType = null;
                item.AnniversaryLunar = false;
                item.Important = false;
                item.ShowDday = false;
                item.GoogleCalendarName = subscription.Name;
                // Items without an id get a new GUID before prefixing, so each item ends up with
                // an id.
                if (string.IsNullOrWhiteSpace(item.Id)) item.Id = Guid.NewGuid().ToString();
                // 구독끼리 ID가 겹치지 않도록 구독 ID를 앞에 붙인다.
                var prefix = "sub:" + subscription.Id + ":";
                // Example: subscription "abc" and item id "e1" give "sub:abc:e1". Stamping the
                // result again leaves it unchanged.
                if (!item.Id.StartsWith(prefix, StringComparison.Ordinal)) item.Id = prefix + item.Id;
            }
            // Years are filtered after stamping. Items starting before 1900 or after 9998 are
            // dropped from the result, but they are still mutated in place.
            return items.Where(x => x != null && x.Start.Year >= 1900 && x.Start.Year <= 9998).ToList();
        }
    }
}
