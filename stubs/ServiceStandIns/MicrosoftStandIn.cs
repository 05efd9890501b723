// Stand-in for the Microsoft sign-in service (login.microsoftonline.com: the authorize page and the
// token endpoint of the OAuth 2.0 code flow with PKCE) and for the part of Microsoft Graph v1.0 the
// planner's Outlook sync calls (/me, calendars, calendarView, events, master categories), for the
// Linux test run only. One mailbox kept in memory; every answer is computed from what it was sent.
// Sign-in is plain: any client id, and the one mailbox signs in at once.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ServiceStandIns
{
    public sealed class MicrosoftStandIn : IStandInService
    {
        private static readonly string[] PatternTypes = { "daily", "weekly", "absoluteMonthly", "relativeMonthly", "absoluteYearly", "relativeYearly" };
        private static readonly string[] RangeTypes = { "endDate", "noEnd", "numbered" };
        private static readonly string[] Ordinals = { "first", "second", "third", "fourth" };
        private static readonly string[] DayNames = { "sunday", "monday", "tuesday", "wednesday", "thursday", "friday", "saturday" };

        private readonly Dictionary<string, Grant> codes = new Dictionary<string, Grant>(StringComparer.Ordinal);
        private readonly Dictionary<string, Grant> refreshTokens = new Dictionary<string, Grant>(StringComparer.Ordinal);
        private readonly Dictionary<string, DateTime> accessTokens = new Dictionary<string, DateTime>(StringComparer.Ordinal);
        private readonly List<JsonObject> calendars = new List<JsonObject>();
        private readonly List<Stored> events = new List<Stored>();
        private readonly List<JsonObject> categories = new List<JsonObject>();

        private readonly string userId = Guid.NewGuid().ToString();

        /// <summary>The mailbox's address, which /me answers with.</summary>
        public readonly string Mail;

        /// <summary>Lifetime of the access tokens issued from now on (expires_in).</summary>
        public int AccessTokenSeconds = 3600;

        private sealed class Grant
        {
            public string Challenge;
            public string RedirectUri;
            public string Scope;
        }

        private sealed class Stored
        {
            public string CalendarId;
            public JsonObject Data;
            public Dictionary<string, JsonObject> Exceptions = new Dictionary<string, JsonObject>(StringComparer.Ordinal);
            public HashSet<string> Cancelled = new HashSet<string>(StringComparer.Ordinal);
        }

        public MicrosoftStandIn(string mail)
        {
            Mail = mail;
            calendars.Add(new JsonObject
            {
                ["id"] = NewId(), ["name"] = "Calendar", ["color"] = "auto", ["hexColor"] = "", ["isDefaultCalendar"] = true, ["canEdit"] = true
            });
        }

        public bool TryHandle(StandInRequest request)
        {
            if (request.Method == "GET" && request.Path.EndsWith("/oauth2/v2.0/authorize", StringComparison.Ordinal))
            {
                Authorize(request);
                return true;
            }
            if (request.Method == "POST" && request.Path.EndsWith("/oauth2/v2.0/token", StringComparison.Ordinal))
            {
                Token(request);
                return true;
            }
            if (!request.Path.StartsWith("/v1.0/", StringComparison.Ordinal))
            {
                return false;
            }
            string bearer = request.Header("Authorization") ?? "";
            DateTime expires;
            if (!bearer.StartsWith("Bearer ", StringComparison.Ordinal) || !accessTokens.TryGetValue(bearer.Substring(7), out expires) || expires < DateTime.UtcNow)
            {
                request.Json(401, Error("InvalidAuthenticationToken", "Access token is empty, unknown or expired."));
                return true;
            }
            string reply;
            int status = Graph(request.Method, request.Path.Substring(5), request.Query, request.Body, request.Context.Request.Url.AbsoluteUri, out reply);
            if (reply == null)
            {
                request.Reply(status, null, "");
            }
            else
            {
                request.Json(status, reply);
            }
            return true;
        }

        /// <summary>
        /// A change made on the mailbox by Outlook itself: a Graph request (path after /v1.0, e.g.
        /// "/me/events/ID") without sign-in, extended properties always expanded. Returns the reply,
        /// null for 404 and 204; throws for other errors.
        /// </summary>
        public string Outlook(string method, string path, string json)
        {
            lock (this)
            {
                string reply;
                int status = Graph(method, path, name => name == "$expand" ? "singleValueExtendedProperties" : null, json, "http://outlook" + path, out reply);
                if (status == 404)
                {
                    return null;
                }
                if (status >= 400)
                {
                    throw new InvalidOperationException("HTTP " + status + " " + reply);
                }
                return reply;
            }
        }

        /// <summary>Empties the mailbox of events and categories (each test starts on an empty one).</summary>
        public void Clear()
        {
            lock (this)
            {
                events.Clear();
                categories.Clear();
            }
        }

        /// <summary>The user withdraws the app's access: every refresh token stops working.</summary>
        public void RevokeGrants()
        {
            lock (this)
            {
                refreshTokens.Clear();
                codes.Clear();
            }
        }

        private void Authorize(StandInRequest request)
        {
            // Any redirect_uri is accepted here, while Microsoft's sign-in service refuses a
            // redirect_uri that is not registered for the application.
            string redirect = request.Query("redirect_uri");
            if (string.IsNullOrEmpty(redirect) || string.IsNullOrEmpty(request.Query("client_id")))
            {
                request.Reply(400, "text/plain", "client_id and redirect_uri are required");
                return;
            }
            string back = redirect + (redirect.Contains("?") ? "&" : "?");
            string state = "&state=" + Uri.EscapeDataString(request.Query("state") ?? "");
            if (request.Query("response_type") != "code")
            {
                request.Redirect(back + "error=unsupported_response_type" + state);
                return;
            }
            if (string.IsNullOrEmpty(request.Query("code_challenge")) || request.Query("code_challenge_method") != "S256")
            {
                request.Redirect(back + "error=invalid_request" + state);
                return;
            }
            string code = NewId();
            codes[code] = new Grant { Challenge = request.Query("code_challenge"), RedirectUri = redirect, Scope = request.Query("scope") ?? "" };
            request.Redirect(back + "code=" + code + state);
        }

        private void Token(StandInRequest request)
        {
            Dictionary<string, string> form = request.Form();
            string grantType = Field(form, "grant_type");
            Grant grant = null;
            if (Field(form, "client_id") == null)
            {
                request.Json(400, TokenError("invalid_request", "client_id is required"));
                return;
            }
            if (grantType == "authorization_code")
            {
                string code = Field(form, "code");
                if (code != null && codes.TryGetValue(code, out grant))
                {
                    codes.Remove(code);
                }
                // The client_id sent with the exchange is never compared with the one that asked
                // for the code, because the grant does not keep it; Microsoft's token endpoint
                // requires them to match.
                if (grant == null || grant.RedirectUri != Field(form, "redirect_uri") || grant.Challenge != Challenge(Field(form, "code_verifier")))
                {
                    request.Json(400, TokenError("invalid_grant", "The code, its redirect_uri or the code_verifier does not match."));
                    return;
                }
            }
            else if (grantType == "refresh_token")
            {
                string refresh = Field(form, "refresh_token");
                if (refresh == null || !refreshTokens.TryGetValue(refresh, out grant))
                {
                    request.Json(400, TokenError("invalid_grant", "The refresh token has expired or been revoked."));
                    return;
                }
            }
            else
            {
                request.Json(400, TokenError("unsupported_grant_type", "grant_type must be authorization_code or refresh_token."));
                return;
            }
            string access = NewId();
            string newRefresh = NewId();
            accessTokens[access] = DateTime.UtcNow.AddSeconds(AccessTokenSeconds);
            refreshTokens[newRefresh] = grant;
            request.Json(200, new JsonObject
            {
                ["token_type"] = "Bearer", ["scope"] = grant.Scope, ["expires_in"] = AccessTokenSeconds, ["access_token"] = access, ["refresh_token"] = newRefresh
            }.ToJsonString());
        }

        private int Graph(string method, string path, Func<string, string> query, string body, string self, out string reply)
        {
            string[] parts = path.Trim('/').Split('/');
            reply = null;
            if (parts[0] != "me")
            {
                return NotFound(path, out reply);
            }
            if (parts.Length == 1 && method == "GET")
            {
                JsonObject me = new JsonObject { ["id"] = userId, ["displayName"] = Mail, ["mail"] = Mail, ["userPrincipalName"] = Mail };
                reply = Select(me, query).ToJsonString();
                return 200;
            }
            if (parts.Length >= 2 && parts[1] == "calendars")
            {
                if (parts.Length == 2 && method == "GET")
                {
                    reply = Page(calendars.Select(x => Select((JsonObject)x.DeepClone(), query)).ToList(), query, self);
                    return 200;
                }
                JsonObject calendar = parts.Length == 4 ? calendars.FirstOrDefault(x => (string)x["id"] == parts[2]) : null;
                if (calendar == null)
                {
                    return NotFound(path, out reply);
                }
                if (parts[3] == "calendarView" && method == "GET")
                {
                    return CalendarView(parts[2], query, self, out reply);
                }
                if (parts[3] == "events" && method == "POST")
                {
                    return Create(parts[2], body, query, out reply);
                }
            }
            else if (parts.Length == 2 && parts[1] == "events" && method == "POST")
            {
                return Create((string)calendars.First(x => (bool)x["isDefaultCalendar"])["id"], body, query, out reply);
            }
            else if (parts.Length == 3 && parts[1] == "events")
            {
                return EventById(method, parts[2], body, query, out reply);
            }
            else if (parts.Length >= 3 && parts[1] == "outlook" && parts[2] == "masterCategories")
            {
                return MasterCategories(method, parts.Length == 4 ? parts[3] : null, body, out reply);
            }
            reply = Error("BadRequest", "Unsupported request " + method + " " + path);
            return 400;
        }

        private int Create(string calendarId, string body, Func<string, string> query, out string reply)
        {
            JsonObject data = Parse(body);
            if (!Valid(data, true, out reply))
            {
                return 400;
            }
            string transaction = (string)data["transactionId"];
            Stored same = transaction == null ? null : events.FirstOrDefault(x => (string)x.Data["transactionId"] == transaction);
            if (same != null)
            {
                reply = Output(same.Data, query).ToJsonString();
                return 201;
            }
            data["id"] = NewId();
            data["type"] = data["recurrence"] == null ? "singleInstance" : "seriesMaster";
            data["isCancelled"] = false;
            Default(data, "isAllDay", false);
            Default(data, "isReminderOn", true);
            Default(data, "reminderMinutesBeforeStart", 15);
            Default(data, "categories", new JsonArray());
            events.Add(new Stored { CalendarId = calendarId, Data = data });
            reply = Output(data, query).ToJsonString();
            return 201;
        }

        /// <summary>A series' occurrence id is the series id, "_" and the occurrence's original date (yyyyMMdd).</summary>
        private int EventById(string method, string id, string body, Func<string, string> query, out string reply)
        {
            // Occurrence ids here are the series id, an underscore and a date, and this split
            // relies on that form; Graph's own occurrence ids are opaque strings with no date to
            // read from them.
            int cut = id.IndexOf('_');
            string key = cut < 0 ? null : id.Substring(cut + 1);
            Stored master = events.FirstOrDefault(x => (string)x.Data["id"] == (cut < 0 ? id : id.Substring(0, cut)));
            JsonObject target = master == null ? null : key == null ? master.Data : Instance(master, key);
            if (target == null)
            {
                return NotFound(id, out reply);
            }
            reply = null;
            if (method == "GET")
            {
                reply = Output(target, query).ToJsonString();
                return 200;
            }
            if (method == "DELETE")
            {
                if (key == null)
                {
                    events.Remove(master);
                }
                else
                {
                    master.Exceptions.Remove(key);
                    master.Cancelled.Add(key);
                }
                return 204;
            }
            if (method != "PATCH")
            {
                reply = Error("BadRequest", "Unsupported method " + method);
                return 405;
            }
            JsonObject patch = Parse(body);
            if (!Valid(patch, false, out reply))
            {
                return 400;
            }
            if (key != null)
            {
                patch.Remove("recurrence");
                target = (JsonObject)target.DeepClone();
                target["type"] = "exception";
                master.Exceptions[key] = target;
            }
            foreach (KeyValuePair<string, JsonNode> change in patch.ToList())
            {
                if (change.Key == "singleValueExtendedProperties")
                {
                    JsonArray properties = target[change.Key] as JsonArray;
                    if (properties == null)
                    {
                        properties = new JsonArray();
                        target[change.Key] = properties;
                    }
                    foreach (JsonNode property in (JsonArray)change.Value)
                    {
                        JsonNode old = properties.FirstOrDefault(x => string.Equals((string)x["id"], (string)property["id"], StringComparison.OrdinalIgnoreCase));
                        if (old != null)
                        {
                            properties.Remove(old);
                        }
                        properties.Add(property.DeepClone());
                    }
                }
                else if (change.Key == "recurrence" && change.Value == null)
                {
                    target.Remove("recurrence");
                }
                else if (change.Key != "id" && change.Key != "type" && change.Key != "seriesMasterId")
                {
                    target[change.Key] = change.Value == null ? null : change.Value.DeepClone();
                }
            }
            if (key == null)
            {
                target["type"] = target["recurrence"] == null ? "singleInstance" : "seriesMaster";
            }
            reply = Output(target, query).ToJsonString();
            return 200;
        }

        private int CalendarView(string calendarId, Func<string, string> query, string self, out string reply)
        {
            DateTime from;
            DateTime to;
            if (!DateTime.TryParse(query("startDateTime"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out from)
                || !DateTime.TryParse(query("endDateTime"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out to))
            {
                reply = Error("ErrorInvalidParameter", "startDateTime and endDateTime are required.");
                return 400;
            }
            List<JsonObject> found = new List<JsonObject>();
            foreach (Stored stored in events.Where(x => x.CalendarId == calendarId))
            {
                // Local dates may run a day ahead of UTC, so the series is expanded a little past the end.
                IEnumerable<JsonObject> instances = stored.Data["recurrence"] == null ? new[] { stored.Data } : Instances(stored, to.Date.AddDays(2));
                foreach (JsonObject instance in instances)
                {
                    DateTime start = Utc(instance["start"]);
                    DateTime end = Utc(instance["end"]);
                    if (start < to && (end > from || (end == start && start >= from)))
                    {
                        found.Add(instance);
                    }
                }
            }
            reply = Page(found.OrderBy(x => Utc(x["start"])).Select(x => Output(x, query)).ToList(), query, self);
            return 200;
        }

        private int MasterCategories(string method, string id, string body, out string reply)
        {
            reply = null;
            if (id == null && method == "GET")
            {
                reply = new JsonObject { ["value"] = new JsonArray(categories.Select(x => x.DeepClone()).ToArray()) }.ToJsonString();
                return 200;
            }
            JsonObject sent = method == "DELETE" ? new JsonObject() : Parse(body);
            if (sent == null)
            {
                reply = Error("ErrorInvalidRequest", "The body is not a JSON object.");
                return 400;
            }
            if (id == null && method == "POST")
            {
                string name = (string)sent["displayName"];
                if (string.IsNullOrWhiteSpace(name))
                {
                    reply = Error("ErrorInvalidRequest", "displayName is required.");
                    return 400;
                }
                if (categories.Any(x => string.Equals((string)x["displayName"], name, StringComparison.OrdinalIgnoreCase)))
                {
                    reply = Error("ErrorDuplicateCategory", "A category with this name already exists.");
                    return 409;
                }
                JsonObject category = new JsonObject { ["id"] = Guid.NewGuid().ToString(), ["displayName"] = name, ["color"] = (string)sent["color"] ?? "none" };
                categories.Add(category);
                reply = category.ToJsonString();
                return 201;
            }
            JsonObject existing = categories.FirstOrDefault(x => (string)x["id"] == id);
            if (existing == null)
            {
                return NotFound(id ?? method, out reply);
            }
            if (method == "DELETE")
            {
                categories.Remove(existing);
                return 204;
            }
            if (sent["color"] != null)
            {
                existing["color"] = (string)sent["color"];
            }
            reply = existing.ToJsonString();
            return 200;
        }

        /// <summary>The occurrences and exceptions of a series whose original date is on or before last.</summary>
        private static IEnumerable<JsonObject> Instances(Stored series, DateTime last)
        {
            string masterId = (string)series.Data["id"];
            DateTime start = Wall(series.Data["start"]);
            DateTime end = Wall(series.Data["end"]);
            string zone = (string)series.Data["start"]["timeZone"];
            foreach (DateTime date in Dates((JsonObject)series.Data["recurrence"], last))
            {
                string key = date.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
                JsonObject exception;
                if (series.Cancelled.Contains(key))
                {
                    continue;
                }
                if (series.Exceptions.TryGetValue(key, out exception))
                {
                    yield return exception;
                    continue;
                }
                JsonObject occurrence = (JsonObject)series.Data.DeepClone();
                occurrence.Remove("recurrence");
                occurrence.Remove("transactionId");
                occurrence["id"] = masterId + "_" + key;
                occurrence["type"] = "occurrence";
                occurrence["seriesMasterId"] = masterId;
                occurrence["start"] = Time(date + start.TimeOfDay, zone);
                occurrence["end"] = Time(date + start.TimeOfDay + (end - start), zone);
                yield return occurrence;
            }
        }

        private static JsonObject Instance(Stored series, string key)
        {
            DateTime date;
            if (series.Data["recurrence"] == null || !DateTime.TryParseExact(key, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
            {
                return null;
            }
            string id = (string)series.Data["id"] + "_" + key;
            return Instances(series, date).FirstOrDefault(x => (string)x["id"] == id);
        }

        /// <summary>The dates of a recurrence (Graph's patterns and ranges) up to last.</summary>
        private static IEnumerable<DateTime> Dates(JsonObject recurrence, DateTime last)
        {
            JsonObject pattern = (JsonObject)recurrence["pattern"];
            JsonObject range = (JsonObject)recurrence["range"];
            DateTime first = DateTime.ParseExact((string)range["startDate"], "yyyy-MM-dd", CultureInfo.InvariantCulture);
            string rangeType = (string)range["type"];
            DateTime until = rangeType == "endDate" ? DateTime.ParseExact((string)range["endDate"], "yyyy-MM-dd", CultureInfo.InvariantCulture) : DateTime.MaxValue.Date;
            int count = rangeType == "numbered" ? Number(range["numberOfOccurrences"], 0) : int.MaxValue;
            int found = 0;
            for (DateTime date = first; date <= until && date <= last && found < count; date = date.AddDays(1))
            {
                if (Matches(pattern, first, date))
                {
                    found++;
                    yield return date;
                }
            }
        }

        private static bool Matches(JsonObject pattern, DateTime first, DateTime date)
        {
            int interval = Math.Max(1, Number(pattern["interval"], 1));
            List<DayOfWeek> days = pattern["daysOfWeek"] is JsonArray
                ? ((JsonArray)pattern["daysOfWeek"]).Select(x => (DayOfWeek)Array.IndexOf(DayNames, ((string)x ?? "").ToLowerInvariant())).ToList()
                : new List<DayOfWeek>();
            int months = (date.Year - first.Year) * 12 + date.Month - first.Month;
            int dayOfMonth = Math.Min(Number(pattern["dayOfMonth"], 0), DateTime.DaysInMonth(date.Year, date.Month));
            bool inMonth = date.Month == Number(pattern["month"], 0);
            switch ((string)pattern["type"])
            {
                case "daily":
                    return (date - first).Days % interval == 0;
                case "weekly":
                    DayOfWeek weekStart = (DayOfWeek)Math.Max(0, Array.IndexOf(DayNames, (string)pattern["firstDayOfWeek"] ?? "sunday"));
                    return days.Contains(date.DayOfWeek) && (WeekOf(date, weekStart) - WeekOf(first, weekStart)).Days / 7 % interval == 0;
                case "absoluteMonthly":
                    return months % interval == 0 && date.Day == dayOfMonth;
                case "relativeMonthly":
                    return months % interval == 0 && IsNth(date, (string)pattern["index"], days);
                case "absoluteYearly":
                    return (date.Year - first.Year) % interval == 0 && inMonth && date.Day == dayOfMonth;
                case "relativeYearly":
                    return (date.Year - first.Year) % interval == 0 && inMonth && IsNth(date, (string)pattern["index"], days);
                default:
                    return false;
            }
        }

        private static DateTime WeekOf(DateTime date, DayOfWeek weekStart)
        {
            return date.AddDays(-(((int)date.DayOfWeek - (int)weekStart + 7) % 7));
        }

        /// <summary>Whether date is the index-th (first..fourth, last) of the given weekdays in its month.</summary>
        private static bool IsNth(DateTime date, string index, List<DayOfWeek> days)
        {
            if (!days.Contains(date.DayOfWeek))
            {
                return false;
            }
            int length = DateTime.DaysInMonth(date.Year, date.Month);
            Func<int, bool> listed = day => days.Contains(new DateTime(date.Year, date.Month, day).DayOfWeek);
            if (index == "last")
            {
                return !Enumerable.Range(date.Day + 1, length - date.Day).Any(listed);
            }
            return Array.IndexOf(Ordinals, index) + 1 == Enumerable.Range(1, date.Day).Count(listed);
        }

        /// <summary>The event as Graph returns it: times in UTC, extended properties only as $expand asks, fields as $select asks.</summary>
        private static JsonObject Output(JsonObject data, Func<string, string> query)
        {
            JsonObject copy = (JsonObject)data.DeepClone();
            // Times always come back in UTC here, and a Prefer: outlook.timezone request header is
            // never read, while Graph answers in the zone that header names.
            foreach (string name in new[] { "start", "end" })
            {
                if (copy[name] != null)
                {
                    copy[name] = (bool)copy["isAllDay"]
                        ? Time(Wall(copy[name]).Date, "UTC")
                        : Time(Utc(copy[name]), "UTC");
                }
            }
            JsonArray properties = copy["singleValueExtendedProperties"] as JsonArray;
            copy.Remove("singleValueExtendedProperties");
            string expand = query("$expand") ?? "";
            if (properties != null && expand.StartsWith("singleValueExtendedProperties", StringComparison.Ordinal))
            {
                Match filter = Regex.Match(expand, "id eq '([^']*)'");
                JsonNode[] chosen = properties.Where(x => !filter.Success || string.Equals((string)x["id"], filter.Groups[1].Value, StringComparison.OrdinalIgnoreCase))
                    .Select(x => x.DeepClone()).ToArray();
                if (chosen.Length > 0)
                {
                    copy["singleValueExtendedProperties"] = new JsonArray(chosen);
                }
            }
            return Select(copy, query);
        }

        private static JsonObject Select(JsonObject value, Func<string, string> query)
        {
            string select = query("$select");
            if (select != null)
            {
                HashSet<string> keep = new HashSet<string>(select.Split(','), StringComparer.Ordinal) { "id", "singleValueExtendedProperties" };
                foreach (string name in value.Select(x => x.Key).Where(x => !keep.Contains(x)).ToList())
                {
                    value.Remove(name);
                }
            }
            return value;
        }

        /// <summary>A page of $top items from $skip, with the link to the next page.</summary>
        private static string Page(List<JsonObject> items, Func<string, string> query, string self)
        {
            int top;
            int skip;
            if (!int.TryParse(query("$top"), out top) || top < 1)
            {
                top = 10;
            }
            int.TryParse(query("$skip"), out skip);
            JsonObject page = new JsonObject { ["value"] = new JsonArray(items.Skip(skip).Take(top).ToArray()) };
            if (items.Count > skip + top)
            {
                string rest = Regex.Replace(self, "[&?](\\$|%24)skip=\\d+", "");
                page["@odata.nextLink"] = rest + (rest.Contains("?") ? "&" : "?") + "$skip=" + (skip + top).ToString(CultureInfo.InvariantCulture);
            }
            return page.ToJsonString();
        }

        /// <summary>Checks the times (known zones) and the recurrence an event body sets.</summary>
        private static bool Valid(JsonObject data, bool create, out string reply)
        {
            reply = null;
            if (data == null)
            {
                reply = Error("ErrorInvalidRequest", "The body is not a JSON object.");
                return false;
            }
            foreach (string name in new[] { "start", "end" })
            {
                if (data[name] == null ? create : Zone(data[name]) == null || !(data[name]["dateTime"] is JsonValue))
                {
                    reply = Error("TimeZoneNotSupportedException", name + " needs a dateTime and a known timeZone.");
                    return false;
                }
            }
            JsonObject recurrence = data["recurrence"] as JsonObject;
            DateTime date;
            if (recurrence != null && (!(recurrence["pattern"] is JsonObject) || !(recurrence["range"] is JsonObject)
                || !PatternTypes.Contains((string)recurrence["pattern"]["type"]) || !RangeTypes.Contains((string)recurrence["range"]["type"])
                || !DateTime.TryParseExact((string)recurrence["range"]["startDate"], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date)))
            {
                reply = Error("ErrorInvalidRecurrence", "The recurrence pattern or range is not valid.");
                return false;
            }
            return true;
        }

        private static DateTime Wall(JsonNode time)
        {
            return DateTime.Parse((string)time["dateTime"], CultureInfo.InvariantCulture, DateTimeStyles.None);
        }

        private static TimeZoneInfo Zone(JsonNode time)
        {
            try
            {
                return TimeZoneInfo.FindSystemTimeZoneById((string)time["timeZone"] ?? "UTC");
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static DateTime Utc(JsonNode time)
        {
            return TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(Wall(time), DateTimeKind.Unspecified), Zone(time));
        }

        private static JsonObject Time(DateTime value, string zone)
        {
            return new JsonObject { ["dateTime"] = value.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff", CultureInfo.InvariantCulture), ["timeZone"] = zone };
        }

        private static int Number(JsonNode node, int fallback)
        {
            return node is JsonValue ? (int)node : fallback;
        }

        private static void Default(JsonObject data, string name, JsonNode value)
        {
            if (data[name] == null)
            {
                data[name] = value;
            }
        }

        private static JsonObject Parse(string body)
        {
            try
            {
                return JsonNode.Parse(body ?? "") as JsonObject;
            }
            catch (JsonException)
            {
                return null;
            }
        }

        private static string Field(Dictionary<string, string> form, string name)
        {
            string value;
            return form.TryGetValue(name, out value) && value.Length > 0 ? value : null;
        }

        private static string Challenge(string verifier)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return Convert.ToBase64String(sha.ComputeHash(Encoding.ASCII.GetBytes(verifier ?? ""))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            }
        }

        private static string NewId()
        {
            return "AAMk" + Guid.NewGuid().ToString("N");
        }

        private static int NotFound(string what, out string reply)
        {
            reply = Error("ErrorItemNotFound", "The specified object was not found in the store: " + what);
            return 404;
        }

        private static string Error(string code, string message)
        {
            return new JsonObject { ["error"] = new JsonObject { ["code"] = code, ["message"] = message } }.ToJsonString();
        }

        private static string TokenError(string error, string description)
        {
            return new JsonObject { ["error"] = error, ["error_description"] = description }.ToJsonString();
        }
    }
}
