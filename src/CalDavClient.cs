/*
 * Talks to a CalDAV server over a single HttpClient. It discovers a user's calendar collections,
 * lists and downloads events, writes and deletes them, and sorts failures into kinds for the UI.
 * Discovery runs three PROPFIND requests in a fixed order, and each answer supplies the URL for
 * the next one. Event work uses REPORT requests and plain GET, PUT and DELETE. Every XML exchange
 * records the URL it was answered from, and relative hrefs in later answers are resolved against
 * that URL, or the normalized server root before any exchange. Statuses of 400 and up become
 * CalDavException, which the static Is… helpers and FailureKind inspect.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization.Json;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Interop;
using System.Xml;
using System.Xml.Linq;

namespace FamilyPlanner {
    // CalDAV client. Enough of RFC 4791 for a personal calendar list: point an
    // account at a server root and it finds the collections on its own.
    // TLS is never switched off, not even as a setting.
    internal sealed class CalDavClient : IDisposable {
        /// <summary>
        /// Every request goes through this one client. It was built with disposeHandler true, so
        /// Dispose also releases the handler.
        /// </summary>
        private readonly HttpClient http;
        /// <summary>
        /// The normalized server address. It never changes after construction and is the fallback
        /// for Base.
        /// </summary>
        private readonly Uri root;
        /// <summary>
        /// Null until the first XML exchange gets an answer. From then on it is overwritten by each
        /// exchange, so relative hrefs resolve against the most recent URL answered, not
        /// necessarily the one that produced them.
        /// </summary>
        private Uri lastBase;

        /// <summary>
        /// The handler parameter replaces the built-in credential handler entirely. The Basic
        /// header set below still goes out either way.
        /// </summary>
        internal CalDavClient(string serverUrl, string user, string password, HttpMessageHandler handler = null) {
            // Only blank input is rejected here. A string that still fails to parse after
            // Normalize throws UriFormatException on the next line.
            if (string.IsNullOrWhiteSpace(serverUrl)) throw new ArgumentException("serverUrl");
            root = new Uri(Normalize(serverUrl), UriKind.Absolute);
            // The OR only ADDS TLS 1.2 to what is already enabled.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            http = handler == null ? new HttpClient(new HttpClientHandler {
                Credentials = new NetworkCredential(user ?? "", password ?? ""),
                PreAuthenticate = true
            }, true) : new HttpClient(handler, true);
            // An exceeded timeout surfaces as TaskCanceledException, which FailureKind reports as
            // "unreachable".
            http.Timeout = TimeSpan.FromSeconds(30);
            // The Basic credentials go into the default headers, so they are sent on the first
            // request rather than after a 401 challenge. A null user or password becomes empty, so
            // user "u" with no password encodes "u:".
            byte[] raw = Encoding.UTF8.GetBytes((user ?? "") + ":" + (password ?? ""));
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic",
                Convert.ToBase64String(raw));
            http.DefaultRequestHeaders.UserAgent.ParseAdd("MINENIX/2.2 (+https://minenix.app)");
        }

        /// <summary>
        /// Releases the HttpClient and the handler it owns. Calling any request method afterwards
        /// fails.
        /// </summary>
        public void Dispose() { http.Dispose(); }

        internal static string Normalize(string serverUrl) {
            string text = (serverUrl ?? "").Trim();
            if (text.Length == 0) return text;
            if (text.IndexOf("://", StringComparison.Ordinal) < 0) text = "https://" + text;
            if (!text.EndsWith("/", StringComparison.Ordinal)) text += "/";
            return text;
        }

        /// <summary>
        /// Accepts only absolute http or https addresses after normalizing. An empty input fails
        /// TryCreate and gives false, and so does any other scheme.
        /// </summary>
        internal static bool IsValidServer(string serverUrl) {
            Uri parsed;
            return Uri.TryCreate(Normalize(serverUrl), UriKind.Absolute, out parsed)
                && (parsed.Scheme == Uri.UriSchemeHttps || parsed.Scheme == Uri.UriSchemeHttp);
        }

        // Walks from the account root down to the individual calendars. Each
        // answer carries the next URL, so nothing below the server address has
        // to be known in advance - which is what lets iCloud, Baikal and a
        // stock Nextcloud all work from the same three questions.
        internal async Task<List<CalDavCalendar>> ListCalendarsAsync() {
            // The three calls must run in this order, because each one needs the URL the previous
            // answer returned.
            Uri principal = await PrincipalAsync().ConfigureAwait(false);
            Uri home = await CalendarHomeAsync(principal).ConfigureAwait(false);
            return await CalendarsUnderAsync(home).ConfigureAwait(false);
        }

        /// <summary>
        /// Asks the server root, at Depth 0, for the current user principal.
        /// </summary>
        private async Task<Uri> PrincipalAsync() {
            const string body =
                "<d:propfind xmlns:d=\"DAV:\"><d:prop><d:current-user-principal/></d:prop></d:propfind>";
            XDocument doc = await PropFindAsync(root, body, "0").ConfigureAwait(false);
            string href = doc == null ? null : doc.Descendants(Dav + "current-user-principal")
                .Elements(Dav + "href").Select(x => x.Value).FirstOrDefault();
            // When there is no readable answer or no href, falls back to Base. This is the URL
            // this same request was answered from, or the root.
            return string.IsNullOrWhiteSpace(href) ? Base : new Uri(Base, href.Trim());
        }

        /// <summary>
        /// Asks the principal at Depth 0 for its calendar home set. A missing answer is not an
        /// error here.
        /// </summary>
        private async Task<Uri> CalendarHomeAsync(Uri principal) {
            const string body = "<d:propfind xmlns:d=\"DAV:\" xmlns:c=\"urn:ietf:params:xml:ns:caldav\">" +
                "<d:prop><c:calendar-home-set/></d:prop></d:propfind>";
            XDocument doc = await PropFindAsync(principal, body, "0").ConfigureAwait(false);
            string href = doc == null ? null : doc.Descendants(CalDav + "calendar-home-set")
                .Elements(Dav + "href").Select(x => x.Value).FirstOrDefault();
            // some servers answer the principal and its home from one URL
            return string.IsNullOrWhiteSpace(href) ? principal : new Uri(Base, href.Trim());
        }

        /// <summary>
        /// Lists the home at Depth 1 and keeps only calendar collections that can hold events.
        /// </summary>
        private async Task<List<CalDavCalendar>> CalendarsUnderAsync(Uri home) {
            const string body = "<d:propfind xmlns:d=\"DAV:\" xmlns:c=\"urn:ietf:params:xml:ns:caldav\" " +
                "xmlns:cs=\"http://calendarserver.org/ns/\" xmlns:a=\"http://apple.com/ns/ical/\">" +
                "<d:prop>" +
                "<d:resourcetype/><d:displayname/><d:current-user-privilege-set/>" +
                "<c:supported-calendar-component-set/><cs:getctag/><a:calendar-color/>" +
                "</d:prop></d:propfind>";
            // Unlike the two discovery steps, an empty or unparseable answer here throws
            // InvalidDataException, because there is no fallback URL to use.
            XDocument doc = Required(await PropFindAsync(home, body, "1").ConfigureAwait(false), home.AbsoluteUri);
            var found = new List<CalDavCalendar>();
            foreach (XElement response in doc.Descendants(Dav + "response")) {
                string href = (string)response.Element(Dav + "href");
                if (string.IsNullOrWhiteSpace(href)) continue;
                // Collects prop elements from every propstat block of the response, whatever
                // status that block reports.
                var props = response.Descendants(Dav + "prop").ToList();
                // a calendar collection carries <calendar/> in its resourcetype
                if (!props.Elements(Dav + "resourcetype").Elements(CalDav + "calendar").Any())
                    continue;
                // Gathers component names. For example, a list of VTODO alone skips the
                // collection, while an absent or empty list keeps it.
                List<string> supported = props.Elements(CalDav + "supported-calendar-component-set")
                    .Elements(CalDav + "comp").Select(x => (string)x.Attribute("name")).Where(x => x != null).ToList();
                if (supported.Count > 0 && !supported.Any(x => x.Equals("VEVENT", StringComparison.OrdinalIgnoreCase)))
                    continue; // an address-book or todo list with nothing to show as events
                // ReadOnly is true only when a privilege set was reported and it contains none of
                // write-content, write or all. With no privilege set at all, the calendar counts
                // as writable. DisplayName falls back to the href when the name is missing or
                // blank.
                found.Add(new CalDavCalendar {
                    Href = new Uri(Base, href.Trim()).AbsoluteUri,
                    DisplayName = props.Elements(Dav + "displayname").Select(x => x.Value)
                        .FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)) ?? href.Trim(),
                    Color = props.Elements(Apple + "calendar-color").Select(x => x.Value).FirstOrDefault(),
                    CTag = props.Elements(CalendarServer + "getctag").Select(x => x.Value).FirstOrDefault(),
                    ReadOnly = props.Elements(Dav + "current-user-privilege-set").Any()
                        && !props.Elements(Dav + "current-user-privilege-set")
                            .Descendants(Dav + "privilege").Elements().Any(x => x.Name == Dav + "write-content"
                                || x.Name == Dav + "write" || x.Name == Dav + "all")
                });
            }
            return found;
        }

        // ---- events -------------------------------------------------------

        // A time-ranged REPORT, so relaying a whole timetable back down an
        // office line is never needed.
        internal async Task<List<CalDavEntry>> ListEventsAsync(string calendarHref, DateTime fromUtc, DateTime toUtc) {
            // Asks only for ETags of VEVENTs overlapping the range, so each entry comes back
            // without Ics. FetchEventsAsync or GetAsync supply the data.
            string body = "<c:calendar-query xmlns:d=\"DAV:\" xmlns:c=\"urn:ietf:params:xml:ns:caldav\">" +
                "<d:prop><d:getetag/></d:prop>" +
                "<c:filter><c:comp-filter name=\"VCALENDAR\"><c:comp-filter name=\"VEVENT\">" +
                "<c:time-range start=\"" + Stamp(fromUtc) + "\" end=\"" + Stamp(toUtc) + "\"/>" +
                "</c:comp-filter></c:comp-filter></c:filter></c:calendar-query>";
            // Depth 1 returns one response per matching event resource. An empty body throws
            // through Required.
            XDocument doc = Required(await SendXmlAsync(Report, new Uri(calendarHref), body, "1")
                .ConfigureAwait(false), calendarHref);
            var found = new List<CalDavEntry>();
            foreach (XElement response in doc.Descendants(Dav + "response")) {
                string href = (string)response.Element(Dav + "href");
                if (string.IsNullOrWhiteSpace(href)) continue;
                found.Add(new CalDavEntry {
                    Href = new Uri(Base, href.Trim()).AbsoluteUri,
                    ETag = Clean(response.Descendants(Dav + "getetag").Select(x => x.Value).FirstOrDefault())
                });
            }
            return found;
        }

        // multiget takes the resource paths only, so these go out as paths and
        // the answers are resolved against the base URL here.
        internal async Task<List<CalDavEntry>> FetchEventsAsync(string calendarHref,
            IEnumerable<string> hrefs) {
            // A null sequence and blank entries are dropped. If nothing is left, no request is
            // sent and an empty list is returned.
            List<string> wanted = hrefs == null ? new List<string>()
                : hrefs.Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
            var found = new List<CalDavEntry>();
            if (wanted.Count == 0) return found;
            var body = new StringBuilder();
            body.Append("<c:calendar-multiget xmlns:d=\"DAV:\" xmlns:c=\"urn:ietf:params:xml:ns:caldav\">");
            body.Append("<d:prop><d:getetag/><c:calendar-data/></d:prop>");
            foreach (string href in wanted)
                body.Append("<d:href>").Append(Escape(new Uri(href).AbsolutePath)).Append("</d:href>");
            body.Append("</c:calendar-multiget>");
            XDocument doc = Required(await SendXmlAsync(Report, new Uri(calendarHref), body.ToString(), "1")
                .ConfigureAwait(false), calendarHref);
            // Entries come back in the server's order, not in request order. Hrefs the server does
            // not report are simply missing from the result.
            foreach (XElement response in doc.Descendants(Dav + "response")) {
                string href = (string)response.Element(Dav + "href");
                if (string.IsNullOrWhiteSpace(href)) continue;
                found.Add(new CalDavEntry {
                    Href = new Uri(Base, href.Trim()).AbsoluteUri,
                    ETag = Clean(response.Descendants(Dav + "getetag").Select(x => x.Value).FirstOrDefault()),
                    Ics = response.Descendants(CalDav + "calendar-data").Select(x => x.Value).FirstOrDefault()
                });
            }
            return found;
        }

        internal async Task<CalDavEntry> GetAsync(string href) {
            // Downloads one resource. A status of 400 or above throws CalDavException. The ETag
            // comes from the response header and is unquoted by Clean.
            using (HttpResponseMessage response = await http.GetAsync(href).ConfigureAwait(false)) {
                Ensure(response, href);
                return new CalDavEntry {
                    Href = href,
                    ETag = Clean(response.Headers.ETag == null ? null : response.Headers.ETag.Tag),
                    Ics = await response.Content.ReadAsStringAsync().ConfigureAwait(false)
                };
            }
        }

        // Writing back against somebody else's server needs the ETag, so a
        // change made on a phone in the meantime is refused (412) rather than
        // silently overwritten.
        internal async Task<string> PutAsync(string href, string ics, string etag) {
            // With no ETag, If-None-Match: * means the PUT only creates, and an existing resource
            // gives 412. With an ETag, If-Match means it only replaces that exact version.
            using (var request = new HttpRequestMessage(HttpMethod.Put, href)) {
                // StringContent with UTF8Encoding(false) writes no BOM and pins
                // the charset.
                request.Content = new StringContent(ics ?? "", new UTF8Encoding(false));
                request.Content.Headers.ContentType = new MediaTypeHeaderValue("text/calendar") { CharSet = "utf-8" };
                if (string.IsNullOrEmpty(etag)) request.Headers.TryAddWithoutValidation("If-None-Match", "*");
                else request.Headers.TryAddWithoutValidation("If-Match", Quote(etag));
                using (HttpResponseMessage response = await http.SendAsync(request).ConfigureAwait(false)) {
                    Ensure(response, href);
                    // Returns the server's new ETag, unquoted, or null when the server sends none.
                    return Clean(response.Headers.ETag == null ? null : response.Headers.ETag.Tag);
                }
            }
        }

        /// <summary>
        /// Sends no precondition header, so the server overwrites whatever is stored at href.
        /// Otherwise it is built like PutAsync.
        /// </summary>
        internal async Task<string> ReplaceAsync(string href, string ics) {
            using (var request = new HttpRequestMessage(HttpMethod.Put, href)) {
                request.Content = new StringContent(ics ?? "", new UTF8Encoding(false));
                request.Content.Headers.ContentType = new MediaTypeHeaderValue("text/calendar") { CharSet = "utf-8" };
                using (HttpResponseMessage response = await http.SendAsync(request).ConfigureAwait(false)) {
                    Ensure(response, href);
                    return Clean(response.Headers.ETag == null ? null : response.Headers.ETag.Tag);
                }
            }
        }

        /// <summary>
        /// The delete is conditional only when an ETag is given.
        /// </summary>
        internal async Task DeleteAsync(string href, string etag) {
            using (var request = new HttpRequestMessage(HttpMethod.Delete, href)) {
                if (!string.IsNullOrEmpty(etag)) request.Headers.TryAddWithoutValidation("If-Match", Quote(etag));
                using (HttpResponseMessage response = await http.SendAsync(request).ConfigureAwait(false)) {
                    // A resource that is already gone counts as deleted, so repeating a delete
                    // does not throw. A 412 still reaches Ensure and throws.
                    if (response.StatusCode == HttpStatusCode.NotFound
                        || response.StatusCode == HttpStatusCode.Gone) return;
                    Ensure(response, href);
                }
            }
        }

        /// <summary>
        /// Checks the status of a CalDavException. Any other exception type gives false, and so do
        /// all the helpers below.
        /// </summary>
        internal static bool IsAlreadyDeleted(Exception error) {
            var davError = error as CalDavException;
            return davError != null && (davError.Status == HttpStatusCode.NotFound
                || davError.Status == HttpStatusCode.Gone);
        }

        /// <summary>
        /// A 412 from If-Match or If-None-Match and a 409 both count as a conflict.
        /// </summary>
        internal static bool IsConflict(Exception error) {
            var davError = error as CalDavException;
            return davError != null && (davError.Status == HttpStatusCode.PreconditionFailed
                || davError.Status == HttpStatusCode.Conflict);
        }

        /// <summary>
        /// Only 401 counts, whereas IsUnauthorized below also accepts 403.
        /// </summary>
        internal static bool IsLoginRejected(Exception error) {
            var davError = error as CalDavException;
            return davError != null && davError.Status == HttpStatusCode.Unauthorized;
        }

        internal static bool IsUnauthorized(Exception error) {
            var davError = error as CalDavException;
            return davError != null && (davError.Status == HttpStatusCode.Unauthorized
                || davError.Status == HttpStatusCode.Forbidden);
        }

        // What went wrong, in one word: "login" and "forbidden" need different
        // advice, as do a proxy, TLS and an unreachable server.
        internal static string FailureKind(Exception error) {
            var davError = error as CalDavException;
            if (davError != null) {
                // Any HTTP status not listed here falls through to "server".
                if (davError.Status == HttpStatusCode.Unauthorized) return "login";
                if (davError.Status == HttpStatusCode.Forbidden) return "forbidden";
                if (davError.Status == HttpStatusCode.ProxyAuthenticationRequired) return "proxy";
                return "server";
            }
            // HttpClient reports its own timeout this way.
            if (error is TaskCanceledException) return "unreachable";
            // Transport errors arrive wrapped (HttpRequestException around a SocketException or
            // an AuthenticationException, or around WebException), so the whole inner chain is
            // searched.
            for (Exception walk = error; walk != null; walk = walk.InnerException) {
                if (walk is System.Security.Authentication.AuthenticationException) return "tls";
                if (walk is System.Net.Sockets.SocketException) return "unreachable";
                var web = walk as WebException;
                if (web == null) continue;
                if (web.Status == WebExceptionStatus.TrustFailure
                    || web.Status == WebExceptionStatus.SecureChannelFailure) return "tls";
                if (web.Status == WebExceptionStatus.NameResolutionFailure
                    || web.Status == WebExceptionStatus.ProxyNameResolutionFailure
                    || web.Status == WebExceptionStatus.ConnectFailure
                    || web.Status == WebExceptionStatus.Timeout) return "unreachable";
            }
            // Reached when nothing in the chain matched.
            return "server";
        }

        // ---- transport ----------------------------------------------------

        private Task<XDocument> PropFindAsync(Uri target, string body, string depth) {
            return SendXmlAsync(PropFind, target, body, depth);
        }

        /// <summary>
        /// Sends an XML body with a Depth header. It returns null for an empty or unparseable
        /// answer, so each caller chooses whether that is an error.
        /// </summary>
        private async Task<XDocument> SendXmlAsync(HttpMethod method, Uri target, string body, string depth) {
            using (var request = new HttpRequestMessage(method, target)) {
                request.Content = new StringContent(body, new UTF8Encoding(false));
                request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/xml") { CharSet = "utf-8" };
                request.Headers.TryAddWithoutValidation("Depth", depth);
                using (HttpResponseMessage response = await http.SendAsync(request).ConfigureAwait(false)) {
                    Ensure(response, target.AbsoluteUri);
                    // This is recorded before the body is read, so even an empty answer updates
                    // Base.
                    if (response.RequestMessage != null && response.RequestMessage.RequestUri != null)
                        lastBase = response.RequestMessage.RequestUri;
                    string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (string.IsNullOrWhiteSpace(text)) return null;
                    try { return XDocument.Parse(text); }
                    catch (XmlException) { return null; }
                }
            }
        }

        /// <summary>
        /// Used for resolving every relative href in answers.
        /// </summary>
        private Uri Base { get { return lastBase ?? root; } }

        /// <summary>
        /// Turns a missing document into InvalidDataException. The message carries the href only as
        /// ErrorLog.Tag renders it.
        /// </summary>
        private static XDocument Required(XDocument doc, string href) {
            if (doc == null) throw new InvalidDataException("CalDAV answer could not be read: " + ErrorLog.Tag(href));
            return doc;
        }

        /// <summary>
        /// Anything below 400 passes, including 207 Multi-Status and redirects that were not
        /// followed.
        /// </summary>
        private static void Ensure(HttpResponseMessage response, string href) {
            if ((int)response.StatusCode < 400) return;
            throw new CalDavException(response.StatusCode, href);
        }

        /// <summary>
        /// ToUniversalTime treats an Unspecified kind as local time. The result is eight date
        /// digits, T, six time digits and Z, as CalDAV time ranges expect.
        /// </summary>
        private static string Stamp(DateTime value) {
            return value.ToUniversalTime().ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Removes a leading W/ and any surrounding quotes. For example, W/"abc" and "abc" both
        /// become abc, and a blank value becomes null.
        /// </summary>
        private static string Clean(string etag) {
            if (string.IsNullOrWhiteSpace(etag)) return null;
            string text = etag.Trim();
            if (text.StartsWith("W/", StringComparison.OrdinalIgnoreCase)) text = text.Substring(2);
            return text.Trim('"');
        }

        /// <summary>
        /// Strips any quotes before adding one pair, so abc and "abc" both become "abc".
        /// </summary>
        private static string Quote(string etag) { return "\"" + (etag ?? "").Trim('"') + "\""; }
        /// <summary>
        /// Escapes only the three characters that would break an XML text node.
        /// </summary>
        private static string Escape(string text) {
            return (text ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
        }

        /// <summary>
        /// XML namespaces for DAV, CalDAV and the two calendar-property vocabularies that are read
        /// in CalendarsUnderAsync.
        /// </summary>
        private static readonly XNamespace Dav = "DAV:";
        private static readonly XNamespace CalDav = "urn:ietf:params:xml:ns:caldav";
        private static readonly XNamespace Apple = "http://apple.com/ns/ical/";
        private static readonly XNamespace CalendarServer = "http://calendarserver.org/ns/";
        /// <summary>
        /// Custom WebDAV verbs that HttpMethod does not predefine.
        /// </summary>
        private static readonly HttpMethod PropFind = new HttpMethod("PROPFIND");
        private static readonly HttpMethod Report = new HttpMethod("REPORT");
    }

    /// <summary>
    /// One discovered calendar. Href is absolute. Color and CTag are null when the server did not
    /// report them.
    /// </summary>
    internal sealed class CalDavCalendar {
        public string Href, DisplayName, Color, CTag;
        public bool ReadOnly;
    }

    /// <summary>
    /// One event resource. Ics is filled only by FetchEventsAsync and GetAsync, and ETag is
    /// unquoted.
    /// </summary>
    internal sealed class CalDavEntry {
        public string Href, ETag, Ics;
    }

    internal sealed class CalDavException : Exception {
        internal readonly HttpStatusCode Status;
        /// <summary>
        /// The numeric status, its name and the href are all in the message. Status keeps the code
        /// for the helpers that classify errors.
        /// </summary>
        internal CalDavException(HttpStatusCode status, string href)
            : base("CalDAV " + (int)status + " " + status + " · " + href) { Status = status; }
    }
}
